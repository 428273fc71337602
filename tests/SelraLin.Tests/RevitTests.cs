/*
 * Runs the Revit plugin's flows against the shared RevitFixture. These cover linking clouds
 * through the request handler, filtering and colouring points, and saving settings with a document
 * and reading them back. They also cover what document events, idling and view switches do to the
 * manager's clouds. The fixture's manager, plane shader and engine are shared by every test here,
 * so tests reset the shader in finally, keep their clouds apart and open a new document each time.
 * Loads and closes reach the Revit document only when Handler.Execute runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using AllaRo.api;
using AllaRo.sdk;
using SelraLin;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The "Revit" collection gives one RevitFixture to all tests here and runs them one after
    /// another.
    /// </summary>
    [Collection("Revit")]
    public class RevitTests
    {
        private readonly RevitFixture revit;

        public RevitTests(RevitFixture revit)
        {
            this.revit = revit;
        }

        /// <summary>
        /// All elements of one class in the active document.
        /// </summary>
        private static List<T> all<T>(UIApplication app) where T : Element
        {
            return new FilteredElementCollector(app.ActiveUIDocument.Document).OfClass(typeof(T)).Cast<T>().ToList();
        }

        private static PointCloudFilter halfSpaceXPositive()
        {
            // A single plane through the origin with normal +X. In the colour test it keeps x = 1
            // and 3 and drops x = −1.
            return PointCloudFilterFactory.CreateMultiPlaneFilter(new List<Plane> { Plane.CreateByNormalAndOrigin(XYZ.BasisX, XYZ.Zero) });
        }

        [Fact]
        public void LoadLinksTheCloudIntoRevitAndCloseRemovesIt()
        {
            UIApplication app = revit.Open();
            PointCloudObject pco = revit.Manager.loadPointCloud(RevitFixture.Cloud("1 1 1 0 10 20 30", "2 2 2 0 10 20 30"));
            // Loading alone creates no element; the handler adds the elements on its next run.
            Assert.Empty(all<PointCloudType>(app));

            revit.Handler.Execute(app);
            PointCloudType type = Assert.Single(all<PointCloudType>(app));
            PointCloudInstance instance = Assert.Single(all<PointCloudInstance>(app));
            // The type is named after the cloud's link ID and uses the plugin's engine, so Revit
            // asks that engine for the points.
            Assert.Equal(pco.getLinkID(), type.Name);
            Assert.Equal(type.Id, instance.GetTypeId());
            Assert.Equal(GlobalConstants.VPC_ENGINE, type.EngineIdentifier);

            revit.Manager.closePointCloud(pco);
            // The manager drops the cloud at once, but the elements go only on the next handler
            // run.
            Assert.DoesNotContain(pco, revit.Manager.getPointCloudsObjects());
            revit.Handler.Execute(app);
            Assert.Empty(all<PointCloudType>(app));
            Assert.Empty(all<PointCloudInstance>(app));
        }

        [Fact]
        public void AnInvalidCloudIsNotLinked()
        {
            UIApplication app = revit.Open();
            PointCloudObject pco = revit.Manager.loadPointCloud(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "missing.pts"));
            // The file does not exist, so the cloud stays invalid and the handler links nothing
            // for it.
            revit.Handler.Execute(app);
            Assert.False(pco.isValid());
            Assert.Empty(all<PointCloudType>(app));
        }

        [Fact]
        public void LoadDataKeepsThePointsThatPassAndColoursThemByMode()
        {
            revit.Open();
            // intensity 2032 reads as 255, -2048 as 0
            PointCloudObject pco = revit.Manager.loadPointCloudWithoutRevitRegister(RevitFixture.Cloud("1 0 0 2032 200 100 50", "-1 0 0 -2048 9 9 9", "3 0 0 -2048 0 0 250"));
            // Keeps the first and third points, at x = 1 and 3, and drops the second, at x = −1.
            PointCloudFilter filter = halfSpaceXPositive();
            Func<short, int[]> load = mode =>
            {
                RevitPointData data = new RevitPointData();
                // Nothing is loaded until LoadData runs.
                Assert.Null(data.GetCloudPoints());
                data.LoadData(ref filter, Transform.Identity, 3, pco.getID(), 0, mode, false);
                Assert.Equal(2, data.GetFilteredSize());
                Assert.Equal(new float[] { 1, 3 }, data.GetCloudPoints().Select(p => p.X));
                return data.GetCloudPoints().Select(p => p.Color).ToArray();
            };
            // Mode 0 greys by intensity: 255 gives white and 0 gives black.
            Assert.Equal(new[] { Color.White.ToArgb(), Color.Black.ToArgb() }, load(0));
            // Mode 1 uses the file's RGB values.
            Assert.Equal(new[] { Color.FromArgb(200, 100, 50).ToArgb(), Color.FromArgb(0, 0, 250).ToArgb() }, load(1));
            // Mode 2 maps intensity through HSVtoRGB.
            Assert.Equal(new[] { ColourUtils.HSVtoRGB(255).ToArgb(), ColourUtils.HSVtoRGB(0).ToArgb() }, load(2));

            // The plane shader recolours by distance from its plane: x = 1 lies on it, x = 3 at its full distance.
            PlaneShader ps = revit.Manager.getPlaneShader();
            try
            {
                // A plane through x = 1 facing +X with distance 2. The point at x = 1 lies on it,
                // and the point at x = 3 is at the full distance.
                ps.Center = new double[] { 1, 0, 0 };
                ps.Direction = new double[] { 1, 0, 0 };
                ps.Distance = 2;
                ps.Blend = 100;
                ps.Repeat = 0;
                ps.Hue = 0;
                // With the shader on, the shader's colours replace mode 1's RGB values: Color_1 on
                // the plane and Color_3 at the full distance, compared without alpha.
                revit.Manager.enablePlaneShader(true, false);
                Assert.Equal(new[] { Color.FromArgb(ps.Color_1.R, ps.Color_1.G, ps.Color_1.B).ToArgb(), Color.FromArgb(ps.Color_3.R, ps.Color_3.G, ps.Color_3.B).ToArgb() }, load(1));
            }
            finally
            {
                // The shader belongs to the shared manager, so its settings are undone for later
                // tests.
                ps.reset();
            }
        }

        [Fact]
        public void SettingsSavedWithTheDocumentAreReadBackWhenItOpens()
        {
            UIApplication app = revit.Open();
            Document doc = app.ActiveUIDocument.Document;
            string file = RevitFixture.Cloud("1 2 3 0 1 1 1");
            PointCloudObject pco = revit.Manager.loadPointCloud(file);
            revit.Handler.Execute(app);
            // Settings for the cloud, shader, viewpoint, clip and group, all to be written with
            // the document and read back.
            pco.setColourMode(2);
            pco.setEnabled(false);
            PlaneShader ps = revit.Manager.getPlaneShader();
            ps.Center = new double[] { 1.5, -2, 3 };
            ps.Direction = new double[] { 0, 0.6, 0.8 };
            ps.Distance = 4.25;
            ps.Offset = 0.5;
            ps.Blend = 30;
            ps.Repeat = 2;
            ps.Hue = 1;
            ps.Color_2 = Color.FromArgb(10, 20, 30, 40);
            revit.Manager.enablePlaneShader(true, false);
            Viewpoint viewpoint = revit.Manager.addViewpoint();
            Clip clip = revit.Manager.addClip(true, true, false);
            clip.setName("box");
            // Entry 14 of the clip box is changed so the read-back can tell this box apart from a
            // default one.
            clip.getClipBox()[14] = 7.5;
            ClipGroup group = revit.Manager.addClipGroup();
            group.setName("group");
            group.getClips().Add(clip);

            // saved where the decimal separator is a comma, read back where it is a point
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Saving goes through the plugin's DocumentSaving handler, which leaves the
                // settings in a DataStorage element.
                revit.Raise("ControlledApplication_DocumentSaving", null, new DocumentSavingEventArgs(doc));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // the lengths are stored in feet
            DataStorage ds = (DataStorage)new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).First();
            Entity stored = ds.GetEntity(RevitSettingsSchema.GetSchema());
            // 4.25 m / 0.3048 ≈ 13.944 ft.
            Assert.Equal(4.25 / 0.3048, stored.Get<double>(RevitSettingsSchema.GetSchema().GetField("ShaderDistance"), UnitTypeId.Feet), 9);

            // Empties the manager and the shader, so what follows can come only from the document.
            revit.Manager.getViewpoints().Clear();
            revit.Manager.getClips().Clear();
            revit.Manager.getClipGroups().Clear();
            revit.Manager.getPointCloudsObjects().Clear();
            ps.reset();
            // Raising DocumentOpened for the same document makes the plugin read back its stored
            // settings.
            revit.Raise("DocumentOpened", null, new DocumentOpenedEventArgs(doc));

            try
            {
                Assert.True(ps.isEnabled("0"));
                // Rounded to 9 decimals because the lengths pass through feet and back.
                Assert.Equal(new[] { 1.5, -2, 3, 0, 0.6, 0.8 }, ps.Center.Concat(ps.Direction).Select(v => Math.Round(v, 9)));
                Assert.Equal(new[] { 4.25, 0.5, 30 }, new[] { ps.Distance, ps.Offset, ps.Blend }.Select(v => Math.Round(v, 9)));
                Assert.Equal(new[] { 2, 1 }, new[] { ps.Repeat, ps.Hue });
                Assert.Equal(Color.FromArgb(10, 20, 30, 40).ToArgb(), ps.Color_2.ToArgb());
                // One viewpoint with one view, matching the saved one by ID and eye.
                AllaRo.api.View view = Assert.Single(Assert.Single(revit.Manager.getViewpoints()).getViews());
                Assert.Equal(viewpoint.getViews()[0].ID, view.ID);
                Assert.Equal(viewpoint.getViews()[0].Eye, view.Eye);
                Assert.Equal(new[] { "box" }, revit.Manager.getClips().Select(c => c.getName()));
                Assert.Equal(7.5, revit.Manager.getClips()[0].getClipBox()[14]);
                ClipGroup readGroup = Assert.Single(revit.Manager.getClipGroups());
                Assert.Equal("group", readGroup.getName());
                Assert.Equal(7.5, Assert.Single(readGroup.getClips()).getClipBox()[14]);
                PointCloudObject read = Assert.Single(revit.Manager.getPointCloudsObjects());
                // The cloud comes back with its file, link ID, disabled state and colour mode 2.
                Assert.Equal(new object[] { file, pco.getLinkID(), false, 2 }, new object[] { read.getFileLocation(), read.getLinkID(), read.isEnabled(), read.getColourMode() });
                // reloaded for the element the document already holds, not linked again
                revit.Handler.Execute(app);
                Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(PointCloudType)));
            }
            finally
            {
                ps.reset();
            }
        }

        [Fact]
        public void IdlingAfterACancelledCloseStillPlacesTheClouds()
        {
            UIApplication app = revit.Open();
            Document doc = app.ActiveUIDocument.Document;
            PointCloudObject pco = revit.Manager.loadPointCloud(RevitFixture.Cloud("1 1 1 0 1 1 1"));
            revit.Handler.Execute(app);
            // The user cancels the close: the document stays active.
            revit.Raise("DocumentClosing", null, new DocumentClosingEventArgs());
            // Moves the instance 1/0.3048 ft up Z, which is 1 m, while the document stays open.
            Transaction t = new Transaction(doc, "move");
            t.Start();
            ElementTransformUtils.MoveElement(doc, Assert.Single(all<PointCloudInstance>(app)).Id, new XYZ(0, 0, 1 / 0.3048));
            t.Commit();
            // Idling after the cancelled close still copies the instance's placement into the
            // cloud, so entry 14 of its model matrix becomes 1 m.
            revit.Idle(app);
            Assert.Equal(1, pco.getModelMatrix()[14], 9);
        }

        [Fact]
        public void RevitReadsTheServedPointsUntilNoneAreLeft()
        {
            // Built through the fixture's Access, which skips the WPF init. Only the buffer fields
            // are used below.
            VPCPointCloud access = RevitFixture.Access(new PointCloudObject("", 0));
            // The points the visibility check leaves to serve.
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Fills the base class's private buffer as the visibility check would: three points at
            // x = 0, 1 and 2, with pointIndex 3 as their count.
            CloudPoint[] served = (CloudPoint[])typeof(PointCloudAccessBase).GetField("bufferPoints", flags).GetValue(access);
            for (int i = 0; i < 3; i++)
            {
                served[i] = new CloudPoint(i, 0, 0, 0);
            }
            typeof(PointCloudAccessBase).GetField("pointIndex", flags).SetValue(access, 3);

            CloudPoint[] buffer = new CloudPoint[1000];
            // Pinned so the address handed to ReadPoints stays valid while the points are copied
            // into it.
            GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                IntPtr p = pinned.AddrOfPinnedObject();
                // A direct read returns all three served points.
                Assert.Equal(3, access.ReadPoints(halfSpaceXPositive(), null, p, 1000));
                IPointSetIterator iterator = access.CreatePointSetIterator(halfSpaceXPositive(), null);
                // The iterator returns the three points again, copied in order so that buffer[2]
                // has x = 2, and then 0, which ends Revit's reading.
                Assert.Equal(3, iterator.ReadPoints(p, 1000));
                Assert.Equal(2, buffer[2].X);
                Assert.Equal(0, iterator.ReadPoints(p, 1000));
            }
            finally
            {
                pinned.Free();
            }
        }

        [Fact]
        public void SectionBoxSelectsByTheInstancePlacedCloudAtFullSize()
        {
            UIApplication app = revit.Open();
            // Away from the other tests' clouds, which the engine keeps: a box of 5 x 10 x 10 ft holding the first point.
            revit.Manager.loadPointCloud(RevitFixture.Cloud("101 101 101 0 1 1 1", "103 101 101 0 1 1 1"));
            revit.Handler.Execute(app);
            // Idling carries the instance's transform into the cloud.
            revit.Idle(app);
            View3D view = (View3D)app.ActiveUIDocument.ActiveGraphicalView;
            Transaction t = new Transaction(app.ActiveUIDocument.Document, "section box");
            t.Start();
            // In feet, 101 m is about 331.4 ft and 103 m about 337.9 ft. So x from 330 to 335
            // takes only the first point, while y and z at 331.4 fall within 330 to 340.
            view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(330, 330, 330), Max = new XYZ(335, 340, 340) });
            t.Commit();
            XStreamEngine.clearSelectedPoints();
            // The new clip is processed at once, which selects the one point inside the section
            // box.
            revit.Manager.processClips(new List<Clip> { revit.Manager.addClip(false, true, false) });
            Assert.Equal(1, XStreamEngine.getSelectedPointsCount());
            // The engine's selection is shared, so it is emptied for later tests.
            XStreamEngine.clearSelectedPoints();
        }

        [Fact]
        public void ClosingADocumentLeavesItsCloudsForWhenItOpensAgain()
        {
            UIApplication app = revit.Open();
            Document doc = app.ActiveUIDocument.Document;
            PointCloudObject pco = revit.Manager.loadPointCloud(RevitFixture.Cloud("1 1 1 0 1 1 1"));
            revit.Handler.Execute(app);
            // Gives the instance the access Revit would make for the cloud, so closing the
            // document has an access to free.
            typeof(PointCloudInstance).GetProperty("Access", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(Assert.Single(all<PointCloudInstance>(app)), RevitFixture.Access(pco));
            // The cloud is stored with the document before it closes.
            revit.Raise("ControlledApplication_DocumentSaving", null, new DocumentSavingEventArgs(doc));

            revit.Close(doc);
            // After the same document reopens, the manager holds exactly this cloud again and the
            // handler links no second type.
            app = revit.Open(doc);
            revit.Handler.Execute(app);
            Assert.Equal(pco.getLinkID(), Assert.Single(all<PointCloudType>(app)).Name);
            Assert.Equal(pco.getLinkID(), Assert.Single(revit.Manager.getPointCloudsObjects()).getLinkID());
        }

        [Fact]
        public void SwitchingBackToAnotherOpenDocumentRestoresItsClouds()
        {
            UIApplication first = revit.Open();
            PointCloudObject pco = revit.Manager.loadPointCloud(RevitFixture.Cloud("1 1 1 0 1 1 1"));
            // Each view activation tells the plugin which document is current. The first
            // document's cloud was loaded while that document was active.
            revit.Raise("onViewActivated", null, new ViewActivatedEventArgs(first.ActiveUIDocument.Document));
            UIApplication second = revit.Open();
            revit.Manager.loadPointCloud(RevitFixture.Cloud("2 2 2 0 1 1 1"));
            revit.Raise("onViewActivated", null, new ViewActivatedEventArgs(second.ActiveUIDocument.Document));

            revit.Raise("onViewActivated", null, new ViewActivatedEventArgs(first.ActiveUIDocument.Document));
            // Back in the first document, the manager holds only that document's cloud, and it is
            // the very same object.
            Assert.Same(pco, Assert.Single(revit.Manager.getPointCloudsObjects()));
        }

        [Fact]
        public void ViewpointCentreIsOneMetreAheadAndTheShaderIsReadUnderTheCurrentView()
        {
            revit.Open();
            AllaRo.api.View view = Assert.Single(revit.Manager.addViewpoint().getViews());
            // The centre lies 1 m from the eye.
            Assert.Equal(1, Math.Sqrt(Enumerable.Range(0, 3).Sum(i => Math.Pow(view.Center[i] - view.Eye[i], 2))), 5);

            PlaneShader ps = revit.Manager.getPlaneShader();
            try
            {
                // Enabling marks the view that getCurrentViewID reports.
                revit.Manager.enablePlaneShader(true, false);
                // as the shader page reads it
                Assert.True(ps.isEnabled(revit.Manager.getCurrentViewID()));
            }
            finally
            {
                ps.reset();
            }
        }

        [Fact]
        public void ZoomCentresTheActiveViewOnTheCloudsBoxInFeet()
        {
            UIApplication app = revit.Open();
            PointCloudObject pco = revit.Manager.loadPointCloud(RevitFixture.Cloud("1 2 3 0 1 1 1", "2 4 5 0 1 1 1"));
            revit.Handler.Execute(app);
            // Focusing is queued like the other requests, and the second handler run applies the
            // zoom.
            revit.Manager.focusPointCloud(pco);
            revit.Handler.Execute(app);
            IList<XYZ> corners = Assert.Single(app.ActiveUIDocument.GetOpenUIViews()).GetZoomCorners();
            // The corners are the cloud's box, (1, 2, 3) to (2, 4, 5) in metres, multiplied by
            // M_SCALE.
            Assert.Equal(new[] { 1.0, 2, 3, 2, 4, 5 }.Select(v => Math.Round(v * SelraLinPlugin.M_SCALE, 9)),
                corners.SelectMany(c => new[] { c.X, c.Y, c.Z }).Select(v => Math.Round(v, 9)));
        }
    }
}
