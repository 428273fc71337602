// Stand-in for SolidWorks' math objects (SolidWorks.Interop.sldworks): points, vectors and transforms computed for real.
// A transform's ArrayData is 3x3 rotation rows [0..8], translation [9..11] and scale [12]; p' = scale * (p R) + t.
namespace SolidWorks.Interop.sldworks
{
    public class IMathUtility
    {
        public object CreatePoint(object arrayData) => new MathPoint((double[])arrayData);
        public object CreateVector(object arrayData) => new MathVector((double[])arrayData);
    }

    public class MathTransform
    {
        private readonly double[] data;

        public MathTransform(double[] data)
        {
            this.data = (double[])data.Clone();
        }

        /// <summary>A copy, as the interop hands back.</summary>
        public double[] ArrayData => (double[])data.Clone();

        internal static MathTransform Identity() => new MathTransform(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 });

        internal double[] apply(double[] p, bool translate)
        {
            double[] a = data;
            double[] r = new double[3];
            for (int j = 0; j < 3; j++)
            {
                r[j] = a[12] * (p[0] * a[j] + p[1] * a[3 + j] + p[2] * a[6 + j]) + (translate ? a[9 + j] : 0);
            }
            return r;
        }

        public MathTransform IInverse()
        {
            double[] a = data;
            double[] t = new double[16];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    t[i * 3 + j] = a[j * 3 + i];
                }
            }
            t[12] = 1 / a[12];
            for (int j = 0; j < 3; j++)
            {
                t[9 + j] = -(a[9] * t[j] + a[10] * t[3 + j] + a[11] * t[6 + j]) / a[12];
            }
            return new MathTransform(t);
        }

        public object Inverse() => IInverse();
    }

    public class MathPoint
    {
        private readonly double[] data;

        public MathPoint(double[] data)
        {
            this.data = (double[])data.Clone();
        }

        /// <summary>A copy, as the interop hands back.</summary>
        public double[] ArrayData => (double[])data.Clone();

        public MathPoint IMultiplyTransform(MathTransform t) => new MathPoint(t.apply(data, true));

        public object MultiplyTransform(MathTransform t) => IMultiplyTransform(t);
    }

    public class MathVector
    {
        private readonly double[] data;

        internal MathVector(double[] data)
        {
            this.data = (double[])data.Clone();
        }

        /// <summary>A copy, as the interop hands back.</summary>
        public double[] ArrayData => (double[])data.Clone();

        public MathVector IMultiplyTransform(MathTransform t) => new MathVector(t.apply(data, false));
    }

    public class Camera
    {
        public MathPoint TargetPointPosition { get; set; }
        public MathPoint Position { get; set; }

        public MathPoint GetPosition() => Position;
    }
}
