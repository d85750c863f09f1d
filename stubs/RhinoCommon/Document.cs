// Stand-in for RhinoCommon's document: RhinoDoc, its object, view and layer tables, and the document
// objects (Rhino.DocObjects), on Rhino3dm's geometry, attributes and layers.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino
{
  public class DocumentOpenEventArgs : EventArgs
  {
    internal DocumentOpenEventArgs(RhinoDoc document, string fileName) { Document = document; FileName = fileName; }
    public RhinoDoc Document { get; }
    public string FileName { get; }
  }

  public sealed class RhinoDoc
  {
    private static uint _lastSerial;
    private static readonly List<RhinoDoc> _docs = new();

    internal RhinoDoc()
    {
      RuntimeSerialNumber = ++_lastSerial;
      Objects = new ObjectTable(this);
      Views = new ViewTable(this);
      _docs.Add(this);
    }

    public static RhinoDoc? ActiveDoc { get; internal set; }

    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber) => _docs.Find(d => d.RuntimeSerialNumber == serialNumber);

    public uint RuntimeSerialNumber { get; }
    public ObjectTable Objects { get; }
    public ViewTable Views { get; }
    public LayerTable Layers { get; } = new();
    public Rhino.Render.RenderSettings RenderSettings { get; } = new();

    /// <summary>Asks the loaded import plug-ins in turn, as File > Import does.</summary>
    public bool Import(string filePath) => StandInHost.Import(this, filePath);

    public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
    public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;

    internal static void RaiseAddRhinoObject(RhinoObject obj) => AddRhinoObject?.Invoke(obj.Document, new RhinoObjectEventArgs(obj));
    internal static void RaiseEndOpenDocument(RhinoDoc doc, string fileName) => EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc, fileName));
    internal static void ClearEvents() { AddRhinoObject = null; EndOpenDocument = null; }
  }
}

namespace Rhino.DocObjects.Tables
{
  public sealed class ObjectTable : IEnumerable<RhinoObject>
  {
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = new();

    internal ObjectTable(RhinoDoc doc) { _doc = doc; }

    public void AddRhinoObject(Rhino.DocObjects.Custom.CustomMeshObject meshObject) => Add(meshObject, meshObject.Attributes, Guid.NewGuid(), true);

    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(new MeshObject(mesh), attributes, Guid.NewGuid(), true);

    public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes) => Add(new PointCloudObject(cloud), attributes, Guid.NewGuid(), true);

    public RhinoObject? FindId(Guid id) => _objects.Find(o => o.Id == id);

    /// <summary>The new object takes the old one's attributes and id.</summary>
    public bool Replace(ObjRef objref, RhinoObject newObject)
    {
      var old = objref.Object();
      if (old == null || old.IsDeleted || old.Document != _doc) return false;
      bool selected = old.IsSelected(false) > 0;
      Delete(old);
      Add(newObject, old.Attributes, old.Id, false);
      newObject.Select(selected);
      return true;
    }

    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
      if (obj.IsDeleted || obj.Document != _doc) return false;
      obj.Attributes = newAttributes;
      return true;
    }

    /// <summary>Adds a transformed duplicate of the object's own class and, when asked, deletes the original.</summary>
    public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal)
    {
      var old = objref.Object();
      if (old == null || old.IsDeleted) return Guid.Empty;
      var geometry = old.Geometry.Duplicate();
      geometry.Transform(xform);
      var duplicate = (RhinoObject)Activator.CreateInstance(old.GetType(), nonPublic: true)!;
      duplicate.SetGeometry(geometry);
      if (deleteOriginal) Delete(old);
      return Add(duplicate, old.Attributes, deleteOriginal ? old.Id : Guid.NewGuid(), true);
    }

    public bool Delete(RhinoObject obj, bool quiet)
    {
      if (obj.IsDeleted || obj.Document != _doc) return false;
      Delete(obj);
      return true;
    }

    /// <summary>
    /// Both flags are ignored here and every selected object is listed; Rhino leaves lights and
    /// grips out unless they are asked for.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
      _objects.Where(o => o.IsSelected(false) > 0).ToList();

    public int UnselectAll()
    {
      int count = 0;
      foreach (var o in _objects) if (o.IsSelected(false) > 0) { o.Select(false); count++; }
      return count;
    }

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private Guid Add(RhinoObject obj, ObjectAttributes attributes, Guid id, bool raise)
    {
      obj.Attributes = attributes;
      obj.Id = id;
      obj.Document = _doc;
      obj.IsDeleted = false;
      _objects.Add(obj);
      obj.AddedToDocument(_doc);
      if (raise) RhinoDoc.RaiseAddRhinoObject(obj);
      return id;
    }

    private void Delete(RhinoObject obj)
    {
      _objects.Remove(obj);
      obj.IsDeleted = true;
      obj.Select(false);
      obj.DeletedFromDocument(_doc);
    }
  }

  public sealed class ViewTable
  {
    internal ViewTable(RhinoDoc doc) { ActiveView = new RhinoView(doc); }

    /// <summary>The stand-in's one perspective view.</summary>
    public RhinoView ActiveView { get; }

    public void Redraw() => ActiveView.Redraw();
  }

  public sealed class LayerTable
  {
    private readonly List<Layer> _layers = new() { new Layer { Name = "Default" } };

    public int Count => _layers.Count;
    public Layer this[int index] => _layers[index];
  }
}

