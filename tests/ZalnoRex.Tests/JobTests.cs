using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using AllaRo.api;
using AllaRo.sdk;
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

        private static void click(int x, int y, MouseButton button) =>
            MouseCallback.RaiseMouseDown(new MouseCallbackEventArgs(RhinoHost.Top, new System.Drawing.Point(x, y), button));

        private static void waitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
        }

        [Fact]
        public void ScriptApi()
        {
            RhinoPluginManager manager = RhinoHost.open();
            var script = (DaltarelScript)RhinoHost.PlugIn.GetPlugInObject();
            string path = RhinoHost.cloud(three);
            script.OpenPointCloud(path, 3, 100, 1);
            Assert.Equal(new object[] { path }, (object[])script.ListPointClouds());

            script.AddSlice(0, 0, 255, 0.5, 2, false, true, false);
            Slice slice = manager.getSelectedSlice();
            Assert.Equal(RhinoHost.Top.ActiveViewportID, slice.getViewID());
            script.PositionSlicePoint(new object[] { 1, 2, 3 });
            // The Top view looks down -Z: a positive move goes one step against it.
            script.MoveSlice(true);
            Assert.Equal(new double[] { 1, 2, 3.5 }, slice.getOrigin());
            script.PositionSliceWidth(new object[] { new object[] { 0, 0, 0 }, new object[] { 3, 4, 0 } });
            Assert.Equal(5, slice.getWidth());
            GetPoint.Picks.Enqueue(new Point3d(7, 8, 9));
            script.PositionSlice(false);
            Assert.Equal(new double[] { 7, 8, 9 }, slice.getOrigin());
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
            waitFor(() => XStreamEngine.getSelectedPointsCount() > 0);
            Assert.Equal(new object[] { 0.0, 0.0, 0.0 }, (object[])script.GetSelectedPoints());
            script.SelectAllPoints();
            Assert.Equal(9, ((object[])script.GetSelectedPoints()).Length);
            script.ClearSelectedPoints();
            Assert.Empty((object[])script.GetSelectedPoints());

            script.AddViewpoint();
            Assert.Equal(2, manager.getViewpoints().Single().getViews().Count);
            script.SetPointSnap(true);
            Assert.True(manager.getSnap());
            script.SetPointCloudsVisible(false);
            Assert.False(manager.getPointCloudsVisible());
            script.RemovePointCloud(0);
            Assert.Empty((object[])script.ListPointClouds());
        }

        [Fact]
        public void ExportSelectedPoints()
        {
            RhinoPluginManager manager = RhinoHost.open();
            manager.loadPointCloud(RhinoHost.cloud(three)).setColourMode(1);
            XStreamEngine.selectAllPoints();
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            foreach (string name in new[] { "out.las", "out.pts", "out.e57", "out.rcs" })
            {
                manager.exportPointCloud(Path.Combine(dir, name));
            }
            Assert.True(new FileInfo(Path.Combine(dir, "out.las")).Length > 227);
            Assert.Equal(new[] { "3", "0 0 0 0 255 0 0" }, File.ReadAllLines(Path.Combine(dir, "out.pts")).Take(2));
            Assert.Equal(3, File.ReadAllLines(Path.Combine(dir, "out.e57")).Length);
            Assert.Equal("10 0 0 0 255 0 128", File.ReadAllLines(Path.Combine(dir, "out.rcs"))[1]);

            manager.exportPointCloud(null);
            PointCloud cloud = RhinoHost.Doc.Objects.Select(o => o.Geometry).OfType<PointCloud>().Single();
            Assert.Equal(new Point3d(-20, 15, 0), cloud.GetPoints()[2]);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), cloud.GetColors()[0].ToArgb());
        }
    }
}
