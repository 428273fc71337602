// Stand-in for SolidWorks' sketches (SolidWorks.Interop.sldworks): 3D sketches holding their points and segments.
using System;
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks
{
    public class ISketchManager
    {
        private readonly IModelDoc2 doc;

        internal ISketchManager(IModelDoc2 doc)
        {
            this.doc = doc;
        }

        public Sketch ActiveSketch { get; private set; }

        /// <summary>Opens a new 3D sketch, or closes the open one.</summary>
        public void Insert3DSketch(bool updateEditRebuild)
        {
            if (ActiveSketch == null)
            {
                ActiveSketch = new Sketch(doc);
            }
            else
            {
                ActiveSketch = null;
            }
        }

        public SketchPoint CreatePoint(double x, double y, double z)
        {
            if (ActiveSketch == null)
            {
                return null;
            }
            SketchPoint p = new SketchPoint(ActiveSketch, x, y, z);
            ActiveSketch.Points.Add(p);
            return p;
        }

        public SketchSegment CreateLine(double x1, double y1, double z1, double x2, double y2, double z2) => add(new SketchSegment(ActiveSketch, new[] { x1, y1, z1, x2, y2, z2 }, true));

        internal SketchSegment add(SketchSegment s)
        {
            if (ActiveSketch == null)
            {
                return null;
            }
            ActiveSketch.Segments.Add(s);
            return s;
        }
    }

    public class SketchManager : ISketchManager
    {
        internal SketchManager(IModelDoc2 doc) : base(doc)
        {
        }
    }

    public class Sketch
    {
        internal readonly IModelDoc2 Document;
        public readonly List<SketchPoint> Points = new List<SketchPoint>();
        public readonly List<SketchSegment> Segments = new List<SketchSegment>();

        internal Sketch(IModelDoc2 doc)
        {
            Document = doc;
        }

        /// <summary>A 3D sketch works in model coordinates.</summary>
        public MathTransform ModelToSketchTransform { get; } = MathTransform.Identity();
    }

    public class SketchPoint
    {
        private readonly Sketch sketch;

        internal SketchPoint(Sketch sketch, double x, double y, double z)
        {
            this.sketch = sketch;
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Sketch GetSketch() => sketch;

        /// <summary>Adds the point to its document's selection (the add-in always appends).</summary>
        public void Select(bool append)
        {
            // The flag is ignored and the point is always appended. SolidWorks replaces the
            // current selection when the flag is false.
            sketch.Document.Selection.Add(this);
        }
    }

    /// <summary>A line (two points) or a spline (its fit points), packed x, y, z.</summary>
    public class SketchSegment
    {
        private readonly Sketch sketch;
        public readonly double[] Points;
        internal readonly bool IsLine;

        internal SketchSegment(Sketch sketch, double[] points, bool isLine)
        {
            this.sketch = sketch;
            Points = (double[])points.Clone();
            IsLine = isLine;
        }

        public Sketch GetSketch() => sketch;

        public Curve IGetCurve() => new Curve(this);
    }

    public class Curve
    {
        private readonly SketchSegment segment;

        internal Curve(SketchSegment segment)
        {
            this.segment = segment;
        }

        /// <summary>For a line: its start point, then its unit direction; null for other curves.</summary>
        public object LineParams
        {
            get
            {
                if (!segment.IsLine)
                {
                    return null;
                }
                double[] p = segment.Points;
                double[] d = Vec.unit(Vec.sub(new[] { p[3], p[4], p[5] }, p));
                return new[] { p[0], p[1], p[2], d[0], d[1], d[2] };
            }
        }
    }
}
