/*
 * Describes a plane by its origin, its normal and two unit axes lying in the plane, so plane
 * coordinates (u, v) can be turned back into 3D points.
 */
namespace AllaRo.sdk
{
    public class SimplePlane
    {
        private SimpleVector origin;
        private SimpleVector normal;
        private SimpleVector xAxis;
        private SimpleVector yAxis;

        /// <summary>
        /// Crossing the normal with Z or Y, whichever result is longer, avoids a near-zero axis.
        /// For normal (0,0,1) the Z cross is zero, so the Y cross (-1,0,0) is used. origin and
        /// normal are kept by reference.
        /// </summary>
        public SimplePlane(SimpleVector origin, SimpleVector normal)
        {
            this.origin = origin;
            this.normal = normal;

            SimpleVector possibleXAxis = normal.cross(new SimpleVector(0.0, 0.0, 1.0));
            SimpleVector possibleYAxis = normal.cross(new SimpleVector(0.0, 1.0, 0.0));

            if (possibleXAxis.length() > possibleYAxis.length())
            {
                xAxis = possibleXAxis;
            }

            else
            {
                xAxis = possibleYAxis;
            }

            xAxis.normalize();
            yAxis = xAxis.cross(normal);
            yAxis.normalize();
        }

        public double distanceFromPlane(SimpleVector point)
        {
            // Normalizes the stored normal in place, which is the caller's own object.
            normal.normalize();
            SimpleVector pointMinusOrigin = new SimpleVector(point.X - origin.X, point.Y - origin.Y, point.Z - origin.Z);
            double distance = pointMinusOrigin.X * normal.X + pointMinusOrigin.Y * normal.Y + pointMinusOrigin.Z * normal.Z;

            return distance;
        }

        public SimpleVector pointAt(double u, double v)
        {
            return new SimpleVector(
                origin.X + u * xAxis.X + v * yAxis.X,
                origin.Y + u * xAxis.Y + v * yAxis.Y,
                origin.Z + u * xAxis.Z + v * yAxis.Z
                );
        }
    }
}
