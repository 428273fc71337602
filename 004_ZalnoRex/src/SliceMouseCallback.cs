/*
 * Lets the user place slice planes with the mouse and with Rhino point and object picks. As a
 * Rhino MouseCallback it sees mouse events in every view. In a parallel-projection view, moving
 * the mouse either previews the two points of an unconfigured two-point slice or looks for the
 * slice whose edge-on line lies under the cursor. A left press on an unlocked slice found that way
 * starts a drag, later moves refit that slice's origin, and the release ends the drag. The public
 * methods positionSlice, alignToCurve and doTwoPointSlice run picks and hand the resulting origin
 * and normal to the manager, which realigns and redraws. The fields dragging, currentSlice and the
 * two-point fields carry state from one event or pick to the next.
 */
using System;
using System.Linq;
using Rhino.Display;
using Rhino.UI;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Guid = System.Guid;
using AllaRo.plugin;
using AllaRo.api;

namespace ZalnoRex {
    public class SliceMouseCallback : MouseCallback {
        /// <summary>
        /// Supplies the slices and the selected slice, takes new positions and does the realigning
        /// and redrawing.
        /// </summary>
        readonly PluginManagerInterface manager;
        /// <summary>
        /// Set by a left press over an unlocked currentSlice and cleared on release; while set,
        /// hover searching is skipped.
        /// </summary>
        bool dragging;
        /// <summary>
        /// Slice whose edge-on line was within 5 pixels of the cursor at the last hover search, or
        /// null when none was.
        /// </summary>
        Slice currentSlice;
        private Point3d twoPointA, twoPointB;
        /// <summary>
        /// Number of two-point picks taken so far; at 0 both preview points follow the mouse, after
        /// the first pick only twoPointB does.
        /// </summary>
        private int twoPointClickCount;


