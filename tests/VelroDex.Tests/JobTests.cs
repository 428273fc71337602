/*
 * Drives the add-in's manager through a Session, the way SolidWorks, the ribbon and DocView would.
 * Each test loads a tiny PTS cloud, calls the manager, and checks the result in exported files,
 * registry keys, the engine selection, or the part's sketch and plane features. Several tests read
 * or write static state: the engine's selection and private static fields reached by reflection. A
 * Session resets the manager, clears the engine selection and deletes its temp folder on dispose,
 * so each test that uses one starts from an empty manager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AllaRo.api;
using AllaRo.plugin;
using AllaRo.sdk;
using Microsoft.Win32;
using OpenTK;
using SolidWorks.Interop.sldworks;
using VelroDex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the "Eto" collection with RuleTests, so xUnit runs these tests one at a time against
    /// the single Eto application and the shared static engine state.
    /// </summary>
    [Collection("Eto")]
    public class JobTests
    {
        private static void near(double[] expected, double[] actual)
        {
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], actual[i], 6);
            }
        }

        /// <summary>
        /// Uses only the first three components. It serves both for the cosine between normals and
        /// for a squared length, as dot(n, n).
        /// </summary>
        private static double dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        [Fact]
        public void RegisterWritesTheAddinKeysAndUnregisterRemovesThem()
        {
            Session.licence();
            // The key names are the add-in class's COM GUID wrapped in braces.
            string id = "{" + typeof(SwAddin).GUID + "}";
            string addins = "SOFTWARE\\SolidWorks\\Addins\\" + id, startup = "Software\\SolidWorks\\AddInsStartup\\" + id;

            // Registration writes under both hives: Title and Description go in the machine Addins
            // key, and a startup flag goes in the user key.
            SwAddin.RegisterFunction(typeof(SwAddin));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(addins))
            {
                Assert.Equal("XSTREAM.CAD", key.GetValue("Title"));
                Assert.Equal("XSTREAM.CAD for SolidWorks", key.GetValue("Description"));
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(startup))
            {
                // GetValue(null) reads the key's default value, where 1 asks SolidWorks to load
                // the add-in at startup.
                Assert.Equal(1, key.GetValue(null));
            }

            // Unregistering deletes both keys rather than emptying them, so OpenSubKey returns
            // null.
            SwAddin.UnregisterFunction(typeof(SwAddin));
            Assert.Null(Registry.LocalMachine.OpenSubKey(addins));
            Assert.Null(Registry.CurrentUser.OpenSubKey(startup));
        }

        [Fact]
        public void CloudsLoadExportCopyReportAndClose()
        {
            using (Session s = new Session())
            {
                // Four points: three in the z = 0 plane, and (0,0,5) five units above them.
                PointCloudObject pc = s.cloud(0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 5);
                Assert.Same(pc, Assert.Single(s.Manager.getPointCloudsObjects()));
                Assert.Equal(4, pc.getPointCount());

                // Selects every point in the engine before the exports and the copy below.
                XStreamEngine.selectAllPoints();
                foreach (string ext in new[] { ".las", ".pts", ".e57", ".rcs" })
                {
                    s.Manager.exportPointCloud(s.file("export" + ext));
                    Assert.True(new FileInfo(s.file("export" + ext)).Length > 0, ext);
                }
                // The PTS export has a count line plus one line per point: 1 + 4 = 5.
                Assert.Equal(5, File.ReadAllLines(s.file("export.pts")).Length);

                // The copy is loaded back as a separate cloud with the same four points. It is
                // then closed, so only the original remains for the report and the final close.
                s.Manager.copyPoints(s.file("copy.pts"));
                PointCloudObject copy = s.Manager.loadPointCloud(s.file("copy.pts"));
                Assert.Equal(4, copy.getPointCount());
                s.Manager.closePointCloud(copy);

                // The slice faces the view through its centre: the plane z = 0, one unit wide, leaves out (0,0,5).
                s.Manager.addSlice(false);
                // Report lines begin with a point's x,y,z, so the prefix "0,0,5," would mark the
                // point the slice leaves out.
                s.Manager.generateReport(s.file("report.csv"));
                string[] report = File.ReadAllLines(s.file("report.csv"));
                Assert.Equal(4, report.Length);
                Assert.DoesNotContain(report, line => line.StartsWith("0,0,5,"));

                // Closing the last cloud leaves the manager's list empty.
                s.Manager.closePointCloud(pc);
                Assert.Empty(s.Manager.getPointCloudsObjects());
            }
        }

        [Fact]
        public void SaveWritesTheStateToThePartAndLoadRestoresIt()
        {
            using (Session s = new Session())
            {
                PointCloudObject pc = s.cloud(0, 0, 0, 1, 1, 1);
                Slice first = s.Manager.addSlice(false);
                // The width 2.5 is what restored() later looks for on the first slice.
                first.setWidth(2.5);
                // A second slice disables the first, which the user enables again: both are saved enabled.
                s.Manager.addSlice(false);
                first.setEnabled(true);
                // Passing true first gives a clip whose getInvert reads true after restore. It has
                // one screen point, (3,4).
                s.Manager.addClip(true, true, true).getScreenPoints().Add(new Point(3, 4));
                // A group holding one clip built with false; after restore, getSelect on it must
                // read false.
                s.Manager.addClipGroup().getClips().Add(new Clip(false));
                s.Manager.getPlaneShader().Distance = 7;

                // onSave serialises the manager's state into the part's custom property
                // Daltarel4D, which includes the cloud file's name.
                s.Manager.onSave(s.Part);
                Assert.Contains(Path.GetFileName(pc.getFileLocation()), s.Part.Extension.CustomPropertyManager[""].Get("Daltarel4D"));

                // The same checks serve both restore paths: through the part's property, and
                // through copy and paste in memory.
                Action restored = () =>
                {
                    Assert.Equal(pc.getFileLocation(), Assert.Single(s.Manager.getPointCloudsObjects()).getFileLocation());
                    Assert.Equal(2.5, s.Manager.getSlices()[0].getWidth());
                    Assert.Equal(new[] { true, true }, s.Manager.getSlices().Select(slice => slice.isEnabled()));
                    Clip clip = Assert.Single(s.Manager.getClips());
                    Assert.True(clip.getInvert());
                    Assert.Equal(new Point(3, 4), Assert.Single(clip.getScreenPoints()));
                    Assert.False(Assert.Single(Assert.Single(s.Manager.getClipGroups()).getClips()).getSelect());
                    Assert.Equal(7, s.Manager.getPlaneShader().Distance);
                };
                // reset empties the manager first, so everything found afterwards comes from the
                // saved property.
                s.Manager.reset();
                s.Manager.onLoad(s.Part, false);
                restored();

                // copySettings has to run before reset. pasteSettings then rebuilds the same state
                // with no part passed in.
                s.Manager.copySettings();
                s.Manager.reset();
                s.Manager.pasteSettings();
                restored();
            }
        }

        [Fact]
        public void SlicesFromTheViewAPickAndPlanes()
        {
            using (Session s = new Session())
            {
                // Four corners of a half-unit square in the z = 0 plane.
                s.cloud(0, 0, 0, 0.5, 0, 0, 0, 0.5, 0, 0.5, 0.5, 0);
                Slice slice = s.Manager.addSlice(false);
                // A new slice starts at the origin, with its normal along z: no x or y part.
                near(new double[] { 0, 0, 0 }, slice.getOrigin());
                Assert.Equal(0, slice.getNormal()[0]);
                Assert.Equal(0, slice.getNormal()[1]);

                s.Manager.setSelectedSlice(slice);
                // positionSlice puts the manager into feedback mode, which waits for the click
                // that setSlicePosition delivers.
                s.Manager.positionSlice(false);
                Assert.True(s.Manager.isFeedbackMode());
                // DocView hands over its cursor buffer with the cloud point picked by the next click, then snaps into
                // it again: the slice keeps the click's position.
                double[] cursor = { 0.5, 0.5, 0, 0 };
                s.Manager.setSlicePosition(cursor);
                // Changing the buffer afterwards must leave the origin at (0.5, 0.5, 0), so the
                // slice cannot hold on to the caller's array.
                cursor[0] = 9;
                near(new double[] { 0.5, 0.5, 0 }, slice.getOrigin());
                // Taking the position ends feedback mode.
                Assert.False(s.Manager.isFeedbackMode());

                // A 3D sketch is opened before each plane or sketch call in this test.
                s.Part.SketchManager.Insert3DSketch(true);
                s.Manager.planeFromSlice();
                Feature plane = Assert.Single(s.Part.Features);
                // A face picked first: each selected item's own type decides.
                s.Part.Selection.Add(new Face(0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0));
                s.Part.Selection.Add(plane);
                // The face is selected before the plane, yet the plane is still found. The new
                // slice is appended as index 1.
                s.Manager.sliceFromPlane();
                Slice fromPlane = s.Manager.getSlices()[1];
                // |n1·n2| / |n2| is 1 when the new slice's unit normal is parallel to the first
                // slice's normal, whatever that normal's length.
                Assert.Equal(1, Math.Abs(dot(fromPlane.getNormal(), slice.getNormal()) / Math.Sqrt(dot(slice.getNormal(), slice.getNormal()))), 6);
                Assert.Equal(0, fromPlane.getOrigin()[2], 6);

                // The outline the engine traces from the last render (DocView's part, made here with plain matrices).
                int[] viewport = { 0, 0, 100, 100 };
                // Identity view and projection over a 100x100 viewport put the outline's screen
                // space at known values.
                XStreamEngine.setRenderCamera(0, Session.Identity, Session.Identity, viewport, viewport, 0, new float[3], true);
                s.Part.SketchManager.Insert3DSketch(true);
                s.Manager.generateVector(false);
                List<SketchSegment> lines = s.Part.SketchManager.ActiveSketch.Segments;
                // The square's outline gives four segments, each with z = 0 at both ends:
                // Points[2] and Points[5] are the start and end z.
                Assert.Equal(4, lines.Count);
                Assert.All(lines, line => Assert.True(line.Points[2] == 0 && line.Points[5] == 0));

                XStreamEngine.selectAllPoints();
                // Fits a plane to all selected points and reports success. As the second feature,
                // its transform's entry 8, the z part of its own z axis, is ±1 because every point
                // lies in z = 0.
                Assert.True(s.Manager.planeThroughPoints());
                RefPlane fitted = (RefPlane)s.Part.Features[1].GetSpecificFeature2();
                Assert.Equal(1, Math.Abs(fitted.Transform.ArrayData[8]), 6);
            }
        }

        [Theory]
        [InlineData(1, 0, 0)]
        [InlineData(1, 1, 0)]
        public void PlaneFromASliceFacingXOrYOrStandingUpright(double x, double y, double z)
        {
            using (Session s = new Session())
            {
                s.cloud(0, 0, 0, 1, 1, 1);
                Slice slice = s.Manager.addSlice(false);
                slice.setOrigin(new double[] { 1, 2, 3 });
                slice.setNormal(new[] { x, y, z });
                s.Manager.setSelectedSlice(slice);
                s.Part.SketchManager.Insert3DSketch(true);
                s.Manager.planeFromSlice();
                double[] t = ((RefPlane)Assert.Single(s.Part.Features).GetSpecificFeature2()).Transform.ArrayData;
                // The plane's own z axis is the slice normal, and it passes through the slice origin.
                Assert.Equal(Math.Sqrt(dot(slice.getNormal(), slice.getNormal())), Math.Abs(dot(new[] { t[6], t[7], t[8] }, slice.getNormal())), 6);
                // Entries 9 to 11 hold the plane's origin. Its offset from (1,2,3) is
                // perpendicular to n, so the plane passes through the slice origin.
                Assert.Equal(0, dot(new[] { t[9] - 1, t[10] - 2, t[11] - 3 }, slice.getNormal()), 6);
            }
        }

        [Theory]
        [InlineData(0, 3, 0)]
        [InlineData(1, 0, 2)]
        [InlineData(2, 0, 1)]
        public void InsertTurnsThePicksIntoSketchPointsLinesOrASpline(int type, int points, int segments)
        {
            using (Session s = new Session())
            {
                // Hooks DocView's mouse handlers onto the part's view, which the double click
                // below needs.
                s.docView();
                s.Part.SketchManager.Insert3DSketch(true);
                s.Manager.insertAppSpecificData(type);
                // The picks DocView's snap takes from the engine under the cursor (drawing, not run here).
                List<Vector3d> picks = (List<Vector3d>)typeof(DocView).GetField("clickedPoints", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                picks.AddRange(new[] { new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(1, 1, 0) });

                // The left double click at (10,10) turns the collected picks into sketch entities
                // of the chosen type.
                StandIn.Raise(s.Part.IActiveView.GetMouse(), "MouseLBtnDblClkNotify", 10, 10, 0);

                Sketch sketch = s.Part.SketchManager.ActiveSketch;
                Assert.Equal(points, sketch.Points.Count);
                Assert.Equal(segments, sketch.Segments.Count);
                Assert.Empty(picks);
                if (type == 1)
                {
                    // The second line runs from the second pick to the third: start x,y,z, then
                    // end x,y,z.
                    Assert.Equal(new double[] { 1, 0, 0, 1, 1, 0 }, sketch.Segments[1].Points);
                }
            }
        }

        [Fact]
        public void PlacementSnapsFocusesAndFlipsClouds()
        {
            using (Session s = new Session())
            {
                PointCloudObject pc = s.cloud(0, 0, 0, 1, 1, 1);
                List<PointCloudObject> clouds = new List<PointCloudObject> { pc };
                // movePointClouds/alignPointClouds show a WPF MessageBox in their bodies, so Mono cannot run them.
                s.Part.Selection.Add(new Component2 { Transform2 = new MathTransform(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 5, 6, 7, 1, 0, 0, 0 }) });
                s.Manager.snapToModel(pc);
                // snapToModel copies that transform into the cloud as a 4x4 column-major matrix:
                // three rotation columns, then 5,6,7,1.
                near(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 5, 6, 7, 1 }, pc.getModelMatrix());

                s.Manager.focusPointCloud(pc);
                double r = pc.getRadius();
                double[] at = pc.getLocation();
                // The zoom box is the cube of half side r around the cloud's location, given as
                // the min corner then the max corner.
                near(new[] { at[0] - r, at[1] - r, at[2] - r, at[0] + r, at[1] + r, at[2] + r }, s.Part.IActiveView.ZoomBox);

                // A 180° turn about axis index 2, z, negates the x and y columns, so (1,0,0)
                // becomes (-1,0,0) and (0,1,0) becomes (0,-1,0).
                s.Manager.flipPointCloud(2, 180, clouds);
                near(new double[] { -1, 0, 0, 0, 0, -1, 0, 0 }, pc.getModelMatrix());
            }
        }

        [Fact]
        public void ClipsLassoSelectsThePointsInside()
        {
            using (Session s = new Session())
            {
                s.cloud(0, 0, 0, 0.9, 0.9, 0);
                // The new clip is the render clip until finishRenderClip clears it.
                Clip clip = s.Manager.addClip(false, true, false);
                Assert.Same(clip, s.Manager.getRenderClip());
                // The lasso DocView takes from the mouse, a square round the screen centre, with the camera it drew with.
                clip.setViewMatrix((double[])Session.Identity.Clone());
                clip.setProjectionMatrix((double[])Session.Identity.Clone());
                clip.setScreenWidth(100);
                clip.setScreenheight(100);
                clip.getScreenPoints().AddRange(new[] { new Point(40, 40), new Point(60, 40), new Point(60, 60), new Point(40, 60) });

                s.Manager.processClips(new List<Clip> { clip });
                s.Manager.finishRenderClip();
                // The selection may arrive after finishRenderClip returns, so the loop polls up to
                // 100 times at 50 ms, about five seconds.
                for (int i = 0; i < 100 && XStreamEngine.getSelectedPointsCount() == 0; i++)
                {
                    Thread.Sleep(50);
                }

                Assert.Null(s.Manager.getRenderClip());
                Assert.Equal(1, XStreamEngine.getSelectedPointsCount());
                double[] p = new double[3];
                // Reads one selected point starting at index 0. Only its coordinates are checked.
                XStreamEngine.getSelectedPoints(p, new byte[5], new byte[56], 0, 1);
                near(new double[] { 0, 0, 0 }, p);
            }
        }

        [Fact]
        public void ClashFindsCloudPointsOnThePartsFacesAndCopiesThemToTheSketch()
        {
            using (Session s = new Session())
            {
                // (0.5,0.5,0) lies on the face and (0.2,0.7,0.005) sits 0.005 above it;
                // (0.5,0.5,1) is a full unit away.
                s.cloud(0.5, 0.5, 0, 0.2, 0.7, 0.005, 0.5, 0.5, 1);
                s.Part.Bodies.Add(new Body2(new Face(0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0)));
                s.Manager.setClashMode(true);
                // With clash mode on, calculateBounds counts the cloud points found on the body's
                // face: the two near z = 0.
                s.Manager.calculateBounds();
                Assert.Equal(2, s.Manager.getClashCount());

                s.Part.SketchManager.Insert3DSketch(true);
                // One sketch point is added per clash point, at that point's position.
                s.Manager.copyClashPoints();
                List<SketchPoint> points = s.Part.SketchManager.ActiveSketch.Points;
                Assert.Equal(2, points.Count);
                Assert.Contains(points, p => Math.Abs(p.X - 0.2) < 1e-6 && Math.Abs(p.Y - 0.7) < 1e-6);
            }
        }

        [Fact]
        public void PlaneShaderTakesTheViewAndGrabScreenSavesTheView()
        {
            using (Session s = new Session())
            {
                // Eye at (0,0,10), looking at (1,2,3).
                s.Part.IActiveView.Camera = new Camera { TargetPointPosition = new MathPoint(new double[] { 1, 2, 3 }), Position = new MathPoint(new double[] { 0, 0, 10 }) };
                s.Manager.configurePlaneShader();
                PlaneShader shader = s.Manager.getPlaneShader();
                // The shader's centre is the camera target.
                near(new double[] { 1, 2, 3 }, shader.Center);
                // From the eye to the target, (1, 2, -7), made unit length.
                near(new[] { 1 / Math.Sqrt(54), 2 / Math.Sqrt(54), -7 / Math.Sqrt(54) }, shader.Direction);
                s.Manager.enablePlaneShader(true, false);
                // The enabled state is keyed by view id. "0" here is also what getCurrentViewID
                // returns.
                Assert.True(shader.isEnabled("0"));
                // The shader page reads the state under the current view id.
                Assert.True(shader.isEnabled(s.Manager.getCurrentViewID()));

                bool done = false;
                // The callback runs before GrabScreen returns, so done is already true without
                // waiting.
                s.Manager.GrabScreen(() => done = true);
                Assert.True(done);
                // The screenshot is kept in a private static field, sized to the view's frame.
                Bitmap shot = (Bitmap)typeof(PluginManagerImpl).GetField("screenshotImage", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.Equal(new Size(s.Part.IActiveView.FrameWidth, s.Part.IActiveView.FrameHeight), shot.Size);
            }
        }
    }
}
