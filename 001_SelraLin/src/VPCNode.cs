/*
 * Builds and holds a binary spatial tree for one point cloud, one VPCNode per cell, decoded from a
 * packed structure buffer where each node takes three bytes and its first byte's low bits flag its
 * children and split axis. Each child's box is its parent's box halved along that axis.
 * checkVisibility walks the tree against a Revit point cloud filter and tells each node's
 * RevitPointData whether its cell is hidden, while readPoints loads that node's points using the
 * cloud id and node id.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using AllaRo.sdk;

namespace SelraLin
{
    class VPCNode
    {
        private int pointcloud_id = 0;
        private List<VPCNode> children = new List<VPCNode>();
        private Outline bb;
        private XYZ center;
        private double radius;
        private int id;
        private short colourMode = 0;
        private bool gaussian;
        private int visible = -1;
        /// <summary>
        /// Bit positions in a node's structure byte: bits 0 and 1 mark a first and second child,
        /// bit 2 selects an X split, otherwise bit 3 a Y split, otherwise the split is on Z.
        /// </summary>
        private static int X_AXIS = 2, Y_AXIS = 3, Z_AXIS = 4;
        /// <summary>
        /// Counts from the least significant bit: a = 5 (binary 101) gives true for n = 2 and false
        /// for n = 1.
        /// </summary>
        private static bool isBitSet(byte a, int n)
        {
            return ((a & (1 << n)) != 0);
        }
        private RevitPointData rpd = new RevitPointData();

        public static int ACTIVE_THREADS = 0;

        /// <summary>
        /// Decodes depth first: this node takes the current uid, skips its three bytes and is
        /// appended to breadthTree before its children, and the whole first subtree is read before
        /// the second, so ids and list order follow that pre-order walk.
        /// </summary>
        public VPCNode(byte[] treeStructure, ref long pointer, Outline bounds, ref int uid, ref List<VPCNode> breadthTree, int pcoID, bool gaussian)
        {
            id = uid;
            pointcloud_id = pcoID;
            this.gaussian = gaussian;
            uid++;

            var node = pointer;
            pointer += 3;
            bb = new Outline(bounds);
            breadthTree.Add(this);

            center = (bounds.MinimumPoint + bounds.MaximumPoint) / 2;
            radius = bounds.GetDiagonalLength() / 2;

            // has children
            if (isBitSet(treeStructure[node], 0) || isBitSet(treeStructure[node], 1))
            {
                // assign axis
                int axis = Z_AXIS;
                Outline bb1 = new Outline(bounds);
                Outline bb2 = new Outline(bounds);

                if (isBitSet(treeStructure[node], X_AXIS))
                {
                    axis = X_AXIS;
                }
                else if (isBitSet(treeStructure[node], Y_AXIS))
                {
                    axis = Y_AXIS;
                }

                // Children meet at the midpoint: X bounds 0..10 give bb1 0..5 and bb2 5..10, with
                // the other axes copied unchanged.
                if (axis == X_AXIS)
                {
                    bb1.MaximumPoint = new XYZ((bounds.MinimumPoint.X + bounds.MaximumPoint.X) / 2, bounds.MaximumPoint.Y, bounds.MaximumPoint.Z);
                    bb2.MinimumPoint = new XYZ((bounds.MinimumPoint.X + bounds.MaximumPoint.X) / 2, bounds.MinimumPoint.Y, bounds.MinimumPoint.Z);
                }
                else if (axis == Y_AXIS)
                {
                    bb1.MaximumPoint = new XYZ(bounds.MaximumPoint.X, (bounds.MinimumPoint.Y + bounds.MaximumPoint.Y) / 2, bounds.MaximumPoint.Z);
                    bb2.MinimumPoint = new XYZ(bounds.MinimumPoint.X, (bounds.MinimumPoint.Y + bounds.MaximumPoint.Y) / 2, bounds.MinimumPoint.Z);
                }
                else
                {
                    bb1.MaximumPoint = new XYZ(bounds.MaximumPoint.X, bounds.MaximumPoint.Y, (bounds.MinimumPoint.Z + bounds.MaximumPoint.Z) / 2);
                    bb2.MinimumPoint = new XYZ(bounds.MinimumPoint.X, bounds.MinimumPoint.Y, (bounds.MinimumPoint.Z + bounds.MaximumPoint.Z) / 2);
                }

                if (isBitSet(treeStructure[node], 0))
                {
                    children.Add(new VPCNode(treeStructure, ref pointer, bb1, ref uid, ref breadthTree, pcoID, gaussian));
                }
                if (isBitSet(treeStructure[node], 1))
                {
                    children.Add(new VPCNode(treeStructure, ref pointer, bb2, ref uid, ref breadthTree, pcoID, gaussian));
                }

            }
        }

        public XYZ getCenter()
        {
            return center;
        }

        public double getRadius()
        {
            return radius;
        }

        public bool isRoot()
        {
            return (id == 0);
        }

        /// <summary>
        /// Values of -1 or 1 from the parent are inherited untested; only 0 makes this node call
        /// TestCell (-1 outside, 0 partly inside, 1 fully inside), so the root must be called with
        /// 0. RevitPointData gets true only when the cell is outside, and children are always
        /// visited.
        /// </summary>
        public void checkVisibility(PointCloudFilter filter, int parentVisilibty)
        {
            visible = parentVisilibty;
            if (visible == 0)
                visible = filter.TestCell(bb.MinimumPoint, bb.MaximumPoint);
            rpd.FilterChange(visible == -1);

            foreach (VPCNode node in children)
                node.checkVisibility(filter, visible);
        }

        public int getVisible()
        {
            return visible;
        }

        public int getPointCount()
        {
            return XStreamEngine.getNodePointCount(pointcloud_id, id);
        }

        public Outline getBoundingBox()
        {
            return bb;
        }

        public ref CloudPoint[] getPoints()
        {
            return ref rpd.GetCloudPoints();
        }

        public void forceReload(bool reloadChildren)
        {
            rpd.FilterChange(false);
            if (reloadChildren)
            {
                foreach (VPCNode node in children)
                    node.forceReload(reloadChildren);
            }
        }

        /// <summary>
        /// Reloads this node only if its own mode differs, but always passes the mode to every
        /// child.
        /// </summary>
        public void setColourMode(short mode)
        {
            if (colourMode != mode) forceReload(false);
            colourMode = mode;
            foreach (VPCNode node in children)
                node.setColourMode(mode);
        }

        public short GetFilteredSize()
        {
            return rpd.GetFilteredSize();
        }

        public void setVisilibity(int visible)
        {
            this.visible = visible;
        }

        /// <summary>
        /// The filter arrives as object and is cast, so any other type throws InvalidCastException;
        /// the point count is fetched from the engine on each call.
        /// </summary>
        public void readPoints(object filter, Autodesk.Revit.DB.Transform transform)
        {
            PointCloudFilter pcf = (PointCloudFilter)filter;
            rpd.LoadData(ref pcf, transform, getPointCount(), pointcloud_id, id, colourMode, gaussian);
        }
    }
}
