using System;
using System.Collections;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.Display;
using Rhino.UI;
using Rhino.Render.ChangeQueue;
using System.Drawing;
using AllaRo.ui;
using AllaRo.plugin;
using AllaRo.api;
using AllaRo;
using OpenTK.Graphics.OpenGL;
using System.Runtime.InteropServices;
using AllaRo.sdk;

namespace ZalnoRex
{
    [ComVisible(true)]
    public  class DaltarelScript 
    {
        private PluginManagerInterface manager;

        public DaltarelScript(PluginManagerInterface manager)
        {
            this.manager = manager;
        }

        public void SetPointCloudsVisible(bool visible)
        {
            manager.setPointCloudsVisible(visible);
        }

        /// <summary>
        /// Each channel must be 0 to 255, because Color.FromArgb throws outside that range. When
        /// the manager returns null, no settings are applied and the UI is not refreshed. Otherwise
        /// the new slice becomes the selected slice before the redraw.
        /// </summary>
        public void AddSlice(int red, int green, int blue, double step, double width, bool colourPoints, bool clipping, bool locked)
        {
            Slice newSlice = manager.addSlice(false);
            if (newSlice != null)
            {
                newSlice.setColour(Color.FromArgb(red, green, blue));
                newSlice.setStep(step);
                newSlice.setWidth(width);
                newSlice.setColourPoints(colourPoints);
                newSlice.setApplyToClipping(clipping);
                newSlice.setLock(locked);
                manager.setSelectedSlice(newSlice);
                manager.redraw(true);
                MainETO.refreshUI();
            }
        }

        public void PositionSlice(bool width)
        {
            manager.positionSlice(width);
        }

        public void PositionSlicePoint(Object position)
        {
            System.Array positionArray = position as System.Array;
            double[] coords = new double[3];
            coords[0] = Convert.ToDouble(positionArray.GetValue(0));
            coords[1] = Convert.ToDouble(positionArray.GetValue(1));
            coords[2] = Convert.ToDouble(positionArray.GetValue(2));
            manager.positionSlice(coords);

        }

        public void PositionSliceWidth(Object positionList)
        {
            // Expects an array whose element 0 is the slice position and whose element 1 is the
            // width position, each an x, y, z array. Both are passed together to the two-argument
            // positionSlice overload.
            System.Array containerArray = positionList as System.Array;

            System.Array positionArray = containerArray.GetValue(0) as System.Array;
            double[] coords = new double[3];
            coords[0] = Convert.ToDouble(positionArray.GetValue(0));
            coords[1] = Convert.ToDouble(positionArray.GetValue(1));
            coords[2] = Convert.ToDouble(positionArray.GetValue(2));

            System.Array widthPositionArray = containerArray.GetValue(1) as System.Array;
            double[] widthCoords = new double[3];
            widthCoords[0] = Convert.ToDouble(widthPositionArray.GetValue(0));
            widthCoords[1] = Convert.ToDouble(widthPositionArray.GetValue(1));
            widthCoords[2] = Convert.ToDouble(widthPositionArray.GetValue(2));
            manager.positionSlice(coords, widthCoords);

        }

        public void EnableSelectedSlice(bool enable)
        {
            Slice slice = manager.getSelectedSlice();
            if (slice != null)
            {
                slice.setEnabled(enable);
            }
        }

        /// <summary>
        /// Does nothing when no slice is selected or the selected slice is disabled.
        /// </summary>
        public void MoveSlice(bool positive)
        {
            Slice slice = manager.getSelectedSlice();
            if (slice != null)
            {
                if (slice.isEnabled())
                {
                    if (!slice.getCurveSlice())
                    {
                        Vector3d normal = new Vector3d(slice.getNormal()[0], slice.getNormal()[1], slice.getNormal()[2]);
                        Vector3d origin = new Vector3d(slice.getOrigin()[0], slice.getOrigin()[1], slice.getOrigin()[2]);
                        normal.Unitize();
                        if (positive)
                        {
                            // Positive moves the origin one step against the unit normal. For
                            // example, normal (0,0,2) unitizes to (0,0,1), so with step 0.5 an
                            // origin at z 3 moves to z 2.5, and to z 3.5 when positive is false.
                            origin = Vector3d.Subtract(origin, Vector3d.Multiply(normal, slice.getStep()));
                        }
                        else
                        {
                            origin = Vector3d.Add(origin, Vector3d.Multiply(normal, slice.getStep()));
                        }
                        manager.positionSlice(new double[] { origin.X, origin.Y, origin.Z });
                    }
                    else
                    {
                        Guid curveId = slice.getCurveID();
                        // Curve slices are moved by the manager along their curve rather than
                        // along a normal.
                        manager.sliceFollowCurve(positive);
                    }

                }
            }
        }

