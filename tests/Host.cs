using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TopModRhinoLink.Tests;

// Rhino's part in each test: a new document (millimetres), the plug-in loaded, its output kept.
public abstract class Host : IDisposable
{
  // A one-inch cube as the page sends it: Y-up, inches, faces wound outward.
  internal const string Cube = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0 0 1\nv 1 0 1\nv 1 1 1\nv 0 1 1\n" +
    "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 3 4 8 7\nf 1 5 8 4\nf 2 3 7 6\n";

  /// <summary>
  /// Each test gets its own document and sets it active. The shared console and active document are
  /// why parallel runs are off.
  /// </summary>
  protected readonly RhinoDoc Doc = RhinoDoc.ActiveDoc = new RhinoDoc();
  protected readonly StringWriter Out = new();
  readonly TextWriter _stdout = Console.Out;
  readonly PlugIn _plugIn;

  protected Host()
  {
    Console.SetOut(Out);
    // An empty input makes any console read see end of input instead of waiting.
    Console.SetIn(new StringReader(""));
    _plugIn = PlugIn.Load(typeof(TopModLinkPlugIn).Assembly);
  }

  public void Dispose()
  {
    // The plug-in is shut down for every test so the next one loads it afresh.
    _plugIn.Shutdown();
    Console.SetOut(_stdout);
  }

  protected static LiveSync Sync => TopModLinkPlugIn.Instance.Sync;
  protected static bool Run(string commandLine) => RhinoApp.RunScript(commandLine, false);

  /// <summary>
  /// FindByFullPath gives -1 for a layer that does not exist.
  /// </summary>
  protected List<RhinoObject> On(string layerPath) =>
    Doc.Objects.Where(o => o.Attributes.LayerIndex == Doc.Layers.FindByFullPath(layerPath, -1)).ToList();

  // The panel, opened as a user does (the TopMod command), and the view it shows.
  protected TopModView OpenView()
  {
    // Only when hidden, since TopMod toggles and would otherwise close the panel.
    if (!Panels.IsPanelVisible(TopModPanel.PanelId)) Run("TopMod");
    return (TopModView)Panels.GetPanel<TopModPanel>(Doc).Content;
  }

  // What bridge.js makes the page do: navigate to topmod:VERB?JSON.
  protected void Page(string verb, object message) =>
    OpenView().WebView.Url = new Uri("topmod:" + verb + "?" + Uri.EscapeDataString(JsonSerializer.Serialize(message)));
}
