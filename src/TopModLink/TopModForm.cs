using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace TopModRhinoLink;

/// <summary>Floating window hosting the shared modeler view.</summary>
public class TopModForm : Form
{
  public TopModForm()
  {
    Title = "TopMod 3D";
    ClientSize = new Eto.Drawing.Size(1180, 800);
    MinimumSize = new Eto.Drawing.Size(640, 420);
    Resizable = true;
    Maximizable = true;
    Minimizable = true;
    Owner = RhinoEtoApp.MainWindow;                 // floats above Rhino, not behind it
    // The panel and this form show the same view instance, and a control can have only one parent
    // at a time.
    Content = TopModView.Shared(false);             // the same surface the panel embeds
    Closed += (_, __) =>
    {
      Content = null;                               // give the shared view back to the panel
      // Clearing the reference records that no form is open.
      TopModLinkPlugIn.Instance.Form = null;
    };
  }
}
