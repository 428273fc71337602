using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AllaRo.api;
using AllaRo.plugin;
using AllaRo.sdk;
using AllaRo.ui;
using View = AllaRo.api.View;

namespace SelraLin
{
    /// <summary>
    /// Revit host side of the shared manager. Anything that touches the Revit document is queued
    /// through SelraLinPlugin.RaiseRevitRequest and runs on the API thread. Slices are not offered
    /// in Revit (the panel hides them), so their members do nothing.
    /// </summary>
    public class RevitPluginManager : PluginManagerImpl
    {
        private bool snap = false;
        /// <summary>
        /// The document whose stored settings the last copy wrote; paste reads them back.
        /// </summary>
        private static Document copiedSettings = null;

        public RevitPluginManager()
        {
            // Revit keeps one shader state, under "0": the current view id is that key.
            this.currentViewID = "0";
        }

        /// <summary>
        /// Loads the cloud and links it into the document under a new link id.
        /// </summary>
        public override PointCloudObject loadPointCloud(string file)
        {
            PointCloudObject pco = base.loadPointCloud(file);
            pco.setLinkID(Guid.NewGuid().ToString());
            if (pco.isValid())
            {
                SelraLinPlugin.RaiseRevitRequest(new RevitRequest(GlobalConstants.LINK_POINTCLOUD, pco));
            }
            return pco;
        }

        /// <summary>
        /// For clouds whose Revit element the document already holds.
        /// </summary>
        public PointCloudObject loadPointCloudWithoutRevitRegister(string path)
        {
            return base.loadPointCloud(path);
        }

        /// <summary>
        /// Revit frees the cloud's access when its element goes, and VPCPointCloud.Free calls back
        /// here: by then the cloud has left the list, so nothing more is asked. A closing document
        /// (DocumentClosing leaves no current one) frees its clouds too: its elements stay.
        /// </summary>
        public override void closePointCloud(PointCloudObject pointCloud)
        {
            if (pointCloud != null && this.pointClouds.Contains(pointCloud))
            {
                base.closePointCloud(pointCloud);
                if (VPCRevitDocument.GetCurrentDocument() != null)
                {
                    SelraLinPlugin.RaiseRevitRequest(new RevitRequest(GlobalConstants.DELETE_POINTCLOUD, pointCloud));
                }
            }
        }

        public override void closeAllPointClouds()
        {
            List<PointCloudObject> open = new List<PointCloudObject>(this.pointClouds);
            base.closeAllPointClouds();
            foreach (PointCloudObject pco in open)
            {
                SelraLinPlugin.RaiseRevitRequest(new RevitRequest(GlobalConstants.DELETE_POINTCLOUD, pco));
            }
        }

        public override void redraw(bool allWindows)
        {
            SelraLinPlugin.RaiseRevitRequest(new RevitRequest(GlobalConstants.REPAINT));
        }

        public override void focusPointCloud(PointCloudObject pointCloud)
        {
            SelraLinPlugin.RaiseRevitRequest(new RevitRequest(GlobalConstants.ZOOM_POINTCLOUD, pointCloud));
        }

        /// <summary>
        /// Quality 0 makes the next visibility check reload every cloud's points.
        /// </summary>
        public override void forcePointsReload()
        {
            foreach (PointCloudObject pco in this.pointClouds)
            {
                pco.setQuality(0);
            }
            VPCPointCloudEngine.TriggerVisibilityCheck();
        }

        public override void GrabScreen(Action onComplete = null)
        {
            RevitRequest request = null;
            request = new RevitRequest(GlobalConstants.SCREENSHOT, null, () =>
            {
                screenshotImage = request.Image;
                onComplete?.Invoke();
            });
            SelraLinPlugin.RaiseRevitRequest(request);
        }

        /// <summary>
        /// The shader plane faces the active 3D view's direction through its eye, in metres.
        /// </summary>
        public override void configurePlaneShader()
        {
            View3D view = SelraLinPlugin.GetView() as View3D;
            if (view != null)
            {
                ViewOrientation3D o = view.GetOrientation();
                XYZ direction = o.ForwardDirection.Normalize();
                this.planeShader.Direction = new double[] { direction.X, direction.Y, direction.Z };
                this.planeShader.Center = new double[] { toMetres(o.EyePosition.X), toMetres(o.EyePosition.Y), toMetres(o.EyePosition.Z) };
            }
        }

        /// <summary>
        /// Revit keeps one shader state, under the key "0" that the document settings use.
        /// </summary>
        public override void enablePlaneShader(bool enable, bool allWindows)
        {
            this.planeShader.setEnabled("0", enable);
        }

