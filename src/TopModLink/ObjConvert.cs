/*
 * Converts polygon meshes between OBJ text, Rhino meshes and Breps, with PolyMesh as the shared
 * form: a vertex list plus faces stored as zero-based index loops. Text is parsed into a PolyMesh
 * or written from one. Axis swaps and scaling then build new vertex lists while reusing the
 * input's Faces list. From there the data becomes a Rhino Mesh or a joined Brep. In the other
 * direction, Rhino meshes and Breps are read back, and every vertex passes through VertexWelder so
 * that corners closer than the tolerance share one index.
 */
using System.Globalization;
using Rhino.Geometry;

namespace TopModRhinoLink;

/// <summary>Minimal OBJ/polymesh representation to move mesh data without Rhino file I/O.</summary>
public class PolyMesh
{
  /// <summary>
  /// Faces index into this list, zero-based.
  /// </summary>
  public List<Point3d> Verts = new();
  public List<int[]> Faces = new();
  /// <summary>
  /// A mesh with vertices but no faces still counts as empty.
  /// </summary>
  public bool IsEmpty => Faces.Count == 0;
}

public static class ObjConvert
{
  /// <summary>
  /// Invariant culture keeps '.' as the decimal separator for reading and writing whatever the
  /// system locale.
  /// </summary>
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  public static PolyMesh Parse(string text)
  {
    var pm = new PolyMesh();
    if (string.IsNullOrEmpty(text)) return pm;
    foreach (var raw in text.Split('\n'))
    {
      // Trim also removes the '\r' left behind when CRLF text is split on '\n'.
      var line = raw.Trim();
      // Requiring a space as the second character skips "vt" and "vn" records.
      if (line.Length < 2) continue;
      if (line[0] == 'v' && line[1] == ' ')
      {
        var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Values after x y z are ignored, and lines with fewer than three numbers are dropped.
        if (p.Length >= 4)
          pm.Verts.Add(new Point3d(
            double.Parse(p[1], Inv), double.Parse(p[2], Inv), double.Parse(p[3], Inv)));
      }
      else if (line[0] == 'f' && line[1] == ' ')
      {
        var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var idx = new List<int>(p.Length - 1);
        for (int k = 1; k < p.Length; k++)
        {
          // Accept v, v/t, v//n, v/t/n; negative = relative (OBJ spec)
          var tok = p[k];
          int slash = tok.IndexOf('/');
          // Only the vertex part is kept, so "7/3/2" becomes "7".
          if (slash >= 0) tok = tok.Substring(0, slash);
          if (int.TryParse(tok, NumberStyles.Integer, Inv, out int vi))
          {
            // With 10 vertices read so far, 3 maps to 2 and -1 maps to 9. Relative indices resolve
            // only against vertices already seen, and 0 maps to -1 and is dropped.
            vi = vi < 0 ? pm.Verts.Count + vi : vi - 1;
            if (vi >= 0 && vi < pm.Verts.Count) idx.Add(vi);
          }
        }
        // Faces left with fewer than three usable indices are discarded.
        if (idx.Count >= 3) pm.Faces.Add(idx.ToArray());
      }
    }
    return pm;
  }

  public static string Write(PolyMesh pm, string name = "rhino")
  {
    var sb = new System.Text.StringBuilder();
    sb.Append("# TopMod Rhino Link\no ").Append(name).Append('\n');
    // Up to six decimals with trailing zeros dropped, so 1.5 is written as "1.5" and 0.12345678 as
    // "0.123457".
    foreach (var v in pm.Verts)
      sb.Append("v ").Append(v.X.ToString("0.######", Inv)).Append(' ')
        .Append(v.Y.ToString("0.######", Inv)).Append(' ')
        .Append(v.Z.ToString("0.######", Inv)).Append('\n');
    foreach (var f in pm.Faces)
    {
      sb.Append('f');
      // Back to OBJ's one-based indices, so Parse reverses Write.
      foreach (var vi in f) sb.Append(' ').Append(vi + 1);
      sb.Append('\n');
    }
    return sb.ToString();
  }

