// Stand-in for RhinoCommon's Rhino.Geometry (Rhino is not served here): only the members
// TopMod Rhino Link calls. A Brep here is a set of polygon faces, each bounded by its closed
// polyline; surfaces are the 3- and 4-corner ones, curves are polylines.
using Rhino.DocObjects;

namespace Rhino.Geometry;

/// <summary>
/// Every Brep is a list of flat polygon faces and every curve is a polyline, so joining, solidity,
/// orientation and meshing are worked out from corner rings rather than by Rhino's NURBS kernel; a
/// few members return fixed values or null where Rhino would compute a result.
/// </summary>
public struct Point3d
{
  public double X, Y, Z;
  public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
  public static Point3d Origin => new(0, 0, 0);
  public double DistanceTo(Point3d other) => (this - other).Length;
  public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
  public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
  public static Point3d operator *(Point3d p, double s) => new(p.X * s, p.Y * s, p.Z * s);
  public static Point3d operator /(Point3d p, double s) => p * (1 / s);
}

public struct Vector3d
{
  public double X, Y, Z;
  public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
  public static Vector3d Zero => new(0, 0, 0);
  public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
  public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

  public bool Unitize()
  {
    var l = Length;
    if (l == 0) return false;
    X /= l; Y /= l; Z /= l;
    return true;
  }

  public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
}

public struct Line
{
  public Point3d From, To;
  public Line(Point3d from, Point3d to) { From = from; To = to; }
  public double Length => From.DistanceTo(To);
}

public class Polyline : List<Point3d>
{
  public Polyline() { }
  public Polyline(IEnumerable<Point3d> points) : base(points) { }
  public bool IsValid => Count >= 2 && this.Zip(this.Skip(1)).All(s => s.First.DistanceTo(s.Second) > RhinoMath.ZeroTolerance);
  public bool IsClosed => Count > 2 && this[0].DistanceTo(this[^1]) <= RhinoMath.ZeroTolerance;
  public NurbsCurve ToNurbsCurve() => new(this);

  public Point3d CenterPoint()
  {
    List<Point3d> pts = IsClosed ? this.Take(Count - 1).ToList() : this;
    var c = Point3d.Origin;
    foreach (var p in pts) c += p;
    return c / pts.Count;
  }

  // Newell's normal of a closed ring: the direction its winding turns around.
  internal Vector3d Normal()
  {
    var n = Vector3d.Zero;
    foreach (var (a, b) in this.Zip(this.Skip(1)))
    {
      n.X += (a.Y - b.Y) * (a.Z + b.Z);
      n.Y += (a.Z - b.Z) * (a.X + b.X);
      n.Z += (a.X - b.X) * (a.Y + b.Y);
    }
    n.Unitize();
    return n;
  }
}

public abstract class GeometryBase
{
  public abstract ObjectType ObjectType { get; }
  public GeometryBase Duplicate() => Copy(p => p);
  // A copy with every point mapped (the stand-in's Duplicate and Move).
  internal abstract GeometryBase Copy(Func<Point3d, Point3d> map);
}

public class Curve : GeometryBase
{
  internal Polyline Points;
  internal Curve(IEnumerable<Point3d> points) => Points = new Polyline(points);
  public bool IsClosed => Points.IsClosed;
  public override ObjectType ObjectType => ObjectType.Curve;
  public bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(Points); return true; }

  internal override GeometryBase Copy(Func<Point3d, Point3d> map)
  {
    var c = (Curve)MemberwiseClone();
    c.Points = new Polyline(Points.Select(map));
    return c;
  }
}

public class PolylineCurve : Curve { public PolylineCurve(IEnumerable<Point3d> points) : base(points) { } }
public class NurbsCurve : Curve { internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { } }

public class Surface : GeometryBase
{
  internal Polyline Corners = new();   // closed ring of the corner points
  public override ObjectType ObjectType => ObjectType.Surface;
  public Brep ToBrep() => new() { Faces = { new BrepFace(Corners) } };

  internal override GeometryBase Copy(Func<Point3d, Point3d> map)
  {
    var s = (Surface)MemberwiseClone();
    s.Corners = new Polyline(Corners.Select(map));
    return s;
  }
}

public class NurbsSurface : Surface
{
  public static NurbsSurface CreateFromCorners(Point3d a, Point3d b, Point3d c) => FromCorners(a, b, c);
  public static NurbsSurface CreateFromCorners(Point3d a, Point3d b, Point3d c, Point3d d) => FromCorners(a, b, c, d);
  static NurbsSurface FromCorners(params Point3d[] p) => new() { Corners = new Polyline(p.Append(p[0])) };
}

