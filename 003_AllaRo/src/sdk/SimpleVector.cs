/*
 * A mutable 3D vector of doubles. add, divide, multiply and cross return new vectors, while
 * normalize rescales the instance itself.
 */
using System;

namespace AllaRo.sdk
{
    public class SimpleVector
    {
        public double X;
        public double Y;
        public double Z;

        public SimpleVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public SimpleVector add(SimpleVector v1)
        {
            return new SimpleVector(X + v1.X, Y + v1.Y, Z + v1.Z);
        }

        public double distanceTo(SimpleVector v1)
        {
            double distance = (v1.X - X) * (v1.X - X) + (v1.Y - Y) * (v1.Y - Y) + (v1.Z - Z) * (v1.Z - Z);

            return Math.Sqrt(distance);
        }

        /// <summary>
        /// Dividing by zero follows double arithmetic and gives infinities or NaN instead of
        /// throwing.
        /// </summary>
        public SimpleVector divide(double val)
        {
            return new SimpleVector(X / val, Y / val, Z / val);
        }

        public SimpleVector multiply(double val)
        {
            return new SimpleVector(X * val, Y * val, Z * val);
        }

        /// <summary>
        /// A zero-length vector is left unchanged rather than divided by zero. A length of exactly
        /// 1.0 is skipped as already unit.
        /// </summary>
        public void normalize()
        {
            double length = this.length();
            if (length != 0.0 && length != 1.0)
            {
                X = X / length;
                Y = Y / length;
                Z = Z / length;
            }
        }

        /// <summary>
        /// Right-handed, for example (1,0,0) × (0,1,0) = (0,0,1).
        /// </summary>
        public SimpleVector cross(SimpleVector other)
        {
            return new SimpleVector(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        }

        public double length()
        {
            return Math.Sqrt((X * X) + (Y * Y) + (Z * Z));
        }
    }
}
