/*
 * Drives the plug-in's jobs through its script object and RhinoPluginManager against a host
 * document, checking geometry, document objects, exported files and engine state. Every test first
 * calls RhinoHost.open, which gives a fresh document with Top and Perspective views and a reset
 * manager. Most tests then write a small cloud file with RhinoHost.cloud and load it. They act
 * through manager calls, raised mouse events, and picks queued on GetPoint or GetObject. The
 * plug-in instance and the engine's selection are static and shared, and the "Eto" collection
 * keeps these tests from running in parallel with each other.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AllaRo.api;
using AllaRo.sdk;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using Xunit;
using ZalnoRex;

namespace Tests
{
    /// <summary>One test a job of the plug-in, each behind the refused licence check, through the plug-in's own code.</summary>
    [Collection("Eto")]
    public class JobTests
    {
        // Under the Top view's camera (800 x 600 pixels) the origin is drawn at pixel (400, 300), (10,0,0) right of it.
        private static readonly double[][] three = { new double[] { 0, 0, 0, 255, 0, 0 }, new double[] { 10, 0, 0, 0, 255, 0 }, new double[] { -20, 15, 0, 0, 0, 255 } };

        /// <summary>
        /// Raises a mouse-down on the Top view at a pixel, reaching whatever handlers MouseCallback
        /// has registered, such as an active lasso clip.
        /// </summary>
        private static void click(int x, int y, MouseButton button) =>
            MouseCallback.RaiseMouseDown(new MouseCallbackEventArgs(RhinoHost.Top, new System.Drawing.Point(x, y), button));

        /// <summary>
        /// Polls up to 100 times, 50 ms apart (about five seconds), and returns quietly on timeout,
        /// so a timeout surfaces as the assertion that follows failing.
        /// </summary>
        private static void waitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
        }

        [Fact]
        public void ScriptApi()
        {
            // Reopening gives a new document and a reset manager, so nothing from an earlier test
            // is listed.
            RhinoPluginManager manager = RhinoHost.open();
            var script = (DaltarelScript)RhinoHost.PlugIn.GetPlugInObject();
            string path = RhinoHost.cloud(three);
            script.OpenPointCloud(path, 3, 100, 1);
            // ListPointClouds returns the loaded file paths as an object array.
            Assert.Equal(new object[] { path }, (object[])script.ListPointClouds());

            // Slices are made only in parallel views.
            RhinoHost.Doc.Views.ActiveView = RhinoHost.Perspective;
            script.AddSlice(0, 0, 255, 0.5, 2, false, true, false);
            // With Perspective active the call adds nothing at all.
            Assert.Empty(manager.getSlices());
            RhinoHost.Doc.Views.ActiveView = RhinoHost.Top;
            script.AddSlice(0, 0, 255, 0.5, 2, false, true, false);
            // The new slice becomes the selected one and records the viewport of the view that was
            // active.
            Slice slice = manager.getSelectedSlice();
            Assert.Equal(RhinoHost.Top.ActiveViewportID, slice.getViewID());
            // Points cross the script API as object arrays of three coordinates.
            script.PositionSlicePoint(new object[] { 1, 2, 3 });
            // The Top view looks down -Z: a positive move goes one step against it.
            script.MoveSlice(true);
            // Origin (1,2,3) moved 0.5 along +Z gives (1,2,3.5); the distance matches the 0.5
            // passed to AddSlice.
            Assert.Equal(new double[] { 1, 2, 3.5 }, slice.getOrigin());
            script.PositionSliceWidth(new object[] { new object[] { 0, 0, 0 }, new object[] { 3, 4, 0 } });
            // The width is the distance between the two points: sqrt(3*3 + 4*4) = 5.
            Assert.Equal(5, slice.getWidth());
            // GetPoint.Picks is a queue the test fills; PositionSlice takes the next pick as the
            // new origin.
            GetPoint.Picks.Enqueue(new Point3d(7, 8, 9));
            script.PositionSlice(false);
            Assert.Equal(new double[] { 7, 8, 9 }, slice.getOrigin());
            // Clearing the selection first shows that SetActiveSliceByView finds the slice through
            // the active Top view.
            manager.setSelectedSlice(null);
            script.SetActiveSliceByView();
            Assert.Same(slice, manager.getSelectedSlice());
            script.EnableSelectedSlice(false);
            Assert.False(slice.isEnabled());

            // A lasso round the origin's pixel: three left clicks and a closing right click.
            script.AddClip(true, false);
            click(350, 250, MouseButton.Left);
            click(450, 250, MouseButton.Left);
            click(450, 350, MouseButton.Left);
            click(350, 350, MouseButton.Right);
            // The clip's selection arrives asynchronously, so the test waits until the engine
            // reports one.
            waitFor(() => XStreamEngine.getSelectedPointsCount() > 0);
            // The lasso stores its clicks with the first repeated at index 4, closing it: four
            // clicks give five points.
            Assert.Equal(new System.Drawing.Point(350, 250), manager.getClips().Single().getScreenPoints()[4]);
            // Only the origin's pixel (400, 300) lies inside the square 350..450 by 250..350, so
            // one xyz triple comes back.
            Assert.Equal(new object[] { 0.0, 0.0, 0.0 }, (object[])script.GetSelectedPoints());
            script.SelectAllPoints();
            // Three points of three coordinates each give 9 entries.
            Assert.Equal(9, ((object[])script.GetSelectedPoints()).Length);
            script.ClearSelectedPoints();
            Assert.Empty((object[])script.GetSelectedPoints());

            script.AddViewpoint();
            // A viewpoint keeps one entry per open view: Top and Perspective make 2.
            Assert.Equal(2, manager.getViewpoints().Single().getViews().Count);
            script.SetPointSnap(true);
            Assert.True(manager.getSnap());
            script.SetPointCloudsVisible(false);
            Assert.False(manager.getPointCloudsVisible());
            // Index 0 is the only cloud loaded.
            script.RemovePointCloud(0);
            Assert.Empty((object[])script.ListPointClouds());
        }

        /// <summary>Records the thread of each frame drawn while the engine holds a selection.</summary>
        private class SelectionFrames : DisplayConduit
        {
            /// <summary>
            /// Concurrent because frames may be drawn on any thread while the test thread reads the
            /// queue.
            /// </summary>
            public readonly System.Collections.Concurrent.ConcurrentQueue<Thread> Threads = new System.Collections.Concurrent.ConcurrentQueue<Thread>();

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                // Only frames drawn once the lasso's selection exists are recorded.
                if (XStreamEngine.getSelectedPointsCount() > 0) Threads.Enqueue(Thread.CurrentThread);
            }
        }

        [Fact]
        public void LassoClipRedrawsOnTheUiThread()
        {
            RhinoPluginManager manager = RhinoHost.open();
            manager.loadPointCloud(RhinoHost.cloud(three));
            var frames = new SelectionFrames { Enabled = true };
            // Set inside the Invoke below to the thread that raises the clicks.
            Thread ui = null;
            // Rhino raises mouse events on its UI thread; the clip's selection is made on a worker.
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                ui = Thread.CurrentThread;
                // The clip is added on the same thread as the clicks, so its mouse handling starts
                // there too.
                manager.addClip(false, true, false);
                click(350, 250, MouseButton.Left);
                click(450, 250, MouseButton.Left);
                click(450, 350, MouseButton.Left);
                click(350, 350, MouseButton.Right);
            });
            // Waits for the first frame drawn with a selection, which is made on a worker after
            // the closing right click.
            waitFor(() => !frames.Threads.IsEmpty);
            // Disabled before asserting so no more frames are recorded while the queue is checked.
            frames.Enabled = false;
            Assert.NotEmpty(frames.Threads);
            // Every recorded frame must have been drawn on the thread that raised the clicks, not
            // on the worker that made the selection.
            Assert.All(frames.Threads, t => Assert.Same(ui, t));
        }

        [Fact]
        public void TwoPointSliceWaitsForBothPicks()
        {
            RhinoPluginManager manager = RhinoHost.open();
            // As the panel's two-point button does: a new slice, selected, in two-point mode.
            Slice slice = manager.addSlice(false);
            slice.setTwoPoint();
            manager.setSelectedSlice(slice);
            // The second pick is cancelled: the slice stays unconfigured and is picked again.
            GetPoint.Picks.Enqueue(new Point3d(0, 0, 0));
            // Only one pick is queued, so the second GetPoint finds the queue empty and is taken
            // as cancelled.
            manager.doTwoPointSlice();
            Assert.False(slice.isTwoPointConfigured());
            GetPoint.Picks.Enqueue(new Point3d(0, 0, 0));
            GetPoint.Picks.Enqueue(new Point3d(4, 2, 0));
            manager.doTwoPointSlice();
            Assert.True(slice.isTwoPointConfigured());
            // Two picks configure the slice at their midpoint: halfway between (0,0,0) and (4,2,0)
            // is (2,1,0).
            Assert.Equal(new double[] { 2, 1, 0 }, slice.getOrigin());
        }

        [Fact]
        public void ClosingAfterALoadPastInitialisation()
        {
            RhinoPluginManager manager = RhinoHost.open();
            // The plug-in loaded after Rhino had initialised, so Initialized never reached it.
            Assert.Null(Record.Exception(() => RhinoApp.RaiseClosing()));
            // Rhino is not started again here: the conduit is set drawing again for the tests that follow.
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Reaches the private field conduit and its runThreads flag by name; renaming either
            // makes GetField return null and this line throw.
            object conduit = typeof(RhinoPluginManager).GetField("conduit", flags).GetValue(manager);
            conduit.GetType().GetField("runThreads", flags).SetValue(conduit, true);
        }

        [Fact]
        public void ExportSelectedPoints()
        {
            RhinoPluginManager manager = RhinoHost.open();
            manager.loadPointCloud(RhinoHost.cloud(three)).setColourMode(1);
            // The export runs with every point selected.
            XStreamEngine.selectAllPoints();
            // A new directory named by a fresh Guid keeps runs from meeting each other's files.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            foreach (string name in new[] { "out.las", "out.pts", "out.e57", "out.rcs" })
            {
                // The names differ only in extension, and the checks below expect a different
                // layout for each.
                manager.exportPointCloud(Path.Combine(dir, name));
            }
            Assert.True(new FileInfo(Path.Combine(dir, "out.las")).Length > 227);
            // The .pts file starts with the count line, then a point as "x y z intensity r g b",
            // matching the input layout.
            Assert.Equal(new[] { "3", "0 0 0 0 255 0 0" }, File.ReadAllLines(Path.Combine(dir, "out.pts")).Take(2));
            // Three lines for three points, with no count line.
            Assert.Equal(3, File.ReadAllLines(Path.Combine(dir, "out.e57")).Length);
            // Index 1 is the second point, (10,0,0).
            Assert.Equal("10 0 0 0 255 0 128", File.ReadAllLines(Path.Combine(dir, "out.rcs"))[1]);

            // With a null path the export adds a PointCloud to the document instead of writing a
            // file.
            manager.exportPointCloud(null);
            PointCloud cloud = RhinoHost.Doc.Objects.Select(o => o.Geometry).OfType<PointCloud>().Single();
            Assert.Equal(new Point3d(-20, 15, 0), cloud.GetPoints()[2]);
            // In colour mode 1 the first point keeps the red stored in the file.
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), cloud.GetColors()[0].ToArgb());
            // With an enabled cloud in colour mode 0 every point goes in grey, from its intensity.
            manager.getPointCloudsObjects()[0].setColourMode(0);
            manager.exportPointCloud(null);
            // Last picks the second cloud added to the document.
            cloud = RhinoHost.Doc.Objects.Select(o => o.Geometry).OfType<PointCloud>().Last();
            // The first point, stored with intensity 0, comes out as (128,128,128).
            Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), cloud.GetColors()[0].ToArgb());
        }
   
        /// <summary>
        /// Compares points by distance, reporting both in the failure message.
        /// </summary>
        private static void near(Point3d expected, Point3d actual, double tolerance = 1e-9) =>
            Assert.True(expected.DistanceTo(actual) <= tolerance, "expected " + expected + ", got " + actual);

        /// <summary>
        /// Adds a slice, sets its origin and normal, and selects it, so manager jobs acting on the
        /// selected slice use it.
        /// </summary>
        private static Slice topSlice(RhinoPluginManager manager, double[] origin, double[] normal)
        {
            Slice slice = manager.addSlice(false);
            slice.setOrigin(origin);
            slice.setNormal(normal);
            manager.setSelectedSlice(slice);
            return slice;
        }

        [Fact]
        public void CopyPointsReportPlanesAndVector()
        {
            RhinoPluginManager manager = RhinoHost.open();
            // Four points form a 10 x 10 square at z = 2; the fifth, (20,5,9), lies 7 units above
            // that plane.
            manager.loadPointCloud(RhinoHost.cloud(new[] { 0.0, 0, 2 }, new[] { 10.0, 0, 2 }, new[] { 10.0, 10, 2 }, new[] { 0.0, 10, 2 }, new[] { 20.0, 5, 9 }));
            Slice slice = topSlice(manager, new double[] { 0, 0, 2 }, new double[] { 0, 0, -1 });
            // Width 1 keeps points within half a unit of z = 2, so the fifth point is left out.
            slice.setWidth(1);
            string csv = Path.GetTempFileName();
            manager.generateReport(csv);
            string[] rows = File.ReadAllLines(csv);
            // Five rows: a header, then the four points inside the slice.
            Assert.Equal(5, rows.Length);
            // Row 3 is the third point, (10,10,2); its ninth column is the distance from the slice
            // plane, 0 here.
            Assert.Equal("10,10,2,0,0,0,128,0,0", rows[3]);

            XStreamEngine.clearSelectedPoints();
            // With the slice acting as a clip, the select-all below picks only the four in-slice
            // points, as the copy's count of 4 shows.
            manager.activateSliceForClipping();
            XStreamEngine.selectAllPoints();
            // Fits a plane through the selected points and stores it as the first named
            // construction plane.
            Assert.True(manager.planeThroughPoints());
            string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vpc");
            // The copy is a .vpc file that loadPointCloud reads back.
            manager.copyPoints(copy);
            Assert.Equal(4, manager.loadPointCloud(copy).getPointCount());

            // The vector outline: the convex hull of what the Top view's redraw drew inside the slice, laid on its
            // construction plane; (20,5,9) lies outside the slice.
            manager.generateVector(false);
            var curve = (PolylineCurve)RhinoHost.Doc.Objects.Single(o => o.Geometry is Curve).Geometry;
            Assert.True(curve.IsClosed);
            // Five points: the four corners and the first one repeated to close the outline.
            Assert.Equal(5, curve.PointCount);
            foreach (var corner in new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0) })
            {
                // The corners lie at z = 0 because the outline is laid on the construction plane,
                // not at the points' z = 2.
                Assert.Contains(Enumerable.Range(0, 4).Select(curve.Point), p => p.DistanceTo(corner) < 0.1);
            }
            Assert.DoesNotContain(Enumerable.Range(0, 4).Select(curve.Point), p => p.DistanceTo(new Point3d(20, 5, 0)) < 0.1);

            // Adds the selected slice's plane as the second named construction plane.
            manager.planeFromSlice();
            Plane through = RhinoHost.Doc.NamedConstructionPlanes[0].Plane, fromSlice = RhinoHost.Doc.NamedConstructionPlanes[1].Plane;
            near(new Point3d(0, 0, 2), through.Origin);
            // The fitted plane through points at z = 2 is horizontal; the sign of its normal is
            // not fixed, hence the absolute value.
            Assert.Equal(1, Math.Abs(through.Normal.Z), 9);
            near(new Point3d(0, 0, 2), fromSlice.Origin);
            near(new Point3d(0, 0, -1), Point3d.Origin + fromSlice.Normal);

            // Makes a new slice, named after the Top view with normal (0,0,1), and disables the
            // slice that was selected.
            manager.sliceFromPlane();
            Slice fromPlane = manager.getSlices().Last();
            Assert.Equal("Top", fromPlane.getName());
            Assert.Equal(new double[] { 0, 0, 1 }, fromPlane.getNormal());
            Assert.False(slice.isEnabled());
        }

        [Fact]
        public void ReportDistanceInMetresInMillimetreDocument()
        {
            RhinoPluginManager manager = RhinoHost.open();
            // Model units are millimetres, so slice values below are in millimetres while the
            // report's distance is in metres.
            RhinoHost.Doc.ModelUnitSystem = UnitSystem.Millimeters;
            manager.loadPointCloud(RhinoHost.cloud(new[] { 0.0, 0, 2 }));
            topSlice(manager, new double[] { 0, 0, 1800 }, new double[] { 0, 0, -1 }).setWidth(1000);
            string csv = Path.GetTempFileName();
            manager.generateReport(csv);
            // The slice sits at 1800 mm = 1.8 m; the point at z = 2 lies 0.2 m away along +Z, and
            // with normal (0,0,-1) the signed distance is -0.2.
            Assert.Equal(-0.2, double.Parse(File.ReadAllLines(csv)[1].Split(',')[8]), 9);
        }

        [Fact]
        public void ReportKeepsPointDecimalsUnderCommaCulture()
        {
            RhinoPluginManager manager = RhinoHost.open();
            manager.loadPointCloud(RhinoHost.cloud(new[] { 1.5, 0.25, 2 }));
            // Point z 2 against origin z 1.75 with normal (0,0,-1) gives the expected distance
            // -0.25.
            topSlice(manager, new double[] { 0, 0, 1.75 }, new double[] { 0, 0, -1 }).setWidth(1);
            string csv = Path.GetTempFileName();
            CultureInfo before = CultureInfo.CurrentCulture;
            try
            {
                // German culture writes decimals with commas, which would clash with the report's
                // comma separators.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                manager.generateReport(csv);
            }
            finally
            {
                // Restored in finally so later tests do not inherit the German culture.
                CultureInfo.CurrentCulture = before;
            }
            // The report must write dots regardless of the current culture.
            Assert.Equal("1.5,0.25,2,0,0,0,128,0,-0.25", File.ReadAllLines(csv)[1]);
        }

        [Fact]
        public void MoveAlignFlipFocusAndFollowCurve()
        {
            RhinoPluginManager manager = RhinoHost.open();
            PointCloudObject cloud = manager.loadPointCloud(RhinoHost.cloud(three));
            var clouds = new System.Collections.Generic.List<PointCloudObject> { cloud };
            RhinoDoc doc = RhinoHost.Doc;
            // Cloned so later changes to the location cannot alter the copy compared below.
            double[] before = (double[])cloud.getLocation().Clone();
            doc.Objects.Select(doc.Objects.AddPoint(4, 2, 0));
            manager.movePointClouds(clouds);
            // The location shifts by minus the selected point (4,2,0).
            Assert.Equal(new[] { before[0] - 4, before[1] - 2, before[2] }, cloud.getLocation());

            doc.Objects.UnselectAll();
            doc.Objects.Select(doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(0, 0, 1) })));
            doc.Objects.Select(doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0) })));
            // The first curve gives the up reference (Z), the second the direction (X): the cloud's Y (forward) turns to
            // -Y and its X (up) stays, a half turn about X.
            double[] identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            // Starting from the identity makes the alignment's result depend on the two curves
            // alone.
            cloud.setModelMatrix((double[])identity.Clone());
            manager.alignPointClouds(clouds);
            XStreamEngine.selectAllPoints();
            double[] xyz = new double[9];
            // xyz takes three points of three coordinates.
            XStreamEngine.getSelectedPoints(xyz, new byte[15], new byte[168], 0, 3);
            // A half turn about X leaves (10,0,0) in place and sends (-20,15,0) to (-20,-15,0).
            near(new Point3d(10, 0, 0), new Point3d(xyz[3], xyz[4], xyz[5]), 1e-4);
            near(new Point3d(-20, -15, 0), new Point3d(xyz[6], xyz[7], xyz[8]), 1e-4);

            cloud.setModelMatrix((double[])identity.Clone());
            manager.flipPointCloud(2, 90, clouds);
            // The selection made above still holds, so this reads the turned points.
            XStreamEngine.getSelectedPoints(xyz, new byte[15], new byte[168], 0, 3);
            // (10,0,0) ending at (0,10,0) is a quarter turn about Z.
            near(new Point3d(0, 10, 0), new Point3d(xyz[3], xyz[4], xyz[5]));

            // Focus: every view looks at the cloud's box centre from twice its diagonal.
            manager.focusPointCloud(cloud);
            RhinoViewport top = RhinoHost.Top.ActiveViewport;
            // The file's points span x -20..10 and y 0..15, centre (-5, 7.5), diagonal sqrt(30*30
            // + 15*15).
            near(new Point3d(-5, 7.5, 0), top.CameraTarget);
            Assert.Equal(2 * Math.Sqrt(30 * 30 + 15 * 15), top.CameraLocation.DistanceTo(top.CameraTarget), 9);

            // A curve slice in the Top view: aligning turns the camera to look along the slice normal.
            Slice slice = topSlice(manager, new double[] { 0, 0, 5 }, new double[] { 1, 0, 0 });
            slice.setCurveSlice(true);
            manager.alignToSlice(slice);
            near(new Point3d(1, 0, 0), Point3d.Origin + top.CameraDirection);

            Guid curveId = doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0) }));
            // GetObject.Picks, like GetPoint.Picks, is a queue the test fills; the pick lies on
            // the curve's first segment.
            GetObject.Picks.Enqueue(new ObjRef(doc.Objects.Find(curveId), new Point3d(5, 0, 0)));
            manager.alignViewToCurve();
            Assert.Equal(curveId, slice.getCurveID());
            // The slice takes the curve's ID and moves its origin to the picked point.
            Assert.Equal(new double[] { 5, 0, 0 }, slice.getOrigin());
            slice.setStep(1);
            slice.setOrigin(new double[] { 9.5, 0, 0 });
            manager.sliceFollowCurve(false);
            // Step 1 moves the origin from x 9.5 to 10.5, past the corner at (10,0,0), and the
            // normal turns to (0,1,0), the direction of the second segment.
            Assert.Equal(new double[] { 10.5, 0, 0 }, slice.getOrigin());
            Assert.Equal(new double[] { 0, 1, 0 }, slice.getNormal());
            // Once its curve is deleted, following it does nothing.
            doc.Objects.Delete(curveId, true);
            manager.sliceFollowCurve(false);
            Assert.Equal(new double[] { 10.5, 0, 0 }, slice.getOrigin());
        }

        [Fact]
        public void ClashWithMeshInDocument()
        {
            RhinoPluginManager manager = RhinoHost.open();
            manager.loadPointCloud(RhinoHost.cloud(three));
            // Clash mode is switched on before the mesh arrives, so adding the mesh is checked
            // against the cloud.
            manager.setClashMode(true);
            var mesh = new Mesh();
            mesh.Vertices.Add(-1, -1, 0);
            mesh.Vertices.Add(1, -1, 0);
            mesh.Vertices.Add(1, 1, 0);
            mesh.Vertices.Add(-1, 1, 0);
            // A 2 x 2 quad around the origin at z = 0; of the three points only the origin lies on
            // it.
            mesh.Faces.AddFace(0, 1, 2, 3);
            RhinoDoc doc = RhinoHost.Doc;
            doc.Objects.AddMesh(mesh);
            // Raising the add-object event is what runs the plug-in's clash check on the new mesh.
            RhinoDoc.RaiseAddRhinoObject();
            Assert.Equal(1, manager.getClashCount());
            // Adds a document point at each clashing cloud point, here the origin.
            manager.copyClashPoints();
            var point = (Rhino.Geometry.Point)doc.Objects.Single(o => o.Geometry is Rhino.Geometry.Point).Geometry;
            near(Point3d.Origin, point.Location);
        }

        [Fact]
        public void PlaneShaderPerViewAndViewpoints()
        {
            RhinoPluginManager manager = RhinoHost.open();
            PlaneShader shader = manager.getPlaneShader();
            // The second argument false enables the shader in the active Top view only.
            manager.enablePlaneShader(true, false);
            Assert.True(shader.isEnabled(RhinoHost.Top.ActiveViewportID.ToString()));
            Assert.False(shader.isEnabled(RhinoHost.Perspective.ActiveViewportID.ToString()));
            // With true it is enabled in every open view.
            manager.enablePlaneShader(true, true);
            Assert.True(shader.isEnabled(RhinoHost.Perspective.ActiveViewportID.ToString()));
            RhinoHost.Top.ActiveViewport.SetConstructionPlane(new Plane(new Point3d(1, 2, 3), Vector3d.ZAxis));
            manager.configurePlaneShader();
            // The direction is (0,0,-1) and the centre is the construction plane's origin.
            Assert.Equal(new double[] { 0, 0, -1 }, shader.Direction);
            Assert.Equal(new double[] { 1, 2, 3 }, shader.Center);

            RhinoViewport top = RhinoHost.Top.ActiveViewport;
            Viewpoint viewpoint = manager.addViewpoint();
            // Moves the Top camera after the viewpoint was stored: target (5,5,0), camera at
            // (5,5,40).
            top.SetCameraLocations(new Point3d(5, 5, 0), new Point3d(5, 5, 40));
            // Puts back a camera that the moved one no longer matches: target at the origin,
            // camera at (0,0,100).
            manager.processViewpoint(viewpoint);
            near(Point3d.Origin, top.CameraTarget);
            near(new Point3d(0, 0, 100), top.CameraLocation);
            manager.removeViewpoint(viewpoint);
            Assert.Empty(manager.getViewpoints());
        }

        [Fact]
        public void SettingsCopyPasteAndDocumentRoundTrip()
        {
            RhinoPluginManager manager = RhinoHost.open();
            string path = RhinoHost.cloud(three);
            manager.loadPointCloud(path).setPointSize(4);
            topSlice(manager, new double[] { 1, 2, 3 }, new double[] { 0, 0, -1 });
            Clip clip = manager.addClip(true, true, false);
            clip.setViewID(RhinoHost.Top.ActiveViewportID);
            clip.setScreenPoints(new System.Collections.Generic.List<System.Drawing.Point> { new System.Drawing.Point(1, 2), new System.Drawing.Point(3, 4) });
            ClipGroup group = manager.addClipGroup();
            group.getClips().Add(manager.addClip(true, false, true));
            // After removeClip the manager holds one clip, yet the check below still finds the
            // clip inside the group.
            manager.removeClip(group.getClips()[0]);
            manager.addViewpoint().Name = "north";
            manager.getPlaneShader().Hue = 1;
            manager.enablePlaneShader(true, false);

            // Run twice: after reading the document archive back, and after pasting copied
            // settings into a reset manager.
            Action restored = () =>
            {
                Assert.Equal(4, manager.getPointCloudsObjects().Single(c => c.getFileLocation() == path).getPointSize());
                // Slices go back to the view of the same name, stored viewpoints to the open views in order.
                Assert.Equal(new double[] { 1, 2, 3 }, manager.getSlices().Single().getOrigin());
                Assert.Equal(RhinoHost.Top.ActiveViewportID, manager.getSlices().Single().getViewID());
                var views = manager.getViewpoints().Single(v => v.Name == "north").getViews();
                Assert.Equal(2, views.Count);
                Assert.All(views, v => Assert.Contains(RhinoHost.Doc.Views, rv => rv.ActiveViewportID.ToString() == v.ID));
                Assert.Equal(new[] { new System.Drawing.Point(1, 2), new System.Drawing.Point(3, 4) }, manager.getClips().Single().getScreenPoints());
                Assert.True(manager.getClipGroups().Single().getClips().Single().getInvert());
                Assert.Equal(1, manager.getPlaneShader().Hue);
                // Only the Top view's entry is enabled, as set above.
                Assert.Single(manager.getPlaneShader().getEnableList(), e => e.Value);
            };

            // Saved with history, then read back into a newly opened document.
            string file = Path.GetTempFileName();
            var writing = new BinaryArchiveFile(file, BinaryArchiveMode.Write);
            writing.Open();
            // IncludeHistory is set, so the plug-in writes its data to the archive.
            Assert.True(RhinoHost.PlugIn.Write(RhinoHost.Doc, writing.Writer, new FileWriteOptions { IncludeHistory = true }));
            writing.Close();
            // copySettings writes to the user's application data folder: pointed at a temporary one here.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetTempPath());
            // Copies the current settings before the document is replaced.
            manager.copySettings();
            RhinoHost.open();
            // The new document has no slice: none stays selected for a plane from slice or a move.
            Assert.Null(manager.getSelectedSlice());
            var reading = new BinaryArchiveFile(file, BinaryArchiveMode.Read);
            reading.Open();
            // Reads the plug-in's data back into the new document, which the checks below compare
            // to what was set.
            RhinoHost.PlugIn.Read(RhinoHost.Doc, reading.Reader, new FileReadOptions());
            reading.Close();
            restored();

            // Clears the manager so the paste alone has to bring back everything checked.
            manager.reset();
            manager.pasteSettings();
            restored();
        }

        [Fact]
        public void DocumentSavedWithoutHistoryOrImportedKeepsSettings()
        {
            RhinoPluginManager manager = RhinoHost.open();
            manager.addViewpoint();
            string file = Path.GetTempFileName();
            var writing = new BinaryArchiveFile(file, BinaryArchiveMode.Write);
            writing.Open();
            RhinoHost.PlugIn.Write(RhinoHost.Doc, writing.Writer, new FileWriteOptions());
            writing.Close();
            // Without history the plug-in writes nothing: the archive is empty.
            Assert.Equal(0, new FileInfo(file).Length);
            var reading = new BinaryArchiveFile(file, BinaryArchiveMode.Read);
            reading.Open();
            // Reading an empty archive in import mode leaves the manager's existing state in
            // place.
            RhinoHost.PlugIn.Read(RhinoHost.Doc, reading.Reader, new FileReadOptions { ImportMode = true });
            reading.Close();
            // The viewpoint added before saving is still the only one.
            Assert.Single(manager.getViewpoints());
        }

        [Fact]
        public void ConduitHandsEngineCameraAndSliceAndMouseSnaps()
        {
            RhinoPluginManager manager = RhinoHost.open();
            manager.loadPointCloud(RhinoHost.cloud(new[] { 0.0, 0, 0 }, new[] { 10.0, 0, 0.2 }, new[] { -20.0, 15, 3 }));
            BoundingBox box = DisplayConduit.ZoomExtents(RhinoHost.Top.ActiveViewport);
            double half = Math.Sqrt(30 * 30 + 15 * 15 + 3 * 3) / 2;
            // The box is centred on the points' centre (-5, 7.5, 1.5) and reaches half their
            // diagonal sqrt(30*30 + 15*15 + 3*3) on each axis.
            near(new Point3d(-5 - half, 7.5 - half, 1.5 - half), box.Min);

            // The Top view's slice keeps the two points within half a unit of z = 0.
            Slice slice = topSlice(manager, new double[] { 0, 0, 0 }, new double[] { 0, 0, -1 });
            slice.setWidth(1);
            // Drawing a frame hands the Top view's camera and slice to the engine.
            DisplayConduit.DrawFrame(RhinoHost.Top);
            // Two points pass: (0,0,0) and (10,0,0.2) lie within half a unit of z = 0, and
            // (-20,15,3) does not.
            Assert.Equal(2, XStreamEngine.getWindowPointCount(XStreamEngine.addWindow(RhinoHost.Top.ActiveViewportID)));
            // The render camera handed over is the Top view's: the origin is drawn at its centre pixel.
            XStreamEngine.vectoriseDisplay(false);
            // The line holds x, y pairs, two ints per vertex.
            int[] hull = new int[2 * XStreamEngine.getVectorLineSize(0)];
            XStreamEngine.getVectorLine(0, hull);
            Assert.Contains(Enumerable.Range(0, hull.Length / 2), i => hull[i * 2] == 400 && hull[i * 2 + 1] == 300);

            // Snapping: the mouse over (10,0,0)'s pixel puts the snap point on it at the next frame.
            slice.setEnabled(false);
            manager.setSnap(true);
            ModelAidSettings.OsnapModes = OsnapModes.Point;
            MouseCallback.RaiseMouseMove(new MouseCallbackEventArgs(RhinoHost.Top, new System.Drawing.Point(516, 300), MouseButton.None));
            DisplayConduit.DrawFrame(RhinoHost.Top);
            var snap = (Rhino.Geometry.Point)RhinoHost.Doc.Objects.Single(o => o.Geometry is Rhino.Geometry.Point).Geometry;
            // The snap carries the point's full coordinates, including z = 0.2, not a spot on the
            // view's plane.
            near(new Point3d(10, 0, 0.2), snap.Location);
        }
    }
}
