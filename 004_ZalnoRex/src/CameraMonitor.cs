/*
 * Detects whether a Rhino viewport's camera, or the engine's point count for a window, has changed
 * since the last check. The constructor seeds the cached view matrix, projection matrix, field of
 * view and point count through one call to hasChanged, and discards its result. Each later call
 * compares the live values against those caches within an absolute tolerance and then overwrites
 * the caches, so any one change is reported once. The engine's static forceRedraw flag also forces
 * a true result, and every call clears it, including the call made by the constructor.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Display;
using Rhino.UI;
using Rhino.Geometry;
using AllaRo.plugin;
using AllaRo.sdk;

namespace ZalnoRex
{
    public class CameraMonitor
    {

        /// <summary>
        /// Cached world-to-camera transform from the last check, compared entry by entry in
        /// hasChanged.
        /// </summary>
        private Rhino.Geometry.Transform viewMatrix;
        private Rhino.Geometry.Transform projectionMatrix;
        private double fov;
        private int pointCount;
        /// <summary>
        /// Absolute tolerance for both the matrix entries and the field of view. For example, 10.0
        /// against 10.00005 differs by 0.00005, so it counts as unchanged.
        /// </summary>
        private const double epsilon = 0.0001;

        public CameraMonitor(RhinoView view, int windowVal)
        {
            hasChanged(view, windowVal);
        }


        /// <summary>
        /// Check the view and projection matrix from Rhino and check against the cached copies to see if there
        /// has been any change.
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        public bool hasChanged(RhinoView view, int windowVal)
        {
            // This local hides the field of the same name, so the code below reaches the field
            // through this.pointCount.
            int pointCount = XStreamEngine.getWindowPointCount(windowVal);
         

            //assume no change until proven otherwise
            bool changed = false;

            Rhino.Geometry.Transform view_matrix = view.ActiveViewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Camera);
            Rhino.Geometry.Transform proj_matrix = view.ActiveViewport.GetTransform(CoordinateSystem.Camera, CoordinateSystem.Clip);
            // compareTransforms returns true when the matrices differ. Because of the else-if, the
            // projection matrix is compared only when the view matrix matched, but both caches are
            // overwritten below either way.
            if (compareTransforms(viewMatrix, view_matrix))
            {
          
                changed = true;
            }
            else if (compareTransforms(projectionMatrix, proj_matrix))
            {

                changed = true;
            }

            viewMatrix = view_matrix;
            projectionMatrix = proj_matrix;


            double newFov;
            double angle1;
            double angle2;
            // Only the first out value is used, as the field of view.
            view.ActiveViewport.GetCameraAngle(out newFov, out angle1, out angle2);
            
            if (System.Math.Abs(newFov - fov) > epsilon)
            {
                changed = true;
            }
            if (pointCount != this.pointCount)
            {
                changed = true;
            }
            this.fov = newFov;
            this.pointCount = pointCount;

            if (XStreamEngine.forceRedraw)
            {
 
                changed = true;
            }
            // Cleared on every call, so only the first hasChanged call after the flag is set sees
            // it.
            XStreamEngine.forceRedraw = false;

            return changed; 
        }

        /// <summary>
        /// Compare the values of two transformation matrices.
        /// </summary>
        /// <param name="t1"></param>
        /// <param name="t2"></param>
        /// <returns></returns>
        private bool compareTransforms(Rhino.Geometry.Transform t1, Rhino.Geometry.Transform t2)
        {
            // Walks all 16 entries row by row and returns true at the first pair that differs by
            // more than epsilon. False means every entry is within tolerance.
            if (System.Math.Abs(t1.M00 - t2.M00) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M01 - t2.M01) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M02 - t2.M02) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M03 - t2.M03) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M10 - t2.M10) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M11 - t2.M11) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M12 - t2.M12) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M13 - t2.M13) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M20 - t2.M20) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M21 - t2.M21) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M22 - t2.M22) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M23 - t2.M23) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M30 - t2.M30) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M31 - t2.M31) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M32 - t2.M32) > epsilon)
            {
                return true;
            }
            else if (System.Math.Abs(t1.M33 - t2.M33) > epsilon)
            {
                return true;
            }
            return false;
        }
    }
}
