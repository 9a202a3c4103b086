// Stand-in for RhinoCommon's Rhino.Commands (Rhino is not served here): only the members
// TopMod Rhino Link calls.
namespace Rhino.Commands;

public enum Result { Success, Cancel, Nothing, Failure }
public enum RunMode { Interactive, Scripted }
[Flags] public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4 }

[AttributeUsage(AttributeTargets.Class)]
public class CommandStyleAttribute : Attribute
{
  public CommandStyleAttribute(Style styles) { }
}

public abstract class Command
{
  public abstract string EnglishName { get; }
  protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
  internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
}