  // --- coordinate convention: Rhino is Z-up, TopMod is Y-up --------------------
  public static PolyMesh YupToZup(PolyMesh pm)
  {
    // The result shares the same Faces list object, so editing faces through either mesh affects
    // both.
    var o = new PolyMesh { Faces = pm.Faces };
    // A Y-up (x, y, z) becomes (x, -z, y), so up (0,1,0) maps to (0,0,1). ZupToYup applies the
    // exact inverse.
    foreach (var v in pm.Verts) o.Verts.Add(new Point3d(v.X, -v.Z, v.Y));
    return o;
  }
  public static PolyMesh ZupToYup(PolyMesh pm)
  {
    var o = new PolyMesh { Faces = pm.Faces };
    foreach (var v in pm.Verts) o.Verts.Add(new Point3d(v.X, v.Z, -v.Y));
    return o;
  }
  public static PolyMesh Scaled(PolyMesh pm, double s)
  {
    // A factor within 1e-12 of one returns the input itself rather than a copy.
    if (Math.Abs(s - 1.0) < 1e-12) return pm;
    var o = new PolyMesh { Faces = pm.Faces };
    foreach (var v in pm.Verts) o.Verts.Add(v * s);
    return o;
  }

  // --- TopMod -> Rhino ---------------------------------------------------------
  // Triangles and quads go in directly; larger faces are fanned and kept as n-gons.

  public static Mesh ToRhinoMesh(PolyMesh pm)
  {
    var m = new Mesh();
    foreach (var v in pm.Verts) m.Vertices.Add(v);
    foreach (var f in pm.Faces)
    {
      if (f.Length == 3) m.Faces.AddFace(f[0], f[1], f[2]);
      else if (f.Length == 4) m.Faces.AddFace(f[0], f[1], f[2], f[3]);
      else
      {
        // fan indices for display; keep N-gon record for N-gon-aware consumers
        var fan = new List<int>();
        // A pentagon 0..4 fans into (0,1,2), (0,2,3) and (0,3,4). AddFace returns each new face
        // index, which the n-gon record needs.
        for (int i = 1; i < f.Length - 1; i++) fan.Add(m.Faces.AddFace(f[0], f[i], f[i + 1]));
        m.Ngons.AddNgon(MeshNgon.Create(f, fan));
      }
    }
    m.Normals.ComputeNormals();
    m.Compact();
    return m;
  }

  /// <summary>
  /// Build a Brep from the polys: one surface per face, joined at the given tolerance.
  /// Returns null when no face could be built or nothing could be joined.
  /// </summary>
  public static Brep ToBrep(PolyMesh pm, double tol)
  {
    var breps = new List<Brep>();
    foreach (var f in pm.Faces)
    {
      // The ring repeats the first point, so it holds f.Length+1 points. Callers pass f.Length
      // where the closing point must not count twice.
      var ring = new List<Point3d>(f.Length + 1);
      foreach (int vi in f) ring.Add(pm.Verts[vi]);
      ring.Add(pm.Verts[f[0]]);
      var pl = new Polyline(ring);
      if (!pl.IsValid) continue;

      Brep b = null;
      // Triangles and quads get a surface through their corners, so a non-planar quad still
      // becomes a single surface.
      if (f.Length == 3 || f.Length == 4)                   // surface from corner points
      {
        var ns = f.Length == 3
          ? NurbsSurface.CreateFromCorners(ring[0], ring[1], ring[2])
          : NurbsSurface.CreateFromCorners(ring[0], ring[1], ring[2], ring[3]);
        if (ns != null) b = ns.ToBrep();
      }
      // N-gons, or a corner surface that failed, try a planar Brep first and then a patch fitted
      // to the boundary.
      if (b == null)                                        // planar n-gon
      {
        var crv = pl.ToNurbsCurve();
        var pb = Brep.CreatePlanarBreps(crv, tol);
        if (pb != null && pb.Length > 0) b = pb[0];
        else b = Brep.CreatePatch(new GeometryBase[] { crv }, 3, 3, tol);   // last resort
      }
      if (b == null) continue;

      // Match each face to the polygon winding: flip when the surface normal at the
      // polygon centroid opposes the winding normal.
      var nrm = PolygonNormal(ring, f.Length);
      var c = Point3d.Origin;
      for (int i = 0; i < f.Length; i++) c += ring[i];
      // Centroid of the distinct corners, with the closing point excluded. It is projected onto
      // the face to sample the surface normal there.
      c /= f.Length;
      var bf = b.Faces[0];
      bf.ClosestPoint(c, out double cu, out double cv);
      // A negative dot product means the surface faces against the polygon winding.
      if (bf.NormalAt(cu, cv) * nrm < 0) b.Flip();

      breps.Add(b);
    }
    if (breps.Count == 0) return null;
    // Faces that share no edges within tol come back as separate pieces.
    var joined = Brep.JoinBreps(breps, tol);
    if (joined == null || joined.Length == 0) return null;
    var result = joined[0];
    // Appending every piece guarantees the caller one Brep.
    if (joined.Length > 1)
    {   // combine all joined pieces into one Brep
      result = new Brep();
      foreach (var b in joined) result.Append(b);
    }
    // A closed result pointing inward is flipped to point outward.
    if (result.IsSolid && result.SolidOrientation == BrepSolidOrientation.Inward) result.Flip();
    result.Compact();
    return result;
  }