        public SliceMouseCallback(PluginManagerInterface pcm) {
            this.manager = pcm;
        }
        /// <summary>
        /// Leaves pickPoint unchanged when the user cancels or picks an invalid point, so callers
        /// keep whatever value it held before (a fresh Point3d is the origin), and returns false.
        /// </summary>
        private bool getPickPoint(ref Point3d pickPoint) {
            try {
                GetPoint gp = new GetPoint();
                gp.SetCommandPrompt("Click for new point");
                gp.Get();
                if (gp.CommandResult() == Rhino.Commands.Result.Success) {
                    Point3d gpoint = gp.Point();
                    if (gpoint.IsValid) {
                        pickPoint.X = gpoint.X;
                        pickPoint.Y = gpoint.Y;
                        pickPoint.Z = gpoint.Z;
                        RhinoApp.WriteLine(pickPoint.ToString());
                        return true;
                    }
                }
            } catch (Exception e) {

            }
            return false;
        }
        /// <summary>
        /// Turns a viewport pixel position into a world point with the active viewport's
        /// screen-to-world transform at screen depth 0. It then moves that point to the nearest
        /// point on the active construction plane. If anything throws, pickPoint keeps its old
        /// value.
        /// </summary>
        private void readScreenPoint(ref Point3d pickPoint, System.Drawing.Point mousePoint) {
            try {

                Transform xform;
                xform = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.GetTransform(
                       Rhino.DocObjects.CoordinateSystem.Screen,
                       Rhino.DocObjects.CoordinateSystem.World);
                Point3d p3D = new Point3d(mousePoint.X, mousePoint.Y, 0);
                p3D.Transform(xform);
                p3D = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.ConstructionPlane().ClosestPoint(p3D);
                pickPoint.X = p3D.X;
                pickPoint.Y = p3D.Y;
                pickPoint.Z = p3D.Z;

            } catch (Exception e) {
       
            }
        }
        /// <summary>
        /// Without a selected slice nothing happens. With doWidth false one pick is sent as the
        /// slice position; with true two picks are sent as two coordinate triples.
        /// </summary>
        public void positionSlice(bool doWidth) {

            try {
                if (manager.getSelectedSlice() != null) {
                    Point3d pickPoint = new Point3d();
                    Point3d pickPointTwo = new Point3d();

                    if (!doWidth) {
                        getPickPoint(ref pickPoint);

                        manager.positionSlice(new double[] { pickPoint.X, pickPoint.Y, pickPoint.Z });
                    } else {
                        getPickPoint(ref pickPoint);
                        getPickPoint(ref pickPointTwo);

                        manager.positionSlice(new double[] { pickPoint.X, pickPoint.Y, pickPoint.Z }, new double[] { pickPointTwo.X, pickPointTwo.Y, pickPointTwo.Z });
                    }
                }
            } catch (Exception e) {
              
            }
        }
        /// <summary>
        /// Needs a selected, enabled slice. The user picks a curve, and the click point on it
        /// becomes the slice origin. The normal comes from the curve's perpendicular frame at the
        /// nearest curve parameter, so the slice cuts across the curve there.
        /// </summary>
        public void alignToCurve() {
            try {
                if (manager.getSelectedSlice() != null && manager.getSelectedSlice().isEnabled()) {
                    GetObject getObject = new GetObject();
                    getObject.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                    getObject.Get();
                    if (getObject.CommandResult() == Rhino.Commands.Result.Success) {
                        ObjRef obRef = getObject.Object(0);
                        Point3d pickPoint = obRef.SelectionPoint();
                        if (pickPoint.IsValid) {
                            Plane plane = new Plane();
                            double param = 0;
                            // The selection point need not lie exactly on the curve, so the
                            // nearest parameter is found first; the origin still uses the
                            // selection point itself.
                            obRef.Curve().ClosestPoint(pickPoint, out param);
                            obRef.Curve().PerpendicularFrameAt(param, out plane);
                            Slice s = manager.getSelectedSlice();
                            s.setOrigin(new double[] { pickPoint.X, pickPoint.Y, pickPoint.Z });
                            s.setNormal(new double[] { plane.Normal.X, plane.Normal.Y, plane.Normal.Z });
                    
                            // Marks the slice so that later drags in OnMouseMove slide it along
                            // its curve instead of along its normal.
                            s.setCurveSlice(true);
                            // The curve id is stored and the slice's view realigned only when an
                            // open view's viewport id matches the slice's view id.
                            foreach (RhinoView view in RhinoDoc.ActiveDoc.Views.AsEnumerable()) {
                                if (view.ActiveViewport.Id.Equals(manager.getSelectedSlice().getViewID())) {
                                
                                    manager.getSelectedSlice().setCurveID(obRef.ObjectId);
                                    manager.alignToSlice(manager.getSelectedSlice());
                                }
                            }
                            manager.redraw(true);
                        }
                    }
                }
            } catch (Exception e) {
           
            }
        }
        public Point3d getTwoPointPosition(bool first) {
            if (first)
                return twoPointA;
            else
                return twoPointB;
        }
        /// <summary>
        /// Runs once per slice: after both picks setTwoPointConfigured stops re-entry and ends the
        /// hover preview in OnMouseMove. A cancelled pick leaves the slice unconfigured, to be redone.
        /// </summary>
        public void doTwoPointSlice() {
            try {
                if (manager.getSelectedSlice() != null && manager.getSelectedSlice().isTwoPoint() && !manager.getSelectedSlice().isTwoPointConfigured()) {
                    bool picked = getPickPoint(ref twoPointA);
                    twoPointClickCount++;
                    if (!picked || !getPickPoint(ref twoPointB)) {
                        twoPointClickCount = 0;
                        return;
                    }
                    manager.getSelectedSlice().setTwoPointConfigured();
                    // The origin is the midpoint of the two picks, for example A (0,0,0) and B
                    // (4,2,0) give (2,1,0).
                    Point3d pickPoint = Point3d.Add(twoPointA, twoPointB);
                    pickPoint.X /= 2;
                    pickPoint.Y /= 2;
                    pickPoint.Z /= 2;
                    manager.getSelectedSlice().setOrigin(new double[] { pickPoint.X, pickPoint.Y, pickPoint.Z });

                    Vector3d normal = new Vector3d(twoPointB.X - twoPointA.X, twoPointB.Y - twoPointA.Y, twoPointB.Z - twoPointA.Z);
                    normal.Unitize();

                    Vector3d cameraDir =
                        RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraDirection;
                    // Crossing the A-to-B direction with the camera direction gives a normal
                    // perpendicular to both, so the plane holds the picked segment and the view
                    // direction. Seen from this camera, the slice shows as the line through the
                    // two points. For example, a top view (0,0,-1) and direction (1,0,0) give
                    // normal (0,1,0).
                    Vector3d newNormal = Vector3d.CrossProduct(normal, cameraDir);
                    newNormal.Unitize();

                    manager.getSelectedSlice().setNormal(new double[] { newNormal.X, newNormal.Y, newNormal.Z });
                    twoPointClickCount = 0;
                    manager.alignToSlice(manager.getSelectedSlice());
                    manager.redraw(true);
                }
            } catch (Exception e) {
      
            }
        }

