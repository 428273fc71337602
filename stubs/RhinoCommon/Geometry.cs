// Stand-in for RhinoCommon: points, vectors, planes, transforms, boxes and lines, computed for real.
using System;

namespace Rhino.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        internal static Point3d Unset => new Point3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
        /// <summary>
        /// Only X is compared with the unset value, and the coordinates are summed before the NaN
        /// and infinity tests. So a point whose Y or Z is unset counts as valid, and three finite
        /// coordinates near 1e308 count as invalid because their sum overflows. RhinoCommon checks
        /// each coordinate on its own.
        /// </summary>
        public bool IsValid => !double.IsNaN(X + Y + Z) && !double.IsInfinity(X + Y + Z) && X > -1e300;

        public double DistanceTo(Point3d other) => (this - other).Length;

        public void Transform(Transform xform)
        {
            double w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
            double x = xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03;
            double y = xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13;
            double z = xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23;
            if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            X = x; Y = y; Z = z;
        }

        public static Point3d Add(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d Add(Point3d a, Vector3d b) => a + b;
        public static Point3d Subtract(Point3d a, Vector3d b) => a - b;
        public static Point3d Divide(Point3d a, double d) => new Point3d(a.X / d, a.Y / d, a.Z / d);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        internal static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Scales to length 1; a zero vector is left as it is and false returned.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (l == 0) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public static Vector3d Add(Vector3d a, Vector3d b) => a + b;
        public static Vector3d Subtract(Vector3d a, Vector3d b) => a - b;
        public static Vector3d Multiply(Vector3d v, double d) => v * d;
        public static Vector3d Multiply(double d, Vector3d v) => v * d;
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
        public static Vector3d operator *(double d, Vector3d v) => v * d;
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
            : this(origin, Vector3d.CrossProduct(xDirection, yDirection)) { }

        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            Origin = origin;
            Normal = normal;
        }

        /// <summary>The plane a*x + b*y + c*z + d = 0, with its origin the point closest to the world origin.</summary>
        public Plane(double a, double b, double c, double d)
            : this(new Point3d(0, 0, 0) + new Vector3d(a, b, c) * (-d / (a * a + b * b + c * c)), new Vector3d(a, b, c)) { }

        public Point3d Origin { get; }
        public Vector3d Normal { get; }
        public double OriginX => Origin.X;
        public double OriginY => Origin.Y;
        public double OriginZ => Origin.Z;

        public Point3d ClosestPoint(Point3d p) => p - Normal * ((p - Origin) * Normal);
    }

    public struct Transform
    {
        public double M00 { get; private set; } public double M01 { get; private set; } public double M02 { get; private set; } public double M03 { get; private set; }
        public double M10 { get; private set; } public double M11 { get; private set; } public double M12 { get; private set; } public double M13 { get; private set; }
        public double M20 { get; private set; } public double M21 { get; private set; } public double M22 { get; private set; } public double M23 { get; private set; }
        public double M30 { get; private set; } public double M31 { get; private set; } public double M32 { get; private set; } public double M33 { get; private set; }

        public double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
                }
                throw new IndexOutOfRangeException();
            }
            // This setter is internal in the stub, while RhinoCommon lets callers set a
            // Transform's entries through this indexer.
            internal set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        internal static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            return r;
        }

        /// <summary>Gauss-Jordan inversion with partial pivoting.</summary>
        internal bool TryGetInverse(out Transform inverse)
        {
            double[,] a = new double[4, 8];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) { a[i, j] = this[i, j]; a[i, j + 4] = i == j ? 1 : 0; }
            inverse = Identity;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-300) return false;
                for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                double d = a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
            }
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) inverse[i, j] = a[i, j + 4];
            return true;
        }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        internal static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
        public Point3d Min { get; private set; }
        internal Point3d Max { get; private set; }
        internal bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => Point3d.Divide(Point3d.Add(Min, Max), 2);
        internal Vector3d Diagonal => Max - Min;

        internal Point3d[] GetCorners()
        {
            var c = new Point3d[8];
            for (int i = 0; i < 8; i++)
                c[i] = new Point3d((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
            return c;
        }

        internal void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Line(Point3d start, Vector3d direction, double length)
        {
            direction.Unitize();
            From = start;
            To = start + direction * length;
        }

        internal Point3d From { get; set; }
        internal Point3d To { get; set; }
        internal Vector3d Direction => To - From;

        public Point3d PointAt(double t) => From + Direction * t;

        internal double ClosestParameter(Point3d p)
        {
            double l2 = Direction * Direction;
            return l2 == 0 ? 0 : ((p - From) * Direction) / l2;
        }

        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }

        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);

        public bool Transform(Transform xform)
        {
            Point3d a = From, b = To;
            a.Transform(xform);
            b.Transform(xform);
            From = a; To = b;
            return true;
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Parameter on the line where it meets the plane; false when the line runs parallel to it.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            double denominator = line.Direction * plane.Normal;
            if (Math.Abs(denominator) < 1e-12)
            {
                lineParameter = 0;
                return false;
            }
            lineParameter = ((plane.Origin - line.From) * plane.Normal) / denominator;
            return true;
        }
    }
}
