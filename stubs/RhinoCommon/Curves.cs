// Stand-in for RhinoCommon: curves, points, point clouds, meshes and plane surfaces, computed for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract ObjectType ObjectType { get; }
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; }
        public override ObjectType ObjectType => ObjectType.Point;
    }

    public class PointCloud : GeometryBase
    {
        private readonly List<Point3d> points = new List<Point3d>();
        private readonly List<Color> colors = new List<Color>();
        public override ObjectType ObjectType => ObjectType.PointSet;

        public void Add(Point3d point, Color color)
        {
            points.Add(point);
            colors.Add(color);
        }

        public Point3d[] GetPoints() => points.ToArray();
        public Color[] GetColors() => colors.ToArray();
    }

    /// <summary>A curve made of straight spans through its points; parameter i + f lies f along span i.</summary>
    public abstract class Curve : GeometryBase
    {
        protected readonly List<Point3d> points;

        protected Curve(IEnumerable<Point3d> points) { this.points = new List<Point3d>(points); }

        public override ObjectType ObjectType => ObjectType.Curve;
        public Point3d PointAtStart => points[0];
        public Point3d PointAtEnd => points[points.Count - 1];
        public bool IsClosed => points.Count > 2 && PointAtStart.DistanceTo(PointAtEnd) < 1e-9;
        private int SpanCount => points.Count - 1;

        private Line span(double t, out double f)
        {
            int i = Math.Max(0, Math.Min(SpanCount - 1, (int)Math.Floor(t)));
            f = t - i;
            return new Line(points[i], points[i + 1]);
        }

        private Point3d PointAt(double t) => span(t, out double f).PointAt(f);

        private Vector3d TangentAt(double t)
        {
            Vector3d d = span(t, out double f).Direction;
            d.Unitize();
            return d;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = 0;
            double best = double.MaxValue;
            for (int i = 0; i < SpanCount; i++)
            {
                Line l = new Line(points[i], points[i + 1]);
                double f = Math.Max(0, Math.Min(1, l.ClosestParameter(testPoint)));
                double d = l.PointAt(f).DistanceTo(testPoint);
                if (d < best)
                {
                    best = d;
                    t = i + f;
                }
            }
            return SpanCount > 0;
        }

        /// <summary>A plane at the point on the curve whose normal is the curve's tangent there.</summary>
        public bool PerpendicularFrameAt(double t, out Plane plane)
        {
            // The plane's X and Y axes come from the Plane constructor alone here, unlike Rhino,
            // which turns perpendicular frames as little as possible from one parameter to the
            // next along the curve.
            plane = new Plane(PointAt(t), TangentAt(t));
            return SpanCount > 0;
        }

        /// <summary>Chains curves whose ends meet (either way round) into as few curves as possible.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
        {
            const double tolerance = 1e-6;
            var open = inputCurves.Where(c => c != null && c.points.Count > 0).Select(c => new List<Point3d>(c.points)).ToList();
            var joined = new List<Curve>();
            while (open.Count > 0)
            {
                List<Point3d> chain = open[0];
                open.RemoveAt(0);
                bool grown = true;
                while (grown)
                {
                    grown = false;
                    for (int i = 0; i < open.Count; i++)
                    {
                        List<Point3d> o = open[i];
                        if (chain[chain.Count - 1].DistanceTo(o[o.Count - 1]) < tolerance || chain[0].DistanceTo(o[0]) < tolerance)
                        {
                            o.Reverse();
                        }
                        if (chain[chain.Count - 1].DistanceTo(o[0]) < tolerance)
                        {
                            chain.AddRange(o.Skip(1));
                        }
                        else if (chain[0].DistanceTo(o[o.Count - 1]) < tolerance)
                        {
                            chain.InsertRange(0, o.Take(o.Count - 1));
                        }
                        else
                        {
                            continue;
                        }
                        open.RemoveAt(i);
                        grown = true;
                        break;
                    }
                }
                joined.Add(new PolylineCurve(chain));
            }
            return joined.ToArray();
        }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
        public int PointCount => points.Count;
        public Point3d Point(int index) => points[index];
    }

    public class PlaneSurface : GeometryBase
    {
        public PlaneSurface(Plane plane) { Plane = plane; }
        public Plane Plane { get; }
        public override ObjectType ObjectType => ObjectType.Surface;
    }

    public class ClippingPlaneSurface : PlaneSurface
    {
        public ClippingPlaneSurface(Plane plane) : base(plane) { }
        internal List<Guid> ViewportIds { get; } = new List<Guid>();
        public override ObjectType ObjectType => ObjectType.ClipPlane;
    }

    public enum MeshType { Any = 4 }

    public struct MeshFace
    {
        internal MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        internal int D { get; }
        internal bool IsQuad => C != D;
    }

    public class Mesh : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Mesh;
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
    }

    public class MeshVertexList
    {
        private readonly List<Point3d> vertices = new List<Point3d>();

        public int Add(double x, double y, double z)
        {
            vertices.Add(new Point3d(x, y, z));
            return vertices.Count - 1;
        }

        public Point3d[] ToPoint3dArray() => vertices.ToArray();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly List<MeshFace> faces = new List<MeshFace>();
        public int Count => faces.Count;

        public int AddFace(int a, int b, int c, int d)
        {
            faces.Add(new MeshFace(a, b, c, d));
            return faces.Count - 1;
        }

        /// <summary>Splits each quad A,B,C,D into A,B,C and A,C,D.</summary>
        public bool ConvertQuadsToTriangles()
        {
            bool any = false;
            for (int i = faces.Count - 1; i >= 0; i--)
            {
                MeshFace f = faces[i];
                if (f.IsQuad)
                {
                    faces[i] = new MeshFace(f.A, f.B, f.C, f.C);
                    faces.Insert(i + 1, new MeshFace(f.A, f.C, f.D, f.D));
                    any = true;
                }
            }
            return any;
        }

        public IEnumerator<MeshFace> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
