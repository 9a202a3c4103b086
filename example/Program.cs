// Rhino's part, for trying TopMod Rhino Link here: a document (millimetres), the plug-in loaded
// as Rhino loads it, then standard input line by line. "topmod:VERB {json}" is what the page
// sends (navigated to as bridge.js does it); every other line is a Rhino command line.
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using TopModRhinoLink;

var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
var plugIn = PlugIn.Load(typeof(TopModLinkPlugIn).Assembly);

string line;
while ((line = Console.ReadLine()) != null)
{
  if (line.StartsWith("topmod:"))
  {
    var view = (Panels.GetPanel<TopModPanel>(doc)?.Content ?? TopModLinkPlugIn.Instance.Form?.Content) as TopModView;
    if (view == null) { Console.WriteLine("There is no TopMod view yet: run TopMod first."); continue; }
    var verbEnd = (line + " ").IndexOf(' ');
    var json = line.Substring(Math.Min(verbEnd + 1, line.Length));
    Console.WriteLine("Page sends: " + line.Substring(0, verbEnd));
    view.WebView.Url = new Uri(line.Substring(0, verbEnd) + "?" + Uri.EscapeDataString(json));
    Console.WriteLine(view.Status.Text);
  }
  else if (line.Trim().Length > 0)
    RhinoApp.RunScript(line, true);
}

Console.WriteLine("\nLayers:");
var tol = doc.ModelAbsoluteTolerance;
foreach (var layer in doc.Layers)
{
  Console.WriteLine(layer.FullPath);
  foreach (var o in doc.Objects.Where(o => doc.Layers[o.Attributes.LayerIndex] == layer))
  {
    var polys = o.Geometry switch
    {
      Mesh m => ObjConvert.FromRhinoMesh(m, tol),
      Brep b => ObjConvert.FromBrep(b, tol),
      _ => null,
    };
    Console.WriteLine("  {0}: {1}{2}", o.Attributes.Name ?? "(unnamed)", o.Geometry.GetType().Name,
      polys == null ? "" : $", {polys.Verts.Count} vertices, {polys.Faces.Count} faces");
  }
}
Console.WriteLine("TopMod window: " + (TopModLinkPlugIn.Instance.Form?.Content is TopModView ? "open, showing the view" : "closed"));
plugIn.Shutdown();
