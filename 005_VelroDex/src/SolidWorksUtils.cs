/*
 * Derives the active view's camera geometry for a document: the target point, the eye position and
 * the eye-to-target direction. With a camera, both points come straight from it. Without one, the
 * target stays at the origin and the eye is placed on the view's axis at a distance sized from the
 * visible bounding box.
 */
using OpenTK;
using SolidWorks.Interop.sldworks;
using System;

namespace VelroDex
{
    public class SolidWorksUtils
    {
        public static double[] getCENTER(IModelDoc2 modDoc)
        {
            ModelView view = modDoc.IActiveView;
            double[] center = new double[3];
            // Without a camera the array keeps its default zeros, so the target is the origin.
            if (view.Camera != null)
                Array.Copy((Array)view.Camera.TargetPointPosition.ArrayData, 0, center, 0, 3);
            return center;
        }

        public static double[] getEYE(IModelDoc2 modDoc, IMathUtility m_MathUtils)
        {
            ModelView view = modDoc.IActiveView;
            double[] eye = new double[3];

            if (view.Camera != null)
            {
                eye[0] = ((double[])view.Camera.GetPosition().ArrayData)[0];
                eye[1] = ((double[])view.Camera.GetPosition().ArrayData)[1];
                eye[2] = ((double[])view.Camera.GetPosition().ArrayData)[2];
            }
            else
            {
                // A point on the view's z axis at the eye distance, mapped through the inverse of
                // the view orientation into model coordinates.
                MathPoint eyevector = (MathPoint)m_MathUtils.CreatePoint(new double[] { 0, 0, getEyeDistance(modDoc) });
                eyevector = (MathPoint)eyevector.MultiplyTransform(view.Orientation3.IInverse());
                eye[0] = ((double[])eyevector.ArrayData)[0];
                eye[1] = ((double[])eyevector.ArrayData)[1];
                eye[2] = ((double[])eyevector.ArrayData)[2];
            }

            return eye;
        }

        public static float[] getDIR(IModelDoc2 modDoc, IMathUtility m_MathUtils)
        {
            ModelView view = modDoc.IActiveView;
            float[] dir = new float[3];
            double[] eye = new double[3];

            // The direction points from the eye to the camera target (the origin without a camera).
            eye = getEYE(modDoc, m_MathUtils);
            double[] center = getCENTER(modDoc);

            dir[0] = (float)(center[0] - eye[0]);
            dir[1] = (float)(center[1] - eye[1]);
            dir[2] = (float)(center[2] - eye[2]);
            return dir;
        }

        private static double getEyeDistance(IModelDoc2 modDoc)
        {
            // Fallback used when no visible box is reported.
            double result = 20;

            MathPoint minPoint;
            MathPoint maxPoint;

            if (modDoc.Extension.GetVisibleBox(out minPoint, out maxPoint))
            {
                Vector3d minVector = new Vector3d(minPoint.ArrayData[0], minPoint.ArrayData[1], minPoint.ArrayData[2]);
                Vector3d maxVector = new Vector3d(maxPoint.ArrayData[0], maxPoint.ArrayData[1], maxPoint.ArrayData[2]);
                // Half the box diagonal: for min (0,0,0) and max (2,2,1) the diagonal is 3, so the
                // eye distance is 1.5.
                result = (minVector - maxVector).Length / 2;
            }

            return result;
        }
    }
}