  /// <summary>
  /// Newell's method: the edge sums give a normal that follows the loop's winding by the right-hand
  /// rule and tolerates slightly non-planar loops. Only the first n points are read, with the wrap
  /// done through % n.
  /// </summary>
  static Vector3d PolygonNormal(IList<Point3d> p, int n)
  {
    var nv = Vector3d.Zero;
    for (int i = 0; i < n; i++)
    {
      var a = p[i]; var c = p[(i + 1) % n];
      nv.X += (a.Y - c.Y) * (a.Z + c.Z);
      nv.Y += (a.Z - c.Z) * (a.X + c.X);
      nv.Z += (a.X - c.X) * (a.Y + c.Y);
    }
    nv.Unitize();
    return nv;
  }

  // --- Rhino -> TopMod ---------------------------------------------------------

  class VertexWelder
  {
    readonly PolyMesh _pm;
    readonly double _tol;
    readonly double _cell;
    /// <summary>
    /// Maps a cell key (floor of each coordinate divided by _cell) to the indices of vertices
    /// stored in that cell.
    /// </summary>
    readonly Dictionary<(long, long, long), List<int>> _grid = new();

    /// <summary>
    /// The 1e-9 floor keeps cells from shrinking to zero. Because _cell is at least _tol, any match
    /// within _tol lies in the same or an adjacent cell, so 27 cells cover the search.
    /// </summary>
    public VertexWelder(PolyMesh pm, double tol) { _pm = pm; _tol = Math.Max(tol, 1e-9); _cell = _tol * 4; }

