/*
 * Connects the plugin's point cloud objects to Revit's point cloud engine. When Revit asks
 * VPCPointCloudEngine for an access object by id, the engine looks for the plugin object with that
 * link id, or builds a placeholder that carries the id, and wraps it in a VPCPointCloud. Each
 * wrapper is added to a shared static list. A worker thread, woken by TriggerVisibilityCheck,
 * walks that list under its lock: it drops clouds whose object was freed and asks the rest to
 * check visibility. VPCRevitDocument keeps per-document copies of the plugin's clouds and
 * viewpoints, so Restore can put back what Backup saved for the current document.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Collections.Generic;
using AllaRo.api;
using System.Threading;
using System.Collections.Concurrent;
using AllaRo.ui;

namespace SelraLin
{
    /// <summary>
    /// Wraps one PointCloudObject for Revit. Point reading, extent and scale are delegated to the
    /// base class, which is set up from the object through init.
    /// </summary>
    class VPCPointCloud : PointCloudAccessBase, IPointCloudAccess
    {
        /// <summary>
        /// Set to null by Free. The engine's worker pass treats that null as the signal to drop
        /// this cloud from its list.
        /// </summary>
        private PointCloudObject m_pco = null;

        public VPCPointCloud(PointCloudObject pco)
        {
            m_pco = pco;
            // A null object is kept but not passed to init.
            if (m_pco != null)
            {
                init(m_pco);
            }
        }

        /// <summary>
        /// Called from the engine's static UpdatePCO when an object with the same link id is
        /// supplied. It swaps the object in place, so Revit keeps the same access instance.
        /// </summary>
        public void UpdatePCO(PointCloudObject pco)
        {
            m_pco = pco;
            init(m_pco);
        }

        public string GetName()
        {
            return m_pco.getFileLocation();
        }

        public PointCloudColorEncoding GetColorEncoding() { return PointCloudColorEncoding.ARGB; }

        public IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, ElementId viewId)
        {
            // The iterator pulls points from this cloud through the base class using the filter;
            // viewId is not used.
            IPointSetIterator iterator = new PointCloudAccessBaseIterator(this, rFilter);
            return iterator;
        }

        public IPointSetIterator CreatePointSetIterator(PointCloudFilter rFilter, double density, ElementId viewId)
        {
            throw new NotSupportedException();
        }

        public Outline GetExtent()
        {
            return GetOutline();
        }

        public XYZ GetOffset()
        {
            // With a zero offset, points are reported in their own coordinates and are only scaled
            // by GetUnitsToFeetConversionFactor.
            return XYZ.Zero;
        }

        public double GetUnitsToFeetConversionFactor()
        {
            return GetScale();
        }

        // Read Points
        public int ReadPoints(PointCloudFilter rFilter, ElementId viewId, IntPtr buffer, int nBufferSize)
        {
            // viewId is not used; the filter and the buffer size are passed to the base class
            // reader.
            return ReadSomePoints(rFilter, buffer, nBufferSize, 0);
        }

        public void Free()
        {
            // The object is still set while the plugin closes it and the UI refreshes. Clearing it
            // afterwards marks this cloud for removal on the next worker pass.
            SelraLinPlugin.GetPluginManager().closePointCloud(m_pco);
            MainETO.refreshUI();
            m_pco = null;
        }

        public PointCloudObject GetPointCloudObject()
        {
            return m_pco;
        }
    }

    public class VPCPointCloudEngine : IPointCloudEngine
    {
        /// <summary>
        /// Shared by every engine instance and the worker thread, and locked on each access.
        /// </summary>
        private static List<VPCPointCloud> clouds = new List<VPCPointCloud>();

        /// <summary>
        /// Cleared by Free so the worker loop ends after its current pass.
        /// </summary>
        private static bool running = true;
        /// <summary>
        /// A manual-reset event stays signaled until the worker resets it, so a Set is not lost
        /// while the worker is busy.
        /// </summary>
        private static ManualResetEvent oSignalEvent = new ManualResetEvent(false);

        public static Outline GetBoundingBox()
        {
            // Stays null when the list is empty. For example, extents (0,0,0)-(1,1,1) and
            // (2,-1,0)-(3,0,4) combine to (0,-1,0)-(3,1,4).
            Outline rVal = null;
            lock (clouds)
            {
                foreach (VPCPointCloud c in clouds)
                {
                    if (rVal == null)
                    {
                        // A new Outline is built, so the later AddPoint calls grow it instead of
                        // the first cloud's extent.
                        rVal = new Outline(c.GetExtent());
                    }
                    else
                    {
                        rVal.AddPoint(c.GetExtent().MinimumPoint);
                        rVal.AddPoint(c.GetExtent().MaximumPoint);
                    }
                }
            }
            return rVal;
        }

        public VPCPointCloudEngine()
        {
            // Each engine instance starts a thread. It is a foreground thread, so it keeps running
            // until Free clears running and wakes it.
            Thread t = new Thread(CheckVisibility);
            t.Start();
        }

        static void CheckVisibility()
        {
            while (running)
            {
                oSignalEvent.WaitOne();
                // Resetting before the pass makes the thread block again until the next
                // TriggerVisibilityCheck, and keeps one that comes during the pass for another pass.
                oSignalEvent.Reset();
                lock (clouds)
                {
                    // Visits every cloud once per pass, in list order.
                    for (int i = 0; i < clouds.Count; i++)
                    {
                        if (clouds[i].GetPointCloudObject() == null)
                        {
                            clouds[i].cleanup();
                            clouds[i] = null;
                            clouds.RemoveAt(i);
                            // Stepping i back makes sure the element that shifted into slot i is
                            // not skipped. For example, removing index 1 of 3 moves the old index
                            // 2 to index 1, and that slot is checked next.
                            i--;
                        }
                        else
                        {
                            clouds[i].CheckVisibility();
                        }
                    }
                }
            }
        }

        public static void TriggerVisibilityCheck()
        {
            oSignalEvent.Set();
        }

        public static void UpdatePCO(PointCloudObject pco)
        {
            lock (clouds)
            {
                foreach (VPCPointCloud pc in clouds)
                {
                    // Clouds are matched by link id; only the first match is updated. A freed cloud
                    // (no object) waits for the background pass to drop it.
                    if (pc.GetPointCloudObject() != null && pc.GetPointCloudObject().getLinkID().CompareTo(pco.getLinkID()) == 0)
                    {
                        pc.UpdatePCO(pco);
                        break;
                    }
                }
            }
        }



        public IPointCloudAccess CreatePointCloudAccess(string id)
        {
            VPCPointCloud cloud = null;
            // Searches the plugin's list by link id, and the first match wins.
            foreach (PointCloudObject pco in SelraLinPlugin.GetPluginManager().getPointCloudsObjects())
            {
                if (pco.getLinkID().CompareTo(id) == 0)
                {
                    cloud = new VPCPointCloud(pco);
                    break;
                }
            }
            if (cloud == null)
            {
                // When no plugin object has this id, a placeholder is created with the requested
                // link id, so Revit still gets an access object. UpdatePCO can later replace it by
                // matching that id.
                PointCloudObject pco2 = new PointCloudObject("", 0);
                pco2.setLinkID(id);
                cloud = new VPCPointCloud(pco2);
            }
            // Only adding to the shared list needs the lock; the search above reads the plugin's
            // list instead.
            lock (clouds)
            {
                clouds.Add(cloud);
            }

            return cloud;
        }

        public void Free()
        {
            SelraLinPlugin.GetPluginManager().closeAllPointClouds();
            // running is cleared before the signal, so the woken worker finishes one pass and then
            // leaves its loop.
            running = false;
            TriggerVisibilityCheck();
        }
    }


    class VPCRevitDocument
    {
        /// <summary>
        /// Entries are keyed by Document instance and stay until Backup replaces them or
        /// RemoveDocument drops them.
        /// </summary>
        private static Dictionary<Document, List<PointCloudObject>> cloudDictionary = new Dictionary<Document, List<PointCloudObject>>();
        private static Dictionary<Document, List<Viewpoint>> viewpointDictionary = new Dictionary<Document, List<Viewpoint>>();
        private static Document currentDocument = null;

        public static void SetCurrentDocument(Document document)
        {
            currentDocument = document;
        }

        public static Document GetCurrentDocument()
        {
            return currentDocument;
        }

        public static void Backup()
        {
            // Both lists are copied into new lists, so later changes to the plugin's own lists do
            // not alter the snapshot.
            SyncPointClouds(SelraLinPlugin.GetPluginManager().getPointCloudsObjects());
            SyncViewpoints(SelraLinPlugin.GetPluginManager().getViewpoints());
        }

        public static void Restore()
        {
            List<PointCloudObject> clouds = GetPointClouds();
            List<Viewpoint> viewpoints = GetViewpoints();
            // Both plugin lists are emptied first. If nothing was saved for this document, the
            // plugin is left with no clouds and no viewpoints.
            SelraLinPlugin.GetPluginManager().getPointCloudsObjects().Clear();
            SelraLinPlugin.GetPluginManager().getViewpoints().Clear();
            if (clouds != null)
            {
                SelraLinPlugin.GetPluginManager().getPointCloudsObjects().AddRange(clouds);
                // Backup saves clouds and viewpoints under the same condition, so a saved cloud
                // list means a viewpoint list exists too.
                SelraLinPlugin.GetPluginManager().getViewpoints().AddRange(viewpoints);
            }
            MainETO.refreshUI();
        }

        private static void SyncPointClouds(List<PointCloudObject> pointClouds)
        {
            if (currentDocument != null && currentDocument.IsValidObject)
            {
                // The old entry is removed before Add, because Dictionary.Add throws on a
                // duplicate key.
                if (cloudDictionary.ContainsKey(currentDocument))
                {
                    cloudDictionary.Remove(currentDocument);
                }
                List<PointCloudObject> newCloudsList = new List<PointCloudObject>();
                newCloudsList.AddRange(pointClouds);
                cloudDictionary.Add(currentDocument, newCloudsList);
            }
        }

        private static void SyncViewpoints(List<Viewpoint> viewpoints)
        {
            if (currentDocument != null && currentDocument.IsValidObject)
            {
                if (viewpointDictionary.ContainsKey(currentDocument))
                {
                    viewpointDictionary.Remove(currentDocument);
                }
                List<Viewpoint> newViewpointsList = new List<Viewpoint>();
                newViewpointsList.AddRange(viewpoints);
                viewpointDictionary.Add(currentDocument, newViewpointsList);
            }
        }

        private static List<PointCloudObject> GetPointClouds()
        {
            List<PointCloudObject> rVal = new List<PointCloudObject>();
            // The stored list itself is returned, not a copy. Restore copies its contents with
            // AddRange.
            if (!cloudDictionary.TryGetValue(currentDocument, out rVal))
            {
                rVal = null;
            }
            return rVal;
        }

        private static List<Viewpoint> GetViewpoints()
        {
            List<Viewpoint> rVal = new List<Viewpoint>();
            if (!viewpointDictionary.TryGetValue(currentDocument, out rVal))
            {
                rVal = null;
            }
            return rVal;
        }

        public static void RemoveDocument()
        {
            // A null document is skipped.
            if (currentDocument != null)
            {
                cloudDictionary.Remove(currentDocument);
                viewpointDictionary.Remove(currentDocument);
            }
        }
    }
}
