// Stand-in for RhinoCommon: views, viewports with a real camera and projection, the display pipeline (draws nothing) and conduits.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { Top = 1, Perspective = 7 }

    public enum ViewportType { StandardModelingViewport = 0, PageViewMainViewport = 1, DetailViewport = 2 }

    public enum PointStyle { ActivePoint = 2 }

    /// <summary>Named by an alias in the plug-in; not used further.</summary>
    public class ViewportInfo { }

    public class ViewEventArgs : EventArgs
    {
        public ViewEventArgs(RhinoView view) { View = view; }
        public RhinoView View { get; }
    }

    public class RhinoView
    {
        public RhinoView(RhinoDoc document, string title, DefinedViewportProjection projection, Size size)
        {
            Document = document;
            ActiveViewport = new RhinoViewport(this, title, projection, size);
            DisplayPipeline = new DisplayPipeline(ActiveViewport);
        }

        /// <summary>
        /// Never raised in this stub; Rhino raises it when a view becomes the active one.
        /// </summary>
        public static event EventHandler<ViewEventArgs> SetActive;

        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; }
        public Guid ActiveViewportID => ActiveViewport.Id;
        public DisplayPipeline DisplayPipeline { get; }

        // Rhino's redraw runs the conduits' drawing passes for a frame of this view.
        public void Redraw() => DisplayConduit.DrawFrame(this);

        /// <summary>
        /// Returns a blank bitmap of the viewport size here and ignores the three flags; Rhino
        /// renders the view into it.
        /// </summary>
        public Bitmap CaptureToBitmap(bool grid, bool worldAxes, bool cplaneAxes) =>
            new Bitmap(ActiveViewport.Size.Width, ActiveViewport.Size.Height);
    }

    /// <summary>
    /// A camera (location, target, up, 35 mm lens) over a frustum that reaches from a thousandth to a thousand times the
    /// target distance. Camera space looks down -Z; clip space is [-1,1] with Z growing towards the eye; screen is pixels
    /// from the top left with depth 0 at the near plane and 1 at the far plane.
    /// </summary>
    public class RhinoViewport
    {
        private Point3d location, target;
        private Vector3d up;
        private Plane cplane = new Plane(Point3d.Origin, Vector3d.ZAxis);

        public RhinoViewport(RhinoView parent, string name, DefinedViewportProjection projection, Size size)
        {
            ParentView = parent;
            Name = name;
            Size = size;
            // Top looks straight down with Y up the screen; Perspective looks down at the origin from the south-east.
            bool top = projection == DefinedViewportProjection.Top;
            Vector3d dir = top ? new Vector3d(0, 0, -1) : new Vector3d(-1, 1, -1);
            IsParallelProjection = top;
            dir.Unitize();
            up = top ? Vector3d.YAxis : Vector3d.ZAxis;
            SetCameraLocations(Point3d.Origin, Point3d.Origin - dir * 100);
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public RhinoView ParentView { get; }
        public ViewportType ViewportType { get; } = ViewportType.StandardModelingViewport;
        public Size Size { get; }
        public Rectangle Bounds => new Rectangle(0, 0, Size.Width, Size.Height);
        public int ChangeCounter { get; private set; }
        public bool IsParallelProjection { get; }
        public bool IsPerspectiveProjection => !IsParallelProjection;
        public double Camera35mmLensLength { get; set; } = 50;
        public Point3d CameraLocation => location;
        public Point3d CameraTarget => target;

        public Vector3d CameraDirection
        {
            get
            {
                Vector3d d = target - location;
                d.Unitize();
                return d;
            }
        }

        public Vector3d CameraX
        {
            get
            {
                Vector3d x = Vector3d.CrossProduct(CameraDirection, up);
                if (!x.Unitize())
                {
                    x = Vector3d.CrossProduct(CameraDirection, Math.Abs(CameraDirection.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis);
                    x.Unitize();
                }
                return x;
            }
        }

        public Vector3d CameraY => Vector3d.CrossProduct(CameraX, CameraDirection);
        public Vector3d CameraUp => CameraY;

        public bool SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            if (targetLocation.DistanceTo(cameraLocation) == 0) return false;
            target = targetLocation;
            location = cameraLocation;
            up = CameraY;
            ChangeCounter++;
            return true;
        }

        public Plane ConstructionPlane() => cplane;
        public ConstructionPlane GetConstructionPlane() => new ConstructionPlane(Name, cplane);
        public void SetConstructionPlane(Plane plane) => cplane = plane;

        public bool GetCameraAngle(out double halfDiagonalAngle, out double halfVerticalAngle, out double halfHorizontalAngle)
        {
            // A 35 mm frame is 36 x 24 mm: its half diagonal over the lens length is the tangent of the half angle.
            double tanDiagonal = Math.Sqrt(36 * 36 + 24 * 24) / 2 / Camera35mmLensLength;
            double aspect = Size.Height > 0 ? (double)Size.Width / Size.Height : 1;
            double k = Math.Sqrt(1 + aspect * aspect);
            halfDiagonalAngle = Math.Atan(tanDiagonal);
            halfVerticalAngle = Math.Atan(tanDiagonal / k);
            halfHorizontalAngle = Math.Atan(tanDiagonal * aspect / k);
            return true;
        }

        private Transform forward(int level)
        {
            var t = new Transform();
            if (level == 0)
            {
                // world to camera
                Vector3d x = CameraX, y = CameraY, z = -CameraDirection;
                Vector3d[] axes = { x, y, z };
                for (int i = 0; i < 3; i++)
                {
                    t[i, 0] = axes[i].X; t[i, 1] = axes[i].Y; t[i, 2] = axes[i].Z;
                    t[i, 3] = -(axes[i] * (location - Point3d.Origin));
                }
                t[3, 3] = 1;
            }
            else if (level == 1)
            {
                // camera to clip
                GetCameraAngle(out _, out double v, out double h);
                // Near and far sit at fixed fractions of the target distance here, unlike Rhino,
                // which fits them to the scene's bounding box, including what conduits add in
                // CalculateBoundingBox.
                double d = location.DistanceTo(target), n = d / 1000, f = d * 1000;
                if (IsParallelProjection)
                {
                    t[0, 0] = 1 / (d * Math.Tan(h));
                    t[1, 1] = 1 / (d * Math.Tan(v));
                    t[2, 2] = 2 / (f - n);
                    t[2, 3] = (f + n) / (f - n);
                    t[3, 3] = 1;
                }
                else
                {
                    t[0, 0] = 1 / Math.Tan(h);
                    t[1, 1] = 1 / Math.Tan(v);
                    t[2, 2] = (f + n) / (f - n);
                    t[2, 3] = 2 * f * n / (f - n);
                    t[3, 2] = -1;
                }
            }
            else
            {
                // clip to screen
                t[0, 0] = Size.Width / 2.0; t[0, 3] = Size.Width / 2.0;
                t[1, 1] = -Size.Height / 2.0; t[1, 3] = Size.Height / 2.0;
                t[2, 2] = -0.5; t[2, 3] = 0.5;
                t[3, 3] = 1;
            }
            return t;
        }

        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            int from = (int)sourceSystem, to = (int)destinationSystem;
            Transform t = Transform.Identity;
            for (int level = Math.Min(from, to); level < Math.Max(from, to); level++)
            {
                t = forward(level) * t;
            }
            if (from > to)
            {
                t.TryGetInverse(out t);
            }
            return t;
        }

        /// <summary>Moves the camera back along its direction until the box's bounding sphere fills the narrower angle.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            GetCameraAngle(out _, out double v, out double h);
            double radius = box.Diagonal.Length / 2;
            double distance = radius > 0 ? radius / Math.Sin(Math.Min(v, h)) : location.DistanceTo(target);
            return SetCameraLocations(box.Center, box.Center - CameraDirection * distance);
        }

        /// <summary>The line through a pixel, from the near plane to the far plane.</summary>
        public Line ClientToWorld(Point2d clientPoint)
        {
            Transform s2w = GetTransform(CoordinateSystem.Screen, CoordinateSystem.World);
            Point3d near = new Point3d(clientPoint.X, clientPoint.Y, 0), far = new Point3d(clientPoint.X, clientPoint.Y, 1);
            near.Transform(s2w);
            far.Transform(s2w);
            return new Line(near, far);
        }

        /// <summary>False only when all eight corners lie outside one face of the view frustum.</summary>
        public bool IsVisible(BoundingBox bbox)
        {
            Transform w2c = GetTransform(CoordinateSystem.World, CoordinateSystem.Clip);
            var clip = bbox.GetCorners().Select(p => new[] {
                w2c.M00 * p.X + w2c.M01 * p.Y + w2c.M02 * p.Z + w2c.M03,
                w2c.M10 * p.X + w2c.M11 * p.Y + w2c.M12 * p.Z + w2c.M13,
                w2c.M20 * p.X + w2c.M21 * p.Y + w2c.M22 * p.Z + w2c.M23,
                w2c.M30 * p.X + w2c.M31 * p.Y + w2c.M32 * p.Z + w2c.M33 }).ToList();
            for (int axis = 0; axis < 3; axis++)
            {
                if (clip.All(c => c[axis] > c[3]) || clip.All(c => c[axis] < -c[3])) return false;
            }
            return true;
        }
    }

    /// <summary>Draws nothing.</summary>
    public class DisplayPipeline
    {
        private int clippingPlanes;

        public DisplayPipeline(RhinoViewport viewport) { Viewport = viewport; }

        public RhinoViewport Viewport { get; }
        /// <summary>
        /// IsPrinting and IsInViewCapture are always false here.
        /// </summary>
        public bool IsPrinting { get; }
        public bool IsInViewCapture { get; }
        public bool IsOpenGL => true;
        public Size FrameSize => Viewport.Size;

        /// <summary>
        /// Only counts the planes and returns the count before this one; nothing is clipped here,
        /// unlike Rhino.
        /// </summary>
        public int AddClippingPlane(Point3d point, Vector3d normal) => clippingPlanes++;
        public void EnableClippingPlanes(bool enable) { }
        public void PushDepthTesting(bool enable) { }
        public void PopDepthTesting() { }
        public void PushDepthWriting(bool enable) { }
        public void PopDepthWriting() { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawDottedLine(Line line, Color color) { }
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
    }

    public class DrawEventArgs : EventArgs
    {
        public DrawEventArgs(RhinoView view)
        {
            RhinoDoc = view.Document;
            Viewport = view.ActiveViewport;
            Display = view.DisplayPipeline;
        }

        public RhinoDoc RhinoDoc { get; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : EventArgs
    {
        private BoundingBox box = BoundingBox.Empty;

        public CalculateBoundingBoxEventArgs(RhinoViewport viewport) { Viewport = viewport; }

        public RhinoViewport Viewport { get; }
        internal BoundingBox BoundingBox => box;

        public void IncludeBoundingBox(BoundingBox box) => this.box.Union(box);
    }

    /// <summary>Enabled conduits are called by the host's part through DrawFrame and ZoomExtents.</summary>
    public class DisplayConduit
    {
        private static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();

        public bool Enabled
        {
            get => enabled.Contains(this);
            set
            {
                enabled.Remove(this);
                if (value) enabled.Add(this);
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }

        // Host's part: one frame of a view, and the box a zoom to extents takes in.
        public static void DrawFrame(RhinoView view)
        {
            var e = new DrawEventArgs(view);
            // Each conduit runs all its passes before the next conduit starts here, while Rhino
            // runs each pass across every enabled conduit before the next pass; only
            // CalculateBoundingBox, PreDrawObjects and PostDrawObjects are called, and the box
            // they fill is dropped.
            foreach (DisplayConduit c in enabled.ToList())
            {
                var box = new CalculateBoundingBoxEventArgs(view.ActiveViewport);
                c.CalculateBoundingBox(box);
                c.PreDrawObjects(e);
                c.PostDrawObjects(e);
            }
        }

        public static BoundingBox ZoomExtents(RhinoViewport viewport)
        {
            var e = new CalculateBoundingBoxEventArgs(viewport);
            foreach (DisplayConduit c in enabled.ToList()) c.CalculateBoundingBoxZoomExtents(e);
            return e.BoundingBox;
        }
    }
}
