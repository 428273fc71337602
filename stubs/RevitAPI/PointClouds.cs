// Stand-in for the Revit API (Autodesk.Revit.DB.PointClouds): engine registry, access interfaces and a plane filter that tests for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.PointClouds
{
    public struct CloudPoint
    {
        public float X;
        public float Y;
        public float Z;
        public int Color;
        public CloudPoint(double x, double y, double z, int color) { X = (float)x; Y = (float)y; Z = (float)z; Color = color; }
    }

    public enum PointCloudColorEncoding { ARGB }

    public interface IPointSetIterator
    {
        int ReadPoints(IntPtr buffer, int bufferSize);
        void Free();
    }

    public interface IPointCloudAccess
    {
        string GetName();
        PointCloudColorEncoding GetColorEncoding();
        IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, ElementId viewId);
        IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, double density, ElementId viewId);
        Outline GetExtent();
        XYZ GetOffset();
        double GetUnitsToFeetConversionFactor();
        int ReadPoints(PointCloudFilter rFilter, ElementId viewId, IntPtr buffer, int nBufferSize);
        void Free();
    }

    public interface IPointCloudEngine
    {
        IPointCloudAccess CreatePointCloudAccess(string identifier);
        void Free();
    }

    public static class PointCloudEngineRegistry
    {
        private static readonly Dictionary<string, IPointCloudEngine> engines = new Dictionary<string, IPointCloudEngine>();
        /// <summary>
        /// isFileBased is ignored here, unlike Revit, which uses it to mark engines whose
        /// identifier is a file extension; registering the same identifier again replaces the
        /// earlier engine.
        /// </summary>
        public static void RegisterPointCloudEngine(string identifier, IPointCloudEngine engine, bool isFileBased) { lock (engines) engines[identifier] = engine; }
        internal static IPointCloudEngine GetEngine(string identifier) { lock (engines) return engines.TryGetValue(identifier, out IPointCloudEngine e) ? e : null; }
    }

    /// <summary>A point passes when it lies on the normal's side of every plane.</summary>
    public class PointCloudFilter
    {
        internal readonly List<Plane> planes;
        internal PointCloudFilter(IEnumerable<Plane> planes) { this.planes = planes.ToList(); }
        public PointCloudFilter Clone() => new PointCloudFilter(planes);
        public bool TestPoint(XYZ p) => planes.All(pl => (p - pl.Origin).DotProduct(pl.Normal) >= 0);
        /// <summary>-1 when the cell is wholly outside, 1 when wholly inside, 0 when it crosses a plane.</summary>
        public int TestCell(XYZ min, XYZ max)
        {
            bool inside = true;
            foreach (Plane pl in planes)
            {
                int n = corners(min, max).Count(c => (c - pl.Origin).DotProduct(pl.Normal) >= 0);
                if (n == 0) return -1;
                inside &= n == 8;
            }
            return inside ? 1 : 0;
        }
        /// <summary>
        /// Does nothing here, unlike Revit, where it readies the filter for one cell so later
        /// TestPoint calls can skip work; TestPoint here always checks every plane, so calling this
        /// changes no result.
        /// </summary>
        public void PrepareForCell(XYZ min, XYZ max, int numTests) { }
        internal static IEnumerable<XYZ> corners(XYZ a, XYZ b)
        {
            for (int i = 0; i < 8; i++) yield return new XYZ((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z);
        }
    }

    public static class PointCloudFilterFactory
    {
        public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes) => new PointCloudFilter(planes);
    }

    public static class PointCloudFilterUtils
    {
        /// <summary>The box of what the filter keeps of the outline, cut plane by plane (corners inside and edge crossings).</summary>
        public static Outline GetFilteredOutline(PointCloudFilter filter, Outline outline)
        {
            XYZ min = outline.MinimumPoint, max = outline.MaximumPoint;
            foreach (Plane pl in filter.planes)
            {
                List<XYZ> c = PointCloudFilter.corners(min, max).ToList();
                Func<XYZ, double> d = p => (p - pl.Origin).DotProduct(pl.Normal);
                List<XYZ> kept = c.Where(p => d(p) >= 0).ToList();
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                        if ((i & bit) == 0 && (d(c[i]) < 0) != (d(c[i | bit]) < 0))
                            kept.Add(c[i] + (c[i | bit] - c[i]) * (d(c[i]) / (d(c[i]) - d(c[i | bit]))));
                if (kept.Count == 0) return new Outline(outline.MaximumPoint, outline.MinimumPoint);
                Outline o = new Outline(kept[0], kept[0]);
                kept.ForEach(o.AddPoint);
                min = o.MinimumPoint;
                max = o.MaximumPoint;
            }
            return new Outline(min, max);
        }
    }
}
