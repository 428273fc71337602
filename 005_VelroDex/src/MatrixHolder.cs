/*
 * Holds static camera state shared by every view. renderPointClouds fills the matrices, viewport,
 * light direction and eye point, and snapping, clips and overlays later read them.
 */
namespace VelroDex
{
    public class MatrixHolder
    {

        public static readonly double[] viewMatrix = new double[16];

        public static readonly double[] projectionMatrix = new double[16];
        public static readonly double[] m = new double[16];
        public static readonly double[] p = new double[16];

        public static readonly int[] viewport = new int[4];

        public static readonly float[] lightDirection = new float[3];

        public static readonly double[] eyePoint = new double[3];

        public static double fov = 0;

        public static int pointCount = 0;
    }


}
