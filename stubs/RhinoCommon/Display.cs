// Stand-in for RhinoCommon's Rhino.Display (Rhino is not served here): views that keep their
// state; nothing is drawn.
namespace Rhino.Display;

public class RhinoView
{
  internal RhinoView(string name) => ActiveViewport = new RhinoViewport { Name = name };
  public RhinoViewport ActiveViewport { get; }
  public bool Maximized { get; set; }
}

public class RhinoViewport
{
  public string Name { get; internal set; }
  public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Wireframe");
}

public class DisplayModeDescription
{
  static readonly string[] Modes = { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen" };
  public string EnglishName { get; private init; }
  public static DisplayModeDescription FindByName(string englishName) =>
    Modes.Contains(englishName) ? new() { EnglishName = englishName } : null;
}