        /// <summary>
        /// The active 3D view's eye, a point one metre ahead and its up, in metres.
        /// </summary>
        public override Viewpoint addViewpoint()
        {
            View3D view3D = SelraLinPlugin.GetView() as View3D;
            if (view3D == null)
            {
                return null;
            }
            ViewOrientation3D o = view3D.GetOrientation();
            XYZ eye = o.EyePosition;
            XYZ centre = eye + o.ForwardDirection.Normalize() * SelraLinPlugin.M_SCALE;
            View view = new View();
            view.ID = view3D.Id.ToString();
            view.Eye = new double[] { toMetres(eye.X), toMetres(eye.Y), toMetres(eye.Z) };
            view.Center = new double[] { toMetres(centre.X), toMetres(centre.Y), toMetres(centre.Z) };
            view.Up = new double[] { o.UpDirection.X, o.UpDirection.Y, o.UpDirection.Z };
            Viewpoint viewpoint = new Viewpoint();
            viewpoint.getViews().Add(view);
            this.viewpoints.Add(viewpoint);
            return viewpoint;
        }

        /// <summary>
        /// Sets each stored view's 3D view back to its orientation, on the API thread.
        /// </summary>
        public override void processViewpoint(Viewpoint viewPoint)
        {
            if (viewPoint == null)
            {
                return;
            }
            SelraLinPlugin.RaiseRevitRequest(new RevitRequest(GlobalConstants.REPAINT, null, () =>
            {
                Document doc = SelraLinPlugin.GetUIApplication().ActiveUIDocument.Document;
                Transaction t = new Transaction(doc, "Viewpoint");
                t.Start();
                foreach (View view in viewPoint.getViews())
                {
                    foreach (View3D v in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
                    {
                        if (v.Id.ToString().Equals(view.ID))
                        {
                            XYZ eye = fromMetres(view.Eye);
                            v.SetOrientation(new ViewOrientation3D(eye, new XYZ(view.Up[0], view.Up[1], view.Up[2]), (fromMetres(view.Center) - eye).Normalize()));
                        }
                    }
                }
                t.Commit();
            }));
        }

        /// <summary>
        /// A clip is the active 3D view's section box, kept in metres as 15 numbers: centre,
        /// half sizes and the box's X, Y and Z axes. Without a section box no clip is made.
        /// </summary>
        public override Clip addClip(bool force, bool select, bool invert)
        {
            Clip clip = new Clip(true);
            clip.setSelect(select);
            clip.setInvert(invert);
            if (!force)
            {
                View3D view = SelraLinPlugin.GetView() as View3D;
                if (view == null || !view.IsSectionBoxActive)
                {
                    return null;
                }
                BoundingBoxXYZ box = view.GetSectionBox();
                XYZ centre = box.Transform.OfPoint((box.Min + box.Max) / 2);
                XYZ half = (box.Max - box.Min) / 2;
                XYZ[] values = new XYZ[] { centre, half, box.Transform.BasisX, box.Transform.BasisY, box.Transform.BasisZ };
                for (int i = 0; i < 5; i++)
                {
                    double scale = i < 2 ? 1 / SelraLinPlugin.M_SCALE : 1;
                    clip.getClipBox()[i * 3] = values[i].X * scale;
                    clip.getClipBox()[i * 3 + 1] = values[i].Y * scale;
                    clip.getClipBox()[i * 3 + 2] = values[i].Z * scale;
                }
                clip.setView(view.Name);
            }
            this.clips.Add(clip);
            return clip;
        }

        /// <summary>
        /// Selects by each clip's box, handed to the engine as its six faces, each an outward
        /// normal and a point, as activateClipBox takes planes.
        /// </summary>
        public override void processClips(List<Clip> clips)
        {
            foreach (Clip clip in clips)
            {
                double[] box = clip.getClipBox();
                double[] planes = new double[36];
                for (int k = 0; k < 6; k++)
                {
                    int axis = k % 3;
                    double side = k < 3 ? 1 : -1;
                    for (int j = 0; j < 3; j++)
                    {
                        double normal = side * box[6 + axis * 3 + j];
                        planes[k * 6 + j] = normal;
                        planes[k * 6 + 3 + j] = box[j] + normal * box[3 + axis];
                    }
                }
                XStreamEngine.selectPointsByVolume(planes, 6, !clip.getSelect(), clip.getInvert());
            }
            this.forcePointsReload();
            this.redraw(true);
        }

        public override ClipGroup addClipGroup()
        {
            ClipGroup group = new ClipGroup();
            this.clipGroups.Add(group);
            return group;
        }

        /// <summary>
        /// Moves the clouds' instances so that the first selected point-located element lands on
        /// the origin; the Idling handler carries the instance transforms into the clouds.
        /// </summary>
        public override void movePointClouds(List<PointCloudObject> pointClouds)
        {
            transformInstances(pointClouds, (doc, id, selected) =>
            {
                LocationPoint lp = selected.Location as LocationPoint;
                if (lp == null)
                {
                    return false;
                }
                ElementTransformUtils.MoveElement(doc, id, lp.Point.Negate());
                return true;
            });
        }

        /// <summary>
        /// Turns the clouds' instances about the vertical through the first selected line's start
        /// so that the line runs along X.
        /// </summary>
        public override void alignPointClouds(List<PointCloudObject> pointClouds)
        {
            transformInstances(pointClouds, (doc, id, selected) =>
            {
                LocationCurve lc = selected.Location as LocationCurve;
                if (lc == null)
                {
                    return false;
                }
                XYZ start = lc.Curve.GetEndPoint(0);
                XYZ d = lc.Curve.GetEndPoint(1) - start;
                ElementTransformUtils.RotateElement(doc, id, Line.CreateBound(start, start + XYZ.BasisZ), -Math.Atan2(d.Y, d.X));
                return true;
            });
        }

        private void transformInstances(List<PointCloudObject> pointClouds, Func<Document, ElementId, Element, bool> apply)
        {
            SelraLinPlugin.RaiseRevitRequest(new RevitRequest(GlobalConstants.REPAINT, null, () =>
            {
                UIDocument uiDoc = SelraLinPlugin.GetUIApplication().ActiveUIDocument;
                Document doc = uiDoc.Document;
                Transaction t = new Transaction(doc, "Place point clouds");
                t.Start();
                foreach (ElementId selectedId in uiDoc.Selection.GetElementIds())
                {
                    Element selected = doc.GetElement(selectedId);
                    bool done = false;
                    foreach (PointCloudInstance pc in new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)))
                    {
                        if (pointClouds.Exists(pco => pco.getLinkID().CompareTo(pc.Name) == 0))
                        {
                            done = apply(doc, pc.Id, selected);
                        }
                    }
                    if (done)
                    {
                        break;
                    }
                }
                t.Commit();
                this.forcePointsReload();
            }));
        }

