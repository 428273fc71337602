/*
 * Turns a viewport's world-to-camera and camera-to-clip transforms into flat 16-element arrays,
 * and compares such arrays within a small tolerance. getViewMatrix also refreshes the shared
 * scaleToMeters from the active document's unit system.
 */
using System;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace ZalnoRex {
    public class Utils {

        /// <summary>
        /// Factor from model units to meters; it is 1 until getViewMatrix first runs.
        /// </summary>
        static public double scaleToMeters = 1;
        public static void getViewMatrix(DisplayPipeline display, double[] viewMatrix, double[] projectionMatrix) {
            Rhino.Geometry.Transform view = display.Viewport.GetTransform(Rhino.DocObjects.CoordinateSystem.World, Rhino.DocObjects.CoordinateSystem.Camera);
            Rhino.Geometry.Transform projection = display.Viewport.GetTransform(Rhino.DocObjects.CoordinateSystem.Camera, Rhino.DocObjects.CoordinateSystem.Clip);
            scaleToMeters = Rhino.RhinoMath.UnitScale(Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem, Rhino.UnitSystem.Meters);
            int index = 0;

            // Writes element (row j, column i) to index i*4+j, giving column-major order; both
            // output arrays need at least 16 slots.
            for (int i = 0; i < 4; ++i) {
                for (int j = 0; j < 4; ++j) {
                    viewMatrix[index] = view[j, i];
                    projectionMatrix[index] = projection[j, i];

                    index++;
                }
            }

            // Indices 2, 6, 10 and 14 are the third row of each column, so this negates the whole
            // third row of the projection.
            projectionMatrix[2] = -projectionMatrix[2];
            projectionMatrix[6] = -projectionMatrix[6];
            projectionMatrix[10] = -projectionMatrix[10];
            projectionMatrix[14] = -projectionMatrix[14];
        }

        static bool doubleEquals(double x1, double x2) {
            // Absolute tolerance, with no scaling by magnitude.
            return Math.Abs(x1 - x2) < 0.00001;
        }

        /// <summary>
        /// The length comes from viewMatrix1, and the loop stops at the first element that differs.
        /// Empty arrays compare as equal.
        /// </summary>
        public static bool isViewEqual(double[] viewMatrix1, double[] viewMatrix2, double[] projectionMatrix1, double[] projectionMatrix2) {
            bool equal = true;
            for (int i = 0; i < viewMatrix1.Length; i++) {
                equal = doubleEquals(viewMatrix1[i], viewMatrix2[i]);
                if (!equal)
                    break;
                equal = doubleEquals(projectionMatrix1[i], projectionMatrix2[i]);
                if (!equal)
                    break;

            }
            return equal;
        }
    }
}
