using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.UI;

namespace TopModRhinoLink
{
    // `TopMod` toggles the docked TopMod panel.
    // The first time per session it also runs TopModWorkspace once. To get the
    // standard layout back, run `TopModDefaultLayout` (the "Default Window Layout").
    public class TopModCommand : Command
    {
        public override string EnglishName => "TopMod";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Guid id = TopModPanel.PanelId;

            if (Panels.IsPanelVisible(id))
            {
                Panels.ClosePanel(id);
                return Result.Success;
            }

            Panels.OpenPanel(id);

            TopModLinkPlugIn plugin = TopModLinkPlugIn.Instance;
            if (!plugin.WorkspaceApplied)
            {
                // Set before the deferred script runs, so toggling the panel again before it fires
                // cannot queue the workspace twice.
                plugin.WorkspaceApplied = true;
                // Deferred a tick so it lands after OpenPanel has shown the panel.
                Eto.Forms.Application.Instance.AsyncInvoke(() => RhinoApp.RunScript("_TopModWorkspace", false));
                RhinoApp.WriteLine("TopMod workspace applied. Run TopModWorkspace any time to restore it.");
            }
            return Result.Success;
        }
    }

    // undo TopModWorkspace — restores the standard "Default Window Layout".
    [CommandStyle(Style.ScriptRunner)]
    public class TopModDefaultLayoutCommand : Command
    {
        public override string EnglishName => "TopModDefaultLayout";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The dash form runs WindowLayout without its dialog, and the quotes keep the spaced
            // layout name as one argument.
            RhinoApp.RunScript("_-WindowLayout \"Default Window Layout\"", false);
            if (doc != null)
            {
                // The TopMod workspace may leave Perspective maximized, so un-maximize every view
                // after the layout is restored.
                foreach (RhinoView view in doc.Views)
                    if (view.Maximized) view.Maximized = false;
                doc.Views.Redraw();
            }
            return Result.Success;
        }
    }

    // `TopModWorkspace` makes sure the TopMod panel is open and applies the working
    // layout. Without an embedded window layout only the Perspective view is maximized.
    [CommandStyle(Style.ScriptRunner)]
    public class TopModWorkspaceCommand : Command
    {
        public override string EnglishName => "TopModWorkspace";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            TopModLinkPlugIn plugin = TopModLinkPlugIn.Instance;

            // Opened only when hidden, so rerunning never closes the panel.
            if (!Panels.IsPanelVisible(TopModPanel.PanelId))
                Panels.OpenPanel(TopModPanel.PanelId);

            bool restored = plugin.ApplyWorkspace(doc);
            // Set even when no layout was restored, so TopMod will not reapply the workspace later
            // this session.
            plugin.WorkspaceApplied = true;

            if (!restored)
                RhinoApp.WriteLine("No embedded window layout; maximized Perspective only. Save one with SaveWindowLayout as \"TopMod\".");
            return Result.Success;
        }
    }

    // `TopModWindow` opens TopMod in its own window.
    public class TopModWindowCommand : Command
    {
        public override string EnglishName => "TopModWindow";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            TopModLinkPlugIn plugin = TopModLinkPlugIn.Instance;
            // One form is kept and reused across runs.
            if (plugin.Form == null) plugin.Form = new TopModForm();
            plugin.Form.Show();
            plugin.Form.BringToFront();
            return Result.Success;
        }
    }
}
