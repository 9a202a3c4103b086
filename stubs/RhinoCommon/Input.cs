// Stand-in for RhinoCommon's Rhino.Input and Rhino.Input.Custom (Rhino is not served here):
// prompts answered from the command line's words, then from standard input.
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input
{
  public enum GetResult { NoResult, Cancel, Nothing, Option, String, Object }
}

namespace Rhino.Input.Custom
{
  public abstract class GetBaseClass
  {
    string _prompt = "";
    bool _acceptNothing;
    public void SetCommandPrompt(string prompt) => _prompt = prompt;
    public void AcceptNothing(bool enable) => _acceptNothing = enable;

    // The next answer; Enter and Cancel come back as the result, with no answer.
    internal string Next(string options, out GetResult result)
    {
      var a = RhinoApp.Answer(_prompt + options);
      result = a == null || (a == "" && !_acceptNothing) ? GetResult.Cancel : a == "" ? GetResult.Nothing : GetResult.NoResult;
      return result == GetResult.NoResult ? a : null;
    }
  }

  public class OptionToggle
  {
    internal readonly string Off, On;
    public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; Off = offValue; On = onValue; }
    public bool CurrentValue { get; set; }
  }

  public class GetOption : GetBaseClass
  {
    readonly Dictionary<string, OptionToggle> _toggles = new(StringComparer.OrdinalIgnoreCase);

    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
    {
      _toggles[englishName] = toggleValue;
      return _toggles.Count;
    }

    // An option's name toggles it, Name=Value sets it.
    public GetResult Get()
    {
      while (true)
      {
        var a = Next(" (" + string.Join(" ", _toggles.Select(t => t.Key + "=" + (t.Value.CurrentValue ? t.Value.On : t.Value.Off))) + ")", out var r);
        if (a == null) return r;
        var nv = a.TrimStart('_').Split('=', 2);
        if (_toggles.TryGetValue(nv[0], out var t))
        {
          t.CurrentValue = nv.Length == 1 ? !t.CurrentValue : nv[1].Equals(t.On, StringComparison.OrdinalIgnoreCase);
          return GetResult.Option;
        }
        RhinoApp.WriteLine("Unknown option: " + a);
      }
    }
  }

  public class GetString : GetBaseClass
  {
    string _answer;
    public string StringResult() => _answer;

    public GetResult Get()
    {
      _answer = Next("", out var r);
      return _answer == null ? r : GetResult.String;
    }
  }

  public class GetObject : GetBaseClass
  {
    ObjRef[] _picked = Array.Empty<ObjRef>();
    public ObjectType GeometryFilter { get; set; }
    public bool GroupSelect { get; set; }
    public bool SubObjectSelect { get; set; }
    public ObjRef[] Objects() => _picked;
    public Result CommandResult() => _picked.Length > 0 ? Result.Success : Result.Cancel;

    // Takes the document's selected objects that pass the filter; none is Cancel.
    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
      // Unlike Rhino's GetObject, which lets the user pick in the viewports, this takes only
      // objects already selected and ignores maximumNumber.
      _picked = RhinoDoc.ActiveDoc.Objects.Where(o => o.Selected && (o.Geometry.ObjectType & GeometryFilter) != 0)
        .Select(o => new ObjRef(o)).ToArray();
      if (_picked.Length < minimumNumber) _picked = Array.Empty<ObjRef>();
      return _picked.Length > 0 ? GetResult.Object : GetResult.Cancel;
    }
  }
}
