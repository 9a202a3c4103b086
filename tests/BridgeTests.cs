/*
 * Exercises the bridge by sending the push, pull and fab messages that TopModView switches on
 * through the inherited Page helper, then reading the document, its layers and the scripts the web
 * view records. Pushes become one live object that is replaced in place. Rhino edits of that
 * object are answered to later pulls. Fab messages build curve layers and remove them. Each Reload
 * picks the page file and gives it the bridge script.
 */
using Eto.Forms;
using Rhino.Geometry;
using Xunit;

namespace TopModRhinoLink.Tests;

public class BridgeTests : Host
{
  /// <summary>
  /// Points must match within 1e-9, so unit and axis conversions have to be exact up to rounding.
  /// </summary>
  static bool Near(Point3d p, double x, double y, double z) => p.DistanceTo(new Point3d(x, y, z)) < 1e-9;

  [Fact]
  public void A_push_becomes_the_live_object_in_Zup_millimetres_and_the_next_push_replaces_it()
  {
    Page("push", new { obj = Cube, mode = "mesh" });
    var live = Doc.Objects.Single();
    var mesh = Assert.IsType<Mesh>(live.Geometry);
    Assert.Equal("1", live.Attributes.GetUserString(LiveSync.TagKey));
    Assert.Equal(LiveSync.LiveLayer, Doc.Layers[live.Attributes.LayerIndex].FullPath);
    // Page coordinates are Y-up inches: page x stays x, page y becomes Rhino z, and page z becomes
    // minus Rhino y, each times 25.4.
    Assert.Contains(mesh.Vertices, p => Near(p, 0, 0, 25.4));    // page (0, 1, 0)
    Assert.Contains(mesh.Vertices, p => Near(p, 0, -25.4, 0));   // page (0, 0, 1)

    // A push in the other mode replaces the geometry under the same id instead of adding an
    // object.
    Page("push", new { obj = Cube, mode = "nurbs" });
    Assert.True(Assert.IsType<Brep>(Doc.Objects.Single().Geometry).IsSolid);
    Assert.Equal(live.Id, Doc.Objects.Single().Id);

    var brep = Doc.Objects.Single().Geometry;
    // An empty OBJ leaves the live geometry untouched, so it is still the very same Brep instance.
    Page("push", new { obj = "", mode = "nurbs" });
    Assert.Same(brep, Doc.Objects.Single().Geometry);

    // A face no Brep can be fitted to (a pentagon out of plane): the live object is a mesh.
    Page("push", new { obj = "v 0 0 0\nv 2 0 0\nv 2 1 1\nv 1 2 0\nv 0 1 0\nf 1 2 3 4 5", mode = "nurbs" });
    Assert.IsType<Mesh>(Doc.Objects.Single().Geometry);
  }

  [Fact]
  public void Rhino_edits_of_the_live_object_are_answered_to_the_next_pull_but_the_pushes_are_not()
  {
    var view = OpenView();
    int scripts = view.WebView.Scripts.Count;
    Page("push", new { obj = Cube, mode = "nurbs" });
    // The page's own push is not echoed back, so this pull runs no script.
    Page("pull", new { since = 0 });
    Assert.Equal(scripts, view.WebView.Scripts.Count);

    var id = Doc.Objects.Single().Id;
    // A copy or paste keeps the tag but is not the link.
    var copy = Doc.Objects.Add(Doc.Objects.Single().Geometry.Duplicate(), Doc.Objects.Single().Attributes.Duplicate());
    Doc.Objects.Replace(copy, Doc.Objects.FindId(copy).Geometry.Duplicate());
    Page("pull", new { since = 0 });
    Assert.Equal(scripts, view.WebView.Scripts.Count);
    Assert.Equal(id, Sync.LiveId);
    Doc.Objects.Delete(copy, true);

    var tri = new Mesh();
    tri.Vertices.AddRange(new[] { new Point3d(0, 0, 0), new Point3d(25.4, 0, 0), new Point3d(0, 0, 25.4) });
    tri.Faces.AddFace(0, 1, 2);
    Doc.Objects.Replace(id, tri);
    Page("pull", new { since = 0 });
    Assert.StartsWith("TopModRhino.receive({\"version\":1,\"kind\":\"sync\"", view.WebView.Scripts[^1]);
    // Going back, Rhino z 25.4 mm becomes page y 1, and Rhino y 0 becomes page z as minus zero,
    // printed -0.
    Assert.Contains("v 0 1 -0\\nf 1 2 3", view.WebView.Scripts[^1]);   // (0, 0, 25.4) mm, Z-up
    // A since equal to the version already sent gets no answer.
    Page("pull", new { since = 1 });
    Assert.Equal(scripts + 1, view.WebView.Scripts.Count);

    var live = Doc.Objects.FindId(id);
    Doc.Objects.Delete(live, true);
    Doc.Objects.Undelete(live);
    Page("pull", new { since = 1 });
    Assert.StartsWith("TopModRhino.receive({\"version\":2,\"kind\":\"sync\"", view.WebView.Scripts[^1]);
    Assert.Contains("Rhino edits: 2", view.Status.Text);
  }

  [Fact]
  public void Fab_on_puts_loops_and_net_edges_on_their_layers_and_fab_off_removes_them()
  {
    var ring = new[] { new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 } };
    Page("fab", new
    {
      on = true, mode = "strips",
      loops = new[] { new { assembled = ring, flat = ring } },
      net = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3\nf 1 3 4",
    });
    var assembled = Assert.IsType<PolylineCurve>(On("TopMod::Fab::Assembled").Single().Geometry);
    Assert.True(assembled.IsClosed);
    Assert.Equal("strips 1", On("TopMod::Fab::Assembled").Single().Attributes.Name);
    Assert.Single(On("TopMod::Fab::Flat"));
    // The net is two triangles sharing the edge 1-3. Its four boundary edges are cut lines, and
    // the shared edge is the one fold.
    Assert.Equal(4, On("TopMod::Fab::Net Cut").Count);
    Assert.Single(On("TopMod::Fab::Net Fold"));

    // No push happens in this test, so clearing every fab object leaves the document empty.
    Page("fab", new { on = false, mode = "strips", loops = Array.Empty<object>(), net = (string)null });
    Assert.Empty(Doc.Objects);
  }

  [Fact]
  public void The_page_is_the_SetHtml_file_when_it_exists_else_the_embedded_one_with_the_bridge_before_body()
  {
    var view = OpenView();
    // Reload is the first item of the StackLayout that TopModView builds.
    var reload = (Button)((StackLayout)view.Content).Items[0].Control;
    var dev = Path.Combine(Path.GetTempPath(), "topmod-dev.html");
    File.WriteAllText(dev, "<html><body><p>dev page</p></body></html>");

    Run($"TopModSetHtml \"{dev}\"");
    reload.PerformClick();
    Assert.StartsWith("Page: " + dev, view.Status.Text);
    var page = File.ReadAllText(view.WebView.Url.LocalPath);
    // The bridge goes in just before the closing body tag, after a marker comment.
    Assert.StartsWith("<html><body><p>dev page</p><!--topmod-rhino-bridge--><script>", page);
    Assert.EndsWith("</script></body></html>", page);

    File.Delete(dev);
    reload.PerformClick();
    Assert.StartsWith("Page: embedded", view.Status.Text);
    page = File.ReadAllText(view.WebView.Url.LocalPath);
    Assert.Contains("window.TopModRhino", page);
    Assert.True(page.IndexOf("topmod-rhino-bridge") < page.LastIndexOf("</body>"));
  }
}
