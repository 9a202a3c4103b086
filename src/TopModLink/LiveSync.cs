using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TopModRhinoLink
{
    // Two-way live link between the TopMod web app and the Rhino document: the app
    // pushes its current shape into a live Rhino object, and Rhino edits of that
    // object are queued back for the app to pull.
    //
    // A baked object is a plain copy: once baked it no longer tracks TopMod.
    //
    // Tags (StringUserDictionary entries) are the link:
    //   TopModLive = "1"   on the object the live-sync updates
    //   TopModFab  = "1"   on fabrication curves we add — so they can be cleared later
    //
    // Layers live UNDER the "TopMod" tree, never at the document root:
    //   TopMod::Live                                 the live object
    //   TopMod::Baked::Bake NN                       every bake, plus copies of the Fab curves
    //   TopMod::Fab::*                               fabrication curves and the net
    public class LiveSync
    {
        public const string TagKey    = "TopModLive";
        public const string FabTagKey = "TopModFab";

        public const string RootLayer = "TopMod";          // the work tree inside Rhino

        public const string LiveLayer = "TopMod::Live";    // the auto-synced object
        public const string BakeLayer = "TopMod::Baked";
        public const string FabLayer  = "TopMod::Fab";     // fabrication output

        // Default layer colours, RGB 0-255.
        static readonly Color CyanC   = Color.FromArgb(0, 229, 255);
        static readonly Color OrangeC = Color.FromArgb(255, 140, 0);
        static readonly Color YellowC = Color.FromArgb(255, 214, 0);
        static readonly Color GreyC   = Color.FromArgb(120, 130, 140);

        /// <summary>
        /// Cleared in finally blocks, so an exception during our own write does not leave Rhino
        /// edits ignored for good.
        /// </summary>
        bool _suppress; // true while we write to the doc ourselves (no event feedback)

        readonly object _lock = new object();
        /// <summary>
        /// Only ever increases from 0. The first queued edit is version 1, so a page that pulls
        /// with 0 gets it.
        /// </summary>
        int _rhinoVersion;            // bumped whenever Rhino has an edit to send back
        /// <summary>
        /// Holds only the latest queued .obj. An earlier one the page has not pulled yet is
        /// overwritten.
        /// </summary>
        string _pendingObj = null;    // Y-up inches .obj waiting for the page to pull
        string _pendingKind = "sync";

        // diagnostics for the panel
        public bool   LiveIsMesh   { get; private set; } = false;
        public int    WebPushes    { get; private set; } = 0;
        public int    RhinoEdits   { get; private set; } = 0;
        public DateTime LastActivity { get; private set; } = DateTime.MinValue;

        public int RhinoVersion
        {
            get { lock (_lock) return _rhinoVersion; }
        }

        public Guid LiveId => _liveId;

        public LiveSync()
        {
            RhinoDoc.ReplaceRhinoObject += OnReplace;
            RhinoDoc.AddRhinoObject     += OnAdd;
            RhinoDoc.DeleteRhinoObject  += OnDelete;
            RhinoDoc.UndeleteRhinoObject += OnUndelete;

            // The live object is remembered by Guid; when Rhino loads another document
            // that Guid means nothing, so drop it and let FindLive re-discover the
            // (persisted) TopModLive tag on next use.
            RhinoDoc.EndOpenDocument += (s, e)  => _liveId = Guid.Empty;
            RhinoDoc.NewDocument     += (s, e)  => _liveId = Guid.Empty;
        }

        public void Dispose()
        {
            RhinoDoc.ReplaceRhinoObject -= OnReplace;
            RhinoDoc.AddRhinoObject     -= OnAdd;
            RhinoDoc.DeleteRhinoObject  -= OnDelete;
            RhinoDoc.UndeleteRhinoObject -= OnUndelete;
        }

        // TopMod works in inches. Rhino's model unit can be anything, so convert
        // explicitly both ways to stay inch-true at the wire.
        public static double InToDoc(RhinoDoc doc) =>
            RhinoMath.UnitScale(UnitSystem.Inches, doc.ModelUnitSystem);

        public static double DocToIn(RhinoDoc doc) =>
            RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Inches);

        // ---- web -> Rhino ------------------------------------------------

        // TOPMOD.html's .obj (Y-up, inches) -> the live Rhino object.
        // Unless `mode` is "mesh" we first try to fit a Brep to the mesh and fall back
        // to the mesh when that fails. With "mesh" Rhino holds the exact mesh.
        public void ApplyFromWeb(RhinoDoc doc, string objText, string mode = "nurbs")
        {
            var pm = ObjConvert.Scaled(
                         ObjConvert.YupToZup(ObjConvert.Parse(objText)),
                         InToDoc(doc));
            // A push that yields no geometry, such as an empty string, leaves the live object
            // untouched.
            if (pm.IsEmpty) return;

            double tol = doc.ModelAbsoluteTolerance;

            GeometryBase geo = null;
            // Any mode other than exactly "mesh", including null, tries the Brep fit first.
            if (mode != "mesh")
                geo = ObjConvert.ToBrep(pm, tol); // null if the mesh can't be fitted
            if (geo == null)
                geo = ObjConvert.ToRhinoMesh(pm);

            LiveIsMesh = geo is Mesh;

            // Our own Replace and Add below fire the document events. _suppress keeps them from
            // being queued back to the page as Rhino edits.
            _suppress = true;
            try
            {
                var live = FindLive(doc);

                if (live != null)
                {
                    // Mesh <-> Brep swaps by just replacing the geometry type.
                    if (geo is Brep b)
                    {
                        // Replace keeps the object's Id, so the link survives a push. The old
                        // object is deleted and a new one added only when Replace fails.
                        if (!doc.Objects.Replace(live.Id, b))
                        {
                            doc.Objects.Delete(live, true);
                            live = null;
                        }
                    }
                    else
                    {
                        if (!doc.Objects.Replace(live.Id, (Mesh)geo))
                        {
                            doc.Objects.Delete(live, true);
                            live = null;
                        }
                    }
                }

                if (live == null)
                {
                    var att = doc.CreateDefaultAttributes();
                    att.LayerIndex = EnsureLayer(doc, LiveLayer, CyanC);
                    att.Name = "TopMod (live)";
                    att.SetUserString(TagKey, "1");

                    _liveId = geo is Brep gb
                        ? doc.Objects.AddBrep(gb, att)
                        : doc.Objects.AddMesh((Mesh)geo, att);
                }

                WebPushes++;
                LastActivity = DateTime.Now;
                doc.Views.Redraw();
            }
            finally
            {
                _suppress = false;
            }
        }

        // ---- Rhino -> web (edit feedback) ------------------------------

        // A replace of the live object shows up as a replace followed by an add.
        // OnReplace marks it, so OnAdd treats the added object as the live one.
        Guid _liveId = Guid.Empty;
        /// <summary>
        /// Set by OnReplace and cleared by the very next OnAdd, whatever object that add is for.
        /// </summary>
        bool _replacing;

        void OnReplace(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (_suppress) return;
            if (!IsLive(e.OldRhinoObject)) return;
            _replacing = true;
        }

        void OnAdd(object sender, RhinoObjectEventArgs e)
        {
            if (_suppress) return;

            // The Id test covers the normal case, because a replace keeps the Id. IsLive covers a
            // tagged object while no Id is held. While an Id is held, a tagged copy does not
            // match.
            bool samePair = _replacing && (e.ObjectId == _liveId || IsLive(e.TheObject));
            _replacing = false;

            // a brand-new object is never the link — that stays explicit (import/bake)
            if (!samePair) return;

            GeometryBase geo = e.TheObject?.Geometry;
            if (geo == null) return;

            _liveId = e.ObjectId;
            QueueFromRhino(e.TheObject.Document, geo, "sync");

            RhinoEdits++;
            LastActivity = DateTime.Now;
        }

        void OnDelete(object sender, RhinoObjectEventArgs e)
        {
            if (_suppress) return;
            // With _liveId cleared, IsLive falls back to the tag, which is how OnUndelete
            // recognises the restored object.
            if (e.ObjectId == _liveId) _liveId = Guid.Empty;
        }

        void OnUndelete(object sender, RhinoObjectEventArgs e)
        {
            if (_suppress) return;
            if (!IsLive(e.TheObject)) return;

            _liveId = e.ObjectId;

            GeometryBase geo = e.TheObject?.Geometry;
            if (geo == null) return;

            QueueFromRhino(e.TheObject.Document, geo, "sync");
            RhinoEdits++;
            LastActivity = DateTime.Now;
        }

        // Rhino geometry -> mesh -> Y-up .obj queued for the TOPMOD.html page to pull.
        //
        // `kind` rides along to the page:
        //   sync    live write-back (OnAdd/OnUndelete)
        //   import  the user's own "send Rhino to TopMod" action
        public void QueueFromRhino(RhinoDoc doc, GeometryBase geo, string kind)
        {
            double tol = doc.ModelAbsoluteTolerance;

            PolyMesh pm = null;
            // Curves and other types leave pm null, so nothing is queued for them.
            switch (geo)
            {
                case Mesh m:
                    pm = ObjConvert.FromRhinoMesh(m, tol);
                    break;
                case Brep b:
                    pm = ObjConvert.FromBrep(b, tol);
                    break;
                case Extrusion ex:
                    pm = ObjConvert.FromBrep(ex.ToBrep(true), tol);
                    break;
                case Surface s:
                    pm = ObjConvert.FromBrep(s.ToBrep(), tol);
                    break;
                case SubD sd:
                    Mesh sm = Mesh.CreateFromSubD(sd, 0);
                    if (sm != null) pm = ObjConvert.FromRhinoMesh(sm, tol);
                    break;
            }

            if (pm == null || pm.IsEmpty) return;

            // Z-up document units -> Y-up inches
            var obj = ToTopModObj(pm, doc, kind == "import" ? "rhino_import" : "rhino");
            QueueObj(obj, kind);
        }

        // Z-up doc-unit PolyMesh -> Y-up inches .obj ready to hand to QueueObj.
        public static string ToTopModObj(PolyMesh pm, RhinoDoc doc, string name)
        {
            return ObjConvert.Write(
                       ObjConvert.ZupToYup(ObjConvert.Scaled(pm, DocToIn(doc))),
                       name);
        }

        /// <summary>
        /// Pull reads these fields under the same lock, so the .obj, its kind and the version
        /// change together.
        /// </summary>
        public void QueueObj(string obj, string kind)
        {
            lock (_lock)
            {
                _pendingObj = obj;
                _pendingKind = kind;
                _rhinoVersion++;
            }
        }

        // Polled by the page: returns the pending .obj if it is newer than sinceVersion.
        public (int version, string kind, string obj)? Pull(int sinceVersion)
        {
            lock (_lock)
            {
                // Null until something is queued, or when the caller already has the current
                // version. Example: after two queues the version is 2. Pull(1) returns version 2
                // and Pull(2) returns null, so the first .obj is never seen.
                if (_pendingObj == null || sinceVersion >= _rhinoVersion) return null;
                return (_rhinoVersion, _pendingKind, _pendingObj);
            }
        }

        // ---- bake -------------------------------------------------------

        // Freeze the live object into a normal document object on a numbered layer
        // under "TopMod::Baked". The tag is dropped, so it no longer syncs. Returns
        // the new object's id, or Guid.Empty if there is nothing to bake.
        public Guid Bake(RhinoDoc doc, bool asMesh)
        {
            var live = FindLive(doc);
            if (live == null) return Guid.Empty;

            // "TopMod::Baked::Bake NN" plus mirrored child layers for Fab::*
            int i = 1;
            while (doc.Layers.FindByFullPath(BakeLayer + "::Bake " + i.ToString("00"), -1) >= 0) i++;
            string bakeName = "Bake " + i.ToString("00");
            int layerIndex = EnsureLayer(doc, BakeLayer + "::" + bakeName, OrangeC);

            // The attributes are duplicated so the live object keeps its tag. Dropping the tag
            // from the copy keeps the bake from being taken as live by tag.
            var att = live.Attributes.Duplicate();
            att.LayerIndex = layerIndex;
            att.DeleteUserString(TagKey);
            att.Name = "TopMod " + bakeName + " " + DateTime.Now.ToString("HH:mm:ss");

            Guid result = Guid.Empty;
            GeometryBase geo = live.Geometry.Duplicate();
            double tol = doc.ModelAbsoluteTolerance;

            // If neither branch produces geometry, result stays Guid.Empty, although the bake
            // layer and the fabrication copies below are still made.
            if (asMesh)
            {
                Mesh baked = geo as Mesh;
                if (baked == null && geo is Brep b)
                    baked = ObjConvert.ToRhinoMesh(ObjConvert.FromBrep(b, tol));
                if (baked != null) result = doc.Objects.AddMesh(baked, att);
            }
            else
            {
                Brep baked = geo as Brep;
                if (baked == null && geo is Mesh m)
                    baked = ObjConvert.ToBrep(ObjConvert.FromRhinoMesh(m, tol), tol);
                if (baked != null) result = doc.Objects.AddBrep(baked, att);
                else if (geo is Mesh m2) result = doc.Objects.AddMesh(m2, att);
            }

            // copy the fabrication curves under the bake layer so they stay with it
            int nFab = 0;
            foreach (var rh in doc.Objects)
            {
                // The copies lose FabTagKey, so the next ApplyFab wipe leaves them alone. Each
                // copy lands on a child layer named after its source layer, e.g. "Net Cut" under
                // "Bake 03", and keeps that layer's colour.
                if (rh.Attributes.GetUserString(FabTagKey) != "1") continue;
                Layer srcLayer = doc.Layers[rh.Attributes.LayerIndex];
                var a2 = rh.Attributes.Duplicate();
                a2.DeleteUserString(FabTagKey);
                a2.LayerIndex = EnsureLayer(doc, BakeLayer + "::" + bakeName + "::" + srcLayer.Name, srcLayer.Color);
                if (doc.Objects.Add(rh.Geometry.Duplicate(), a2) != Guid.Empty) nFab++;
            }

            if (nFab > 0) RhinoApp.WriteLine("TopMod: baked {0} fabrication curves.", nFab);

            doc.Views.Redraw();
            return result;
        }

        // Fabrication output as curves in Rhino. `loops` is a list of
        // (assembled ring, flat ring) in TOPMOD.html's Y-up INCHES; `netObj`, when
        // present, is the flattened net (also Y-up inches). Every curve we add gets
        // FabTagKey, so toggling fabrication off wipes it cleanly.
        //
        //   TopMod::Fab::Assembled   assembled rings                   (yellow)
        //   TopMod::Fab::Flat        flat rings                        (orange)
        //   TopMod::Fab::Net Cut     net edges used by one face        (red)
        //   TopMod::Fab::Net Fold    net edges shared by faces         (grey)
        public void ApplyFab(RhinoDoc doc, bool on, string mode,
                             List<(List<Point3d> assembled, List<Point3d> flat)> loops,
                             string netObj)
        {
            _suppress = true;
            try
            {
                // wipe every fabrication object we previously added
                var old = new List<Guid>();
                foreach (var rh in doc.Objects)
                    if (rh.Attributes.GetUserString(FabTagKey) == "1")
                        old.Add(rh.Id);
                foreach (var id in old) doc.Objects.Delete(id, true);

                if (!on) { doc.Views.Redraw(); return; }

                double s = InToDoc(doc);
                // (x, y, z) in inches becomes (x·s, −z·s, y·s). Example with s = 25.4
                // (millimetres): page (0, 0, 1) gives (0, −25.4, 0).
                Point3d Up(Point3d p) => new Point3d(p.X * s, -p.Z * s, p.Y * s); // Y-up in -> Z-up doc

                int iAss  = EnsureLayer(doc, FabLayer + "::Assembled", YellowC);
                int iFlat = EnsureLayer(doc, FabLayer + "::Flat",      OrangeC);

                int n = 0;
                foreach (var lp in loops)
                {
                    n++;
                    // Names such as "strips 1" and "strips flat 1". A null mode gives "fab 1".
                    AddLoop(doc, lp.assembled, Up, iAss,  (mode ?? "fab") + " " + n);
                    AddLoop(doc, lp.flat,      Up, iFlat, (mode ?? "fab") + " flat " + n);
                }

                if (!string.IsNullOrEmpty(netObj))
                {
                    var net = ObjConvert.Scaled(ObjConvert.YupToZup(ObjConvert.Parse(netObj)), s);
                    if (!net.IsEmpty)
                    {
                        int iCut  = EnsureLayer(doc, FabLayer + "::Net Cut",  Color.FromArgb(230, 60, 60));
                        int iFold = EnsureLayer(doc, FabLayer + "::Net Fold", GreyC);

                        // Counts faces per undirected edge. The key is ordered, so (2, 0) and (0,
                        // 2) are the same edge. An edge used once is a boundary and is drawn as a
                        // cut; one used more often is a fold. Example: a square split along its
                        // diagonal gives four cuts and one fold.
                        var edgeUse = new Dictionary<(int, int), int>();
                        foreach (var f in net.Faces)
                            for (int i = 0; i < f.Length; i++)
                            {
                                int a = f[i], b = f[(i + 1) % f.Length];
                                var key = a < b ? (a, b) : (b, a);
                                edgeUse[key] = edgeUse.TryGetValue(key, out int c) ? c + 1 : 1;
                            }

                        foreach (var kv in edgeUse)
                        {
                            var ln = new Line(net.Verts[kv.Key.Item1], net.Verts[kv.Key.Item2]);
                            if (ln.Length < doc.ModelAbsoluteTolerance) continue;
                            var att = doc.CreateDefaultAttributes();
                            att.LayerIndex = kv.Value == 1 ? iCut : iFold;
                            att.SetUserString(FabTagKey, "1");
                            doc.Objects.AddLine(ln, att);
                        }
                    }
                }

                doc.Views.Redraw();
            }
            finally
            {
                _suppress = false;
            }
        }

        // Closes the polyline if the ring's endpoints don't already coincide.
        static void AddLoop(RhinoDoc doc, List<Point3d> pts, Func<Point3d, Point3d> conv,
                            int layerIndex, string name)
        {
            // A null ring or a one-point ring adds nothing.
            if (pts == null || pts.Count < 2) return;

            var pl = new Polyline();
            foreach (var p in pts) pl.Add(conv(p));
            // Only rings of three or more points are closed, and only when the ends are further
            // apart than tolerance. A 3-point triangle becomes a 4-point closed polyline, while a
            // 2-point ring stays an open segment.
            if (pl.Count > 2 && pl[0].DistanceTo(pl[pl.Count - 1]) > doc.ModelAbsoluteTolerance)
                pl.Add(pl[0]);

            var att = doc.CreateDefaultAttributes();
            att.LayerIndex = layerIndex;
            att.Name = name;
            att.SetUserString(FabTagKey, "1");
            doc.Objects.AddPolyline(pl, att);
        }

        // ---- helpers -----------------------------------------------------

        public RhinoObject FindLive(RhinoDoc doc)
        {
            // The held Id is tried first. A deleted object found under it is passed over.
            if (_liveId != Guid.Empty)
            {
                var found = doc.Objects.FindId(_liveId);
                if (found != null && !found.IsDeleted) return found;
            }

            // IsLive matches by tag only when no Id is held, so this scan finds a tagged object
            // only in that case.
            foreach (var rh in doc.Objects)
            {
                if (IsLive(rh))
                {
                    _liveId = rh.Id;
                    return rh;
                }
            }

            // Clearing the Id lets the next call match by tag.
            _liveId = Guid.Empty;
            return null;
        }

        // By Guid, or by tag while no Guid is held (recovers after a document
        // save/reload, or if the object id changed some other way). A copy keeps the tag.
        bool IsLive(RhinoObject o)
        {
            if (o == null) return false;
            // While an Id is held only that Id counts, so tagged copies are never taken for the
            // live object.
            if (o.Id == _liveId) return true;
            return _liveId == Guid.Empty && o.Attributes.GetUserString(TagKey) == "1";
        }

        // idempotent "A::B::C" layer-tree builder
        public static int EnsureLayer(RhinoDoc doc, string fullPath, Color color)
        {
            int idx = doc.Layers.FindByFullPath(fullPath, -1);
            if (idx >= 0) return idx;

            string[] parts = fullPath.Split(new[] { "::" }, StringSplitOptions.None);
            Guid parent = Guid.Empty;
            string acc = "";
            for (int i = 0; i < parts.Length; i++)
            {
                acc = (i == 0) ? parts[0] : acc + "::" + parts[i];
                int node = doc.Layers.FindByFullPath(acc, -1);
                if (node < 0)
                {
                    var layer = new Layer
                    {
                        Name = parts[i],
                        Color = (i == parts.Length - 1) ? color : GreyC
                    };
                    if (parent != Guid.Empty) layer.ParentLayerId = parent;
                    node = doc.Layers.Add(layer);
                }
                // The parent Id is read from the table, where the layer just added has been given
                // its Id.
                parent = doc.Layers[node].Id;
                idx = node;
            }
            return idx;
        }
    }
}
