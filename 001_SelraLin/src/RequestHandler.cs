/*
 * Queues point cloud work from any thread and carries it out when Revit calls Execute on the API
 * thread. Execute drains the queue in order and acts on each request's command code. It can link a
 * cloud as a new type and instance, delete the cloud's type, zoom to the cloud, refresh the view
 * or grab the view as a bitmap. Revit elements are matched to a cloud by comparing their names
 * with its link id, so linking must name the type with that id. Each request's callback runs after
 * its command, on the same thread.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AllaRo.api;

namespace SelraLin
{
    /// <summary>
    /// Carries out queued requests when Revit runs the external event, the only place where the
    /// add-in may change the document.
    /// </summary>
    public class RequestHandler : IExternalEventHandler
    {
        /// <summary>
        /// Concurrent so that addRequest may run on other threads while Execute dequeues on the API
        /// thread.
        /// </summary>
        private readonly ConcurrentQueue<RevitRequest> requests = new ConcurrentQueue<RevitRequest>();

        public RequestHandler()
        {
        }

        /// <summary>
        /// Safe from any thread; the request runs on the next Execute.
        /// </summary>
        public void addRequest(RevitRequest request)
        {
            requests.Enqueue(request);
        }

        public void Execute(UIApplication app)
        {
            // Without an open document the requests wait for one.
            if (app == null || app.ActiveUIDocument == null)
            {
                // Returning before any dequeue leaves every request queued for a later Execute.
                return;
            }
            UIDocument uiDoc = app.ActiveUIDocument;
            Document doc = uiDoc.Document;
            RevitRequest request;
            // Drains until the queue is empty, so requests added while the loop runs are handled
            // in this same call.
            while (requests.TryDequeue(out request))
            {
                try
                {
                    if (request.Command == GlobalConstants.LINK_POINTCLOUD)
                    {
                        // The type is named by the link id: Revit hands that name to
                        // VPCPointCloudEngine.CreatePointCloudAccess when it opens the instance.
                        Transaction t = new Transaction(doc, "Link point cloud");
                        t.Start();
                        PointCloudType type = PointCloudType.Create(doc, GlobalConstants.VPC_ENGINE, request.PointCloud.getLinkID());
                        // Placed with the identity transform, so the instance starts at the
                        // engine's own coordinates.
                        PointCloudInstance.Create(doc, type.Id, Transform.Identity);
                        t.Commit();
                    }
                    else if (request.Command == GlobalConstants.DELETE_POINTCLOUD)
                    {
                        // Deleting the type deletes its instances as well.
                        PointCloudType type = findType(doc, request.PointCloud);
                        // A cloud with no matching type, e.g. one whose type is already gone, is
                        // skipped, but its callback still runs.
                        if (type != null)
                        {
                            Transaction t = new Transaction(doc, "Remove point cloud");
                            t.Start();
                            doc.Delete(type.Id);
                            t.Commit();
                        }
                    }
                    else if (request.Command == GlobalConstants.ZOOM_POINTCLOUD)
                    {
                        zoom(uiDoc, request.PointCloud);
                    }
                    else if (request.Command == GlobalConstants.REPAINT)
                    {
                        uiDoc.RefreshActiveView();
                    }
                    else if (request.Command == GlobalConstants.SCREENSHOT)
                    {
                        uiDoc.RefreshActiveView();
                        // The refresh comes first so the grabbed pixels show the current state,
                        // and Image is set before the callback reads it.
                        request.Image = grabView(SelraLinPlugin.GetUIView());
                    }
                    // Reached only when the command did not throw: a failing command skips its
                    // callback, and the loop goes on to the next request.
                    request.Callback?.Invoke();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        public string GetName()
        {
            return "Daltarel Point Cloud Requests";
        }

        private static PointCloudType findType(Document doc, PointCloudObject pco)
        {
            foreach (PointCloudType type in new FilteredElementCollector(doc).OfClass(typeof(PointCloudType)))
            {
                // Returns the first type whose name equals the link id, or null when none does.
                if (type.Name.CompareTo(pco.getLinkID()) == 0)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Zooms the active view onto the cloud's box: engine metres scaled to feet, then placed
        /// by its instance's transform.
        /// </summary>
        private static void zoom(UIDocument uiDoc, PointCloudObject pco)
        {
            foreach (PointCloudInstance pc in new FilteredElementCollector(uiDoc.Document).OfClass(typeof(PointCloudInstance)))
            {
                if (pc.Name.CompareTo(pco.getLinkID()) == 0)
                {
                    double[] bb = new double[6];
                    pco.getBoundingBox(bb);
                    Transform trans = pc.GetTransform();
                    Outline box = null;
                    // Each of the 8 corners takes min or max per axis from the bits of i, reading
                    // bb as min X, Y, Z then max X, Y, Z: i = 5 (binary 101) takes bb[3], bb[1],
                    // bb[5]. Each corner is scaled to feet, then transformed, so the outline also
                    // bounds a rotated box.
                    for (int i = 0; i < 8; i++)
                    {
                        XYZ corner = trans.OfPoint(new XYZ(bb[(i & 1) * 3], bb[(i & 2) / 2 * 3 + 1], bb[(i & 4) / 4 * 3 + 2]) * SelraLinPlugin.M_SCALE);
                        if (box == null)
                        {
                            box = new Outline(corner, corner);
                        }
                        box.AddPoint(corner);
                    }
                    foreach (UIView v in uiDoc.GetOpenUIViews())
                    {
                        // Only the open view that is the active graphical view is zoomed.
                        if (v.ViewId == uiDoc.ActiveGraphicalView.Id)
                        {
                            v.ZoomAndCenterRectangle(box.MinimumPoint, box.MaximumPoint);
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Copies the view's window from the screen.
        /// </summary>
        private static Bitmap grabView(UIView view)
        {
            Autodesk.Revit.DB.Rectangle r = view.GetWindowRectangle();
            // Size is the window's width and height in pixels, e.g. Left 100 and Right 900 give
            // 800 wide.
            Bitmap image = new Bitmap(r.Right - r.Left, r.Bottom - r.Top);
            using (Graphics g = Graphics.FromImage(image))
            {
                // Copies whatever is on screen over that rectangle, so a window lying in front of
                // the view is captured too.
                g.CopyFromScreen(r.Left, r.Top, 0, 0, image.Size);
            }
            return image;
        }
    }
}
