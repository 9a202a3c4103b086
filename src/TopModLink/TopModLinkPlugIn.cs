using System.Text.Json;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace TopModRhinoLink;

public class TopModLinkPlugIn : PlugIn
{
  public static TopModLinkPlugIn Instance { get; private set; }
  public LiveSync Sync { get; private set; }
  public TopModForm Form { get; set; }

  public TopModLinkPlugIn() { Instance = this; }
  /// <summary>
  /// The plug-in loads at startup so the panel type is registered before Rhino restores any docked
  /// panels.
  /// </summary>
  public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

  protected override LoadReturnCode OnLoad(ref string errorMessage)
  {
    Sync = new LiveSync();
    // Register the panel type so Rhino can host it.
    Panels.RegisterPanel(this, typeof(TopModPanel), "TopMod 3D",
      typeof(TopModLinkPlugIn).Assembly, "TopModRhinoLink.topmod.ico", PanelType.System);
    // No RhinoDoc here -- the document may not exist yet.
    return LoadReturnCode.Success;
  }

  /// <summary>
  /// Sync is null when OnLoad never ran.
  /// </summary>
  protected override void OnShutdown() => Sync?.Dispose();

  /// <summary>
  /// Per-user folder for the generated page and layout files; created on demand.
  /// </summary>
  public string AppFolder
  {
    get
    {
      var dir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TopModRhinoLink");
      // This runs on every get; CreateDirectory does nothing if the folder already exists.
      System.IO.Directory.CreateDirectory(dir);
      return dir;
    }
  }

  /// <summary>
  /// Write the runtime page with the bridge injected. Source priority:
  /// 'HtmlPath' setting (if the file exists) > the TOPMOD.html embedded in the .rhp.
  /// </summary>
  public string PreparePage(out string source)
  {
    string html;
    var dev = Settings.GetString("HtmlPath", "");
    // An empty setting or a missing file falls back to the embedded page.
    if (!string.IsNullOrWhiteSpace(dev) && System.IO.File.Exists(dev))
    {
      html = System.IO.File.ReadAllText(dev);
      source = dev;
    }
    else
    {
      html = Resource("TOPMOD.html");
      source = "embedded";
    }
    // Inline the bridge script, marked so injected pages can be recognized.
    var bridgeInline = "<!--topmod-rhino-bridge--><script>" + Resource("bridge.js") + "</script>";
    // Insert before </body>, or append when the page has none.
    var bodyIdx = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
    // The last "</body>" is used, so an earlier occurrence inside script text is not matched.
    html = bodyIdx >= 0 ? html.Insert(bodyIdx, bridgeInline) : html + bridgeInline;
    var path = System.IO.Path.Combine(AppFolder, "TOPMOD.html");
    // The page is rewritten on every call.
    System.IO.File.WriteAllText(path, html);
    return path;
  }

  static string Resource(string name)
  {
    using var s = System.Reflection.Assembly.GetExecutingAssembly()
      .GetManifestResourceStream(name)
      ?? throw new System.IO.FileNotFoundException("embedded resource missing: " + name);
    using var r = new System.IO.StreamReader(s);
    return r.ReadToEnd();
  }

  /// <summary>
  /// Apply the TopMod interface: import the dedicated .rhw window layout (once per
  /// install), activate it, and maximize the perspective view in shaded mode.
  /// Returns whether the embedded layout was available.
  /// </summary>
  public bool ApplyWorkspace(RhinoDoc doc)
  {
    // Embedded .rhw so no installed file path bit-rots.
    string rhwText = null;
    try
    {
      using var s = System.Reflection.Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("TopMod.rhw");
      if (s != null) { using var r = new System.IO.StreamReader(s); rhwText = r.ReadToEnd(); }
    }
    catch { }
    if (rhwText != null)
    {
      var rhwPath = System.IO.Path.Combine(AppFolder, "TopMod.rhw");
      System.IO.File.WriteAllText(rhwPath, rhwText);
      // The flag persists, so a layout the user later deletes is not imported again.
      if (!Settings.GetBool("LayoutImported", false))
      {
        // Quotes keep a path with spaces as one argument, and _Enter ends the command prompt.
        RhinoApp.RunScript("_-WindowLayout _Import \"" + rhwPath + "\" _Enter", false);
        Settings.SetBool("LayoutImported", true);
      }
      // Make the TopMod window layout active.
      RhinoApp.RunScript("_-WindowLayout \"TopMod\"", false);
    }
    // Maximize the perspective view and switch it to shaded display.
    if (doc != null)
    {
      foreach (var v in doc.Views)
        if (v.ActiveViewport.Name == "Perspective")
        {
          doc.Views.ActiveView = v;
          v.Maximized = true;
          var shaded = Rhino.Display.DisplayModeDescription.FindByName("Shaded");
          // If no "Shaded" mode is found, the view stays maximized in its current mode.
          if (shaded == null) break;
          v.ActiveViewport.DisplayMode = shaded;
          break;
        }
      doc.Views.Redraw();
    }
    return rhwText != null;
  }

  public bool WorkspaceApplied
  {
    get => Settings.GetBool("WorkspaceApplied", false);
    set => Settings.SetBool("WorkspaceApplied", value);
  }
  public string DevHtmlPath { get => Settings.GetString("HtmlPath", ""); }
  /// <summary>
  /// Null is stored as an empty string, which PreparePage treats as no override.
  /// </summary>
  public void SetDevHtmlPath(string p) => Settings.SetString("HtmlPath", p ?? "");
}
