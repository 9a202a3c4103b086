using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TopModRhinoLink
{
    // After baking, the object is independent of TopMod: re-selecting it and
    // running TopModImport creates yet another parallel layer.
    public class TopModBakeCommand : Command
    {
        public override string EnglishName => "TopModBake";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetOption go = new GetOption();
            go.SetCommandPrompt("Bake the live TopMod model");

            // Off is NURBS and on is Mesh. The toggle starts off, so a bare Enter bakes NURBS.
            OptionToggle asMesh = new OptionToggle(false, "NURBS", "Mesh");
            go.AddOptionToggle("As", ref asMesh);
            go.AcceptNothing(true);

            while (true)
            {
                GetResult r = go.Get();
                // Picking the option flips the toggle. Ask again so the prompt shows the new
                // value.
                if (r == GetResult.Option) continue;
                if (r == GetResult.Cancel) return Result.Cancel;
                // Enter (Nothing, allowed by AcceptNothing) and any other result bake with the
                // toggle as it stands.
                break; // anything else -> bake with the current toggle value
            }

            Guid id = TopModLinkPlugIn.Instance.Sync.Bake(doc, asMesh.CurrentValue);
            // Empty both when there is no live object and when the geometry could not be
            // converted.
            if (id == Guid.Empty)
            {
                RhinoApp.WriteLine("Nothing to bake — push a model from TopMod first.");
                return Result.Nothing;
            }

            doc.Objects.UnselectAll();
            doc.Objects.Select(id);
            RhinoApp.WriteLine("Baked under layer '{0}'.",
                LiveSync.BakeLayer.Replace("::", " / "));
            return Result.Success;
        }
    }

    // `TopModImport` sends selected Rhino geometry INTO TopMod as a fresh object
    // (it does not touch the live object). Each run creates a new layer, so you can
    // keep comparing A vs B.
    public class TopModImportCommand : Command
    {
        public override string EnglishName => "TopModImport";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select meshes, polysurfaces, surfaces or SubDs to send to TopMod");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh
                              | Rhino.DocObjects.ObjectType.Surface
                              | Rhino.DocObjects.ObjectType.Brep
                              | Rhino.DocObjects.ObjectType.Extrusion
                              | Rhino.DocObjects.ObjectType.PolysrfFilter
                              | Rhino.DocObjects.ObjectType.SubD;
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            go.GetMultiple(1, 0);

            // Cancel, or any other result short of success, is passed straight back.
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            double tol = doc.ModelAbsoluteTolerance;
            PolyMesh all = new PolyMesh();

            foreach (Rhino.DocObjects.ObjRef objRef in go.Objects())
            {
                GeometryBase geo = objRef.Geometry();

                // skip the live object itself — it is already in TopMod
                if (objRef.Object() != null &&
                    objRef.Object().Id == TopModLinkPlugIn.Instance.Sync.FindLive(doc)?.Id)
                {
                    RhinoApp.WriteLine("Skipping the live TopMod object (it is already in TopMod).");
                    continue;
                }

                PolyMesh pm = null;
                switch (geo)
                {
                    case Mesh m:       pm = ObjConvert.FromRhinoMesh(m, tol); break;
                    case Brep b:       pm = ObjConvert.FromBrep(b, tol); break;
                    case Extrusion ex: pm = ObjConvert.FromBrep(ex.ToBrep(true), tol); break;
                    case Surface s:    pm = ObjConvert.FromBrep(s.ToBrep(), tol); break;
                    case SubD sd:
                        Mesh sm = Mesh.CreateFromSubD(sd, 0);
                        if (sm != null) pm = ObjConvert.FromRhinoMesh(sm, tol);
                        break;
                }

                if (pm == null || pm.IsEmpty) continue;

                // append into one PolyMesh (offset indices)
                int v0 = all.Verts.Count;
                all.Verts.AddRange(pm.Verts);
                foreach (int[] f in pm.Faces)
                {
                    int[] nf = new int[f.Length];
                    for (int i = 0; i < f.Length; i++) nf[i] = f[i] + v0;
                    all.Faces.Add(nf);
                }
            }

            // Reached when every selected object was the live one or gave no mesh.
            if (all.IsEmpty)
            {
                RhinoApp.WriteLine("Nothing convertible was selected.");
                return Result.Nothing;
            }

            // Z-up document units from Rhino -> Y-up inches for TopMod.
            string obj = LiveSync.ToTopModObj(all, doc, "rhino_import");
            // Queued with kind "import", so the page can tell it from a live write-back. It
            // replaces any .obj not yet pulled.
            TopModLinkPlugIn.Instance.Sync.QueueObj(obj, "import");

            RhinoApp.WriteLine("Sent {0} faces / {1} vertices to TopMod as a new layer.",
                all.Faces.Count, all.Verts.Count);
            return Result.Success;
        }
    }

    // `TopModSetHtml` points the window at a TOPMOD.html on disk so you can iterate
    // on the app without rebuilding the plugin — edit the file, then press Reload.
    // Enter (empty) goes back to the copy embedded in the plugin.
    public class TopModSetHtmlCommand : Command
    {
        public override string EnglishName => "TopModSetHtml";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            TopModLinkPlugIn plugin = TopModLinkPlugIn.Instance;

            GetString gs = new GetString();
            gs.SetCommandPrompt("Path of a TOPMOD.html to run instead of the embedded one " +
                                "(Enter = embedded; current: " +
                                (string.IsNullOrEmpty(plugin.DevHtmlPath) ? "embedded" : plugin.DevHtmlPath) + ")");
            gs.AcceptNothing(true);

            GetResult r = gs.Get();
            if (r == GetResult.Cancel) return Result.Cancel;

            // Enter gives "", which means the embedded page. Whitespace is trimmed before the
            // quotes, so a pasted path in double quotes works.
            string path = (r == GetResult.Nothing) ? "" : gs.StringResult().Trim().Trim('"');
            plugin.SetDevHtmlPath(path);

            RhinoApp.WriteLine("TopMod app source is now: {0}",
                string.IsNullOrEmpty(path) ? "embedded" : path);
            if (plugin.Form != null)
                RhinoApp.WriteLine("Press Reload in the TopMod window.");

            return Result.Success;
        }
    }
}
