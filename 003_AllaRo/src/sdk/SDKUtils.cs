/*
 * Bridges managed code and the native engine. Strings become null-terminated wide-character bytes
 * and are read back from native pointers, with the character width chosen per platform: 4-byte
 * UTF-32 on Unix and 2-byte UTF-16 elsewhere. activateClipBox turns a Slice's origin, normal and
 * width into six planes packed as 36 doubles, using SimplePlane and SimpleVector to find
 * directions inside the slice. It then hands them to XStreamEngine.activateClipBox.
 * pointToPlaneDistance gives a signed distance from a slice using OpenTK vectors, and IsFileLocked
 * checks whether a file can be opened exclusively.
 */
using OpenTK;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using AllaRo.api;

namespace AllaRo.sdk
{
    public class SDKUtils
    {
        /// <summary>
        /// Appending '\0' before encoding gives a terminator as wide as one character, so "ab"
        /// becomes 12 bytes on Unix and 6 elsewhere. A null input yields only the terminator,
        /// because C# string concatenation treats null as empty.
        /// </summary>
        public static byte[] StringToBytes(String input)
        {
            Encoding encoding = (Environment.OSVersion.Platform == PlatformID.Unix) ? Encoding.UTF32 : Encoding.Unicode;
            return encoding.GetBytes(input + '\0');
        }

