// Stand-in for RhinoCommon: the document with its object, view and named construction plane tables, the application and units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { Millimeters = 2, Meters = 4 }

    public static class RhinoMath
    {
        private static double meters(UnitSystem u) => u == UnitSystem.Millimeters ? 0.001 : 1;

        /// <summary>The factor that turns a length in one unit into the other, e.g. metres to millimetres gives 1000.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => meters(from) / meters(to);
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc document) { Document = document; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        public DocumentOpenEventArgs(RhinoDoc document) : base(document) { }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        public DocumentSaveEventArgs(RhinoDoc document) : base(document) { }
    }

    /// <summary>A document holds its objects, views and named construction planes in lists. Its static events are raised by the host's part.</summary>
    public class RhinoDoc
    {
        private static uint serials;
        private static uint undoSerials;
        private uint undoRecord;

        public RhinoDoc()
        {
            RuntimeSerialNumber = ++serials;
            Objects = new ObjectTable();
            Views = new ViewTable(this);
        }

        /// <summary>The document the host opened last.</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>
        /// The template file name is ignored and the new document starts empty, unlike RhinoCommon,
        /// which builds the new document from that template file.
        /// </summary>
        public static RhinoDoc Create(string modelTemplateFileName) => new RhinoDoc();

        internal uint RuntimeSerialNumber { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public ObjectTable Objects { get; }
        public ViewTable Views { get; }
        public NamedConstructionPlaneTable NamedConstructionPlanes { get; } = new NamedConstructionPlaneTable();
        public bool UndoRecordingEnabled { get; set; } = true;

        public uint BeginUndoRecord(string description) => undoRecord = ++undoSerials;

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            bool open = undoRecord != 0 && undoRecord == undoRecordSerialNumber;
            undoRecord = 0;
            return open;
        }

        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocumentInitialViewUpdate;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;

        // Host's part: raise the document events.
        public static void RaiseNewDocument(RhinoDoc doc) => NewDocument?.Invoke(null, new DocumentEventArgs(doc));
        public static void RaiseAddRhinoObject() => AddRhinoObject?.Invoke(null, new RhinoObjectEventArgs());
    }

    public static class RhinoApp
    {
        public static event EventHandler AppSettingsChanged;
        public static event EventHandler Initialized;
        public static event EventHandler Closing;

        // Host's part: raise the application events.
        public static void RaiseInitialized() => Initialized?.Invoke(null, EventArgs.Empty);
        public static void RaiseClosing() => Closing?.Invoke(null, EventArgs.Empty);

        /// <summary>
        /// Does nothing in this stub, unlike Rhino, which moves keyboard focus to its main window.
        /// </summary>
        public static void SetFocusToMainWindow() { }

        /// <summary>Nothing is drawn or queued here, so there is nothing to wait for.</summary>
        public static void Wait() { }

        /// <summary>
        /// Writes to the process console, while Rhino writes the message to its command history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint { Point = 1, PointSet = 2, Curve = 4, Surface = 8, Mesh = 32, ClipPlane = 0x20000000, AnyObject = 0xFFFFFFFF }

    public enum CoordinateSystem { World = 0, Camera = 1, Clip = 2, Screen = 3 }

    public class RhinoObject
    {
        public RhinoObject(GeometryBase geometry) { Geometry = geometry; }
        internal Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        internal bool IsSelected { get; set; }
        internal bool IsLocked { get; set; }

        /// <summary>
        /// The mesh type is ignored, and only an object whose geometry is itself a Mesh yields one;
        /// RhinoCommon also returns the render or analysis meshes already made for surfaces and
        /// breps.
        /// </summary>
        public Mesh[] GetMeshes(MeshType meshType) => Geometry is Mesh m ? new[] { m } : new Mesh[0];
    }

    public class ClippingPlaneObject : RhinoObject
    {
        public ClippingPlaneObject(ClippingPlaneSurface surface) : base(surface) { }
        public ClippingPlaneSurface ClippingPlaneGeometry => (ClippingPlaneSurface)Geometry;
    }

    public class ObjRef
    {
        private readonly RhinoObject obj;
        private readonly Point3d selectionPoint = Point3d.Unset;

        public ObjRef(RhinoObject rhinoObject) { obj = rhinoObject; }
        public ObjRef(RhinoObject rhinoObject, Point3d selectionPoint) { obj = rhinoObject; this.selectionPoint = selectionPoint; }

        public Guid ObjectId => obj.Id;
        internal GeometryBase Geometry() => obj.Geometry;
        public Rhino.Geometry.Point Point() => obj.Geometry as Rhino.Geometry.Point;
        public Curve Curve() => obj.Geometry as Curve;
        public Point3d SelectionPoint() => selectionPoint;
    }

    public class ConstructionPlane
    {
        public ConstructionPlane(string name, Plane plane) { Name = name; Plane = plane; }
        public string Name { get; }
        public Plane Plane { get; }
    }

    public class RhinoObjectEventArgs : EventArgs { }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs { }

    public class RhinoTransformObjectsEventArgs : EventArgs { }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> objects = new List<RhinoObject>();

        private Guid add(RhinoObject obj)
        {
            objects.Add(obj);
            return obj.Id;
        }

        public Guid AddPoint(Point3d point) => add(new RhinoObject(new Rhino.Geometry.Point(point)));
        public Guid AddPoint(double x, double y, double z) => AddPoint(new Point3d(x, y, z));
        public Guid AddPointCloud(PointCloud cloud) => add(new RhinoObject(cloud));
        public Guid AddCurve(Curve curve) => add(new RhinoObject(curve));
        public Guid AddMesh(Mesh mesh) => add(new RhinoObject(mesh));

        public RhinoObject Find(Guid id) => objects.FirstOrDefault(o => o.Id == id);

        public ClippingPlaneObject[] FindClippingPlanesForViewport(RhinoViewport viewport) =>
            objects.OfType<ClippingPlaneObject>().Where(c => c.ClippingPlaneGeometry.ViewportIds.Contains(viewport.Id)).ToArray();

        public bool Select(Guid id)
        {
            RhinoObject obj = Find(id);
            if (obj == null || obj.IsLocked) return false;
            obj.IsSelected = true;
            return true;
        }

        public int UnselectAll()
        {
            int n = objects.Count(o => o.IsSelected);
            objects.ForEach(o => o.IsSelected = false);
            return n;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => objects.Where(o => o.IsSelected).ToList();

        public bool Lock(Guid id, bool ignoreLayerMode) => setLock(id, true);
        public bool Unlock(Guid id, bool ignoreLayerMode) => setLock(id, false);

        private bool setLock(Guid id, bool locked)
        {
            RhinoObject obj = Find(id);
            if (obj == null) return false;
            obj.IsLocked = locked;
            if (locked) obj.IsSelected = false;
            return true;
        }

        /// <summary>Locked objects stay.</summary>
        public bool Delete(Guid id, bool quiet)
        {
            RhinoObject obj = Find(id);
            return obj != null && !obj.IsLocked && objects.Remove(obj);
        }

        public IEnumerator<RhinoObject> GetEnumerator() => objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly List<RhinoView> views = new List<RhinoView>();

        private readonly RhinoDoc document;

        internal ViewTable(RhinoDoc doc) { document = doc; }

        public RhinoView ActiveView { get; set; }

        /// <summary>Opens a view looking along the given standard direction; the first one opened becomes active.</summary>
        public RhinoView Add(string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            var view = new RhinoView(document, title, projection, position.Size);
            views.Add(view);
            if (ActiveView == null) ActiveView = view;
            return view;
        }

        public void Redraw()
        {
            foreach (RhinoView v in views) v.Redraw();
        }

        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) =>
            includeStandardViews ? views.ToArray() : new RhinoView[0];

        public IEnumerator<RhinoView> GetEnumerator() => views.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NamedConstructionPlaneTable
    {
        private readonly List<ConstructionPlane> planes = new List<ConstructionPlane>();
        public ConstructionPlane this[int index] => planes[index];

        public int Add(string name, Plane plane)
        {
            planes.Add(new ConstructionPlane(name, plane));
            return planes.Count - 1;
        }
    }
}