namespace Rhino.DocObjects
{
  public class RhinoObjectEventArgs : EventArgs
  {
    internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
    public RhinoObject TheObject { get; }
  }

  public class ObjRef
  {
    private readonly RhinoObject _object;
    public ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; }
    public RhinoObject Object() => _object;
  }

  public class RhinoObject
  {
    private static uint _lastSerial;
    private static readonly Dictionary<uint, RhinoObject> _bySerial = new();
    private GeometryBase? _geometry;
    private ObjectAttributes _attributes = new();
    private bool _selected;

    internal RhinoObject()
    {
      RuntimeSerialNumber = ++_lastSerial;
      _bySerial[RuntimeSerialNumber] = this;
    }

    public static RhinoObject? FromRuntimeSerialNumber(uint serialNumber) => _bySerial.GetValueOrDefault(serialNumber);

    public Guid Id { get; internal set; }
    public uint RuntimeSerialNumber { get; }
    public RhinoDoc? Document { get; internal set; }
    public bool IsDeleted { get; internal set; }
    public GeometryBase Geometry => _geometry!;
    public ObjectType ObjectType => _geometry?.ObjectType ?? ObjectType.None;

    public ObjectAttributes Attributes
    {
      get => _attributes;
      set => _attributes = value.Duplicate();
    }

    public bool Visible => _attributes.Visible;

    /// <summary>
    /// Gives true for every viewport in this stub, whereas Rhino answers false where the object's
    /// model or page space does not match the viewport.
    /// </summary>
    public bool IsActiveInViewport(RhinoViewport viewport) => true;

    /// <summary>
    /// Reports only 0 or 1 here and ignores checkSubObjects; Rhino also reports persistent
    /// selection and highlighting with other values.
    /// </summary>
    public int IsSelected(bool checkSubObjects) => _selected ? 1 : 0;

    /// <summary>
    /// Always sets the flag and returns 1 in this stub, even for Select(false) or a deleted object;
    /// Rhino returns 0 when the object ends up unselected or cannot be selected.
    /// </summary>
    public int Select(bool on)
    {
      _selected = on;
      return 1;
    }

    protected virtual void OnAddToDocument(RhinoDoc doc) { }
    protected virtual void OnDeleteFromDocument(RhinoDoc doc) { }

    /// <summary>
    /// The base draw here only draws point clouds, at a fixed point size of 2, so a mesh object
    /// draws nothing unless a subclass does; Rhino's base draws the object's own geometry of any
    /// kind.
    /// </summary>
    protected virtual void OnDraw(DrawEventArgs e)
    {
      if (_geometry is PointCloud cloud) e.Display.DrawPointCloud(cloud, 2);
    }

    internal void SetGeometry(GeometryBase geometry) => _geometry = geometry;
    internal void AddedToDocument(RhinoDoc doc) => OnAddToDocument(doc);
    internal void DeletedFromDocument(RhinoDoc doc) => OnDeleteFromDocument(doc);
    internal void Draw(DrawEventArgs e) => OnDraw(e);
  }

  public class MeshObject : RhinoObject
  {
    internal MeshObject() { }
    internal MeshObject(Mesh mesh) { SetGeometry(mesh); }
  }

  public class PointCloudObject : RhinoObject
  {
    internal PointCloudObject() { }
    internal PointCloudObject(PointCloud cloud) { SetGeometry(cloud); }
  }
}

namespace Rhino.DocObjects.Custom
{
  public abstract class CustomMeshObject : MeshObject
  {
    protected CustomMeshObject() { }
    protected CustomMeshObject(Mesh mesh) : base(mesh) { }
  }
}