public class Extrusion : Surface
{
  public override ObjectType ObjectType => ObjectType.Extrusion;
  /// <summary>
  /// splitKinkyFaces is ignored, and the extrusion comes back as its one polygon face, whereas
  /// Rhino's Extrusion.ToBrep gives the side faces, and the caps where it is capped.
  /// </summary>
  public Brep ToBrep(bool splitKinkyFaces) => ToBrep();
}

public class SubD : GeometryBase
{
  public override ObjectType ObjectType => ObjectType.SubD;
  /// <summary>
  /// A copy keeps no SubD content: Duplicate and any mapped copy give an empty SubD, while Rhino's
  /// Duplicate copies the whole SubD.
  /// </summary>
  internal override GeometryBase Copy(Func<Point3d, Point3d> map) => new SubD();
}

public enum BrepSolidOrientation { Inward = -1, None = 0, Outward = 1 }

public class BrepLoop
{
  readonly Polyline _ring;
  internal BrepLoop(Polyline ring) => _ring = ring;
  public Curve To3dCurve() => new PolylineCurve(_ring);
}

public class BrepFace
{
  internal readonly Polyline Ring;
  internal BrepFace(IEnumerable<Point3d> ring) => Ring = new Polyline(ring);
  public bool OrientationIsReversed { get; internal set; }
  public BrepLoop OuterLoop => new(Ring);
  /// <summary>
  /// Only the outer loop is listed, since these faces have no holes; in Rhino, Loops also holds
  /// each inner loop.
  /// </summary>
  public IReadOnlyList<BrepLoop> Loops => new[] { OuterLoop };
  // The surface normal, from the loop's winding; like Rhino's, it ignores OrientationIsReversed.
  public Vector3d NormalAt(double u, double v) => Ring.Normal();
  public Brep DuplicateFace(bool duplicateMeshes) => new() { Faces = { Copy(p => p) } };

  // A polygon face's normal is the same everywhere, so any (u, v) on it will do.
  public bool ClosestPoint(Point3d testPoint, out double u, out double v) { u = v = 0; return true; }

  internal BrepFace Copy(Func<Point3d, Point3d> map) => new(Ring.Select(map)) { OrientationIsReversed = OrientationIsReversed };
  internal IEnumerable<(Point3d, Point3d)> Edges => Ring.Zip(Ring.Skip(1));
}

public class Brep : GeometryBase
{
  public List<BrepFace> Faces { get; } = new();
  public override ObjectType ObjectType => ObjectType.Brep;
  public void Flip() { foreach (var f in Faces) f.OrientationIsReversed = !f.OrientationIsReversed; }
  public void Append(Brep other) => Faces.AddRange(other.Faces.Select(f => f.Copy(p => p)));
  public bool Compact() => true;   // polygon faces leave no unused parts behind

  internal override GeometryBase Copy(Func<Point3d, Point3d> map)
  {
    var b = new Brep();
    b.Faces.AddRange(Faces.Select(f => f.Copy(map)));
    return b;
  }

  // Closed when every edge is shared by exactly two faces.
  public bool IsSolid => Faces.All(f => f.Edges.All(e =>
    Faces.Sum(g => g.Edges.Count(h => SameEdge(e, h, RhinoMath.SqrtEpsilon))) == 2));

  // From the sign of the enclosed volume, faces taken as oriented.
  public BrepSolidOrientation SolidOrientation
  {
    get
    {
      if (!IsSolid) return BrepSolidOrientation.None;
      double vol = 0;
      foreach (var f in Faces)
        for (int i = 1; i < f.Ring.Count - 2; i++)
          vol += (f.OrientationIsReversed ? -1 : 1) * Det(f.Ring[0], f.Ring[i], f.Ring[i + 1]);
      return vol > 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;
    }
  }

  static double Det(Point3d a, Point3d b, Point3d c) =>
    a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);

  static bool SameEdge((Point3d, Point3d) e, (Point3d, Point3d) h, double tol) =>
    e.Item1.DistanceTo(h.Item1) <= tol && e.Item2.DistanceTo(h.Item2) <= tol ||
    e.Item1.DistanceTo(h.Item2) <= tol && e.Item2.DistanceTo(h.Item1) <= tol;

  bool SharesEdge(Brep other, double tol) =>
    Faces.Any(f => f.Edges.Any(e => other.Faces.Any(g => g.Edges.Any(h => SameEdge(e, h, tol)))));

  // One Brep per connected piece: breps that share an edge are joined.
  public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
  {
    var pieces = brepsToJoin.Select(b => (Brep)b.Duplicate()).ToList();
    for (int i = 0; i < pieces.Count; i++)
      for (int j = pieces.Count - 1; j > i; j--)
        if (pieces[i].SharesEdge(pieces[j], tolerance))
        {
          pieces[i].Append(pieces[j]);
          pieces.RemoveAt(j);
          j = pieces.Count;
        }
    return pieces.ToArray();
  }

  // Answers only for a closed curve whose points lie in one plane.
  public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
  {
    var ring = inputLoop.Points;
    if (!ring.IsClosed) return null;
    var n = ring.Normal();
    var c = ring.CenterPoint();
    if (ring.Any(p => Math.Abs((p - c) * n) > tolerance)) return null;
    return new[] { new Brep { Faces = { new BrepFace(ring) } } };
  }

  // Fitting a patch surface takes Rhino's surface fitter, which this stand-in does not have.
  public static Brep CreatePatch(IEnumerable<GeometryBase> geometry, int uSpans, int vSpans, double tolerance) => null;
}

