// Stand-in for RhinoCommon's Rhino.DocObjects.Tables (Rhino is not served here): the document's
// objects, layers and views, as far as TopMod Rhino Link calls them.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

/// <summary>
/// Keeps the document's objects, layers and views in plain lists and raises the document's add,
/// delete, undelete and replace events on each change.
/// </summary>
public class ObjectTable : IEnumerable<RhinoObject>
{
  readonly RhinoDoc _doc;
  readonly List<RhinoObject> _all = new();   // deleted ones stay, for Undelete
  internal ObjectTable(RhinoDoc doc) => _doc = doc;

  public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
  {
    var o = new RhinoObject(_doc, Guid.NewGuid(), geometry.Duplicate(), (attributes ?? new()).Duplicate());
    _all.Add(o);
    _doc.Added(o);
    return o.Id;
  }

  public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
  public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
  public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new PolylineCurve(new[] { line.From, line.To }), attributes);
  public Guid AddPolyline(Polyline polyline, ObjectAttributes attributes) => Add(new PolylineCurve(polyline), attributes);
  public RhinoObject FindId(Guid id) => _all.Find(o => o.Id == id && !o.IsDeleted);

  public bool Replace(Guid objectId, GeometryBase geometry)
  {
    var old = FindId(objectId);
    if (old == null) return false;
    var o = new RhinoObject(_doc, objectId, geometry.Duplicate(), old.Attributes) { Selected = old.Selected };
    _all[_all.IndexOf(old)] = o;
    old.IsDeleted = true;
    _doc.Replaced(old, o);
    return true;
  }

  public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);

  public bool Delete(RhinoObject obj, bool quiet)
  {
    if (obj == null || obj.IsDeleted) return false;
    obj.IsDeleted = true;
    obj.Selected = false;
    _doc.Deleted(obj);
    return true;
  }

  public bool Undelete(RhinoObject obj)
  {
    if (!obj.IsDeleted || !_all.Contains(obj)) return false;
    obj.IsDeleted = false;
    _doc.Undeleted(obj);
    return true;
  }

  public bool Select(Guid objectId)
  {
    var o = FindId(objectId);
    if (o != null) o.Selected = true;
    return o != null;
  }

  public int UnselectAll()
  {
    var selected = this.Where(o => o.Selected).ToList();
    foreach (var o in selected) o.Selected = false;
    return selected.Count;
  }

  // A snapshot, so objects may be added while it runs.
  public IEnumerator<RhinoObject> GetEnumerator() => _all.Where(o => !o.IsDeleted).ToList().GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class LayerTable : IEnumerable<Layer>
{
  readonly List<Layer> _layers = new();
  internal LayerTable() => Add(new Layer { Name = "Default" });
  public Layer this[int index] => _layers[index];

  public int FindByFullPath(string layerPath, int notFoundReturnValue)
  {
    int i = _layers.FindIndex(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
    return i >= 0 ? i : notFoundReturnValue;
  }

  public int Add(Layer layer)
  {
    var parent = _layers.Find(l => l.Id == layer.ParentLayerId);
    layer.FullPath = parent == null ? layer.Name : parent.FullPath + "::" + layer.Name;
    if (FindByFullPath(layer.FullPath, -1) >= 0) return -1;
    layer.Id = Guid.NewGuid();
    _layers.Add(layer);
    return _layers.Count - 1;
  }

  public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ViewTable : IEnumerable<RhinoView>
{
  readonly List<RhinoView> _views = new[] { "Top", "Front", "Right", "Perspective" }.Select(n => new RhinoView(n)).ToList();
  /// <summary>
  /// ActiveView stays null until something sets it, whereas Rhino's gives the view that currently
  /// has focus.
  /// </summary>
  public RhinoView ActiveView { get; set; }
  public bool Redraw() => true;   // nothing is drawn here
  public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
