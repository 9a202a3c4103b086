/*
 * Runs the plug-in's commands as command lines through RhinoApp and checks the panel, the views,
 * the window, the stored page path, the baked layers and what an import sends to the page. The
 * command line is split into words, so the words after a command's name answer its prompts, and
 * _Enter answers with Enter.
 */
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace TopModRhinoLink.Tests;

public class CommandTests : Host
{
  /// <summary>
  /// One triangle ring, sent as both the assembled loop and the flat loop in the bake test.
  /// </summary>
  static readonly double[][] Tri = { new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 } };

  [Fact]
  public void TopMod_toggles_the_panel_and_the_first_time_applies_the_workspace_which_DefaultLayout_undoes()
  {
    var perspective = Doc.Views.Single(v => v.ActiveViewport.Name == "Perspective");
    Assert.True(Run("TopMod"));
    Assert.True(Panels.IsPanelVisible(TopModPanel.PanelId));
    Assert.True(perspective.Maximized);
    Assert.Equal("Shaded", perspective.ActiveViewport.DisplayMode.EnglishName);
    Assert.Contains("No embedded window layout", Out.ToString());

    Assert.True(Run("TopModDefaultLayout"));
    // Here WindowLayout only prints the layout it would switch to.
    Assert.Contains("WindowLayout: switch to Default Window Layout", Out.ToString());
    Assert.DoesNotContain(Doc.Views, v => v.Maximized);

    Run("TopMod");
    Assert.False(Panels.IsPanelVisible(TopModPanel.PanelId));
    Run("TopMod");
    Assert.False(perspective.Maximized);   // only the first time

    // The leading underscore is trimmed before the command is looked up, so the workspace is
    // applied again on demand.
    Run("_TopModWorkspace");
    Assert.True(perspective.Maximized);
  }

  [Fact]
  public void TopModWindow_takes_the_shared_view_and_closing_it_gives_the_view_back_to_the_panel()
  {
    var view = OpenView();
    var panel = Panels.GetPanel<TopModPanel>(Doc);
    Assert.True(Run("TopModWindow"));
    var form = TopModLinkPlugIn.Instance.Form;
    Assert.True(form.Visible);
    Assert.Same(view, form.Content);
    // A control has only one parent, so moving the view into the form empties the panel.
    Assert.Null(panel.Content);

    // Outside a running command line, AsyncInvoke runs at once here, so the view is back in the
    // panel by the next assert.
    form.Close();
    Assert.Null(TopModLinkPlugIn.Instance.Form);
    Assert.Same(view, panel.Content);
  }

  [Fact]
  public void TopModSetHtml_stores_a_path_and_Enter_clears_it()
  {
    // The quotes keep a path that contains a space as one answer.
    Assert.True(Run("TopModSetHtml \"/tmp/my page.html\""));
    Assert.Equal("/tmp/my page.html", TopModLinkPlugIn.Instance.DevHtmlPath);
    Assert.True(Run("TopModSetHtml _Enter"));
    Assert.Equal("", TopModLinkPlugIn.Instance.DevHtmlPath);
    Assert.Contains("TopMod app source is now: embedded", Out.ToString());
  }

  [Fact]
  public void TopModBake_freezes_the_live_object_as_NURBS_then_Mesh_with_the_fabrication_curves()
  {
    // Nothing has been pushed, so there is no live object and the bake fails.
    Assert.False(Run("TopModBake _Enter"));
    Assert.Contains("Nothing to bake", Out.ToString());

    Page("push", new { obj = Cube, mode = "mesh" });
    Page("fab", new { on = true, mode = "fab", loops = new[] { new { assembled = Tri, flat = Tri } }, net = (string)null });
    Assert.True(Run("TopModBake _Enter"));
    // Naming the As option toggles it, so this second bake is a mesh. The bakes are numbered 01
    // and 02 in order.
    Assert.True(Run("TopModBake As _Enter"));

    var nurbs = Assert.IsType<Brep>(On("TopMod::Baked::Bake 01").Single().Geometry);
    Assert.True(nurbs.IsSolid);
    Assert.IsType<Mesh>(On("TopMod::Baked::Bake 02").Single().Geometry);
    Assert.Single(On("TopMod::Baked::Bake 02::Assembled"));
    // Baked copies lose both tags, and the live object stays alone on its layer.
    Assert.Null(On("TopMod::Baked::Bake 02::Flat").Single().Attributes.GetUserString(LiveSync.FabTagKey));
    Assert.Null(On("TopMod::Baked::Bake 01").Single().Attributes.GetUserString(LiveSync.TagKey));
    Assert.Single(On(LiveSync.LiveLayer));
  }

  [Fact]
  public void TopModImport_sends_the_selection_but_the_live_object_as_one_Yup_inch_OBJ()
  {
    Page("push", new { obj = Cube, mode = "mesh" });
    var tri = new Mesh();
    tri.Vertices.AddRange(new[] { new Point3d(0, 0, 0), new Point3d(25.4, 0, 0), new Point3d(0, 0, 25.4) });
    tri.Faces.AddFace(0, 1, 2);
    Doc.Objects.AddMesh(tri, null);
    Doc.Objects.AddBrep(NurbsSurface.CreateFromCorners(new Point3d(0, 0, 0), new Point3d(25.4, 0, 0),
      new Point3d(25.4, 25.4, 0), new Point3d(0, 25.4, 0)).ToBrep(), null);
    Run("SelAll");

    Assert.True(Run("TopModImport"));
    Assert.Contains("Skipping the live TopMod object", Out.ToString());
    var (_, kind, obj) = Sync.Pull(0).Value;
    Assert.Equal("import", kind);
    var sent = ObjConvert.Parse(obj);
    // 7 vertices are the triangle's 3 plus the flat surface's 4, giving one 3-sided and one
    // 4-sided face; the live cube is left out.
    Assert.Equal(7, sent.Verts.Count);
    Assert.Equal(new[] { 3, 4 }, sent.Faces.Select(f => f.Length));
    Assert.Contains("v 0 1 -0\n", obj);    // (0, 0, 25.4) mm, Z-up
    Assert.Contains("v 1 0 -1\n", obj);    // (25.4, 25.4, 0) mm, Z-up

    Doc.Objects.UnselectAll();
    var live = Doc.Objects.First();
    Doc.Objects.Select(Doc.Objects.Add(live.Geometry, live.Attributes));   // a copy keeps the tag
    Assert.True(Run("TopModImport"));
    // The tagged copy is sent, not skipped: the cube's 8 vertices arrive.
    Assert.Equal(8, ObjConvert.Parse(Sync.Pull(1).Value.obj).Verts.Count);

    Doc.Objects.UnselectAll();
    // An empty mesh converts to nothing, so the command fails.
    Doc.Objects.Select(Doc.Objects.AddMesh(new Mesh(), null));
    Assert.False(Run("TopModImport"));
    Assert.Contains("Nothing convertible was selected.", Out.ToString());
  }
}
