/*
 * Checks the OBJ-to-geometry conversions on their own, without the plug-in or panel: parsing OBJ
 * text, writing Y-up inch OBJ from a millimetre document, and round trips through breps and Rhino
 * meshes. Results are compared by vertex count, exact index lists or the order-free face loops
 * built below.
 */
using Rhino.Geometry;
using Xunit;

namespace TopModRhinoLink.Tests;

public class ObjConvertTests
{
  const double Tol = 0.001;

  // Each face as its points from its smallest one on, so the winding shows and indices don't.
  static List<string> Loops(PolyMesh pm) => pm.Faces.Select(f =>
  {
    var pts = f.Select(i => $"{pm.Verts[i].X},{pm.Verts[i].Y},{pm.Verts[i].Z}").ToList();
    // Ordinal string order picks the start corner, so "0,0,0" comes before "1,0,0" whatever index
    // each has.
    int k = pts.IndexOf(pts.Min(StringComparer.Ordinal));
    return string.Join(" ", pts.Skip(k).Concat(pts.Take(k)));
  }).Order().ToList();

  [Fact]
  public void Parse_reads_every_face_index_form_and_drops_what_is_out_of_range()
  {
    // Covers the v, v/vt, v//vn and v/vt/vn face forms, a CRLF line, and relative indices: with
    // four vertices, -4 -3 -2 is 0 1 2. The face naming vertex 9 is dropped.
    var pm = ObjConvert.Parse("v 0 0 0\nv 1 0 0\r\nv 1 1 0\nv 0 1 0\nvt 0 0\nvn 0 0 1\n" +
      "f 1 2/1 3//1 4/1/1\nf -4 -3 -2\nf 1 2 9\n");
    Assert.Equal(4, pm.Verts.Count);
    Assert.Equal(new[] { new[] { 0, 1, 2, 3 }, new[] { 0, 1, 2 } }, pm.Faces);
  }

  [Fact]
  public void Write_turns_Zup_document_units_into_Yup_inches_and_back()
  {
    var doc = new Rhino.RhinoDoc();   // millimetres
    // 25.4, -50.8, 76.2 mm is 1, -2, 3 in; Z-up to Y-up gives 1, 3, 2, and vertex 0 is written as
    // 1.
    var pm = new PolyMesh { Verts = { new Point3d(25.4, -50.8, 76.2) }, Faces = { new[] { 0, 0, 0 } } };
    var obj = LiveSync.ToTopModObj(pm, doc, "t");
    Assert.Equal("# TopMod Rhino Link\no t\nv 1 3 2\nf 1 1 1\n", obj);
    var back = ObjConvert.Scaled(ObjConvert.YupToZup(ObjConvert.Parse(obj)), LiveSync.InToDoc(doc));
    Assert.True(back.Verts[0].DistanceTo(pm.Verts[0]) < 1e-9);
  }

  [Fact]
  public void Face_winding_survives_ToBrep_and_FromBrep_with_shared_corners_welded_and_inside_out_solids_turned()
  {
    var cube = ObjConvert.Parse(Host.Cube);
    var inside = new PolyMesh { Verts = cube.Verts, Faces = cube.Faces.Select(f => f.Reverse().ToArray()).ToList() };

    var back = ObjConvert.FromBrep(ObjConvert.ToBrep(cube, Tol), Tol);
    Assert.Equal(8, back.Verts.Count);
    Assert.Equal(Loops(cube), Loops(back));
    // The reversed cube comes back with the outward winding.
    Assert.Equal(Loops(cube), Loops(ObjConvert.FromBrep(ObjConvert.ToBrep(inside, Tol), Tol)));

    // Two faces are not a solid, so their winding is kept as given.
    var open = new PolyMesh { Verts = cube.Verts, Faces = { inside.Faces[0], inside.Faces[2] } };
    Assert.Equal(Loops(open), Loops(ObjConvert.FromBrep(ObjConvert.ToBrep(open, Tol), Tol)));
  }

  [Fact]
  public void Ngons_survive_ToRhinoMesh_and_FromRhinoMesh_and_a_meshs_duplicate_corners_are_welded()
  {
    var penta = ObjConvert.Parse("v 0 0 0\nv 2 0 0\nv 3 1 0\nv 1 2 0\nv -1 1 0\nv 9 9 9\nf 1 2 3 4 5\nf 1 2 3\n");
    var mesh = ObjConvert.ToRhinoMesh(penta);
    // The pentagon becomes three triangles plus the triangle face.
    Assert.Equal(4, mesh.Faces.Count);
    Assert.Equal(5, mesh.Vertices.Count);   // the unused vertex is compacted away
    Assert.Equal(Loops(penta), Loops(ObjConvert.FromRhinoMesh(mesh, Tol)));

    var split = new Mesh();
    // Corners 2 and 3 lie 0.0001 apart, under Tol, and 0 and 5 coincide, so six vertices weld to
    // four.
    split.Vertices.AddRange(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0),
      new Point3d(1, 1, 0.0001), new Point3d(0, 1, 0), new Point3d(0, 0, 0) });
    split.Faces.AddFace(0, 1, 2);
    split.Faces.AddFace(3, 4, 5);
    var welded = ObjConvert.FromRhinoMesh(split, Tol);
    Assert.Equal(4, welded.Verts.Count);
    Assert.Equal(new[] { new[] { 0, 1, 2 }, new[] { 2, 3, 0 } }, welded.Faces);
  }
}
