/*
 * Draws point clouds from XStreamEngine inside Rhino viewports and overlays slice, clip and clash
 * geometry on top. A background thread, started on RhinoApp.Initialized, polls every view's camera
 * and asks the manager to redraw. For each viewport, PreDrawObjects pushes the camera to the
 * engine and adds any slice clipping planes. PostDrawObjects then renders the cloud, draws the
 * overlays and moves a snap point under the cursor. It reuses the view and projection matrices
 * that PreDrawObjects filled in, so for a given viewport the two must run in that order. Three
 * mouse callbacks feed slice, clip and drag input, and the drag callback's static cursor position
 * is what the snap search reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using AllaRo.api;
using AllaRo.plugin;

using Rhino.DocObjects;
using DocCamera = Rhino.Display.ViewportInfo;
using Rhino.UI;
using Rhino.ApplicationSettings;

using OpenTK.Graphics.OpenGL;
using System.Drawing;
using AllaRo.sdk;


using ETOUtils = Eto.Forms.Application;

using R3DPoint3D = Rhino.Geometry.Point3d;

namespace ZalnoRex
{
    public class DaltarelDisplayConduit : DisplayConduit
    {
        private readonly PluginManagerInterface manager;

        /// <summary>
        /// Object id of the temporary point placed at the snapped cloud position; Guid.Empty means
        /// no such point exists.
        /// </summary>
        private Guid pointGuid;

        private SliceMouseCallback mc;
        private ClipMouseCallback cc;
        private MouseDragCallback dc;

        /// <summary>
        /// Set through setSnap; point snapping also needs Rhino's Point osnap mode to be on.
        /// </summary>
        private bool DaltarelSnap;

        /// <summary>
        /// Recomputed on every PostDrawObjects pass from the Point osnap flag and DaltarelSnap.
        /// </summary>
        private bool snapToPoint;

        /// <summary>
        /// Filled by findClosestPoint; for colour modes 0 and 2, the value at index 3 is copied
        /// into the first three entries.
        /// </summary>
        private readonly byte[] cursorColour = new byte[5];

        /// <summary>
        /// XYZ of the closest cloud point; the fourth entry is set to 999999 before each search.
        /// </summary>
        private readonly double[] cursorWorldPos = new double[4];

        private Thread loadingThread;

        /// <summary>
        /// Cleared when Rhino closes; this ends the polling loop and stops drawing and snap-point
        /// deletion.
        /// </summary>
        private bool runThreads = true;

        /// <summary>
        /// Filled by initPCRender during PreDrawObjects and read by setRenderCamera in
        /// PostDrawObjects, together with the projection array below.
        /// </summary>
        private readonly double[] viewMatrixView = new double[16];

        private readonly double[] projectionMatrixView = new double[16];

        private List<Point3d> clashPoints = new List<Point3d>();

        /// <summary>
        /// Three doubles per clash point, so the buffer holds 10000 points.
        /// </summary>
        private double[] rawClashPoints = new double[30000];

        /// <summary>
        /// Keyed by active viewport id; only the polling thread reads or adds to it.
        /// </summary>
        readonly Dictionary<Guid, CameraMonitor> viewMap = new Dictionary<Guid, CameraMonitor>();

        private List<BoundingBox> boundingBoxes = new List<BoundingBox>();


        /// <summary>
        /// Initialises the engine before any callback can use it, then enables the slice, clip and
        /// drag mouse callbacks. The polling thread is created later, in the Initialized handler,
        /// not here.
        /// </summary>
        public DaltarelDisplayConduit(PluginManagerInterface manager)
        {
            this.manager = manager;
            XStreamEngine.initEngine("7500E2DC-66D1-4B77-823D-07649D368466");

            mc = new SliceMouseCallback(manager);
            cc = new ClipMouseCallback(manager);
            dc = new MouseDragCallback(manager);
            mc.Enabled = true;
            cc.Enabled = true;
            dc.Enabled = true;

            RhinoDoc.CloseDocument += RhinoApp_Closing;
            RhinoApp.Initialized += RhinoApp_Initialized;
            RhinoApp.Closing += RhinoApp_Closing1;
        }

        /// <summary>
        /// Stops the polling loop and waits for the thread to finish before shutting the engine
        /// down, so the thread never calls a stopped engine. When the plug-in loaded after
        /// Initialized, there is no thread (loadingThread is null) and the engine is shut down at once.
        /// </summary>
        private void RhinoApp_Closing1(object sender, EventArgs e)
        {
            runThreads = false;
            while (loadingThread != null && loadingThread.IsAlive)
            {
                Thread.Sleep(100);
            }
            XStreamEngine.shutdownEngine();
        }

        /// <summary>
        /// Runs when a document closes and resets the engine; only the application Closing handler
        /// shuts the engine down.
        /// </summary>
        private void RhinoApp_Closing(object sender, EventArgs e)
        {
            XStreamEngine.reset();
        }

        /// <summary>
        /// Polling loop run on loadingThread. Each pass registers every view with the engine,
        /// compares its camera with the stored CameraMonitor, and then redraws. A viewport seen for
        /// the first time counts as movement but never sets poke, because initiated stays false for
        /// it. Poke is set only when a known viewport other than the active one has changed. While
        /// anything moves, the loop redraws without sleeping; otherwise it waits 200 ms and redraws
        /// with poke false.
        /// </summary>
        private void checkView()
        {
            while (runThreads)
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                bool poke = false;
                bool movement = false;
                try
                {
                    if (doc != null && doc.Views != null)
                    {
                        foreach (RhinoView view in doc.Views)
                        {
                            bool initiated = false;
                            int id = XStreamEngine.addWindow(view.ActiveViewportID);
                            if (!viewMap.TryGetValue(view.ActiveViewportID, out CameraMonitor cam))
                            {
                                cam = new CameraMonitor(view, id);
                                viewMap.Add(view.ActiveViewportID, cam);
                                movement = true;
                            }
                            else
                            {
                                initiated = cam.hasChanged(view, id);
                                movement |= initiated;
                            }
                            if (doc.Views.ActiveView != null)
                            {
                                poke |= initiated && view.ActiveViewportID != doc.Views.ActiveView.ActiveViewportID;

                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any error during a pass is printed and the loop continues with the next
                    // pass.
                    Console.WriteLine(e.Message);
                }
                if (movement)
                {
                    manager.redraw(poke);
                }
                else
                {
                    Thread.Sleep(200);
                    manager.redraw(false);
                }
            }
        }

        private void RhinoApp_Initialized(object sender, EventArgs e)
        {
            loadingThread = new Thread(checkView);
            loadingThread.Start();
        }

        /// <summary>
        /// positionSlice, doTwoPointSlice and alignToCurve all act through the slice callback mc;
        /// setRenderClip acts through the clip callback cc.
        /// </summary>
        public void positionSlice(bool doWidth)
        {
            mc.positionSlice(doWidth);
        }

        public void doTwoPointSlice()
        {
            mc.doTwoPointSlice();
        }
        public void setRenderClip(Clip clip)
        {
            cc.setClip(clip);
        }

        public void alignToCurve()
        {
            mc.alignToCurve();
        }

        /// <summary>
        /// Includes every enabled cloud for zoom extents, even clouds outside the viewport. The
        /// extents are read as two corners, at indices 0-2 and 3-5. The box is a cube around their
        /// midpoint whose side equals the corner-to-corner distance, so it contains the extents box
        /// whatever its proportions. For example, corners (0,0,0) and (2,0,0) give half 1, centre
        /// (1,0,0) and a box from (0,-1,-1) to (2,1,1).
        /// </summary>
        protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBoxZoomExtents(e);
            foreach (PointCloudObject pco in manager.getPointCloudsObjects())
            {
                if (pco.isEnabled())
                {
                    Point3d location = new Point3d(pco.getExtents()[0], pco.getExtents()[1], pco.getExtents()[2]);
                    Point3d prediction = new Point3d(pco.getExtents()[3], pco.getExtents()[4], pco.getExtents()[5]);
                    double half = location.DistanceTo(prediction) / 2.0;
                    Point3d center = Point3d.Divide(Point3d.Add(location, prediction), 2.0);
                    Point3d min = Point3d.Add(center, new Point3d(-half, -half, -half));
                    Point3d max = Point3d.Add(center, new Point3d(half, half, half));
                    BoundingBox bb = new BoundingBox(min, max);
                    e.IncludeBoundingBox(bb);
                }
            }
        }

        /// <summary>
        /// Builds the same cube as for zoom extents, but includes a cloud only when its cube is
        /// visible in this viewport.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            foreach (PointCloudObject pco in manager.getPointCloudsObjects())
            {
                if (pco.isEnabled())
                {
                    Point3d location = new Point3d(pco.getExtents()[0], pco.getExtents()[1], pco.getExtents()[2]);
                    Point3d prediction = new Point3d(pco.getExtents()[3], pco.getExtents()[4], pco.getExtents()[5]);
                    double half = location.DistanceTo(prediction) / 2.0;
                    Point3d center = Point3d.Divide(Point3d.Add(location, prediction), 2.0);
                    Point3d min = Point3d.Add(center, new Point3d(-half, -half, -half));
                    Point3d max = Point3d.Add(center, new Point3d(half, half, half));
                    BoundingBox bb = new BoundingBox(min, max);
                    if (e.Viewport.IsVisible(bb))
                    {
                        e.IncludeBoundingBox(bb);
                    }
                }
            }
        }

        /// <summary>
        /// Copies this viewport's matrices into the shared arrays on every draw. It hands the
        /// camera to the engine only when the viewport's change counter is non-zero or the frame is
        /// being printed or captured.
        /// </summary>
        private void initPCRender(DrawEventArgs e)
        {
            var viewport = e.Viewport;
            Utils.getViewMatrix(e.Display, viewMatrixView, projectionMatrixView);
            if (viewport.ChangeCounter!=0 || e.Display.IsPrinting || e.Display.IsInViewCapture)
            {
                int id = XStreamEngine.addWindow(viewport.Id);
                int wd = viewport.Size.Width;
                Point3d loc = viewport.CameraLocation;

                if (viewport.IsParallelProjection)
                {
                    // Calculate dynamic distance so it's always visible.
                    double dynamicDist = 2.0 / System.Math.Abs(projectionMatrixView[0]);

                    // Derive virtual location from target and direction to push it away from frustum plane.
                    Vector3d dir = viewport.CameraDirection;
                    dir.Unitize();
                    // Unitizing first makes the offset exactly dynamicDist. In a standard
                    // orthographic matrix the first entry is 2/(right - left), so a view 50 units
                    // wide gives 0.04 and a location 50 units behind the target.
                    loc = viewport.CameraTarget - dir * dynamicDist;
                }

                // The flag after the width is true when printing or capturing, matching the
                // condition above. The location is the real camera for perspective views and the
                // pushed-back point for parallel views.
                XStreamEngine.setCamera(id, viewMatrixView, projectionMatrixView, new double[3] { loc.X, loc.Y, loc.Z }, Utils.scaleToMeters, wd, e.Display.IsPrinting||e.Display.IsInViewCapture, false);
            }
        }

        /// <summary>
        /// Runs before objects draw. Pushes the camera to the engine, then picks the first enabled
        /// slice that belongs to this viewport or, in a perspective viewport, one set to apply to
        /// perspective views. A two-point slice counts only once both of its points are configured.
        /// A native slice becomes two Rhino clipping planes.
        /// </summary>
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            base.PreDrawObjects(e);

            if (runThreads)
            {
                initPCRender(e);

                Slice slice = null;
                foreach (Slice slceSlice in manager.getSlices())
                {
                    if (slceSlice.isEnabled())
                    {
                        // By precedence this reads as own view OR (perspective AND
                        // apply-to-perspective), so a slice owned by this view qualifies in either
                        // projection.
                        if ((slceSlice.getViewID().Equals(e.Viewport.Id) || (!e.Viewport.IsParallelProjection) && slceSlice.getApplyToPerspectiveView()))
                        {
                            if (!slceSlice.isTwoPoint() || slceSlice.isTwoPointConfigured())
                            {
                                slice = slceSlice;
                                break;
                            }
                        }
                    }
                }

                if (slice != null && slice.getNative())
                {
                    Point3d l0 = new Point3d(slice.getOrigin()[0] , slice.getOrigin()[1] , slice.getOrigin()[2]);
                    Vector3d n0 = new Vector3d(slice.getNormal()[0] , slice.getNormal()[1] , slice.getNormal()[2] );
                    Point3d l1 = new Point3d(slice.getOrigin()[0] , slice.getOrigin()[1] , slice.getOrigin()[2] );
                    Vector3d n1 = new Vector3d(-slice.getNormal()[0] , -slice.getNormal()[1] , -slice.getNormal()[2] );

                    n0.Unitize();
                    n0 = Vector3d.Multiply(n0, slice.getWidth() / 2.0);

                    n1.Unitize();
                    n1 = Vector3d.Multiply(n1, slice.getWidth() / 2.0);
                    
                    l0 = Point3d.Add(l0, n0);
                    l1 = Point3d.Add(l1, n1);
                    
                    // Each plane sits half the width from the origin, with its normal pointing
                    // back toward the origin, so together they bound a slab one width thick. For
                    // example, origin (0,0,5), normal (0,0,1) and width 2 give a plane at z = 6
                    // facing down and one at z = 4 facing up.
                    e.Display.AddClippingPlane(l0, n1);
                    e.Display.AddClippingPlane(l1, n0);
                }
            }
        }

        /// <summary>
        /// Turns Rhino's clipping planes off for the engine render and the overlays, then back on
        /// at the end; the cloud is clipped through the engine's clip box instead. Work is done
        /// only while runThreads is set, on an OpenGL display, in a viewport with a parent view
        /// that is not a page layout's main viewport.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);
            e.Display.EnableClippingPlanes(false);

            if (runThreads)
            {
                if (e.Viewport.ParentView != null && e.Display.IsOpenGL)
                {
                    if (e.RhinoDoc.Views.ActiveView.ActiveViewport.ParentView != null)
                    {
                        if (!e.Viewport.ViewportType.Equals(ViewportType.PageViewMainViewport))
                        {
                            bool isActiveView = e.Viewport.Id.Equals(e.RhinoDoc.Views.ActiveView.ActiveViewport.Id);
                            // Snapping needs both Rhino's Point osnap mode and the plug-in's own
                            // snap switch.
                            snapToPoint = (ModelAidSettings.OsnapModes.HasFlag(OsnapModes.Point)) && DaltarelSnap;
                            
                            Slice slice = null;
                            foreach (Slice slceSlice in manager.getSlices())
                            {
                                if (slceSlice.isEnabled())
                                {
                                    if ((slceSlice.getViewID().Equals(e.Viewport.Id) || (!e.Viewport.IsParallelProjection ) && slceSlice.getApplyToPerspectiveView()))
                                    {
                                        if (!slceSlice.isTwoPoint() || slceSlice.isTwoPointConfigured())
                                        {
                                            slice = slceSlice;
                                            break;
                                        }
                                    }
                                }
                            }
                            // If no slice belongs to this view, falls back to the first enabled
                            // slice that colours points or is being dragged, so its clip box is
                            // still applied.
                            if (slice == null)
                            {
                                foreach (Slice slceSlice in manager.getSlices())
                                {
                                    if (slceSlice.isEnabled())
                                    {
                                        if (slceSlice.getColourPoints()|| slceSlice.isDragging())
                                        {
                                            slice = slceSlice;
                                            break;
                                        }
                                    }
                                }
                            }
                            float[] centre = new float[] { (float)e.Viewport.CameraDirection.X, (float)e.Viewport.CameraDirection.Y, (float)e.Viewport.CameraDirection.Z };
                            double[] location = new double[] { e.Viewport.CameraLocation.X, e.Viewport.CameraLocation.Y, e.Viewport.CameraLocation.Z };
                            int width = e.Viewport.Size.Width;
                            int height = e.Viewport.Size.Height;
                            int surfaceXOffset = 0;
                            int surfaceYOffset = 0;
                            // Detail viewports draw inside a larger frame, so the render rectangle
                            // is offset by the viewport's left edge and by its distance from the
                            // frame's bottom. Bounds are measured from the top, so a frame height
                            // of 800 and a bounds bottom of 600 give a Y offset of 200.
                            if (e.Viewport.ViewportType.Equals(ViewportType.DetailViewport))
                            {
                                surfaceXOffset = e.Viewport.Bounds.Left;

                                // we want the distance from the bottom. 
                                surfaceYOffset = e.Display.FrameSize.Height - e.Viewport.Bounds.Bottom;
                            }
                            if (manager.getPointCloudsVisible())
                            {
                                int id = XStreamEngine.addWindow(e.Viewport.Id);
                                int lighting = manager.getLightingMode();
                                // A chosen slice defines the clip box, with point colouring on
                                // when the slice colours points.
                                if(slice!=null)
                                {
                                    SDKUtils.activateClipBox(slice, 0, slice.getColourPoints());
                                }
                                else
                                {
                                    // Otherwise, Rhino clipping plane objects for this viewport
                                    // are sent as six planes of six doubles each: the reversed
                                    // normal, then the origin.
                                    ClippingPlaneObject[] cpo = RhinoDoc.ActiveDoc.Objects.FindClippingPlanesForViewport(e.Viewport);
                                    if(cpo.Length>0)
                                    {
                                        double[] points = new double[6 * 6]; // max of 6                                        
                                        int point = 0;
                                        foreach (ClippingPlaneObject cp in cpo)
                                        {
                                            Plane plane = ((PlaneSurface)cp.ClippingPlaneGeometry).Plane;
                                            // Each plane fills its own slot and every later slot,
                                            // so the slots after the last plane hold copies of it.
                                            // For example, two planes give slot 0 = first plane
                                            // and slots 1 to 5 = second plane. Any plane beyond
                                            // the sixth writes nothing.
                                            for (int i = point;i<6;i++)
                                            {
                                                points[i*6] = -plane.Normal.X;
                                                points[i*6+1] = -plane.Normal.Y;
                                                points[i*6+2] = -plane.Normal.Z;
                                                points[i*6+3] = plane.Origin.X;
                                                points[i*6+4] = plane.Origin.Y;
                                                points[i*6+5] = plane.Origin.Z; 
                                            }
                                            point++;
                                        }
                                        XStreamEngine.activateClipBox(points, new float[3], 0);

                                    }

                                }

                                PlaneShader planeShader = manager.getPlaneShader();
                                if (planeShader.isEnabled(e.Viewport.Id.ToString()))
                                {
                                    // Blend is a percentage turned into its complement, so 25
                                    // gives 0.75; colours are scaled from 0-255 bytes to 0-1
                                    // floats.
                                    XStreamEngine.activateShader(planeShader.Direction, planeShader.Center, 1 - (float)planeShader.Blend / 100, (float) planeShader.Offset, (float) planeShader.Distance, planeShader.Repeat, planeShader.Hue == 1, new float[] { planeShader.Color_1.R / 255f, planeShader.Color_1.G / 255f, planeShader.Color_1.B / 255f }, new float[] { planeShader.Color_2.R / 255f, planeShader.Color_2.G / 255f, planeShader.Color_2.B / 255f }, new float[] { planeShader.Color_3.R / 255f, planeShader.Color_3.G / 255f, planeShader.Color_3.B / 255f });
                                }

                                // Uses the matrices stored by initPCRender during PreDrawObjects;
                                // the same offset rectangle is passed twice.
                                XStreamEngine.setRenderCamera(id, viewMatrixView, projectionMatrixView, new int[]{surfaceXOffset, surfaceYOffset, width, height}, new int[]{ surfaceXOffset, surfaceYOffset, width, height }, lighting,
                                    centre, false);

                                XStreamEngine.render();

                                // Clash points arrive packed as XYZ triples and are drawn in red
                                // over everything, with depth testing switched off around the
                                // draw.
                                if (manager.getClashMode() && manager.getClashCount() > 0)
                                {
                                    int cCount = manager.getClashCount();
                                    clashPoints.Clear();
                                    manager.getClashPoints(ref rawClashPoints);
                                    for (int i = 0; i < cCount; i++)
                                    {
                                        Point3d p = new Point3d(rawClashPoints[i * 3], rawClashPoints[i * 3 + 1], rawClashPoints[i * 3 + 2]);
                                        clashPoints.Add(p);
                                    }
                                    e.Display.PushDepthTesting(false);
                                    e.Display.DrawPoints(clashPoints, PointStyle.ActivePoint, 5, System.Drawing.Color.Red);
                                    e.Display.PopDepthTesting();
                                }
                            }
                        
                            // Clip outlines and slice traces are drawn only outside detail
                            // viewports.
                            if (!e.Viewport.ViewportType.Equals(ViewportType.DetailViewport))
                            {
                                // The clip outline appears only in the viewport the clip belongs
                                // to.
                                if (cc.getClip() != null && cc.getClip().getViewID().Equals(e.Viewport.Id))
                                {
                                    Transform xForm = 
                                        e.Viewport.GetTransform(CoordinateSystem.Screen, CoordinateSystem.World);

                                    Clip clip = cc.getClip();
                                    List<System.Drawing.Point> lst = clip.getScreenPoints();
                                    List<Point3d> l3d = new List<Point3d>();
                                    foreach (System.Drawing.Point p in lst)
                                    {
                                        // Screen points become world points through the
                                        // screen-to-world transform, at a fixed screen depth of
                                        // 0.05.
                                        Point3d l3dp = new Point3d(p.X, p.Y, 0.05);
                                        l3dp.Transform(xForm);
                                        l3d.Add(l3dp);
                                    }

                                    // The current mouse point is appended unless its X is -999;
                                    // after it, the first point is appended again to close the
                                    // outline.
                                    if (cc.getClip().getMousePoint().X != -999)
                                    {
                                        Point3d l3dm = new Point3d(cc.getClip().getMousePoint().X,
                                            cc.getClip().getMousePoint().Y, 0.05);
                                        l3dm.Transform(xForm);
                                        l3d.Add(l3dm);
                                    }

                                    if (lst.Count > 0)
                                    {
                                        Point3d l3df = new Point3d(lst[0].X, lst[0].Y, 0.05);
                                        l3df.Transform(xForm);
                                        l3d.Add(l3df);
                                    }

                                    // Depth writing and testing are off so geometry cannot hide
                                    // the outline; the pops restore them in reverse order.
                                    e.Display.PushDepthWriting(false);
                                    e.Display.PushDepthTesting(false);
                                    if (clip.getSelect())
                                    {
                                        e.Display.DrawPolyline(l3d, System.Drawing.Color.FromArgb(0, 255, 0), 1);
                                    }
                                    else
                                    {
                                        e.Display.DrawPolyline(l3d, System.Drawing.Color.Orange, 1);
                                    }
                                    e.Display.PopDepthTesting();
                                    e.Display.PopDepthWriting();
                                }
                                
                                // In parallel viewports, each enabled slice owned by another view
                                // is drawn as its trace. The trace is a solid line through the
                                // origin plus dotted lines half the width to either side, all
                                // running along the cross product of the camera direction and the
                                // slice normal.
                                if (e.Viewport.IsParallelProjection)
                                {
                                    // Show the slices
                                    foreach (Slice s in manager.getSlices())
                                    {
                                        if (s.isEnabled())
                                        { 
                                            if ( !s.getViewID().Equals(e.Viewport.Id) )
                                            {
                                                Point3d origin = new Point3d(s.getOrigin()[0],s.getOrigin()[1],s.getOrigin()[2]);
                                                Vector3d normal = new Vector3d(s.getNormal()[0], s.getNormal()[1], s.getNormal()[2]);
                                                Vector3d v = Vector3d.CrossProduct(e.Viewport.CameraDirection, normal);
                                                v.Unitize();
                                                normal.Unitize();

                                                // The lines are ten times the origin's distance from
                                                // the camera and centred on the origin; at 100 units
                                                // away they are 1000 units long, reaching 500 each
                                                // way.
                                                double angle = origin.DistanceTo(e.Viewport.CameraLocation) * 10;

                                                Line l1 = new Line(Point3d.Subtract(origin, Vector3d.Multiply(angle/2,v)), v , angle);
                                                Line l2 = new Line(Point3d.Add(Point3d.Subtract(origin, Vector3d.Multiply(angle / 2, v)), Vector3d.Multiply(s.getWidth() / 2.0, normal)), v, angle);
                                                Line l3 = new Line(Point3d.Subtract(Point3d.Subtract(origin, Vector3d.Multiply(angle / 2, v)), Vector3d.Multiply(s.getWidth() / 2.0, normal)), v, angle);

                                                e.Display.PushDepthTesting(false);
                                                e.Display.DrawLine(l1, s.getColour(), 1);
                                                e.Display.DrawDottedLine(l2, s.getColour());
                                                e.Display.DrawDottedLine(l3, s.getColour());
                                                e.Display.PopDepthTesting();
                                            }
                                        }
                                        // An unfinished two-point slice shows a blue line between
                                        // the two positions held by the slice callback.
                                        if(s.isEnabled() && s.isTwoPoint() && ! s.isTwoPointConfigured())
                                        {
                                            e.Display.PushDepthTesting(false);
                                            e.Display.DrawLine(new Line(mc.getTwoPointPosition(true), mc.getTwoPointPosition(false)), System.Drawing.Color.Blue, 1);
                                            e.Display.PopDepthTesting();
                                        }
                                    }
                                }
                        
                                // Undo recording is off while the snap point is added or deleted,
                                // so those changes stay out of the undo history; the saved flag is
                                // restored afterwards.
                                bool savedUndoRecordingEnabled = e.RhinoDoc.UndoRecordingEnabled;
                                e.RhinoDoc.UndoRecordingEnabled = false;
                                // The snap point follows the cursor only in the active view, while
                                // snapping is on and no right-button drag is under way. When
                                // snapping is off, any existing snap point is removed.
                                if (isActiveView && snapToPoint && !dc.getDragging())
                                {
                                    if (slice != null)
                                    {
                                        SDKUtils.activateClipBox(slice, 0, false);
                                    }
                                    
                                    bool onPointCloud = generateClickPoint(e);

                                    dc.setOnPointCloud(onPointCloud);
                                    if (runThreads & onPointCloud)
                                    {
                                        if (snapToPoint)
                                        {
                                            // Update point position.                                                
                                            Point3d movePoint = new Point3d(cursorWorldPos[0], cursorWorldPos[1], cursorWorldPos[2]);
                                            // The old point is deleted before the new one is
                                            // added. The new id goes to the drag callback so its
                                            // mouse handlers lock and unlock the right object.
                                            deleteSnapPoint(e.RhinoDoc);
                                            pointGuid = e.RhinoDoc.Objects.AddPoint(movePoint);
                                            dc.updateGuid(pointGuid);
                                        }
                                        dc.setCursorWorldPosition(cursorWorldPos);
                                    }
                                    else
                                    {
                                        deleteSnapPoint(e.RhinoDoc);
                                    }
                                }
                                else if (!snapToPoint)
                                {
                                    deleteSnapPoint(e.RhinoDoc);
                                }
                                e.RhinoDoc.UndoRecordingEnabled = savedUndoRecordingEnabled;
                            }
                        }
                    }
                }
            }
            e.Display.EnableClippingPlanes(true);
        }

        /// <summary>
        /// Finds the cloud point nearest the last mouse position recorded by MouseDragCallback,
        /// using fresh matrices and a viewport rectangle starting at 0,0. It locks Rhino's snap and
        /// resets the output position before searching. A result other than -1 is a hit and is
        /// matched against cloud ids. For colour modes 0 and 2, the fourth colour byte is copied
        /// into the first three, giving a grey. The method returns true on any hit, even when no
        /// cloud has that id.
        /// </summary>
        private bool generateClickPoint(DrawEventArgs e)
        {
            bool onPointCloud = false;
            ModelAidSettings.SnapToLocked = true;

            cursorWorldPos[0] = 0;
            cursorWorldPos[1] = 0;
            cursorWorldPos[2] = 0;
            cursorWorldPos[3] = 999999;

            // View and Projection matrix retrieval
            double[] viewMatrix = new double[16];
            double[] projectionMatrix = new double[16];
            Utils.getViewMatrix(e.Display, viewMatrix, projectionMatrix);

            // OpenGL Find Closest Point:

            int count = XStreamEngine.findClosestPoint(viewMatrix, projectionMatrix,
                new[] { 0, 0, e.Viewport.Size.Width, e.Viewport.Size.Height }, (int)MouseDragCallback.mouseScreenpoint.X,
                (int)MouseDragCallback.mouseScreenpoint.Y, cursorWorldPos, cursorColour);

            if (count != -1)
            {
                foreach (PointCloudObject pco in manager.getPointCloudsObjects())
                {
                    if (pco.getID() == count)
                    {
                        if (pco.getColourMode() == 0 ||
                            pco.getColourMode() == 2)
                        {
                            cursorColour[0] = cursorColour[3];
                            cursorColour[1] = cursorColour[3];
                            cursorColour[2] = cursorColour[3];
                        }

                        break;
                    }
                }
                onPointCloud = true;
            }
            return onPointCloud;
        }

        /// <summary>
        /// Keeps the snap flags of the conduit and the drag callback in step.
        /// </summary>
        public void setSnap(bool snap)
        {
            DaltarelSnap = snap;
            dc.setSnap(snap);
        }

        public bool getSnap()
        {
            return DaltarelSnap;
        }

        /// <summary>
        /// Unlocks the point before deleting it, because the drag callback locks it on mouse down.
        /// Does nothing when no point exists or once runThreads is cleared, and swallows any
        /// exception.
        /// </summary>
        public void deleteSnapPoint(RhinoDoc doc)
        {
            try
            {
                if (runThreads && ! pointGuid.Equals(Guid.Empty)&& doc != null && doc.Objects != null)
                {
                    doc.Objects.Unlock(pointGuid, true);
                    doc.Objects.Delete(pointGuid, true);
                    pointGuid = Guid.Empty;
                }
            }
            catch (Exception)
            {
                
            }
        }

        // ReSharper disable once InconsistentNaming
        private class MouseDragCallback : MouseCallback
        {
            /// <summary>
            /// On each mouse down, set to whether the right button was pressed; cleared when the
            /// right button is released.
            /// </summary>
            private bool dragging;
            private readonly PluginManagerInterface manager;
            /// <summary>
            /// Id of the snap point: locked on mouse down, unlocked on move and on mouse up.
            /// </summary>
            private Guid pg;

            private bool snap;

            private bool onPointCloud;

            /// <summary>
            /// Static so that generateClickPoint in the conduit can read the last viewport mouse
            /// position.
            /// </summary>
            public static Point2d mouseScreenpoint;

            private double[] cursorWorldPosition = new double[3];

            public MouseDragCallback(PluginManagerInterface pcm)
            {
                manager = pcm;
            }

            /// <summary>
            /// Copies only the first three entries of the conduit's four-entry position.
            /// </summary>
            public void setCursorWorldPosition(double[] position)
            {
                cursorWorldPosition[0] = position[0];
                cursorWorldPosition[1] = position[1];
                cursorWorldPosition[2] = position[2];
            }

            public void setOnPointCloud(bool onCloud)
            {
                onPointCloud = onCloud;
            }

            public void setSnap(bool enable)
            {
                snap = enable;
            }

            public bool getSnap()
            {
                return snap;
            }

            public void updateGuid(Guid guid)
            {
                pg = guid;
            }

            public bool getDragging()
            {
                return dragging;
            }

            /// <summary>
            /// Records the cursor position. When snapping is on and no drag is under way, it
            /// requests a redraw while the cursor is inside the active viewport, which lets
            /// PostDrawObjects move the snap point.
            /// </summary>
            override protected void OnMouseMove(MouseCallbackEventArgs e)
            {
                RhinoDoc.ActiveDoc.Objects.Unlock(pg, true);
                mouseScreenpoint.X = e.ViewportPoint.X;
                mouseScreenpoint.Y = e.ViewportPoint.Y;
                if (snap && !dragging)
                {
                    if (mouseScreenpoint.X >= 0 &&
                    mouseScreenpoint.Y >= 0 &&
                    mouseScreenpoint.X <= RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.Size.Width &&
                    mouseScreenpoint.Y <= RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.Size.Height)
                    {
                        manager.redraw(false);
                    }
                }
            }

            /// <summary>
            /// Locking the snap point on press keeps a click from selecting it; a right-button
            /// press starts a drag, which suspends snap-point updates.
            /// </summary>
            override protected void OnMouseDown(MouseCallbackEventArgs e)
            {
                RhinoDoc.ActiveDoc.Objects.Lock(pg, true);
                dragging = e.MouseButton.Equals(MouseButton.Right);
                manager.redraw(false);
            }

            override protected void OnMouseUp(MouseCallbackEventArgs e)
            {
                // Any button release unlocks the point, but only the right button ends a drag.
                RhinoDoc.ActiveDoc.Objects.Unlock(pg, true);
                if (e.MouseButton.Equals(MouseButton.Right))
                {
                    dragging = false;
                    manager.redraw(false);
                }
            }
        }
    }
}
