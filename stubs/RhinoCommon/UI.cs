// Stand-in for RhinoCommon's Rhino.UI (Rhino is not served here): panels kept per document,
// and Rhino's main window.
using System.Reflection;
using Eto.Forms;
using Rhino.PlugIns;

namespace Rhino.UI;

/// <summary>
/// Keeps registered panel types and each document's open panels, calling IPanel hooks on open and
/// close.
/// </summary>
public enum PanelType { PerDoc, System }
public enum ShowPanelReason { Show, ShowOnDeactivate, Hide }

public interface IPanel
{
  void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
  void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
  void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
}

public static class RhinoEtoApp
{
  public static Window MainWindow { get; } = new();
}

public static class Panels
{
  static readonly Dictionary<Guid, Type> Registered = new();
  static readonly Dictionary<(uint, Guid), object> Open = new();

  /// <summary>
  /// Caption and panelType are ignored, so System panels stay per document, unlike Rhino's shared
  /// ones.
  /// </summary>
  public static void RegisterPanel(PlugIn plugIn, Type type, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelType)
  {
    using var icon = iconAssembly.GetManifestResourceStream(iconResourceId)
      ?? throw new ArgumentException("panel icon resource missing: " + iconResourceId);
    Registered[type.GUID] = type;
  }

  public static bool IsPanelVisible(Guid panelId) => Open.ContainsKey((RhinoDoc.ActiveDoc.RuntimeSerialNumber, panelId));

  public static T GetPanel<T>(RhinoDoc rhinoDoc) where T : class =>
    Open.GetValueOrDefault((rhinoDoc.RuntimeSerialNumber, typeof(T).GUID)) as T;

  public static void OpenPanel(Guid panelId)
  {
    var serial = RhinoDoc.ActiveDoc.RuntimeSerialNumber;
    if (Open.ContainsKey((serial, panelId))) return;
    var panel = Activator.CreateInstance(Registered[panelId], serial);
    Open[(serial, panelId)] = panel;
    (panel as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
  }

  public static void ClosePanel(Guid panelId)
  {
    var serial = RhinoDoc.ActiveDoc.RuntimeSerialNumber;
    if (!Open.Remove((serial, panelId), out var panel)) return;
    (panel as IPanel)?.PanelHidden(serial, ShowPanelReason.Hide);
    (panel as IPanel)?.PanelClosing(serial, false);
  }
}