public struct MeshFace
{
  public int A, B, C, D;
  public bool IsQuad => C != D;
}

public class MeshFaceList : List<MeshFace>
{
  public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);
  public int AddFace(int a, int b, int c, int d) { Add(new MeshFace { A = a, B = b, C = c, D = d }); return Count - 1; }
}

public class MeshNgon
{
  uint[] _vertices, _faces;
  public static MeshNgon Create(IList<int> vertexIndexList, IList<int> faceIndexList) =>
    new() { _vertices = vertexIndexList.Select(i => (uint)i).ToArray(), _faces = faceIndexList.Select(i => (uint)i).ToArray() };
  public uint[] BoundaryVertexIndexList() => _vertices;
  public uint[] FaceIndexList() => _faces;
}

public class MeshNgonList : List<MeshNgon>
{
  public int AddNgon(MeshNgon ngon) { Add(ngon); return Count - 1; }
}

public class MeshVertexNormalList
{
  public bool ComputeNormals() => true;   // normals are for display; nothing is drawn here
}

public class MeshingParameters
{
  /// <summary>
  /// The density and the settings below are stored or dropped, and nothing reads them, unlike
  /// Rhino, where they control how finely a Brep is meshed.
  /// </summary>
  public MeshingParameters(double density) { }
  public bool SimplePlanes { get; set; }
  public bool JaggedSeams { get; set; }
  public bool RefineGrid { get; set; }
  public int GridMinCount { get; set; }
}

public class Mesh : GeometryBase
{
  /// <summary>
  /// Vertices hold double-precision Point3d here, whereas Rhino's Mesh.Vertices is a MeshVertexList
  /// of single-precision Point3f, so coordinates read back in Rhino can differ slightly.
  /// </summary>
  public List<Point3d> Vertices { get; } = new();
  public MeshFaceList Faces { get; } = new();
  public MeshNgonList Ngons { get; } = new();
  public MeshVertexNormalList Normals { get; } = new();
  public override ObjectType ObjectType => ObjectType.Mesh;

  internal override GeometryBase Copy(Func<Point3d, Point3d> map)
  {
    var m = new Mesh();
    m.Vertices.AddRange(Vertices.Select(map));
    m.Faces.AddRange(Faces);
    m.Ngons.AddRange(Ngons);
    return m;
  }

  // Drops the vertices no face uses.
  public bool Compact()
  {
    var used = Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().Order().ToList();
    var map = used.Select((v, i) => (v, i)).ToDictionary(t => t.v, t => t.i);
    var kept = used.Select(v => Vertices[v]).ToList();
    Vertices.Clear();
    Vertices.AddRange(kept);
    for (int i = 0; i < Faces.Count; i++)
    {
      var f = Faces[i];
      Faces[i] = new MeshFace { A = map[f.A], B = map[f.B], C = map[f.C], D = map[f.D] };
    }
    for (int i = 0; i < Ngons.Count; i++)
      Ngons[i] = MeshNgon.Create(Ngons[i].BoundaryVertexIndexList().Select(v => map[(int)v]).ToList(),
        Ngons[i].FaceIndexList().Select(f => (int)f).ToList());
    return true;
  }

  // One mesh per face, the face fanned into triangles that follow its orientation.
  public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
    brep.Faces.Select(f =>
    {
      // The MeshingParameters argument plays no part: each face is fanned from its first corner,
      // whatever density Rhino would apply.
      var m = new Mesh();
      int n = f.Ring.Count - 1;
      m.Vertices.AddRange(f.Ring.Take(n));
      for (int i = 1; i < n - 1; i++)
        if (f.OrientationIsReversed) m.Faces.AddFace(0, i + 1, i);
        else m.Faces.AddFace(0, i, i + 1);
      return m;
    }).ToArray();

  // Meshing a SubD takes Rhino's SubD kernel, which this stand-in does not have.
  public static Mesh CreateFromSubD(SubD subd, int displayDensity) => null;
}
