using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using AllaRo.api;
using AllaRo.sdk;

namespace SelraLin
{
    /// <summary>
    /// The points of one node that pass the filter, coloured for Revit, read from the engine once
    /// and kept until the filter changes.
    /// </summary>
    class RevitPointData
    {
        private CloudPoint[] points = null;
        private short filteredSize = 0;

        /// <summary>
        /// The kept points were filtered with the old filter, so they are dropped and the next
        /// read loads them again; a node now outside the filter (true) has nothing to serve.
        /// </summary>
        public void FilterChange(bool outside)
        {
            points = null;
            filteredSize = 0;
        }

        public ref CloudPoint[] GetCloudPoints()
        {
            return ref points;
        }

        public short GetFilteredSize()
        {
            return filteredSize;
        }

        /// <summary>
        /// Colour modes as the panel lists them: 0 intensity (grey), 1 the point's colour, 2 a hue
        /// ramp over intensity. With the plane shader on, ColourUtils recolours each point.
        /// </summary>
        public void LoadData(ref PointCloudFilter filter, Transform transform, int pointCount, int cloudId, int nodeId, short colourMode, bool gaussian)
        {
            double[] positions = new double[pointCount * 3];
            // r, g, b, intensity and classification per point
            byte[] colours = new byte[pointCount * 5];
            int count = XStreamEngine.getNodePoints(positions, colours, cloudId, nodeId, false);

            PlaneShader ps = SelraLinPlugin.GetPluginManager().getPlaneShader();
            bool shade = ps.isEnabled("0");
            SimplePlane sp = new SimplePlane(new SimpleVector(ps.Center[0], ps.Center[1], ps.Center[2]), new SimpleVector(ps.Direction[0], ps.Direction[1], ps.Direction[2]));

            CloudPoint[] kept = new CloudPoint[count];
            short size = 0;
            for (int i = 0; i < count; i++)
            {
                XYZ p = new XYZ(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
                if (!filter.TestPoint(p))
                {
                    continue;
                }
                byte intensity = colours[i * 5 + 3];
                Color colour = Color.FromArgb(intensity, intensity, intensity);
                if (colourMode == 1)
                {
                    colour = Color.FromArgb(colours[i * 5], colours[i * 5 + 1], colours[i * 5 + 2]);
                }
                else if (colourMode == 2)
                {
                    colour = ColourUtils.HSVtoRGB(intensity);
                }
                CloudPoint cp = new CloudPoint(p.X, p.Y, p.Z, colour.ToArgb());
                if (shade)
                {
                    ColourUtils.ColourPoint(ref cp, ref ps, ref sp, ref colour, ref transform);
                }
                kept[size++] = cp;
            }
            System.Array.Resize(ref kept, size);
            filteredSize = size;
            points = kept;
        }
    }
}
