// Stand-in for RhinoCommon's Rhino.DocObjects (Rhino is not served here): only the members
// TopMod Rhino Link calls.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

[Flags]
public enum ObjectType : uint
{
  None = 0, Curve = 4, Surface = 8, Brep = 16, Mesh = 32,
  SubD = 0x40000, PolysrfFilter = 0x200000, Extrusion = 0x40000000,
}

public class ObjectAttributes
{
  Dictionary<string, string> _user = new();
  public int LayerIndex { get; set; }
  public string Name { get; set; }
  /// <summary>
  /// A null value is stored under the key here, whereas Rhino removes the key. GetUserString gives
  /// null either way.
  /// </summary>
  public bool SetUserString(string key, string value) { _user[key] = value; return true; }
  public string GetUserString(string key) => _user.GetValueOrDefault(key);
  public bool DeleteUserString(string key) => _user.Remove(key);

  public ObjectAttributes Duplicate()
  {
    var a = (ObjectAttributes)MemberwiseClone();
    a._user = new(_user);
    return a;
  }
}

public class RhinoObject
{
  internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
  {
    Document = doc; Id = id; Geometry = geometry; Attributes = attributes;
  }

  public RhinoDoc Document { get; }
  public Guid Id { get; }
  public GeometryBase Geometry { get; }
  public ObjectAttributes Attributes { get; }
  public bool IsDeleted { get; internal set; }
  internal bool Selected;
}

public class ObjRef
{
  readonly RhinoObject _object;
  internal ObjRef(RhinoObject o) => _object = o;
  public RhinoObject Object() => _object;
  public GeometryBase Geometry() => _object.Geometry;
}

public class Layer
{
  public string Name { get; set; }
  public Color Color { get; set; }
  public Guid ParentLayerId { get; set; }
  public Guid Id { get; internal set; }
  public string FullPath { get; internal set; }
}

public class RhinoObjectEventArgs : EventArgs
{
  internal RhinoObjectEventArgs(RhinoObject o) => TheObject = o;
  public RhinoObject TheObject { get; }
  public Guid ObjectId => TheObject.Id;
}

public class RhinoReplaceObjectEventArgs : EventArgs
{
  internal RhinoReplaceObjectEventArgs(RhinoObject old) => OldRhinoObject = old;
  public RhinoObject OldRhinoObject { get; }
}
