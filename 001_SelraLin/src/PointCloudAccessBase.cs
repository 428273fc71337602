/*
 * Supplies the points of one PointCloudObject to Revit's point-cloud reader. init loads the
 * cloud's bounding box and builds either a VPCNode tree, listed largest box first in breadthTree,
 * or a VoxelModel, depending on the file version. CheckVisibility reloads when the filter's
 * effect, the instance transform, the number of clouds or a zero quality shows a change. It waits
 * for earlier workers, marks visible nodes and queues GetPoints for each one, and each worker
 * appends its node's points to bufferPoints under a static mutex. ReadSomePoints, called through
 * the iterator, copies from bufferPoints into Revit's buffer and captures the filter, so
 * CheckVisibility does nothing until such a read has happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using AllaRo.api;
using AllaRo.sdk;
using View = Autodesk.Revit.DB.View;

namespace SelraLin
{
    public class PointCloudAccessBase
    {
        public void init(PointCloudObject pco)
        {

            try
            {
             
                this.m_pco = pco;
                if (pco.isValid())
                {

                    double[] bb = new double[6];

                    // The first three values are used as the minimum corner and the last three as
                    // the maximum corner.
                    XStreamEngine.getBoundingBox(this.m_pco.getID(), bb);

                    XYZ p1 = new XYZ(bb[0], bb[1], bb[2]);
                    XYZ p2 = new XYZ(bb[3], bb[4], bb[5]);
                    this.m_outline = new Outline(p1, p2);

                long nodeCount = XStreamEngine.getNodeCount(this.m_pco.getID());
                // The version decides the path: this branch builds a node tree, the other reads a
                // voxel file.
                if (pco.getVersion() < 90 || pco.getVersion() >= 200)
                {
                    // Three bytes of tree data per node.
                    byte[] treeBasics = new byte[nodeCount * 3];
                        XStreamEngine.getTreeStructure(this.m_pco.getID(), treeBasics);

                    long tempCounter = 0L;
                    int counter = 0;
                        // The constructor receives breadthTree by reference. The last argument is
                        // true only for version 200 and above.
                        this.tree = new VPCNode(treeBasics, ref tempCounter, this.m_outline, ref counter, ref this.breadthTree, pco.getID(), pco.getVersion() >= 200);

                        // Sorting by descending box diagonal puts the largest nodes first, so they
                        // are queued first, and breadthTree[0] serves as the whole cloud's box.
                        List<VPCNode> bdf = breadthTree.OrderByDescending(o => o.getBoundingBox().GetDiagonalLength()).ToList();
                        this.breadthTree = bdf;
                }
                else
                {
                    //Voxel file
                        long fileSize = this.m_pco.getVoxelFileSize();
                        byte[] file = new byte[fileSize];
                        this.m_pco.getTreeStructure(file);
                        double[] bb2 = new double[6];

                        this.m_pco.getBoundingBox(bb2);

                        long tempLocation = 124L;
                        voxelModel = new VoxelModel(ref file, ref tempLocation, ref bb2, ref fileSize, ref m_pco);

                }

                }
            }
            catch (Exception ex)
            {
                // On failure m_pco may be set while the tree or voxel model is missing.
                // CheckVisibility's guard then skips the cloud.
                MessageBox.Show(ex.Message);
            }
        }

        public void cleanup()
        {
            if (voxelModel != null)
            {
                voxelModel.cleanup();
            }
        }

        

        private static readonly int MAX_POINTS = 2000000;
        /// <summary>
        /// Static, so every cloud's workers share one mutex and one completion event.
        /// </summary>
        static Mutex mutex = new Mutex();
        static ManualResetEvent oSignalEvent = new ManualResetEvent(false);
        /// <summary>
        /// Pool worker, counted in ACTIVE_THREADS from when it is queued. It reads a node's points
        /// once, then appends them under the mutex. A node that would bring the total to 1,000,000
        /// or more is skipped whole: at 999,000, a 2,000-point node is dropped. A redraw follows
        /// each node.
        /// </summary>
        void GetPoints(object obj)
        {
            try
            {
                VPCNode node = (VPCNode)obj;
                // Nodes marked -1 are treated as not visible and skipped.
                if (node.getVisible() != -1)
                {
                    // Points are read once per node with the current filter and transform, then
                    // reused on later loads.
                    if (node.getPoints() == null)
                    {
                        node.readPoints(this.myFilter.Clone(), this.currentTransform);
                    }
                    mutex.WaitOne();
                    try
                    {
                        if (this.pointIndex + node.GetFilteredSize() < 1000000)
                        {
                            Array.Copy(node.getPoints(), 0, this.bufferPoints, this.pointIndex, (int)node.GetFilteredSize());
                            this.pointIndex += node.GetFilteredSize();
                        }

                        // Requests a redraw after each node so points show up while loading is
                        // still going on.
                        SelraLinPlugin.GetPluginManager().redraw(false);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }


                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // Runs even after an exception, so the counter always drops. The last worker signals
            // the event that CheckVisibility waits on.
            Interlocked.Decrement(ref VPCNode.ACTIVE_THREADS);
            if (VPCNode.ACTIVE_THREADS == 0)
            {
                oSignalEvent.Set();
            }
        }

        

        /// <summary>
        /// Reloads the visible points when the filter, the transform or the set of point clouds has changed
        /// </summary>
        public void CheckVisibility()
        {

            // The following performs important visbility and filtering loads and static check to see if points need to be re-loaded

            // A cloud whose tree or voxel model failed to load in init has nothing to check.
            if (this.myFilter != null && this.m_pco.isValid() && (voxelModel != null || this.breadthTree.Count > 0))
            {
                // On the first call there is no earlier filter to compare with, so only
                // previousFilter is stored and nothing is loaded.
                if (this.previousFilter != null)
                {
                    Outline o;
                    if (voxelModel != null)
                    {
                        o = voxelModel.getBoundingBox();
                    }
                    else
                    {
                        o = this.breadthTree[0].getBoundingBox();
                    }
                    // Compares both filters' effect on the whole-cloud box. A corner moving more
                    // than 0.001 counts as a change.
                    Outline t1 = PointCloudFilterUtils.GetFilteredOutline(this.myFilter,o);
                    Outline t2 = PointCloudFilterUtils.GetFilteredOutline(this.previousFilter, o);
                    double diff = t1.MaximumPoint.DistanceTo(t2.MaximumPoint);
                    double diff2 = t1.MinimumPoint.DistanceTo(t2.MinimumPoint);

                    // Evaluated on every pass, so the transform for the current view is recorded
                    // even when another condition already forces a reload.
                    bool flag = this.checkTransform();

                    if ((this.previousCount != SelraLinPlugin.GetPluginManager().getPointCloudsObjects().Count ||

                        this.m_pco.getQuality() == 0 || diff > 0.001 || diff2 > 0.001) || flag)
                    {
                        this.previousCount = SelraLinPlugin.GetPluginManager().getPointCloudsObjects().Count;
                        if (VPCNode.ACTIVE_THREADS != 0)
                        {
                            // Waits for workers from the previous load before pointIndex and the
                            // node flags are reset.
                            oSignalEvent.WaitOne();
                        }

                        if (voxelModel != null)
                        {
                            voxelModel.setColourMode((short)this.m_pco.getColourMode());

                            // Setting quality to 30 keeps the quality-zero trigger from firing
                            // again on the next check.
                            this.m_pco.setQuality(30);
                            voxelModel.checkVisibility(this.myFilter);
                        }
                        else if (this.m_pco.isEnabled())
                        {
                            breadthTree[0].checkVisibility(this.myFilter, 0);
                            breadthTree[0].setColourMode((short)this.m_pco.getColourMode());
                            this.m_pco.setQuality(30);



                            myFilter.PrepareForCell(this.breadthTree[0].getBoundingBox().MinimumPoint, this.breadthTree[0].getBoundingBox().MaximumPoint, 1000000);
                            // Workers append from index 0, so points from the previous load are
                            // overwritten.
                            this.pointIndex = 0;
                            int countSum = 0;



                            for (int i = 0; i < this.breadthTree.Count; i++)
                            {
                                VPCNode node = this.breadthTree[i];
                                // countSum adds raw, unfiltered node counts. With nodes of 900k,
                                // 900k, 300k and more, the third node is queued (1.8M at the
                                // check) and the loop stops before the fourth (2.1M).
                                if (this.pointIndex >= 1000000 || countSum > 2000000)
                                {
                                    break;
                                }

                                if (node.getVisible() != -1)
                                {
                                    countSum += node.getPointCount();
                                    // Counted before queuing, so the counter cannot read 0 while a
                                    // queued worker has not yet started.
                                    Interlocked.Increment(ref VPCNode.ACTIVE_THREADS);
                                    ThreadPool.QueueUserWorkItem(this.GetPoints, node);
                                }

                            }
                        }
                        oSignalEvent.Reset();
                    }
                }
                // Stored on every call, so the next comparison is always against the most recent
                // filter.
                this.previousFilter = this.myFilter.Clone();
            }
        }

        private List<VPCNode> breadthTree = new List<VPCNode>();


        protected Outline GetOutline()
        {
            return this.m_outline;
        }


        protected double GetScale()
        {
            return SelraLinPlugin.M_SCALE;
        }


        protected class PointCloudAccessBaseIterator : IPointSetIterator
        {
            /// <summary>
            /// m_currentIndex pages through bufferPoints across successive ReadPoints calls.
            /// </summary>
            public PointCloudAccessBaseIterator(PointCloudAccessBase access, PointCloudFilter filter)
            {
                this.m_access = access;
                this.m_filter = filter;
                this.m_currentIndex = 0;
            }

            /// <summary>
            /// Flattens the data into the buffer
            /// </summary>
            /// <param name="buffer"></param>
            /// <param name="nBufferSize"></param>
            /// <returns></returns>
            public int ReadPoints(IntPtr buffer, int nBufferSize)
            {
                // Once Free has been called, every further read returns 0.
                if (this.m_done)
                {
                    return 0;
                }
                int success = this.m_access.ReadSomePoints(this.m_filter, buffer, nBufferSize, this.m_currentIndex);
                this.m_currentIndex += success;
                if (success > nBufferSize)
                {
                    m_done = true;
                }

                return success;
            }

            public void Free()
            {
                this.m_done = true;
            }

            private PointCloudFilter m_filter;
            private int m_currentIndex;
            PointCloudAccessBase m_access;
            private bool m_done;
        }

        /// <summary>
        /// Gets points and copies them
        /// </summary>
        /// <param name="rFilter"></param>
        /// <param name="buffer"></param>
        /// <param name="nBufferSize"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        unsafe protected int ReadSomePoints(PointCloudFilter rFilter, IntPtr buffer, int nBufferSize, int startIndex)
        {
            // This copies min(nBufferSize, pointIndex - startIndex) points, and nothing once
            // startIndex reaches pointIndex. The return is the number copied.
            int count = 0;
            if (this.m_pco.isEnabled())
            {

                // Revit's buffer is written as an array of CloudPoint.
                CloudPoint* pBufferPts = (CloudPoint*)buffer.ToPointer();

                // The filter is captured only when the buffer holds more than 100 points.
                if (nBufferSize > 100)
                {
                    this.myFilter = rFilter.Clone();
                }

                for (; count < Math.Min(nBufferSize, (this.pointIndex - startIndex)); count++)
                {
                    pBufferPts[count] = this.bufferPoints[startIndex + count];
                }
            }
            return count;
        }

        #region transform

        /// <summary>
        /// Finds the PointCloudInstance whose Id string matches the cloud's link ID and stores its
        /// transform for later node reads. It returns true and records the transform when this view
        /// has none yet or it differs. It returns false when it is unchanged or no instance
        /// matches.
        /// </summary>
        private bool checkTransform()
        {
            bool temp = false;
            FilteredElementCollector col = new FilteredElementCollector(SelraLinPlugin.GetUIApplication().ActiveUIDocument.Document);
            foreach (PointCloudInstance pcInstance in col.OfClass(typeof(PointCloudInstance)))
            {
                if (pcInstance.Id.ToString().CompareTo(this.m_pco.getLinkID()) == 0)
                {
                    this.currentTransform = pcInstance.GetTransform();
                    View currentView = SelraLinPlugin.GetView();
                    Transform t;
                    // A new Transform built from the instance's transform is the one stored per
                    // view.
                    Transform currentTransform = new Transform(this.currentTransform);
                    bool check = this.transformLookup.TryGetValue(currentView.Id, out t);
                    check = t == null || !currentTransform.AlmostEqual(t);
                    if (!check)
                    {
                        break;
                    }
                    else
                    {
                        this.transformLookup[currentView.Id] = currentTransform;
                    }
                    temp = true;
                    break;
                }
            }
            return temp;
        }
        #endregion
        /// <summary>
        /// Shared output of all workers. Only the first pointIndex entries are valid.
        /// </summary>
        private readonly CloudPoint[] bufferPoints = new CloudPoint[MAX_POINTS];
        private Transform currentTransform = Transform.Identity;
        private Dictionary<ElementId, Transform> transformLookup = new Dictionary<ElementId, Transform>();
        private Outline m_outline;
        private PointCloudObject m_pco;

        private VPCNode tree;

        private VoxelModel voxelModel;

        private PointCloudFilter myFilter;
        private PointCloudFilter previousFilter;

        /// <summary>
        /// Count of valid points in bufferPoints. Workers raise it under the mutex and
        /// CheckVisibility resets it to 0.
        /// </summary>
        private int pointIndex;
        /// <summary>
        /// Number of point-cloud objects at the last reload. A change triggers a new load.
        /// </summary>
        private int previousCount;
    }
}
