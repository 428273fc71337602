/*
 * Decodes a compact voxel tree for one point cloud from a byte buffer and draws its visible cells
 * as coloured cubes through a DirectContext3D renderer. The constructor reads the tree shape at
 * two bits per node, then the leaf colours, filling flat per-node arrays indexed by each node's
 * position in the stream, and registers the renderer as an active server; cleanup unregisters it.
 * Each checkVisibility pass rebuilds the cube list by walking from the root, halving the box along
 * its longest axis at every level, and then asks the plugin manager to redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using AllaRo.sdk;

namespace SelraLin
{
    class VoxelModel
    {
        private Autodesk.Revit.DB.Outline bb;
        private DirectRenderer voxelRenderer = new DirectRenderer();
        private double[] bounds = new double[6];
        private byte bytePos;
        private static int typeID;
        private int visibilityCount;
        private short colourMode;
        private AllaRo.api.PointCloudObject m_pco;
        /// <summary>
        /// Per-node arrays: windowIndex flags nodes found visible in the last pass; colourIndex
        /// holds three bytes per node, red, green, then a byte whose high nibble is blue and whose
        /// low nibble is a second value; nodeIndex holds the first and second child indices, with 0
        /// meaning no child.
        /// </summary>
        private bool[] windowIndex;
        private byte[] colourIndex;
        private int[] nodeIndex;

        private static bool isBitSet(byte bit, int n)
        {
            return ((bit & (1 << n)) != 0);
        }

        private static bool hasLeftChild(byte bitMask)
        {
            return isBitSet(bitMask, 0);
        }

        private static bool hasRightChild(byte bitMask)
        {
            return isBitSet(bitMask, 1);
        }

        /// <summary>
        /// Returns 0, 1 or 2 for the longest X, Y or Z extent of a min/max array; the comparisons
        /// are strict, so ties keep the earlier axis, e.g. extents 4, 6, 6 give 1.
        /// </summary>
        private static int calculateSplitAxis(ref double[] bounds)
        {
            int axis = 0;
            double delta = bounds[3] - bounds[0];
            if (bounds[4] - bounds[1] > delta)
            {
                delta = bounds[4] - bounds[1];
                axis = 1;
            }

            if (bounds[5] - bounds[2] > delta)
            {
                axis = 2;
            }
            return axis;
        }

        /* Constructor */
        public VoxelModel(ref byte[] data, ref long readPosition, ref double[] boundingBox, ref long size, ref AllaRo.api.PointCloudObject pco)
        {
            pco.setQuality(30);
            m_pco = pco;

            //construct message
            long amt = XStreamEngine.getNodeCount(pco.getID());
            // constructPayload writes at indices derived from the stream position, so the engine's
            // node count has to cover every node encoded there or an IndexOutOfRangeException
            // follows.
            windowIndex = new bool[amt];
            colourIndex = new byte[amt * 3];
            nodeIndex = new int[amt * 2];
            bounds[0] = boundingBox[0];
            bounds[1] = boundingBox[1];
            bounds[2] = boundingBox[2];
            bounds[3] = boundingBox[3];
            bounds[4] = boundingBox[4];
            bounds[5] = boundingBox[5];
            constructPayload(ref data, ref readPosition);

            // finish off byte
            if (bytePos != 0)
            {
                bytePos = 0;
                readPosition++;
            }

            // colour first node
            if (size - readPosition >= 4)
            {
                constructColours(0, ref data, ref readPosition);
            }

            // The bounds field stays in the stream's units for the traversal; only this returned
            // outline is multiplied by M_SCALE.
            bb = new Autodesk.Revit.DB.Outline(new Autodesk.Revit.DB.XYZ(boundingBox[0] * SelraLinPlugin.M_SCALE, boundingBox[1] * SelraLinPlugin.M_SCALE, boundingBox[2] * SelraLinPlugin.M_SCALE),
                   new Autodesk.Revit.DB.XYZ(boundingBox[3] * SelraLinPlugin.M_SCALE, boundingBox[4] * SelraLinPlugin.M_SCALE, boundingBox[5] * SelraLinPlugin.M_SCALE));

            // enable voxel renderer
            MultiServerService svc = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService;

            // The renderer's id is appended to the ids already active, so other DirectContext3D
            // servers stay on.
            IList<Guid> activeServerIds = svc.GetActiveServerIds();
            activeServerIds.Add(voxelRenderer.GetServerId());

            svc.AddServer(voxelRenderer);
            svc.SetActiveServers(activeServerIds);
        }

        /* Destructor */
        ~VoxelModel()
        {

        }

        /// <summary>
        /// Undoes the constructor's registration by removing the id from the active list, removing
        /// the server, then applying the list again; the finalizer does nothing, so this has to be
        /// called explicitly.
        /// </summary>
        public void cleanup()
        {
            MultiServerService svc = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService;

            IList<Guid> activeServerIds = svc.GetActiveServerIds();
            activeServerIds.Remove(voxelRenderer.GetServerId());
            svc.RemoveServer(voxelRenderer.GetServerId());
            svc.SetActiveServers(activeServerIds);
        }

        /// <summary>
        /// Only stores the mode; the next checkVisibility pass reads it when colouring cubes: 0 is
        /// grey, 2 is heatmap, any other value uses the stored RGB.
        /// </summary>
        public void setColourMode(short mode)
        {
            if (colourMode != mode)
            {
                colourMode = mode;
            }
        }

        public Autodesk.Revit.DB.Outline getBoundingBox()
        {
            return bb;
        }


        /* Constructs node tree payload from the data */
        private int constructPayload(ref byte[] buff, ref long readPosition)
        {
            byte mask = (byte)((buff[readPosition] >> bytePos) & 3);
            int index = (int)((((readPosition - 124) * 8 + bytePos) / 2));
            bytePos += 2;
            if (bytePos == 8)
            {
                readPosition++;
                bytePos = 0;
            }

            if (hasLeftChild(mask))
            {
                nodeIndex[index * 2] = constructPayload(ref buff, ref readPosition);
            }

            if (hasRightChild(mask))
            {
                nodeIndex[index * 2 + 1] = constructPayload(ref buff, ref readPosition);

            }
            return index;
        }

        /// <summary>
        /// Leaves take three bytes from the stream in the order the walk reaches them, first child
        /// before second; an inner node is filled from its children after they are done.
        /// </summary>
        private void constructColours(int nIndex, ref byte[] buff, ref long readPosition)
        {
            // leaf node
            if (nodeIndex[nIndex * 2] == 0 && nodeIndex[nIndex * 2 + 1] == 0)
            {
                colourIndex[nIndex * 3] = buff[readPosition];
                colourIndex[nIndex * 3 + 1] = buff[readPosition + 1];
                colourIndex[nIndex * 3 + 2] = buff[readPosition + 2];
                readPosition += 3;
                return;
            }

            int rSum = 0, gSum = 0, bSum = 0, qSum = 0, index = 0;
  
            // recurse on left child
            if (nodeIndex[nIndex * 2] != 0)
            {
                index++;
                constructColours(nodeIndex[nIndex * 2], ref buff, ref readPosition);
                rSum += colourIndex[nodeIndex[nIndex * 2] * 3];
                gSum += colourIndex[nodeIndex[nIndex * 2] * 3 + 1];
                // The third byte holds two 4-bit values: & 240 keeps the high nibble in place,
                // while << 4 and then & 240 lifts the low nibble, so both sums are on the same
                // scale.
                bSum += colourIndex[nodeIndex[nIndex * 2] * 3 + 2] & 240;
                qSum += (colourIndex[nodeIndex[nIndex * 2] * 3 + 2] << 4) & 240;
            }
            if (nodeIndex[nIndex * 2 + 1] != 0)
            {
                index++;
                constructColours(nodeIndex[nIndex * 2 + 1], ref buff, ref readPosition);
                rSum += colourIndex[nodeIndex[nIndex * 2 + 1] * 3];
                gSum += colourIndex[nodeIndex[nIndex * 2 + 1] * 3 + 1];
                bSum += colourIndex[nodeIndex[nIndex * 2 + 1] * 3 + 2] & 240;
                qSum += (colourIndex[nodeIndex[nIndex * 2 + 1] * 3 + 2] << 4) & 240;
                // Sums are halved only when both children exist, and a single child's colour
                // passes up unchanged. For third bytes 0xA3 and 0x65, the high nibbles average to
                // 0x80 and the low ones to 0x40, which are packed back below as 0x84.
                if (index == 2)
                {
                    rSum /= index;
                    gSum /= index;
                    bSum /= index;
                    qSum /= index;
                }
            }
            colourIndex[nIndex * 3] = (byte)rSum;
            colourIndex[nIndex * 3 + 1] = (byte)gSum;
            colourIndex[nIndex * 3 + 2] = (byte)((bSum & 240));
            colourIndex[nIndex * 3 + 2] |= (byte)((qSum >> 4) & 15);
        }

        /// <summary>
        /// bounds is one array shared by the whole recursion: each child gets its half by moving
        /// one face to the midpoint, and that face is restored after the call, so the array leaves
        /// as it came in.
        /// </summary>
        private void checkVisibility(int nIndex, ref int vizCount, ref double[] bounds, ref DirectRenderer voxelRenderer)
        {
            XYZ min = new XYZ(bounds[0], bounds[1], bounds[2]);
            XYZ max = new XYZ(bounds[3], bounds[4], bounds[5]);

            double radius = min.DistanceTo(max) / 2;
            XYZ center = (min + max) / 2;

            if (voxelRenderer.isVisible(center, radius))
            {
                windowIndex[nIndex] = true;
                int splitAxis = calculateSplitAxis(ref bounds);
                bool clear = true;
                if (nodeIndex[nIndex * 2] != 0)
                {
                    // The first child takes the lower half, and max is restored as 2 * mid - min,
                    // e.g. min 0 and max 10 give mid 5, then 2 * 5 - 0 = 10.
                    bounds[splitAxis + 3] = (bounds[splitAxis] + bounds[splitAxis + 3]) / 2;
                    checkVisibility(nodeIndex[nIndex * 2], ref vizCount, ref bounds, ref voxelRenderer);
                    bounds[splitAxis + 3] = bounds[splitAxis + 3] * 2 - bounds[splitAxis];
                    clear &= !windowIndex[nodeIndex[nIndex * 2]];
                }
                if (nodeIndex[nIndex * 2 + 1] != 0)
                {
                    // The second child takes the upper half, and min is restored the same way as 2
                    // * mid - max.
                    bounds[splitAxis] = (bounds[splitAxis] + bounds[splitAxis + 3]) / 2;
                    checkVisibility(nodeIndex[nIndex * 2 + 1], ref vizCount, ref bounds, ref voxelRenderer);
                    bounds[splitAxis] = bounds[splitAxis] * 2 - bounds[splitAxis + 3];
                    clear &= !windowIndex[nodeIndex[nIndex * 2 + 1]];
                }

                // A visible node, leaves included, is drawn only when none of its children was
                // flagged visible in this pass, so the cubes are the deepest visible cells.
                if (clear)
                {
                    vizCount += 1;
                    byte r = colourIndex[nIndex * 3];
                    byte g = colourIndex[nIndex * 3 + 1];
                    byte b = (byte)(colourIndex[nIndex * 3 + 2] & 0XF0);
                    // grey mode
                    if (colourMode == 0)
                    {
                        r = (byte)((colourIndex[nIndex * 3 + 2] << 4));
                        g = (byte)((colourIndex[nIndex * 3 + 2] << 4));
                        b = (byte)((colourIndex[nIndex * 3 + 2] << 4));
                    }
                    // heatmap mode
                    else if (colourMode == 2)
                    {
                        System.Drawing.Color rgb = ColourUtils.HSVtoRGB((byte)(colourIndex[nIndex * 3 + 2] << 4));
                        r = rgb.R;
                        g = rgb.G;
                        b = rgb.B;
                    }
                    // The cube's centre and size come from the current box, scaled by M_SCALE like
                    // the outline.
                    float x = (float)((bounds[3] + bounds[0]) / 2) * SelraLinPlugin.M_SCALE;
                    float y = (float)((bounds[4] + bounds[1]) / 2) * SelraLinPlugin.M_SCALE;
                    float z = (float)((bounds[5] + bounds[2]) / 2) * SelraLinPlugin.M_SCALE;
                    float w = (float)(bounds[3] - bounds[0]) * SelraLinPlugin.M_SCALE;
                    float h = (float)(bounds[4] - bounds[1]) * SelraLinPlugin.M_SCALE;
                    float d = (float)(bounds[5] - bounds[2]) * SelraLinPlugin.M_SCALE;
                    voxelRenderer.addCubeData(ref x, ref y, ref z, ref w, ref h, ref d, ref r, ref g, ref b);
                }
            }
            else
            {
                // Only this node's flag is cleared; its descendants are not visited and keep their
                // earlier flags.
                if (windowIndex[nIndex])
                {
                    windowIndex[nIndex] = false;
                }
            }
        }

        /// <summary>
        /// The cube list is rebuilt only when the cloud is enabled and the renderer accepts new
        /// data. The stored bounds are copied first because the recursive walk edits the array in
        /// place. visibilityCount gets the number of cubes added, or 0 when no pass ran.
        /// </summary>
        public void checkVisibility(PointCloudFilter filter)
        {
            int visibility = 0;
            long start = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
            if (m_pco.isEnabled())
            {
                if (voxelRenderer.prepareCubeData())
                {
                    double[] bounds = new double[6];
                    bounds[0] = this.bounds[0];
                    bounds[1] = this.bounds[1];
                    bounds[2] = this.bounds[2];
                    bounds[3] = this.bounds[3];
                    bounds[4] = this.bounds[4];
                    bounds[5] = this.bounds[5];
                    checkVisibility(0, ref visibility, ref bounds, ref voxelRenderer);
                    voxelRenderer.finishCubeData();
                    SelraLinPlugin.GetPluginManager().redraw(true);
                }
            }
            long end = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
            visibilityCount = visibility;
        }
    }
}
