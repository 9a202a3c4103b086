using System.Runtime.InteropServices;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace TopModRhinoLink;

/// <summary>
/// Dockable panel hosting the shared modeler view.
/// </summary>
[Guid("9c2e4b1a-5d3f-4e8a-b7c6-1f0a2d3e4f55")]
public class TopModPanel : Panel, IPanel
{
  /// <summary>
  /// The Guid attribute provides the id Rhino uses for this panel.
  /// </summary>
  public static Guid PanelId => typeof(TopModPanel).GUID;

  public TopModPanel(uint documentSerialNumber)
  {
    // The document serial is unused; every panel instance shows the same view.
    Content = TopModView.Shared(true);           // shared surface; embedded flavor
  }

  public void PanelShown(uint documentSerialNumber, ShowPanelReason reason) { }
  public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }
  public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
  {
    // Detaching frees the view so the floating form can host it.
    Content = null;                              // release the shared surface
  }
}