        /// <summary>
        /// Returns an empty string for IntPtr.Zero. The encoding matches StringToBytes, so native
        /// text is read in the same per-platform width.
        /// </summary>
        public static string GetStringFromPtr(IntPtr pointer)
        {
            String outputString = "";
            if (pointer != IntPtr.Zero)
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // The unnumbered loop below steps 4 bytes at a time until it reads a zero
                    // 32-bit value. size therefore ends as the byte length without the terminator:
                    // a 3-character string stops at offset 12 and copies 12 bytes.
                    int size = 0;
                    while (System.Runtime.InteropServices.Marshal.ReadInt32(pointer, size) != 0) size += 4;
                    byte[] buffer = new byte[size];
                    System.Runtime.InteropServices.Marshal.Copy(pointer, buffer, 0, size);
                    outputString = Encoding.UTF32.GetString(buffer);
                }
                else
                {
                    // Reads UTF-16 up to the first null character.
                    outputString = Marshal.PtrToStringUni(pointer);
                }
            }
            return outputString;
        }

        /// <summary>
        /// Each of the six planes takes 6 doubles, a direction followed by a point on the plane, in
        /// the order +normal, +A, +B, -normal, -A, -B. The two normal-facing planes sit half the
        /// slice width from the origin, so the region is a slab as thick as the slice. type is
        /// passed to the engine unchanged, and a false applyColour sends an all-zero colour.
        /// </summary>
        public static void activateClipBox(Slice slice, int type, Boolean applyColour)
        {
            SimpleVector sliceOrigin = new SimpleVector(slice.getOrigin()[0], slice.getOrigin()[1], slice.getOrigin()[2]);
            SimpleVector sliceNormal = new SimpleVector(slice.getNormal()[0], slice.getNormal()[1], slice.getNormal()[2]);
            SimplePlane plane = new SimplePlane(sliceOrigin, sliceNormal);

            // Plane coordinates (15,15) and (-15,15) give two diagonals inside the slice. Because
            // the plane's axes are orthonormal, 15x+15y and -15x+15y have a dot product of
            // -225+225 = 0, so the two diagonals are at right angles.
            SimpleVector pointA = plane.pointAt(15.0, 15.0);
            SimpleVector pointB = plane.pointAt(-15.0, 15.0);

            SimpleVector pointAMinusOrigin = new SimpleVector(pointA.X - sliceOrigin.X, pointA.Y - sliceOrigin.Y, pointA.Z - sliceOrigin.Z);
            SimpleVector pointBMinusOrigin = new SimpleVector(pointB.X - sliceOrigin.X, pointB.Y - sliceOrigin.Y, pointB.Z - sliceOrigin.Z);

            double[] parameters = new double[36];

            // Normalizing here makes the half-width offsets below true distances. With width 10
            // and normal (0,0,2), the face point lands 5 units from the origin, not 10. pointA and
            // pointB were already computed, so this in-place change does not affect them.
            sliceNormal.normalize();
            pointAMinusOrigin.normalize();
            pointBMinusOrigin.normalize();

            parameters[0] = sliceNormal.X;
            parameters[1] = sliceNormal.Y;
            parameters[2] = sliceNormal.Z;
            parameters[3] = sliceOrigin.X + sliceNormal.X * (slice.getWidth() / 2.0);
            parameters[4] = sliceOrigin.Y + sliceNormal.Y * (slice.getWidth() / 2.0);
            parameters[5] = sliceOrigin.Z + sliceNormal.Z * (slice.getWidth() / 2.0);

            parameters[6] = pointAMinusOrigin.X;
            parameters[7] = pointAMinusOrigin.Y;
            parameters[8] = pointAMinusOrigin.Z;
            // The side planes pass through points float.MaxValue (about 3.4e38) along each
            // diagonal, which puts them far outside any real coordinate.
            parameters[9] = sliceOrigin.X + pointAMinusOrigin.X * float.MaxValue;
            parameters[10] = sliceOrigin.Y + pointAMinusOrigin.Y * float.MaxValue;
            parameters[11] = sliceOrigin.Z + pointAMinusOrigin.Z * float.MaxValue;

            parameters[12] = pointBMinusOrigin.X;
            parameters[13] = pointBMinusOrigin.Y;
            parameters[14] = pointBMinusOrigin.Z;
            parameters[15] = sliceOrigin.X + pointBMinusOrigin.X * float.MaxValue;
            parameters[16] = sliceOrigin.Y + pointBMinusOrigin.Y * float.MaxValue;
            parameters[17] = sliceOrigin.Z + pointBMinusOrigin.Z * float.MaxValue;

            // The last three planes mirror the first three, with negated directions and points on
            // the opposite side of the origin.
            parameters[18] = -sliceNormal.X;
            parameters[19] = -sliceNormal.Y;
            parameters[20] = -sliceNormal.Z;
            parameters[21] = sliceOrigin.X - sliceNormal.X * (slice.getWidth() / 2.0);
            parameters[22] = sliceOrigin.Y - sliceNormal.Y * (slice.getWidth() / 2.0);
            parameters[23] = sliceOrigin.Z - sliceNormal.Z * (slice.getWidth() / 2.0);

            parameters[24] = -pointAMinusOrigin.X;
            parameters[25] = -pointAMinusOrigin.Y;
            parameters[26] = -pointAMinusOrigin.Z;
            parameters[27] = sliceOrigin.X - pointAMinusOrigin.X * float.MaxValue;
            parameters[28] = sliceOrigin.Y - pointAMinusOrigin.Y * float.MaxValue;
            parameters[29] = sliceOrigin.Z - pointAMinusOrigin.Z * float.MaxValue;

            parameters[30] = -pointBMinusOrigin.X;
            parameters[31] = -pointBMinusOrigin.Y;
            parameters[32] = -pointBMinusOrigin.Z;
            parameters[33] = sliceOrigin.X - pointBMinusOrigin.X * float.MaxValue;
            parameters[34] = sliceOrigin.Y - pointBMinusOrigin.Y * float.MaxValue;
            parameters[35] = sliceOrigin.Z - pointBMinusOrigin.Z * float.MaxValue;

            // When applyColour is true, RGB comes from the slice colour and alpha is fixed at 150.
            float[] colour = new float[4];
            if (applyColour == true)
            {
                colour[0] = slice.getColour().R;
                colour[1] = slice.getColour().G;
                colour[2] = slice.getColour().B;
                colour[3] = 150.0f;
            }

            XStreamEngine.activateClipBox(parameters, colour, type);
        }

        /// <summary>
        /// A positive result means the point lies on the side the normal points to. Only the origin
        /// is divided by scale, so x, y and z must already be in scaled units. For example, origin
        /// (0,0,10), scale 2, normal (0,0,3) and point (0,0,8) give 8 - 5 = 3.
        /// </summary>
        public static double pointToPlaneDistance(Slice slice, double x, double y, double z, double scale)
        {
            Vector3d point = new Vector3d(x, y, z);
            Vector3d planeNormal = new Vector3d(slice.getNormal()[0], slice.getNormal()[1], slice.getNormal()[2]).Normalized();
            Vector3d planeOrigin = new Vector3d(slice.getOrigin()[0] / scale, slice.getOrigin()[1] / scale, slice.getOrigin()[2] / scale);

            return Vector3d.Dot(point - planeOrigin, planeNormal);
        }

        /// <summary>
        /// Opens the file for reading with no sharing. Any IOException, including
        /// FileNotFoundException for a missing file, counts as locked. Other exceptions, such as
        /// UnauthorizedAccessException, are not caught and propagate to the caller.
        /// </summary>
        public static Boolean IsFileLocked(FileInfo file)
        {
            try
            {
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException)
            {
                return true;
            }

            return false;
        }
    }
}
