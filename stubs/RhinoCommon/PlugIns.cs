// Stand-in for RhinoCommon's Rhino.PlugIns (Rhino is not served here), with the host's part
// that Rhino itself does: loading a plug-in assembly and shutting it down.
using System.Reflection;
using Rhino.Commands;

namespace Rhino.PlugIns;

public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }
public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

public abstract class PlugIn
{
  public PersistentSettings Settings { get; } = new();
  public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
  protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
  protected virtual void OnShutdown() { }

  // Host: creates the assembly's plug-in, calls OnLoad and registers its commands by English name.
  public static PlugIn Load(Assembly assembly)
  {
    var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
    var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(PlugIn))));
    string error = "";
    if (plugIn.OnLoad(ref error) != LoadReturnCode.Success) throw new InvalidOperationException(error);
    foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Command))))
    {
      var command = (Command)Activator.CreateInstance(t);
      RhinoApp.Commands[command.EnglishName] = command;
    }
    return plugIn;
  }

  // Host: Rhino closing.
  public void Shutdown() => OnShutdown();
}