        public void SetActiveSliceByView()
        {
            System.Guid id = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.Id;
            foreach (Slice slice in manager.getSlices())
            {
                if (slice.isEnabled())
                {
                    // View IDs are compared through their string forms. The first enabled slice
                    // bound to the active viewport becomes selected, and if none matches, the
                    // current selection stays as it is.
                    if (slice.getViewID().ToString().CompareTo(id.ToString()) == 0)
                    {
                        manager.setSelectedSlice(slice);
                        return;
                    }
                }
            }
        }

        public void AddClip(bool select, bool invert)
        {
            manager.addClip(false, select, invert);
            MainETO.refreshUI();
        }

        public void AddViewpoint()
        {
            manager.addViewpoint();
            MainETO.refreshUI();
        }

        public void SetPointSnap(bool on)
        {
            manager.setSnap(on);
            manager.redraw(true);
            MainETO.refreshUI();
        }

        public void OpenPointCloud(string path, int pointSize, float quality, int colourMode)
        {
            // Settings are applied only when loading returns a cloud. A null result leaves the UI
            // unrefreshed.
            PointCloudObject pointCloud =  manager.loadPointCloud(path);
            if (pointCloud != null)
            {
                pointCloud.setEnabled(true);
                pointCloud.setPointSize(pointSize);
                pointCloud.setQuality(quality);
                pointCloud.setColourMode(colourMode);
                MainETO.refreshUI();
            }
        }

        public Object ListPointClouds()
        {
            ArrayList locations = new ArrayList();
            foreach (PointCloudObject pointCloud in manager.getPointCloudsObjects())
            {
                locations.Add(pointCloud.getFileLocation());
            }
            // Locations keep the manager's order, so a position in this array is the index that
            // RemovePointCloud takes.
            return locations.ToArray();
        }

        /// <summary>
        /// Only an index from 0 to below the cloud count closes a cloud. Any other index does nothing.
        /// </summary>
        public void RemovePointCloud(int index)
        {
            if (index >= 0 && index < manager.getPointCloudsObjects().Count)
            {
                PointCloudObject pco = manager.getPointCloudsObjects()[index];
                manager.closePointCloud(pco);
                MainETO.refreshUI();
            }
        }

        public Object GetSelectedPoints()
        {
            ArrayList points = new ArrayList();
            // Points are fetched in batches of up to one million to bound buffer size. The engine
            // fills the flag/colour and data buffers too, but only XYZ values go into the result.
            int BUFFER_SIZE = 1000000;
            double[] pointsXYZ = new double[BUFFER_SIZE * 3];
            byte[] pointsFlagsRGB = new byte[BUFFER_SIZE * 5];
            byte[] pointsData = new byte[BUFFER_SIZE * 56];
            long totalPointsCount = XStreamEngine.getSelectedPointsCount();
            int stepPointCount = BUFFER_SIZE;
            long count = 0;
            // With 2,500,000 selected points, the batches are 1,000,000, 1,000,000 and 500,000.
            // count then reaches 3,000,000 and the loop ends. With no points selected, the result
            // is empty.
            while (count < totalPointsCount)
            {
                if ((count + stepPointCount) > totalPointsCount)
                {
                    stepPointCount = (int)(totalPointsCount - count);
                }
                XStreamEngine.getSelectedPoints(pointsXYZ, pointsFlagsRGB, pointsData, count, stepPointCount);
                for (int i = 0; i < stepPointCount; i++)
                {
                    points.Add(pointsXYZ[i * 3]);
                    points.Add(pointsXYZ[(i * 3) + 1]);
                    points.Add(pointsXYZ[(i * 3) + 2]);
                }
                count += BUFFER_SIZE;
            }

            // The result is flat: x, y, z of the first point, then of the next, so its length is
            // three times the point count.
            return points.ToArray();
        }

        public void SelectAllPoints()
        {
            manager.activateSliceForClipping();
            XStreamEngine.selectAllPoints();
            manager.redraw(true);
        }

        public void ClearSelectedPoints()
        {
            XStreamEngine.clearSelectedPoints();
            manager.redraw(true);
        }

    }
}
