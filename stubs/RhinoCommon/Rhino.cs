// Stand-in for RhinoCommon's Rhino namespace (Rhino is not served here): the document, the
// command line and the math TopMod Rhino Link calls, and the host's part that Rhino itself does
// (running command lines, a few built-in commands).
using System.Globalization;
using System.Text.RegularExpressions;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public enum UnitSystem { Millimeters = 2, Meters = 4, Inches = 8 }

public static class RhinoMath
{
  public const double ZeroTolerance = 1e-12;
  public const double SqrtEpsilon = 1.490116119384766e-8;

  public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);

  static double Metres(UnitSystem u) => u switch
  {
    UnitSystem.Millimeters => 0.001,
    UnitSystem.Inches => 0.0254,
    _ => 1,
  };
}

public class PersistentSettings
{
  readonly Dictionary<string, object> _values = new();
  public string GetString(string key, string defaultValue) => Get(key, defaultValue);
  public void SetString(string key, string value) => _values[key] = value;
  public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
  public void SetBool(string key, bool value) => _values[key] = value;
  T Get<T>(string key, T defaultValue) => _values.TryGetValue(key, out var v) ? (T)v : defaultValue;
}

public class RhinoDoc
{
  static uint _serials;
  public static RhinoDoc ActiveDoc { get; set; }

  public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
  public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
  public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
  public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
  public static event EventHandler NewDocument;
  public static event EventHandler EndOpenDocument { add { } remove { } }   // no file is opened here

  public RhinoDoc()
  {
    Objects = new ObjectTable(this);
    NewDocument?.Invoke(this, EventArgs.Empty);
  }

  public uint RuntimeSerialNumber { get; } = ++_serials;
  public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
  public double ModelAbsoluteTolerance { get; set; } = 0.001;
  public ObjectTable Objects { get; }
  public LayerTable Layers { get; } = new();
  public ViewTable Views { get; } = new();
  public ObjectAttributes CreateDefaultAttributes() => new();

  internal void Added(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
  internal void Deleted(RhinoObject o) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
  internal void Undeleted(RhinoObject o) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));

  // As in Rhino: the replace, then the new object added under the same id.
  internal void Replaced(RhinoObject old, RhinoObject o)
  {
    ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(old));
    Added(o);
  }
}

public static class RhinoApp
{
  internal static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);
  static readonly Stack<Queue<string>> Lines = new();   // the answers left on each running line
  static readonly Queue<Action> Deferred = new();

  public static void WriteLine(string message) => Console.WriteLine(message);
  public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

  // Runs a command line: its first word names the command, the rest answer its prompts.
  public static bool RunScript(string script, bool echo)
  {
    if (echo) WriteLine("Command: " + script);
    var words = Words(script);
    if (words.Count == 0) return false;
    var name = words.Dequeue().TrimStart('_', '-');
    Lines.Push(words);
    bool ok;
    try { ok = Run(name, RhinoDoc.ActiveDoc); }
    finally { Lines.Pop(); }
    if (Lines.Count == 0)
      while (Deferred.TryDequeue(out var action)) action();
    return ok;
  }

  // After the command line that is running ends; at once when none is.
  internal static void Defer(Action action)
  {
    if (Lines.Count == 0) action();
    else Deferred.Enqueue(action);
  }

  // The next answer to a prompt: "" is Enter, null is Cancel (end of input).
  internal static string Answer(string prompt)
  {
    var words = Lines.Peek();
    while (words.Count == 0)
    {
      Console.WriteLine(prompt + ":");
      var line = Console.ReadLine();
      if (line == null) return null;
      words = Words(line);
      if (words.Count == 0) return "";
    }
    return words.Dequeue();
  }

  static Queue<string> Words(string line)
  {
    var q = new Queue<string>();
    foreach (Match m in Regex.Matches(line, "\"([^\"]*)\"|\\S+"))
      q.Enqueue(m.Groups[1].Success ? m.Groups[1].Value : m.Value.Equals("_Enter", StringComparison.OrdinalIgnoreCase) ? "" : m.Value);
    return q;
  }

  static bool Run(string name, RhinoDoc doc)
  {
    if (Commands.TryGetValue(name, out var command)) return command.Run(doc) == Result.Success;
    switch (name.ToLowerInvariant())
    {
      case "windowlayout":   // Rhino's own window layouts are not stood in for: say what it would do
        var first = Answer("Layout");
        WriteLine(first == "_Import" ? "WindowLayout: import " + Answer("File") : "WindowLayout: switch to " + first);
        return true;
      case "selall":
        int n = 0;
        foreach (var o in doc.Objects) if (doc.Objects.Select(o.Id)) n++;
        WriteLine("{0} objects selected.", n);
        return true;
      case "move":   // Move dx dy dz: replaces the selected objects' geometry, moved
        var d = new double[3];
        for (int i = 0; i < 3; i++)
          if (!double.TryParse(Answer("Move by (dx dy dz)"), NumberStyles.Float, CultureInfo.InvariantCulture, out d[i])) return false;
        var by = new Geometry.Point3d(d[0], d[1], d[2]);
        var moving = doc.Objects.Where(o => o.Selected).ToList();
        foreach (var o in moving) doc.Objects.Replace(o.Id, o.Geometry.Copy(p => p + by));
        WriteLine("{0} objects moved.", moving.Count);
        return true;
    }
    WriteLine("Unknown command: " + name);
    return false;
  }
}
