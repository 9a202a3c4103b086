using System.Text.Json;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace TopModRhinoLink;

/// <summary>
/// The shared modeler view: the TopMod page in a web view, with Reload and a status line.
/// The page talks to Rhino by navigating to topmod:VERB?JSON (bridge.js); those navigations
/// are caught here and handed to the live link.
/// </summary>
public class TopModView : Panel
{
  static TopModView _shared;
  bool _embedded;
  string _source;

  public WebView WebView { get; } = new();
  public Label Status { get; } = new();

  /// <summary>The one view; embedded is the panel's flavor, the window's is not.</summary>
  public static TopModView Shared(bool embedded)
  {
    _shared ??= new TopModView();
    _shared._embedded = embedded;
    return _shared;
  }

  TopModView()
  {
    var reload = new Button { Text = "Reload" };
    reload.Click += (_, __) => LoadPage();
    WebView.DocumentLoading += OnDocumentLoading;
    Content = new StackLayout(reload, Status, new StackLayoutItem(WebView, true));
    LoadPage();
  }

  void LoadPage()
  {
    WebView.Url = new Uri(TopModLinkPlugIn.Instance.PreparePage(out _source));
    ShowStatus();
  }

  void ShowStatus()
  {
    var s = TopModLinkPlugIn.Instance.Sync;
    Status.Text = $"Page: {_source} | live: {(s.LiveIsMesh ? "mesh" : "NURBS")} | pushes: {s.WebPushes}" +
      $" | Rhino edits: {s.RhinoEdits} | last: {(s.LastActivity == DateTime.MinValue ? "-" : s.LastActivity.ToString("HH:mm:ss"))}";
  }

  // The window let go of the view (its Content set to null): the open panel shows it again.
  protected override void OnUnLoad(EventArgs e)
  {
    base.OnUnLoad(e);
    Application.Instance.AsyncInvoke(() =>
    {
      if (!_embedded && Parent == null && Panels.GetPanel<TopModPanel>(RhinoDoc.ActiveDoc) is { } panel)
        panel.Content = Shared(true);
    });
  }

  void OnDocumentLoading(object sender, WebViewLoadingEventArgs e)
  {
    if (e.Uri.Scheme != "topmod") return;
    e.Cancel = true;
    var doc = RhinoDoc.ActiveDoc;
    var sync = TopModLinkPlugIn.Instance.Sync;
    var msg = JsonDocument.Parse(Uri.UnescapeDataString(e.Uri.Query.TrimStart('?'))).RootElement;
    switch (e.Uri.AbsolutePath)
    {
      case "push":
        sync.ApplyFromWeb(doc, msg.GetProperty("obj").GetString(), msg.GetProperty("mode").GetString());
        break;
      case "pull":
        if (sync.Pull(msg.GetProperty("since").GetInt32()) is { } r)
          WebView.ExecuteScript("TopModRhino.receive(" + JsonSerializer.Serialize(new { r.version, r.kind, r.obj }) + ")");
        break;
      case "fab":
        var loops = msg.GetProperty("loops").EnumerateArray()
          .Select(l => (Points(l.GetProperty("assembled")), Points(l.GetProperty("flat")))).ToList();
        sync.ApplyFab(doc, msg.GetProperty("on").GetBoolean(), msg.GetProperty("mode").GetString(), loops,
          msg.GetProperty("net").GetString());
        break;
    }
    ShowStatus();
  }

  static List<Point3d> Points(JsonElement ring) =>
    ring.EnumerateArray().Select(p => new Point3d(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble())).ToList();
}
