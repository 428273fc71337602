// Stand-in for the Revit API (Autodesk.Revit.DB): geometry computes for real, a document keeps its elements in a list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ();
        public static readonly XYZ BasisX = new XYZ(1, 0, 0), BasisZ = new XYZ(0, 0, 1);
        internal static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator *(double d, XYZ a) => a * d;
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        private double length => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ o) => (this - o).length;
        public XYZ Normalize() => length == 0 ? this : this / length;
        public XYZ Negate() => this * -1;
    }

    public class Transform
    {
        public Transform(Transform t) { BasisX = t.BasisX; BasisY = t.BasisY; BasisZ = t.BasisZ; Origin = t.Origin; }
        private Transform() { }
        public static Transform Identity => new Transform { BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ, Origin = XYZ.Zero };
        internal static Transform CreateTranslation(XYZ v) { Transform t = Identity; t.Origin = v; return t; }
        internal static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ a = axis.Normalize();
            Func<XYZ, XYZ> rot = v => v * Math.Cos(angle) + a.CrossProduct(v) * Math.Sin(angle) + a * (a.DotProduct(v) * (1 - Math.Cos(angle)));
            Transform t = new Transform { BasisX = rot(XYZ.BasisX), BasisY = rot(XYZ.BasisY), BasisZ = rot(XYZ.BasisZ) };
            t.Origin = point - t.OfVector(point);
            return t;
        }
        public XYZ BasisX { get; private set; }
        public XYZ BasisY { get; private set; }
        public XYZ BasisZ { get; private set; }
        public XYZ Origin { get; private set; }
        internal XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => OfVector(p) + Origin;
        internal Transform Multiply(Transform r) => new Transform { BasisX = OfVector(r.BasisX), BasisY = OfVector(r.BasisY), BasisZ = OfVector(r.BasisZ), Origin = OfPoint(r.Origin) };
        public bool AlmostEqual(Transform t) => BasisX.DistanceTo(t.BasisX) < 1e-9 && BasisY.DistanceTo(t.BasisY) < 1e-9 && BasisZ.DistanceTo(t.BasisZ) < 1e-9 && Origin.DistanceTo(t.Origin) < 1e-9;
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public Outline(Outline o) : this(o.MinimumPoint, o.MaximumPoint) { }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public double GetDiagonalLength() => MinimumPoint.DistanceTo(MaximumPoint);
        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Plane
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane { Normal = normal.Normalize(), Origin = origin };
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        private XYZ p0, p1;
        public static Line CreateBound(XYZ a, XYZ b) => new Line { p0 = a, p1 = b };
        public override XYZ GetEndPoint(int index) => index == 0 ? p0 : p1;
        internal XYZ Direction => (p1 - p0).Normalize();
    }

    public class ForgeTypeId
    {
        internal ForgeTypeId() { }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId();
        public static ForgeTypeId Feet { get; } = new ForgeTypeId();
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId();
    }

    /// <summary>Internal units are feet; 1 ft = 0.3048 m.</summary>
    public static class UnitUtils
    {
        /// <summary>
        /// Only Meters and Feet are known here and any other unit throws ArgumentException, while
        /// Revit converts every length unit; for example, 10 internal feet converted to meters
        /// gives 10 × 0.3048 = 3.048.
        /// </summary>
        private static double unitsPerFoot(ForgeTypeId unit) => unit == UnitTypeId.Meters ? 0.3048 : unit == UnitTypeId.Feet ? 1.0 : throw new ArgumentException("unit");
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * unitsPerFoot(unit);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / unitsPerFoot(unit);
    }

    public class ElementId : IEquatable<ElementId>
    {
        private readonly long value;
        internal ElementId(long id) { value = id; }
        public bool Equals(ElementId o) => o != null && o.value == value;
        public override bool Equals(object o) => Equals(o as ElementId);
        public override int GetHashCode() => value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => value.ToString();
    }

    public class Element
    {
        public ElementId Id { get; internal set; }
        internal Document Document { get; set; }
        public string Name { get; internal set; } = "";
        /// <summary>Host side: where the user placed the element.</summary>
        public Location Location { get; set; }
    }

    public class Location { }
    public class LocationPoint : Location { public LocationPoint(XYZ p) { Point = p; } public XYZ Point { get; } }
    public class LocationCurve : Location { public LocationCurve(Curve c) { Curve = c; } public Curve Curve { get; } }

    public class ProjectInformation : Element { }

    public class ElementSet { }

    /// <summary>Holds its elements in a list; changes need a started transaction.</summary>
    public class Document
    {
        private readonly List<Element> elements = new List<Element>();
        private long nextId = 1;
        public Document()
        {
            IsModifiable = true;
            ProjectInformation = Add(new ProjectInformation());
            IsModifiable = false;
        }
        /// <summary>
        /// Stays true even after Close, unlike Revit, where a closed document reports false.
        /// </summary>
        public bool IsValidObject => true;
        internal bool IsModifiable { get; set; }
        public ProjectInformation ProjectInformation { get; }
        internal IEnumerable<Element> Elements => elements.ToList();
        internal T Add<T>(T e) where T : Element
        {
            checkModifiable();
            e.Id = new ElementId(nextId++);
            e.Document = this;
            elements.Add(e);
            return e;
        }
        public Element GetElement(ElementId id) => elements.FirstOrDefault(e => e.Id == id);
        /// <summary>Deleting a point cloud type deletes its instances; their access is freed.</summary>
        public void Delete(ElementId id)
        {
            checkModifiable();
            // Delete returns nothing here, unlike Revit, which returns the ids of all deleted
            // elements.
            List<Element> gone = elements.Where(e => e.Id == id || (e is PointCloudInstance i && i.GetTypeId() == id)).ToList();
            foreach (Element e in gone)
            {
                elements.Remove(e);
                e.Document = null;
                (e as PointCloudInstance)?.Access?.Free();
            }
        }
        /// <summary>Host side: closing the document frees the access of each of its point cloud instances.</summary>
        public void Close()
        {
            foreach (PointCloudInstance i in elements.OfType<PointCloudInstance>()) i.Access?.Free();
        }
        internal void checkModifiable()
        {
            if (!IsModifiable) throw new InvalidOperationException("Modifying the document outside a transaction.");
        }
    }

    public class Transaction
    {
        private readonly Document doc;
        public Transaction(Document document, string name) { doc = document; }
        /// <summary>
        /// Start and Commit only switch IsModifiable and return nothing, and the name is ignored.
        /// In Revit both return a TransactionStatus, starting a second transaction while one is
        /// open throws, and an uncommitted transaction rolls back on dispose; none of this happens
        /// here.
        /// </summary>
        public void Start() => doc.IsModifiable = true;
        public void Commit() => doc.IsModifiable = false;
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> items;
        /// <summary>
        /// Enumerating with no filter applied gives every element here, unlike Revit, which throws
        /// until a filter such as OfClass is applied.
        /// </summary>
        public FilteredElementCollector(Document document) { items = document.Elements; }
        public FilteredElementCollector OfClass(Type type) { items = items.Where(type.IsInstanceOfType).ToList(); return this; }
        public IList<Element> ToElements() => items.ToList();
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DataStorage : Element
    {
        private readonly Dictionary<Guid, ExtensibleStorage.Entity> entities = new Dictionary<Guid, ExtensibleStorage.Entity>();
        public static DataStorage Create(Document document) => document.Add(new DataStorage());
        public void SetEntity(ExtensibleStorage.Entity entity)
        {
            Document.checkModifiable();
            entities[entity.Schema.GUID] = entity.copy();
        }
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
            entities.TryGetValue(schema.GUID, out ExtensibleStorage.Entity e) ? e.copy() : new ExtensibleStorage.Entity();
    }

    public class View : Element { }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        private ViewOrientation3D orientation = new ViewOrientation3D(new XYZ(-10, -10, 10), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());
        public static View3D CreateIsometric(Document document, string name) => document.Add(new View3D { Name = name });
        public ViewOrientation3D GetOrientation() => orientation;
        public void SetOrientation(ViewOrientation3D o) { Document.checkModifiable(); orientation = o; }
        /// <summary>
        /// Here IsSectionBoxActive can only be turned on through SetSectionBox, unlike Revit, where
        /// the property has a public setter.
        /// </summary>
        public bool IsSectionBoxActive { get; private set; }
        public BoundingBoxXYZ GetSectionBox() => sectionBox;
        /// <summary>Host side: the section box the user draws.</summary>
        public void SetSectionBox(BoundingBoxXYZ box) { Document.checkModifiable(); sectionBox = box; IsSectionBoxActive = true; }
        private BoundingBoxXYZ sectionBox = new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId id, XYZ translation) => transformElement(document, id, Transform.CreateTranslation(translation));
        public static void RotateElement(Document document, ElementId id, Line axis, double angle) =>
            transformElement(document, id, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0)));
        private static void transformElement(Document document, ElementId id, Transform t)
        {
            document.checkModifiable();
            // Only a point cloud instance is moved or rotated here. Any other element, or an id
            // with no element, is left unchanged without error, and no Location is updated, unlike
            // Revit, which moves any movable element.
            if (document.GetElement(id) is PointCloudInstance i) i.transform = t.Multiply(i.GetTransform());
        }
    }

    public class PointCloudType : Element
    {
        public string EngineIdentifier { get; private set; }
        public static PointCloudType Create(Document document, string engineIdentifier, string typeIdentifier)
        {
            if (PointClouds.PointCloudEngineRegistry.GetEngine(engineIdentifier) == null) throw new ArgumentException("No point cloud engine registered as " + engineIdentifier);
            return document.Add(new PointCloudType { EngineIdentifier = engineIdentifier, Name = typeIdentifier });
        }
    }

    /// <summary>Creating an instance opens its type's cloud through the registered engine.</summary>
    public class PointCloudInstance : Element
    {
        private ElementId typeId;
        internal Transform transform;
        internal PointClouds.IPointCloudAccess Access { get; private set; }
        public static PointCloudInstance Create(Document document, ElementId typeId, Transform transform)
        {
            PointCloudType type = (PointCloudType)document.GetElement(typeId);
            PointCloudInstance i = document.Add(new PointCloudInstance { typeId = typeId, transform = new Transform(transform), Name = type.Name });
            i.Access = PointClouds.PointCloudEngineRegistry.GetEngine(type.EngineIdentifier).CreatePointCloudAccess(type.Name);
            return i;
        }
        public ElementId GetTypeId() => typeId;
        public Transform GetTransform() => new Transform(transform);
    }

    public struct Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public class ColorWithTransparency
    {
        /// <summary>
        /// The color values are discarded here, unlike Revit, whose ColorWithTransparency keeps
        /// them for GetRed, GetGreen, GetBlue and GetTransparency.
        /// </summary>
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency) { }
    }

    public enum DisplayStyle { Wireframe }
}