        /// <summary>
        /// The clash tools are hidden in Revit, so there is nothing to bound.
        /// </summary>
        public override void calculateBounds()
        {
        }

        /// <summary>
        /// Writes the settings into the current document's storage and remembers that document.
        /// </summary>
        public override void copySettings()
        {
            SelraLinPlugin.RaiseRevitRequest(new RevitRequest(GlobalConstants.REPAINT, null, () =>
            {
                Document doc = VPCRevitDocument.GetCurrentDocument();
                Transaction t = new Transaction(doc, "Copy settings");
                t.Start();
                RevitSettingsStorage.WriteSettings(doc);
                t.Commit();
                copiedSettings = doc;
            }));
        }

        /// <summary>
        /// Replaces the current settings with the copied ones and links their clouds here.
        /// </summary>
        public override void pasteSettings()
        {
            if (copiedSettings != null && copiedSettings.IsValidObject)
            {
                this.reset();
                RevitSettingsStorage.ReadSettings(copiedSettings);
                foreach (PointCloudObject pco in this.pointClouds)
                {
                    SelraLinPlugin.RaiseRevitRequest(new RevitRequest(GlobalConstants.LINK_POINTCLOUD, pco));
                }
                MainETO.refreshUI();
            }
        }

        public override string getVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public override void setSnap(bool snap)
        {
            this.snap = snap;
        }

        public override bool getSnap()
        {
            return this.snap;
        }

        public override void returnFocus()
        {
        }

        public override Slice addSlice(bool force)
        {
            return null;
        }

        public override void sliceFollowCurve(bool start)
        {
        }

        public override void activateSliceForClipping()
        {
        }

        public override void positionSlice(bool doWidth)
        {
        }

        public override void doTwoPointSlice()
        {
        }

        public override void alignToSlice(Slice slice)
        {
        }

        public override void alignViewToCurve()
        {
        }

        public override void generateVector(bool outline)
        {
        }

        public override void copyClashPoints()
        {
        }

        private static double toMetres(double feet)
        {
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
        }

        private static XYZ fromMetres(double[] p)
        {
            return new XYZ(UnitUtils.ConvertToInternalUnits(p[0], UnitTypeId.Meters), UnitUtils.ConvertToInternalUnits(p[1], UnitTypeId.Meters), UnitUtils.ConvertToInternalUnits(p[2], UnitTypeId.Meters));
        }
    }
}