        /// <summary>
        /// Acts only when the last hover found a slice. Setting e.Cancel keeps Rhino from handling
        /// the left press itself, so the press starts a drag instead.
        /// </summary>
        protected override void OnMouseDown(MouseCallbackEventArgs e) {

            if (currentSlice != null) {
                if (e.MouseButton.Equals(MouseButton.Left) && !currentSlice.getLock()) {
                    dragging = true;
                    e.Cancel = true;
                    manager.redraw(true);
                }
            }
        }

        /// <summary>
        /// Clears every slice's dragging flag and the previous match. For each enabled, unlocked
        /// slice shown outside this viewport, it builds the slice plane's edge-on line through the
        /// origin along cameraDirection × normal. It projects that line to screen space and keeps
        /// the slice if the cursor is within 5 pixels. The loop does not stop at a match, so the
        /// last matching slice wins.
        /// </summary>
        void findSliceUnderMouse(MouseCallbackEventArgs e) {
            try {
                // The hand cursor set for the slice found before is cleared.
                if (currentSlice != null)
                    System.Windows.Input.Mouse.OverrideCursor = null;
                currentSlice = null;
                System.Drawing.Point innerMousePt = new System.Drawing.Point(e.ViewportPoint.X, e.ViewportPoint.Y);
                Transform xform;
                xform = e.View.ActiveViewport.GetTransform(
                       Rhino.DocObjects.CoordinateSystem.World,
                       Rhino.DocObjects.CoordinateSystem.Screen);

                foreach (Slice s in manager.getSlices()) {

                    s.setDragging(false);
                    if (s.isEnabled()) {
                        if (!s.getViewID().Equals(e.View.ActiveViewport.Id) && !s.getLock()) {
                            Point3d origin = new Point3d(s.getOrigin()[0], s.getOrigin()[1], s.getOrigin()[2]);
                            Vector3d normal = new Vector3d(s.getNormal()[0], s.getNormal()[1], s.getNormal()[2]);

                            Vector3d planeAxisY = Vector3d.CrossProduct(e.View.ActiveViewport.CameraDirection, normal);
                            planeAxisY.Unitize();
                            normal.Unitize();
                            // Called with false, DistanceTo measures to the infinite line, so this
                            // half-length only places two distinct points along the direction.
                            double lineSize = 999999;

                            Point3d plp2 = Point3d.Add(origin, Vector3d.Multiply(lineSize, planeAxisY));
                            Point3d plp1 = Point3d.Subtract(origin, Vector3d.Multiply(lineSize, planeAxisY));

                            Line line = new Line(plp2, plp1);
                            line.Transform(xform);
                            origin.Transform(xform);
                            if (line.DistanceTo(new Point3d(innerMousePt.X, innerMousePt.Y, 0), false) < 5) {
                                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
                                currentSlice = s;


                            }
                        }
                    }
                }
            } catch (Exception ex) {
               
            }
        }
        /// <summary>
        /// Perspective views are ignored. One branch previews two-point picking; the other finds or
        /// drags a slice.
        /// </summary>
        protected override void OnMouseMove(MouseCallbackEventArgs e) {
            try {
                if (!e.View.ActiveViewport.IsPerspectiveProjection) {
                    if (manager.getSelectedSlice() != null && manager.getSelectedSlice().isTwoPoint() && !manager.getSelectedSlice().isTwoPointConfigured()) {
                        // Before the first pick both ends track the cursor. After it, A stays
                        // fixed and B follows, giving a rubber-band preview.
                        if (twoPointClickCount == 0)
                            readScreenPoint(ref twoPointA, e.ViewportPoint);
                        readScreenPoint(ref twoPointB, e.ViewportPoint);
                        manager.redraw(false);
                    } else {
                        // While dragging, the hover search is skipped, so the dragged slice stays
                        // current even when the cursor leaves its line.
                        if (!dragging) {
                            findSliceUnderMouse(e);
                        } else System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
                        if (currentSlice != null) {
                            if (dragging && !currentSlice.getLock()) {
                                currentSlice.setDragging(true);
                                Point3d origin = new Point3d(currentSlice.getOrigin()[0], currentSlice.getOrigin()[1], currentSlice.getOrigin()[2]);
                                Transform toScreenCoords;
                                toScreenCoords = e.View.ActiveViewport.GetTransform(
                                       Rhino.DocObjects.CoordinateSystem.World,
                                       Rhino.DocObjects.CoordinateSystem.Screen);
                                origin.Transform(toScreenCoords);
                                // The origin's screen depth is kept so that the cursor is
                                // unprojected at the slice's own depth.
                                Point3d pickPoint = new Point3d(e.ViewportPoint.X, e.ViewportPoint.Y, origin.Z);
                                Transform toWorldCoords;
                                toWorldCoords = e.View.ActiveViewport.GetTransform(
                                       Rhino.DocObjects.CoordinateSystem.Screen,
                                       Rhino.DocObjects.CoordinateSystem.World);
                                pickPoint.Transform(toWorldCoords);

                                // A curve slice snaps to the nearest point on its curve. Unlike
                                // alignToCurve, the origin here is the curve point, and the normal
                                // follows the curve's perpendicular frame.
                                if (currentSlice.getCurveSlice()) {
                                    Curve curve = (Curve)e.View.Document.Objects.Find(currentSlice.getCurveID()).Geometry;
                                    Plane plane = new Plane();
                                    double param = 0;
                                    curve.ClosestPoint(pickPoint, out param);

                                    curve.PerpendicularFrameAt(param, out plane);

                                    currentSlice.setOrigin(new double[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z });
                                    currentSlice.setNormal(new double[] { plane.Normal.X, plane.Normal.Y, plane.Normal.Z });
                                } else {
                                    // A plain slice moves only along its normal: the pick point is
                                    // projected onto the infinite line from the origin in the
                                    // normal direction. For example, origin (0,0,0), normal
                                    // (0,0,1) and pick (3,4,5) give the new origin (0,0,5).
                                    Point3d origPoint = new Point3d(currentSlice.getOrigin()[0], currentSlice.getOrigin()[1], currentSlice.getOrigin()[2]);
                                    Point3d normPoint = new Point3d(currentSlice.getNormal()[0], currentSlice.getNormal()[1], currentSlice.getNormal()[2]);
                                    Line lineOrigNorm = new Line(origPoint, Point3d.Add(origPoint, normPoint));
                                    Point3d closestPoint = lineOrigNorm.ClosestPoint(pickPoint, false);

                                    currentSlice.setOrigin(new double[] { closestPoint.X, closestPoint.Y, closestPoint.Z });
                                }
                                manager.alignToSlice(currentSlice);
                                manager.redraw(true);
                            }
                        }
                    }
                }

            } catch (Exception ex) {
            
            }
        }

        /// <summary>
        /// Ends any drag on every slice. The redraw argument is true only when a slice was under
        /// the cursor.
        /// </summary>
        protected override void OnMouseUp(MouseCallbackEventArgs e) {

            foreach (Slice s in manager.getSlices()) {
                s.setDragging(false);
            }
            dragging = false;
            manager.redraw(currentSlice != null);
        }
    }
}