    public int Add(Point3d p)
    {
      // With tol 0.01 the cell is 0.04, so X = 0.05 gives cx = 1 and X = -0.01 gives cx = -1.
      long cx = (long)Math.Floor(p.X / _cell), cy = (long)Math.Floor(p.Y / _cell), cz = (long)Math.Floor(p.Z / _cell);
      for (long dx = -1; dx <= 1; dx++)
        for (long dy = -1; dy <= 1; dy++)
          for (long dz = -1; dz <= 1; dz++)
            if (_grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var cand))
              foreach (int i in cand)
                if (_pm.Verts[i].DistanceTo(p) <= _tol) return i;
      // No match was found, so the point is appended to the shared mesh and registered only in its
      // own cell.
      int ni = _pm.Verts.Count;
      _pm.Verts.Add(p);
      if (!_grid.TryGetValue((cx, cy, cz), out var lst)) _grid[(cx, cy, cz)] = lst = new List<int>();
      lst.Add(ni);
      return ni;
    }
  }

  /// <summary>
  /// Preserve N-gons from Rhino mesh n-gon records; plain faces become tris/quads.
  /// Vertices are welded by tolerance so shared corners become shared indices.
  /// </summary>
  public static PolyMesh FromRhinoMesh(Mesh m, double tol)
  {
    var pm = new PolyMesh();
    var welder = new VertexWelder(pm, tol);
    // Rhino faces already covered by an n-gon are recorded here so they are not emitted again as
    // triangles or quads.
    var inNgon = new HashSet<int>();
    for (int i = 0; i < m.Ngons.Count; i++)
    {
      var ng = m.Ngons[i];
      var bv = ng.BoundaryVertexIndexList();
      var poly = new int[bv.Length];
      for (int k = 0; k < bv.Length; k++) poly[k] = welder.Add(m.Vertices[(int)bv[k]]);
      pm.Faces.Add(poly);
      foreach (uint fi in ng.FaceIndexList()) inNgon.Add((int)fi);
    }
    for (int fi = 0; fi < m.Faces.Count; fi++)
    {
      if (inNgon.Contains(fi)) continue;
      var mf = m.Faces[fi];
      var poly = mf.IsQuad
        ? new[] { welder.Add(m.Vertices[mf.A]), welder.Add(m.Vertices[mf.B]), welder.Add(m.Vertices[mf.C]), welder.Add(m.Vertices[mf.D]) }
        : new[] { welder.Add(m.Vertices[mf.A]), welder.Add(m.Vertices[mf.B]), welder.Add(m.Vertices[mf.C]) };
      // Faces whose corners welded together, such as a sliver triangle, are dropped.
      if (!Degenerate(poly)) pm.Faces.Add(poly);
    }
    return pm;
  }

  /// <summary>
  /// Faces bounded by a single closed polyline become one polygon each; all other
  /// faces are meshed and their polygons welded into the result.
  /// </summary>
  public static PolyMesh FromBrep(Brep brep, double tol)
  {
    var pm = new PolyMesh();
    var welder = new VertexWelder(pm, tol);
    var curvedFaces = new List<BrepFace>();

    foreach (var face in brep.Faces)
    {
      Polyline outline = null;
      // Only faces without holes whose outer loop is a closed polyline of at least four points
      // (three corners plus the repeated start) become one polygon directly.
      if (face.Loops.Count == 1)
      {
        var crv = face.OuterLoop.To3dCurve();
        if (crv != null && crv.IsClosed && crv.TryGetPolyline(out var pl) && pl.Count >= 4)
          outline = pl;
      }
      if (outline == null) { curvedFaces.Add(face); continue; }

      // The closing duplicate point is excluded from n.
      int n = outline.Count - 1;
      var rawPts = new List<Point3d>(n);
      for (int i = 0; i < n; i++) rawPts.Add(outline[i]);

      // Outward test: compare polygon winding normal against the surface normal.
      var pnrm = PolygonNormal(rawPts, n);
      var center = outline.CenterPoint();
      face.ClosestPoint(center, out double u, out double v);
      var snrm = face.NormalAt(u, v);
      // Reversing the normal when the face is reversed gives the face's outward direction rather
      // than the underlying surface's.
      if (face.OrientationIsReversed) snrm.Reverse();
      // Reversing the points makes the winding agree with the outward normal.
      if (pnrm * snrm < 0) rawPts.Reverse();

      var poly = new int[n];
      for (int i = 0; i < n; i++) poly[i] = welder.Add(rawPts[i]);
      // Welding can merge neighbouring corners, so the resulting repeats are removed.
      poly = Dedupe(poly);
      if (poly.Length >= 3) pm.Faces.Add(poly);
    }

    if (curvedFaces.Count > 0)
    {
      var mp = new MeshingParameters(0.5) { SimplePlanes = true, JaggedSeams = false, RefineGrid = false, GridMinCount = 1 };
      foreach (var face in curvedFaces)
      {
        // Each face is meshed alone. Its vertices are then welded again into the shared result so
        // seams with the polygon faces share indices.
        var meshes = Mesh.CreateFromBrep(face.DuplicateFace(false), mp);
        if (meshes == null) continue;
        foreach (var mesh in meshes)
        {
          var part = FromRhinoMesh(mesh, tol);
          foreach (var poly in part.Faces)
          {
            var idx = new int[poly.Length];
            for (int i = 0; i < poly.Length; i++) idx[i] = welder.Add(part.Verts[poly[i]]);
            idx = Dedupe(idx);
            if (idx.Length >= 3) pm.Faces.Add(idx);
          }
        }
      }
    }
    return pm;
  }

  /// <summary>
  /// Removes consecutive repeats and a final index equal to the first, so [1,1,2,3,1] becomes
  /// [1,2,3]. Non-adjacent repeats are left in place.
  /// </summary>
  static int[] Dedupe(int[] f)
  {
    var lst = new List<int>(f.Length);
    for (int i = 0; i < f.Length; i++)
      if (lst.Count == 0 || lst[^1] != f[i]) lst.Add(f[i]);
    if (lst.Count > 1 && lst[0] == lst[^1]) lst.RemoveAt(lst.Count - 1);
    return lst.ToArray();
  }

  /// <summary>
  /// Any index appearing twice anywhere in the face counts as degenerate.
  /// </summary>
  static bool Degenerate(int[] f)
  {
    for (int i = 0; i < f.Length; i++) for (int j = i + 1; j < f.Length; j++)
        if (f[i] == f[j]) return true;
    return false;
  }
}
