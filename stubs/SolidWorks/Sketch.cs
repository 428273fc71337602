// Stand-in for SolidWorks' sketches (SolidWorks.Interop.sldworks): 3D sketches holding their points and segments.
using System;
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks
{
    public class ISketchManager
    {
        private readonly IModelDoc2 doc;

        public ISketchManager(IModelDoc2 doc)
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
                doc.Sketches.Add(ActiveSketch);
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
        public SketchManager(IModelDoc2 doc) : base(doc)
        {
        }
    }

    public class Sketch
    {
        public readonly IModelDoc2 Document;
        public readonly List<SketchPoint> Points = new List<SketchPoint>();
        public readonly List<SketchSegment> Segments = new List<SketchSegment>();

        public Sketch(IModelDoc2 doc)
        {
            Document = doc;
        }

        /// <summary>A 3D sketch works in model coordinates.</summary>
        public MathTransform ModelToSketchTransform { get; set; } = MathTransform.Identity();
    }

    public class SketchPoint
    {
        private readonly Sketch sketch;

        public SketchPoint(Sketch sketch, double x, double y, double z)
        {
            this.sketch = sketch;
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Sketch GetSketch() => sketch;

        public bool Select(bool append)
        {
            if (!append)
            {
                sketch.Document.Selection.Clear();
            }
            sketch.Document.Selection.Add(this);
            return true;
        }
    }

    /// <summary>A line (two points) or a spline (its fit points), packed x, y, z.</summary>
    public class SketchSegment
    {
        private readonly Sketch sketch;
        public readonly double[] Points;
        public readonly bool IsLine;

        public SketchSegment(Sketch sketch, double[] points, bool isLine)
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

        public Curve(SketchSegment segment)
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
