/*
 * Connects a point-cloud plugin core to the active SolidWorks document by overriding the base
 * manager's hooks. Slices, clips, plane shading, vector output and clash checks read the
 * SolidWorks view and selection, and their results go back as sketch entities, reference planes,
 * zoom boxes and the visible box. Clip selection runs off the calling thread, one clip at a time,
 * and the view is redrawn while it works. The whole state serialises to one JSON string through a
 * writer and a reader that walk the same sections in the same order by position, so both sides
 * must change together. That string is kept in a document custom property on save and load, and in
 * a static field for copy and paste.
 */
using OpenTK;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swcommands;
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using AllaRo.api;
using AllaRo.sdk;
using AllaRo.plugin;
using Boolean = System.Boolean;
using AllaRo.ui;
using AllaRo;
using OpenTK.Graphics.OpenGL4;
using System.Threading;
using MessageBox = System.Windows.Forms.MessageBox;

namespace VelroDex
{
    /// <summary>
    /// Slices, clips, clip groups, point clouds, the plane shader and clash data are not declared
    /// here; they come from PluginManagerImpl and are reached through its fields and getters.
    /// </summary>
    public class SWPluginManager : PluginManagerImpl
    {
        /// <summary>
        /// Host application handle; methods look up ActiveDoc on it at call time rather than
        /// holding a document, so results follow whichever document is active.
        /// </summary>
        private ISldWorks swApp;
        /// <summary>
        /// Taken from the host once, in the constructor, and used for every point and vector
        /// transform between view, sketch, plane and model space.
        /// </summary>
        private IMathUtility m_MathUtils;

        /// <summary>
        /// Changed only through setSnap; together with slicePosition it makes up feedback mode, and
        /// cancelFeedbackMode leaves it unchanged.
        /// </summary>
        private bool snapping;
        /// <summary>
        /// Set by a non-forced addClip and read through getRenderClip until finishRenderClip clears
        /// it; loading clips passes force, so a loaded clip does not become the render clip.
        /// </summary>
        private Clip renderClip;
        /// <summary>
        /// True only while generateVector runs; its finally block resets the flag even when that
        /// method throws.
        /// </summary>
        private bool vectorizing;

        /// <summary>
        /// Pivot that calculateBounds sizes the visible box around; the array itself is never
        /// replaced, only its three values, so a reference from getPivotPoint keeps showing the
        /// current pivot.
        /// </summary>
        private double[] pivotPoint = new double[3];

        /// <summary>
        /// Raised by positionSlice and lowered by setSlicePosition, whether that call carries a
        /// position or null.
        /// </summary>
        private bool slicePosition;

        /// <summary>
        /// Static, so settings copied in one manager can be pasted in another; it stays null until
        /// the first copySettings call, and pasteSettings does nothing before then.
        /// </summary>
        private static string jsonSettings;

        /// <summary>
        /// Raised for the length of onLoad so that setDirty calls made while the state is rebuilt
        /// do not mark the document as changed.
        /// </summary>
        private bool ignoreChanges;

        public SWPluginManager(ISldWorks swApp)
        {
            this.swApp = swApp;
            this.m_MathUtils = swApp.IGetMathUtility();
            // The plane shader's state is kept under "0", as the saved part keeps it.
            this.currentViewID = "0";

            // The engine is set up at construction, ahead of the vector output, point selection
            // and render calls that the methods below make through XStreamEngine.
            XStreamEngine.initEngine("XSTREAM-ENGINE-KEY-PLACEHOLDER");
        }

        public override string getVersion()
        {
            // The executing assembly's version is written as VERSION at the head of the JSON, and
            // fromJSON reads that value back into PROJECT_VERSION.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

            return assembly.GetName().Version.ToString();
        }

        public override void activateSliceForClipping()
        {
            // Only the first enabled slice gets its clip box activated, whatever its
            // applyToClipping setting; processClip picks its slice by enabled and applyToClipping
            // together. With no enabled slice, nothing happens.
            foreach (Slice slice in this.getSlices())
            {
                if (slice.isEnabled())
                {
                    SDKUtils.activateClipBox(slice, 0, false);
                    break;
                }
            }
        }

        public override void forcePointsReload()
        {

        }

        public Clip getRenderClip()
        {
            return this.renderClip;
        }

        public void finishRenderClip()
        {
            this.renderClip = null;
        }

        public override Clip addClip(bool force, bool select, bool invert)
        {
            Clip clip = new Clip(true);
            clip.setSelect(select);
            clip.setInvert(invert);
            this.clips.Add(clip);

            // Every clip joins the shared list, but only a non-forced one also becomes the pending
            // render clip; loadClipping passes force, so reading a file leaves the render clip as
            // it was.
            if (!force)
            {
                this.renderClip = clip;
            }

            return clip;
        }

        public override ClipGroup addClipGroup()
        {
            ClipGroup clipGroup = new ClipGroup();
            // The group starts empty; loadClipGroups fills its clip list through loadClipping.
            this.clipGroups.Add(clipGroup);

            return clipGroup;
        }

        /// <summary>
        /// Without force, the slice starts at the view centre and direction. With force, it starts
        /// with a zero origin and normal. Without force, every existing slice is disabled, so only
        /// the new one is enabled. With no active document, nothing is added and the result is null.
        /// </summary>
        public override Slice addSlice(Boolean force)
        {
            double[] origin = new double[3];
            double[] normal = new double[3];

            ModelDoc2 model = (ModelDoc2) swApp.ActiveDoc;
            if (model != null)
            {
                if (!force)
                {
                    Array.Copy(SolidWorksUtils.getCENTER(model), 0, origin, 0, 3);
                    Array.Copy(SolidWorksUtils.getDIR(model, this.m_MathUtils), 0, normal, 0, 3);
                }

                string projectFolder = "";
                Guid tempId = new Guid(new byte[16]);
                Slice slice = new Slice(tempId, projectFolder, origin, normal, 1.0);

                if (!force)
                {
                    foreach (Slice other in this.slices)
                    {
                        other.setEnabled(false);
                    }
                }
                // Defaults are applied before the slice is listed, so callers such as loadSlices
                // and sliceFromPlane overwrite them afterwards with stored or plane values.
                slice.setupDefaults();
                this.slices.Add(slice);

                // Each added slice triggers a redraw, so a file with n slices redraws n times
                // during loadSlices.
                redraw(false);
                return slice;
            }
            else
            {
                return null;
            }
        }

        public override Viewpoint addViewpoint()
        {
            return null;
        }

        public override void alignToSlice(Slice slice)
        {

        }

        public override void alignViewToCurve()
        {

        }

        public override void configurePlaneShader()
        {
            ModelDoc2 model = (ModelDoc2)swApp.ActiveDoc;

            // The shader takes the active document's current view direction and centre, copied
            // into its own arrays, so later view changes do not move it.
            Array.Copy(SolidWorksUtils.getDIR(model, this.m_MathUtils), 0, planeShader.Direction, 0, 3);
            Array.Copy(SolidWorksUtils.getCENTER(model), 0, planeShader.Center, 0, 3);

            // Direction is normalised in place after the copy; a view direction of (0, 0, 2) is
            // stored as (0, 0, 1).
            Vector3d vnormal = new Vector3d(planeShader.Direction[0], planeShader.Direction[1], planeShader.Direction[2]);
            vnormal.Normalize();
            planeShader.Direction[0] = vnormal.X;
            planeShader.Direction[1] = vnormal.Y;
            planeShader.Direction[2] = vnormal.Z;
        }

        public override void doTwoPointSlice()
        {

        }

        public override void enablePlaneShader(Boolean enable, Boolean allWindows)
        {
            // Only the shader state under view ID "0" is switched, the same ID the constructor
            // gives currentViewID; allWindows has no effect.
            this.planeShader.setEnabled("0", enable);
        }

        public override void focusPointCloud(PointCloudObject pointCloud)
        {
            // The zoom box is the cube around the cloud's bounding sphere: location plus and minus
            // radius on each axis. Starting from the infinities, Min and Max just yield those
            // values, so a cloud at (1, 2, 3) with radius 2 zooms to the box from (-1, 0, 1) to
            // (3, 4, 5). Without an active document, the box is computed but no zoom happens.
            double minX = Double.PositiveInfinity;
            double minY = Double.PositiveInfinity;
            double minZ = Double.PositiveInfinity;
            double maxX = Double.NegativeInfinity;
            double maxY = Double.NegativeInfinity;
            double maxZ = Double.NegativeInfinity;

            maxX = Math.Max(maxX, pointCloud.getLocation()[0] + pointCloud.getRadius());
            maxY = Math.Max(maxY, pointCloud.getLocation()[1] + pointCloud.getRadius());
            maxZ = Math.Max(maxZ, pointCloud.getLocation()[2] + pointCloud.getRadius());
            minX = Math.Min(minX, pointCloud.getLocation()[0] - pointCloud.getRadius());
            minY = Math.Min(minY, pointCloud.getLocation()[1] - pointCloud.getRadius());
            minZ = Math.Min(minZ, pointCloud.getLocation()[2] - pointCloud.getRadius());

            ModelDoc2 model = (ModelDoc2)swApp.ActiveDoc;
            if (model != null)
            {
                model.ViewZoomTo2(minX, minY, minZ, maxX, maxY, maxZ);
            }
        }

        public Boolean isVectorizing()
        {
            return this.vectorizing;
        }

        public override void generateVector(Boolean outline)
        {
            // Without an active document the method returns before the vectorizing flag is raised.
            if (swApp.ActiveDoc == null)
            {
                return;
            }
            this.vectorizing = true;
            ModelDoc2 model = (ModelDoc2)swApp.ActiveDoc;
            ModelView mv = (ModelView) model.IActiveView;
            ModelDocExtension swExt = (ModelDocExtension)model.Extension;
            SketchManager sketchMan = (SketchManager)model.SketchManager;
            FeatureManager featureManager = (FeatureManager)model.FeatureManager; 

            try
            {
                // Only the first enabled slice is vectorised, because the break at the end of its
                // block stops the loop; with no enabled slice, no lines are drawn.
                foreach (Slice slice in this.getSlices())
                {
                // For this slice, SetAddToDB and SetDisplayWhenAdded make the many CreateLine
                // calls below go straight into the document and show as they are added.
                if (slice.isEnabled())
                {
                    ((ModelDoc2)model).SetAddToDB(true);
                    ((ModelDoc2)model).SetDisplayWhenAdded(true);
                    // Perspective is removed and the view redrawn before the engine is asked to
                    // vectorise the display.
                    mv.RemovePerspective();

                    int remresult = 0;
                    mv.IGraphicsRedraw(ref remresult);

                    // Each cloud's quality is saved in list order and raised to 150 for the pass;
                    // the restore loop below walks getPointCloudsObjects again by index, so that
                    // list must keep its order and count in between.
                    List<float> qualities = new List<float>();
                    foreach (PointCloudObject pointCloud in this.getPointCloudsObjects())
                    {
                        qualities.Add(pointCloud.getQuality());
                        pointCloud.setQuality(150f);
                    }

                    // setupVectorRender(0f) here and setupVectorRender(-1f) after the lines are
                    // read bracket the vector pass, and the redraw below happens inside that
                    // bracket.
                    XStreamEngine.setupVectorRender(0f);
                    XStreamEngine.vectoriseDisplay(outline);
                    
                    redraw(false);

                    // The engine now holds numLines lines, each a run of screen points read as x,
                    // y integer pairs.
                    int numLines = XStreamEngine.getVectorLineCount();
                    
                    Vector3d origin = new Vector3d(slice.getOrigin()[0], slice.getOrigin()[1], slice.getOrigin()[2]);
                    Vector3d normal = new Vector3d(slice.getNormal()[0], slice.getNormal()[1], slice.getNormal()[2]);
                    // The projection below is only exact for a unit normal, so the slice normal is
                    // normalised first.
                    normal = Vector3d.Normalize(normal);
                    for (int j = 0; j < numLines; j++)
                    {
                        int iSize = XStreamEngine.getVectorLineSize(j);
                        // iPoints holds two ints per point and p three doubles, so a line of iSize
                        // points needs 2 times iSize and 3 times iSize slots.
                        int[] iPoints = new int[iSize * 2];
                        XStreamEngine.getVectorLine(j, iPoints);
                        double[] p = new double[iSize * 3];

                        // Each screen point (x, y, 0) is taken back through the inverse view
                        // transform into model space, then dropped onto the slice plane: q minus
                        // ((q - origin) dot normal) times normal. With origin (0, 0, 0), normal
                        // (0, 0, 1) and q = (1, 2, 5), the dot is 5 and the sketch point is (1, 2,
                        // 0).
                        for (int i = 0; i < iSize; i++)
                        {
                            MathPoint mPoint = m_MathUtils.CreatePoint(
                                new double[] { iPoints[i * 2], iPoints[i * 2 + 1], 0 }) as MathPoint;
                            mPoint = mPoint.IMultiplyTransform(mv.Transform.IInverse());

                            double x = ((double[])mPoint.ArrayData)[0];
                            double y = ((double[])mPoint.ArrayData)[1];
                            double z = ((double[])mPoint.ArrayData)[2];
                            Vector3d q = new Vector3d(x, y, z);

                            double dot = Vector3d.Dot(q - origin, normal);
                            Vector3d qn = q - dot * normal;

                            p[i * 3]     = qn.X;
                            p[i * 3 + 1] = qn.Y;
                            p[i * 3 + 2] = qn.Z;
                        }

                        // A two-point line becomes one segment; longer runs become a chain of
                        // iSize - 1 segments joining neighbouring points, so 4 points give 3
                        // segments, and a run of 0 or 1 point adds nothing.
                        if (iSize == 2)
                        {
                            sketchMan.CreateLine(
                                p[0], p[1], p[2],
                                p[3], p[4], p[5]);
                        }
                        else
                        {
                            for (int i = 0; i < iSize - 1; i++)
                            {
                                sketchMan.CreateLine(
                                    p[i * 3], p[i * 3 + 1], p[i * 3 + 2],
                                    p[i * 3 + 3], p[i * 3 + 4], p[i * 3 + 5]);
                            }
                        }
                    }

                    XStreamEngine.setupVectorRender(-1f);

                    // Qualities are put back by position, in the order they were saved above.
                    int j1 = 0;
                    foreach (PointCloudObject pointCloud in this.getPointCloudsObjects())
                    {
                        pointCloud.setQuality(qualities[j1]);
                        j1++;
                    }

                    break;
                }
                }
            }
            finally
            {
                // The flag drops and the view redraws whether the loop finished, broke or threw.
                this.vectorizing = false;
                redraw(false);
            }
        }

        public override void insertAppSpecificData(int type)
        {
            DocView.insertAppSpecificData(type);
        }

        public override Boolean getSnap()
        {
            return this.snapping;
        }

        public override void positionSlice(Boolean doWidth)
        {
            // Only enters positioning mode; doWidth is not used, and the position itself arrives
            // later through setSlicePosition.
            this.slicePosition = true;
        }

        public Boolean getPositionSlice()
        {
            return this.slicePosition;
        }

        /// <summary>
        /// A null position only ends positioning mode. cancelFeedbackMode uses this to cancel.
        /// The slice gets its own copy: DocView keeps snapping into the array it hands over.
        /// </summary>
        public void setSlicePosition(double[] position)
        {
            if (position != null)
            {
                // A non-null position needs a selected slice, because the result of
                // getSelectedSlice is used directly.
                this.getSelectedSlice().setOrigin((double[])position.Clone());
            }
            this.slicePosition = false;
        }

        public override void processClips(List<Clip> clips)
        {
            // Work is queued to the thread pool, so this call returns at once and the clips are
            // processed afterwards, in list order.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.processClipsThread), clips);
        }

        private void processClipsThread(object clips)
        {
            // Clips run one at a time: each gets its own thread, and this pool thread redraws
            // every 50 ms until that thread ends before it starts the next. Three clips therefore
            // mean three threads, never two running together.
            foreach (Clip clip in (List<Clip>)clips)
            {
                Thread clipProcessor = new Thread(new ParameterizedThreadStart(this.processClip));
                clipProcessor.Start(clip);
                while (clipProcessor.IsAlive)
                {
                    redraw(false);
                    Thread.Sleep(50);
                }
            }
        }

        private void processClip(object c)
        {
            Clip clip = (Clip)c;
            // At least three screen points are needed to outline an area; with fewer, no points
            // are selected, but the view still redraws.
            if (clip.getScreenPoints().Count > 2)
            {
                // The viewport handed to the engine spans from (0, 0) to the screen size stored
                // with the clip.
                int[] dimensions = new int[] { 0, 0, clip.getScreenWidth(), clip.getScreenHeight() };

                // Points are flattened into x, y pairs: a triangle (10, 20), (30, 40), (50, 60)
                // becomes {10, 20, 30, 40, 50, 60} with numberOfPoints 3.
                int[] points = new int[clip.getScreenPoints().Count * 2];
                for (int i = 0; i < clip.getScreenPoints().Count; i++)
                {
                    points[i * 2] = clip.getScreenPoints()[i].X;
                    points[i * 2 + 1] = clip.getScreenPoints()[i].Y;
                }
                int numberOfPoints = clip.getScreenPoints().Count;

                // The first slice that is both enabled and applied to clipping has its clip box
                // activated before selection; if no slice qualifies, selection runs without one.
                foreach (Slice slice in this.getSlices())
                {
                    if (slice.isEnabled() && slice.getApplyToClipping())
                    {
                        SDKUtils.activateClipBox(slice, 0, false);
                        break;
                    }
                }

                // The clip's stored view and projection matrices are used, not the current view,
                // so the selection uses the view the clip was drawn in; the select flag is passed
                // negated.
                XStreamEngine.selectPointsByScreen(clip.getViewMatrix(),
                    clip.getProjectionMatrix(),
                    dimensions,
                    points,
                    numberOfPoints,
                    !clip.getSelect(),
                    clip.getInvert());
            }
            redraw(false);
        }

        public override void processViewpoint(Viewpoint viewPoint)
        {

        }

        public override void redraw(Boolean allWindows)
        {
            // allWindows is ignored: only the active document's view is refreshed, with every
            // graphics layer flagged for update first, and with no document nothing happens.
            IModelDoc2 model = (IModelDoc2)swApp.ActiveDoc;
            if (model != null)
            {
                model.IActiveView.UpdateAllGraphicsLayers = true;
                model.GraphicsRedraw2();
            }
        }

        public override void returnFocus()
        {

        }

        public override void setSnap(Boolean snap)
        {
            this.snapping = snap;
        }

        public override void sliceFollowCurve(Boolean start)
        {

        }

        public override PointCloudObject loadPointCloud(String file)
        {
            // Bounds are recomputed after each load, so loadPointClouds refreshes the visible box
            // once for every cloud it opens.
            PointCloudObject temp = base.loadPointCloud(file);
            this.calculateBounds();
            return temp;
        }

        public override void closePointCloud(PointCloudObject pointCloud)
        {
            // Bounds follow the remaining clouds; with none left, the visible box stays as it was,
            // because calculateBounds only sets it when clouds exist.
            base.closePointCloud(pointCloud);

            this.calculateBounds();
        }

        public override void movePointClouds(List<PointCloudObject> pointClouds)
        {
            IModelDoc2 model = (IModelDoc2)swApp.ActiveDoc;

            // original stays at zero here; the single selected sketch point or line supplies xAxis
            // through getVector.
            double[] original = new double[3];
            double[] xAxis = null;

            if (model != null)
            {
                SelectionMgr swSelMgr = (SelectionMgr)model.SelectionManager;

                // Exactly one selection is required, and any other count shows a message and
                // stops. With no active document this check is skipped, and doMovePointClouds runs
                // with a null xAxis.
                if (swSelMgr.GetSelectedObjectCount() == 1)
                {
                    object selectedObject = swSelMgr.GetSelectedObject6(1, -1);

                    xAxis = getVector(selectedObject);
                }
                else
                {
                    System.Windows.MessageBox.Show("Please select origin.");
                    return;
                }
            }

            if (original != null)
            {
                doMovePointClouds(pointClouds, original, xAxis);
            }
        }

        public override void alignPointClouds(List<PointCloudObject> pointClouds)
        {
            IModelDoc2 model = (IModelDoc2)swApp.ActiveDoc;

            double[] xAxis = null;
            double[] zAxis = null;

            if (model != null)
            {
                SelectionMgr swSelMgr = (SelectionMgr)model.SelectionManager;

                // Exactly two selections are required, read in selection order: the first gives
                // xAxis and the second zAxis. getVector always returns an array, so xAxis is
                // non-null exactly when a document is active and two items were selected.
                if (swSelMgr.GetSelectedObjectCount() == 2)
                {
                    object selectedObject = swSelMgr.GetSelectedObject6(1, -1);

                    xAxis = getVector(selectedObject);

                    object selectedObject2 = swSelMgr.GetSelectedObject6(2, -1);

                    zAxis = getVector(selectedObject2);
                }
                else
                {
                    System.Windows.MessageBox.Show("Please select alignment axes.");
                    return;
                }
            }

            if (xAxis != null)
            {
                doAlignPointClouds(pointClouds, xAxis, zAxis);
            }
        }

        public override void flipPointCloud(int axis, double degrees, List<PointCloudObject> pointClouds)
        {
            base.flipPointCloud(axis, degrees, pointClouds);
            // Bounds are recomputed after the base flip, as after a load or a close.
            this.calculateBounds();
        }

        public override void planeFromSlice()
        {
            IModelDoc2 model = (IModelDoc2)swApp.ActiveDoc;
            Slice slice = this.getSelectedSlice();

            // An active document, a selected slice and an open sketch are all needed; otherwise
            // nothing is created.
            if (model != null && slice != null)
            {
                ISketchManager sketchMan = (ISketchManager)model.SketchManager;
                if (sketchMan.ActiveSketch != null)
                {
                    Vector3d origin = new Vector3d(slice.getOrigin()[0], slice.getOrigin()[1], slice.getOrigin()[2]);
                    Vector3d normalNormal = new Vector3d(slice.getNormal()[0], slice.getNormal()[1], slice.getNormal()[2]).Normalized();

                    // Two in-plane directions come from crossing the normal with X and with Y. Z
                    // takes over for whichever one falls to zero length, or for the second when
                    // both fall in line (a normal in the XY plane).
                    Vector3d axis1 = Vector3d.Cross(normalNormal, Vector3d.UnitX);
                    Vector3d axis2 = Vector3d.Cross(normalNormal, Vector3d.UnitY);
                    if (axis1.Length == 0.0)
                    {
                        axis1 = Vector3d.Cross(normalNormal, Vector3d.UnitZ).Normalized();
                    }
                    else if (Vector3d.Cross(axis1, axis2).Length == 0.0)
                    {
                        axis2 = Vector3d.Cross(normalNormal, Vector3d.UnitZ).Normalized();
                    }

                    // Each in-plane direction is set out from the origin by the bounds radius, so
                    // the plane's defining points sit that far apart.
                    axis1 = origin + axis1.Normalized() * this.getBoundsRadius();
                    axis2 = origin + axis2.Normalized() * this.getBoundsRadius();

                    // The three points are shifted so their centroid lands on the slice origin.
                    // With origin (0, 0, 0), normal (0, 0, 1) and radius 3, the axes are (0, 1, 0)
                    // and (-1, 0, 0), giving (0, 0, 0), (0, 3, 0) and (-3, 0, 0); their centroid
                    // (-1, 1, 0) gives diff (1, -1, 0), and the points become (1, -1, 0), (1, 2,
                    // 0) and (-2, 1, 0).
                    Vector3d centroid = (origin + axis1 + axis2) / 3.0;
                    Vector3d diff = origin - centroid;

                    origin += diff;
                    axis1 += diff;
                    axis2 += diff;

                    SketchPoint point = null;
                    SketchPoint point2 = null;

                    // The three points are created first, and the selection below picks them in
                    // this order as the plane's three points.
                    point = model.ICreatePoint2(origin.X, origin.Y, origin.Z);
                    point2 = model.ICreatePoint2(axis1.X, axis1.Y, axis1.Z);
                    SketchPoint point3 = model.ICreatePoint2(axis2.X, axis2.Y, axis2.Z);

                    sketchMan.Insert3DSketch(true);

                    // Selection is cleared before and after, so only the three new points feed
                    // CreatePlaneThru3Points3 and nothing stays selected once the plane exists.
                    model.ClearSelection2(true);
                    point.Select(true);
                    point2.Select(true);
                    point3.Select(true);
                    model.CreatePlaneThru3Points3(true);
                    model.ClearSelection2(true);
                }
            }
        }

        public override void sliceFromPlane()
        {
            ModelDoc2 model = (ModelDoc2)swApp.ActiveDoc;
            if (model != null)
            {
                ISketchManager sketchMan = (ISketchManager)model.SketchManager;
                ModelDocExtension swExt = (ModelDocExtension)model.Extension;

                SelectionMgr swSelMgr = (SelectionMgr) model.ISelectionManager;
                FeatureManager featureManager = (FeatureManager)model.FeatureManager;
                int selCount = swSelMgr.GetSelectedObjectCount();
                int swSelType;

                // Every selected datum plane becomes a slice; other selected items are passed
                // over.
                for (int selectionCount = 0; selectionCount < selCount; selectionCount++)
                {
                    object selectedObject =
                        swSelMgr.GetSelectedObject6(selectionCount + 1, -1);
                    // Each item's own type decides whether it is a plane.
                    swSelType = (int)swSelMgr.GetSelectedObjectType3(selectionCount + 1, -1);

                    if (swSelType == (int)swSelectType_e.swSelDATUMPLANES)
                    {
                        Feature swFeature = (Feature)selectedObject;
                        RefPlane refPlane = (RefPlane)swFeature.GetSpecificFeature2();

                        // The plane's transform carries the local origin and the local Z vector
                        // (0, 0, 1) into model space, and these become the slice origin and
                        // normal.
                        MathTransform mathTransform = refPlane.Transform;

                        MathPoint mathPoint = (MathPoint)m_MathUtils.CreatePoint(
                            new double[] {0, 0, 0});

                        MathVector mathVector = (MathVector)m_MathUtils.CreateVector(
                            new double[] { 0, 0, 1 });

                        mathPoint = mathPoint.IMultiplyTransform(mathTransform);
                        mathVector = mathVector.IMultiplyTransform(mathTransform);

                        // addSlice(false) disables the slices made for earlier planes, so with two
                        // planes selected both become slices but only the second is enabled. Its
                        // view-based origin and normal are replaced right after.
                        Slice slice = this.addSlice(false);
                        slice.setOrigin((double[])mathPoint.ArrayData);
                        slice.setNormal((double[])mathVector.ArrayData);
                        MainETO.refreshUI();
                    }
                }
            }
        }

        public override Boolean isFeedbackMode()
        {
            // Either snapping or slice positioning keeps feedback mode on; cancelFeedbackMode ends
            // only the positioning part.
            return this.getSnap() || this.getPositionSlice();
        }

        public override void cancelFeedbackMode()
        {
            this.setSlicePosition(null);
        }

        private double[] getVector(object selectedObject)
        {
            // Returns a model-space point from a selected sketch line or sketch point; any other
            // selection gives (0, 0, 0).
            double[] p = new double[3];
            if (selectedObject is SketchSegment)
            {
                Curve curve = ((SketchSegment)selectedObject).IGetCurve();
                MathTransform mathTransform = ((SketchSegment)selectedObject).GetSketch().ModelToSketchTransform;

                // Inverting the model-to-sketch transform gives sketch-to-model, so values read in
                // sketch coordinates come out in model coordinates.
                mathTransform = (MathTransform)mathTransform.Inverse();

                // For a line, elements 3 to 5 of its LineParams are taken and transformed as a
                // point.
                p[0] = ((double[])curve.LineParams)[3];
                p[1] = ((double[])curve.LineParams)[4];
                p[2] = ((double[])curve.LineParams)[5];

                MathPoint mathPoint = (MathPoint)m_MathUtils.CreatePoint(p);
                mathPoint = mathPoint.IMultiplyTransform(mathTransform);

                p[0] = ((double[])mathPoint.ArrayData)[0];
                p[1] = ((double[])mathPoint.ArrayData)[1];
                p[2] = ((double[])mathPoint.ArrayData)[2];
            }
            else if (selectedObject is SketchPoint)
            {
                SketchPoint point = (SketchPoint)selectedObject;
                MathTransform mathTransform = point.GetSketch().ModelToSketchTransform;

                mathTransform = (MathTransform)mathTransform.Inverse();

                p[0] = point.X;
                p[1] = point.Y;
                p[2] = point.Z;

                MathPoint mathPoint = (MathPoint)m_MathUtils.CreatePoint(p);
                mathPoint = mathPoint.IMultiplyTransform(mathTransform);

                p[0] = ((double[])mathPoint.ArrayData)[0];
                p[1] = ((double[])mathPoint.ArrayData)[1];
                p[2] = ((double[])mathPoint.ArrayData)[2];
            }

            return p;
        }

        public double[] getPivotPoint()
        {
            return this.pivotPoint;
        }

        public void setPivotPoint(double[] pivot)
        {
            // Values are copied into the existing array, so references from getPivotPoint stay
            // current; pivot needs at least three elements.
            this.pivotPoint[0] = pivot[0];
            this.pivotPoint[1] = pivot[1];
            this.pivotPoint[2] = pivot[2];
            this.calculateBounds();
        }

        public override void calculateBounds()
        {
            // With no clouds the visible box is left as it is, while the clash step below still
            // runs when clash mode is on.
            if (this.pointClouds.Count != 0)
            {
                ModelDoc2 model = (ModelDoc2)swApp.ActiveDoc;
                if (model != null)
                {
                    MathPoint minP, maxP;
                    // The old visible box is removed before the new one is set.
                    model.Extension.RemoveVisibleBox();

                    double minX = Double.PositiveInfinity;
                    double minY = Double.PositiveInfinity;
                    double minZ = Double.PositiveInfinity;
                    double maxX = Double.NegativeInfinity;
                    double maxY = Double.NegativeInfinity;
                    double maxZ = Double.NegativeInfinity;
                    foreach (PointCloudObject pointCloud in this.pointClouds)
                    {
                        Vector3d location = new Vector3d(
                            pointCloud.getLocation()[0],
                            pointCloud.getLocation()[1],
                            pointCloud.getLocation()[2]);
                        Vector3d outCorner = new Vector3d
                            (location[0] + pointCloud.getRadius(),
                             location[1] + pointCloud.getRadius(),
                             location[2] + pointCloud.getRadius());
                        Vector3d inCorner = new Vector3d
                            (location[0] - pointCloud.getRadius(),
                             location[1] - pointCloud.getRadius(),
                             location[2] - pointCloud.getRadius());
                        Vector3d pivot = new Vector3d
                            (this.pivotPoint[0],
                             this.pivotPoint[1],
                             this.pivotPoint[2]);

                        // Each cloud gives a cube centred on the pivot, with a half-size equal to
                        // the distance from the pivot to the farther of two box corners, location
                        // plus radius and location minus radius. With pivot (0, 0, 0), a cloud at
                        // (3, 0, 0) with radius 1 has corners (4, 1, 1) at about 4.243 and (2, -1,
                        // -1) at about 2.449, so it spans -4.243 to 4.243 on every axis.
                        double dist = (pivot - outCorner).Length;
                        dist = Math.Max(dist, (pivot - inCorner).Length);

                        // Every cube shares the pivot as its centre, so the union over all clouds
                        // is the cube for the largest distance.
                        maxX = Math.Max(maxX, this.pivotPoint[0] + dist);
                        maxY = Math.Max(maxY, this.pivotPoint[1] + dist);
                        maxZ = Math.Max(maxZ, this.pivotPoint[2] + dist);
                        minX = Math.Min(minX, this.pivotPoint[0] - dist);
                        minY = Math.Min(minY, this.pivotPoint[1] - dist);
                        minZ = Math.Min(minZ, this.pivotPoint[2] - dist);
                    }

                    minP = (MathPoint) m_MathUtils.CreatePoint(new double[] { minX, minY, minZ });
                    maxP = (MathPoint) m_MathUtils.CreatePoint(new double[] { maxX, maxY, maxZ });

                    model.Extension.SetVisibleBox(minP, maxP);
                }
            }

            // In clash mode, doClash(null, 0) is called before any face data, and then the faces
            // of every solid body are passed through faceClash.
            if (this.getClashMode())
            {
                this.doClash(null, 0);

                ModelDoc2 model = (ModelDoc2)swApp.ActiveDoc;
                if (model != null)
                {
                    object bodiesObject = null;
                    System.Array arrayBodies = null;
                    int count = 0;

                    // A part's bodies go through with no transform; an assembly passes each
                    // component's Transform2, so that component's faces are moved by it.
                    if (model is PartDoc)
                    {

                        bodiesObject = ((PartDoc) model).GetBodies2(
                             (int) swBodyType_e.swSolidBody, false);

                        if (bodiesObject != null)
                        {
                            arrayBodies = (System.Array)bodiesObject;
                            count = arrayBodies.Length;
                            arrayBodies = (System.Array)bodiesObject;

                            for (int i = 0; i < count; i++)
                            {
                                Body2 body = (Body2)arrayBodies.GetValue(i);

                                this.faceClash(body, null);
                            }
                        }
                    }
                    else if (model is AssemblyDoc)
                    {
                        AssemblyDoc doc = (AssemblyDoc)model;

                        // GetComponents(false) asks for components at all levels, not only the top
                        // level, and each component's own solid bodies are then read.
                        System.Array components = (System.Array)doc.GetComponents(false);

                        for (int i = 0; i < components.Length; i++)
                        {
                            Component2 component = (Component2) components.GetValue(i);
                            MathTransform mt = component.Transform2;

                            bodiesObject = component.GetBodies2(
                                 (int)swBodyType_e.swSolidBody);

                            if (bodiesObject != null)
                            {
                                arrayBodies = (System.Array)bodiesObject;
                                count = arrayBodies.Length;

                                for (int j = 0; j < count; j++)
                                {
                                    Body2 body = (Body2)arrayBodies.GetValue(j);

                                    this.faceClash(body, mt);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void faceClash(Body2 swBody, MathTransform mt)
        {
            // Each face is tessellated and sent to doClash on its own, as count2 triangles of
            // three vertices each.
            int count = swBody.GetFaceCount();
            object[] swFaceObject = (object[]) swBody.GetFaces();

            for (int i = 0; i < count; i++)
            {
                Face swFace = (Face)swFaceObject[i];

                int count2 = swFace.GetTessTriangleCount();
                float[] tris = swFace.GetTessTriangles(true) as float[];

                // Nine values per triangle, three vertices of x, y, z; count2 = 2 gives 18
                // doubles.
                double[] p = new double[count2 * 9];

                int j = 0;
                for (int k = 0; k < count2 * 9; k++)
                {
                    p[k] = tris[k];
                    j++;

                    // j counts the coordinates of the current vertex; when it reaches 3, p[k - 2]
                    // to p[k] form one complete vertex, which is transformed in place when mt is
                    // given. So k = 2 handles the first vertex and k = 5 the second.
                    if (j == 3)
                    {
                        if (mt != null)
                        {
                            MathPoint mPoint = (MathPoint)m_MathUtils.CreatePoint(
                                new double[] {p[k - 2], p[k - 1], p[k] });

                            mPoint = mPoint.IMultiplyTransform(mt);

                            p[k - 2] = ((double[])mPoint.ArrayData)[0];
                            p[k - 1] = ((double[])mPoint.ArrayData)[1];
                            p[k] = ((double[])mPoint.ArrayData)[2];
                        }

                        j = 0;
                    }
                }

                this.doClash(p, count2);
            }
        }

        private String toJSON()
        {
            StringBuilder sb = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter(new StringWriter(sb));

            // Sections are written in a fixed order, and fromJSON reads them back by position in
            // that same order, so a field added here must be added at the same place there.
            writer.WriteStartObject();

            writer.WritePropertyName("VERSION");
            writer.WriteValue(this.getVersion());

            //Save lighting, visibility and pivot point
            this.saveProperties(writer);

            //Save the plane shader
            this.saveShader(writer);

            //Save Point Clouds
            this.savePointClouds(writer);

            //Save Slices
            this.saveSlices(writer);

            //Save Clipping
            this.saveClipping(writer, null);

            //Save Clipping Groups
            this.saveClipGroups(writer);

            writer.WriteEndObject();
            return sb.ToString();
        }

        private void saveProperties(JsonTextWriter writer)
        {
            writer.WritePropertyName("Properties");
            // Five unnamed values: lighting mode, cloud visibility and the pivot x, y, z;
            // loadProperties expects exactly this sequence.
            writer.WriteStartArray();

            writer.WriteValue(this.getLightingMode());
            writer.WriteValue(this.getPointCloudsVisible());

            writer.WriteValue(this.pivotPoint[0]);
            writer.WriteValue(this.pivotPoint[1]);
            writer.WriteValue(this.pivotPoint[2]);

            writer.WriteEnd();
        }

        private void savePointClouds(JsonTextWriter writer)
        {
            int pointCloudCount = pointClouds.Count;
            writer.WritePropertyName("POINT CLOUDS");
            // The count is written ahead of the array and is what loadPointClouds loops over.
            writer.WriteValue(pointCloudCount);

            writer.WritePropertyName("Data Array");
            writer.WriteStartArray();
            // Each cloud is its file path followed by an array of 26 values: enabled, point size,
            // quality, a fixed false, smoothing ratio, another fixed false, brightness, contrast,
            // colour mode, 16 model-matrix values and the scale multiplier.
            foreach (PointCloudObject pointCloud in pointClouds)
            {
                writer.WriteValue(pointCloud.getFileLocation());

                writer.WriteStartArray();

                writer.WriteValue(pointCloud.isEnabled());
                writer.WriteValue(pointCloud.getPointSize());
                writer.WriteValue(pointCloud.getQuality());
                writer.WriteValue(false);
                writer.WriteValue(pointCloud.getSmoothingRatio());
                writer.WriteValue(false);
                writer.WriteValue(pointCloud.getBrightness());
                writer.WriteValue(pointCloud.getContrast());
                writer.WriteValue(pointCloud.getColourMode());
                for (int i = 0; i < 16; i++)
                {
                    writer.WriteValue(pointCloud.getModelMatrix()[i]);
                }
                writer.WriteValue(pointCloud.getScaleMultiplier());

                writer.WriteEnd();
            }
            writer.WriteEnd();
        }

        private void saveSlices(JsonTextWriter writer)
        {
            int sliceCount = slices.Count;
            writer.WritePropertyName("SLICES");
            writer.WriteValue(sliceCount);

            writer.WritePropertyName("Data Array");
            writer.WriteStartArray();
            // Each slice is its name followed by 17 values: view ID, colour as R, G, B, A,
            // colour-points flag, width, step, enabled, origin x, y, z, normal x, y, z,
            // apply-to-clipping and lock.
            foreach (Slice slice in slices)
            {
                writer.WriteValue(slice.getName());

                writer.WriteStartArray();
                writer.WriteValue(slice.getViewID().ToString());
                writer.WriteValue(slice.getColour().R);
                writer.WriteValue(slice.getColour().G);
                writer.WriteValue(slice.getColour().B);
                writer.WriteValue(slice.getColour().A);
                writer.WriteValue(slice.getColourPoints());
                writer.WriteValue(slice.getWidth());
                writer.WriteValue(slice.getStep());
                writer.WriteValue(slice.isEnabled());
                writer.WriteValue(slice.getOrigin()[0]);
                writer.WriteValue(slice.getOrigin()[1]);
                writer.WriteValue(slice.getOrigin()[2]);
                writer.WriteValue(slice.getNormal()[0]);
                writer.WriteValue(slice.getNormal()[1]);
                writer.WriteValue(slice.getNormal()[2]);
                writer.WriteValue(slice.getApplyToClipping());
                writer.WriteValue(slice.getLock());
                writer.WriteEnd();
            }
            writer.WriteEnd();
        }

        private void saveShader(JsonTextWriter writer)
        {
            writer.WritePropertyName("SHADER");
            // 23 values: centre and direction, distance, offset, blend, repeat, hue, then three
            // colours, each as A, R, G, B; loadShader reads them in that order.
            writer.WriteStartArray();
            writer.WriteValue(this.planeShader.Center[0]);
            writer.WriteValue(this.planeShader.Center[1]);
            writer.WriteValue(this.planeShader.Center[2]);
            writer.WriteValue(this.planeShader.Direction[0]);
            writer.WriteValue(this.planeShader.Direction[1]);
            writer.WriteValue(this.planeShader.Direction[2]);
            writer.WriteValue(this.planeShader.Distance);
            writer.WriteValue(this.planeShader.Offset);
            writer.WriteValue(this.planeShader.Blend);
            writer.WriteValue(this.planeShader.Repeat);
            writer.WriteValue(this.planeShader.Hue);
            writer.WriteValue(this.planeShader.Color_1.A);
            writer.WriteValue(this.planeShader.Color_1.R);
            writer.WriteValue(this.planeShader.Color_1.G);
            writer.WriteValue(this.planeShader.Color_1.B);
            writer.WriteValue(this.planeShader.Color_2.A);
            writer.WriteValue(this.planeShader.Color_2.R);
            writer.WriteValue(this.planeShader.Color_2.G);
            writer.WriteValue(this.planeShader.Color_2.B);
            writer.WriteValue(this.planeShader.Color_3.A);
            writer.WriteValue(this.planeShader.Color_3.R);
            writer.WriteValue(this.planeShader.Color_3.G);
            writer.WriteValue(this.planeShader.Color_3.B);
            writer.WriteEnd();
        }

        private void saveClipping(JsonTextWriter writer, ClipGroup group)
        {
            List<Clip> clips = this.clips;
            // Inside a group, only the count is written, as a bare value in the group array; at
            // top level the count goes under "CLIPPING", with a "Data Array" name ahead of the
            // array.
            if (group != null)
            {
                clips = group.getClips();

                int clipsCount = clips.Count;
                writer.WriteValue(clipsCount);
            }
            else
            {
                int clipsCount = clips.Count;
                writer.WritePropertyName("CLIPPING");
                writer.WriteValue(clipsCount);

                writer.WritePropertyName("Data Array");
            }
            writer.WriteStartArray();

            // Each clip is its name plus an array of select, invert, screen width and height, 16
            // view and 16 projection values, the point count, and x, y for each point; three
            // points make 4 + 32 + 1 + 6 = 43 values.
            foreach (Clip clip in clips)
            {
                writer.WriteValue(clip.getName());
                writer.WriteStartArray();
                writer.WriteValue(clip.getSelect());
                writer.WriteValue(clip.getInvert());
                writer.WriteValue(clip.getScreenWidth());
                writer.WriteValue(clip.getScreenHeight());
                for (int i = 0; i < 16; i++)
                {
                    writer.WriteValue(clip.getViewMatrix()[i]);
                }
                for (int i = 0; i < 16; i++)
                {
                    writer.WriteValue(clip.getProjectionMatrix()[i]);
                }
                int points = clip.getScreenPoints().Count;
                writer.WriteValue(points);

                for (int i = 0; i < points; i++)
                {
                    writer.WriteValue(clip.getScreenPoints()[i].X);
                    writer.WriteValue(clip.getScreenPoints()[i].Y);
                }

                writer.WriteEnd();
            }
            writer.WriteEnd();
        }

        private void saveClipGroups(JsonTextWriter writer)
        {
            int clipGroupsCount = clipGroups.Count;
            writer.WritePropertyName("CLIPPING GROUP");
            writer.WriteValue(clipGroupsCount);

            writer.WritePropertyName("Data Array");
            writer.WriteStartArray();

            // Groups lie flat in one array: name, invert, then that group's clip count and clip
            // array, repeated for each group.
            foreach (ClipGroup clipGroup in clipGroups)
            {
                writer.WriteValue(clipGroup.getName());
                writer.WriteValue(clipGroup.getInvert());

                this.saveClipping(writer, clipGroup);
            }

            writer.WriteEnd();
        }

        private void fromJSON(String jsonData)
        {
            // A null or zero-length string leaves the current state as it is.
            if (jsonData != null && jsonData.Length != 0)
            {
                JsonTextReader reader = new JsonTextReader(new StringReader(jsonData));
                // These reads pass the start of the object and the VERSION name, landing on its
                // value.
                reader.Read();
                reader.Read();
                reader.Read();
                PROJECT_VERSION = (string)reader.Value;

                // Sections load in the order toJSON writes them, and each loader ends on its
                // section's closing token, so the next one starts in step; property names are read
                // past, never checked.
                this.loadProperties(reader);

                this.loadShader(reader);

                //Point Clouds
                this.loadPointClouds(reader);

                //Slices
                this.loadSlices(reader);

                //Clipping
                this.loadClipping(reader, null);

                //Clipping Groups
                this.loadClipGroups(reader);

                MainETO.refreshUI();
            }
        }

        private void loadProperties(JsonTextReader reader)
        {
            reader.Read();
            reader.Read();
            reader.Read();
            // Json.NET returns integer tokens as long and floats as double, hence the (int)(long)
            // casts: unboxing a long straight to int would throw.
            this.setLightingMode((int) (long) reader.Value);

            reader.Read();
            this.setPointCloudsVisible((Boolean)reader.Value);

            reader.Read();
            this.pivotPoint[0] = (double)reader.Value;
            reader.Read();
            this.pivotPoint[1] = (double)reader.Value;
            reader.Read();
            this.pivotPoint[2] = (double)reader.Value;

            reader.Read();
        }

        private void loadPointClouds(JsonTextReader reader)
        {
            reader.Read();
            reader.Read();
            int pointCloudCount = (int)(long)reader.Value;

            // These two reads pass the "Data Array" name and the opening bracket.
            reader.Read();
            reader.Read();
            double[] matrix = new double[16];
            for (int i = 0; i < pointCloudCount; i++)
            {
                reader.Read();
                // loadPointCloud here is this class's override, so bounds are recalculated for
                // each cloud opened.
                PointCloudObject pointCloud = this.loadPointCloud((string)reader.Value);
                if (pointCloud != null)
                {
                    reader.Read();
                    reader.Read();
                    pointCloud.setEnabled((Boolean)reader.Value);
                    reader.Read();
                    pointCloud.setPointSize((int)(long)reader.Value);
                    reader.Read();
                    pointCloud.setQuality((float)(double)reader.Value);
                    // Quality below 100 is raised to 100 when oldPointCloudQuality reports true.
                    if (this.oldPointCloudQuality() && pointCloud.getQuality() < 100.0f)
                    {
                        pointCloud.setQuality(100.0f);
                    }
                    // Four reads pass the fixed false, the smoothing ratio and the second false,
                    // landing on brightness; the smoothing ratio is not applied.
                    reader.Read();
                    reader.Read();
                    reader.Read();
                    reader.Read();
                    pointCloud.setBrightness((float)(double)reader.Value);
                    reader.Read();
                    pointCloud.setContrast((float)(double)reader.Value);
                    reader.Read();
                    pointCloud.setColourMode((int)(long)(Int64)reader.Value);
                    // One matrix array serves every cloud, filled in full before each
                    // setModelMatrix call.
                    for (int j = 0; j < 16; j++)
                    {
                        reader.Read();
                        matrix[j] = (double)reader.Value;
                    }
                    pointCloud.setModelMatrix(matrix);
                    reader.Read();
                    pointCloud.setScaleMultiplier((double)reader.Value);

                    reader.Read();
                }
                else
                {
                    // When the file cannot be opened, its 28 tokens are skipped: the opening
                    // bracket, 26 values and the closing bracket, which keeps the reader in step
                    // for the next cloud.
                    for (int j = 0; j < 28; j++)
                    {
                        reader.Read();
                    }
                }
            }
            reader.Read();
        }

        private void loadSlices(JsonTextReader reader)
        {
            reader.Read();
            reader.Read();
            int sliceCount = (int)(long)reader.Value;

            reader.Read();
            reader.Read();
            for (int i = 0; i < sliceCount; i++)
            {
                // Passing force leaves the new slice at a zero origin and normal until the stored
                // ones are set below, and leaves the slices loaded before it as they are.
                Slice slice = this.addSlice(true);

                reader.Read();
                slice.setName((string)reader.Value);

                // The opening bracket and the view ID are read past; the stored view ID is not
                // applied.
                reader.Read();
                reader.Read();
                reader.Read();
                byte r = (byte)(long)reader.Value;
                reader.Read();
                byte g = (byte)(long)reader.Value;
                reader.Read();
                byte b = (byte)(long)reader.Value;
                reader.Read();
                byte a = (byte)(long)reader.Value;
                // The stored R, G, B, A order is rebuilt through FromArgb, which takes alpha
                // first.
                slice.setColour(Color.FromArgb(a, r, g, b));

                reader.Read();
                slice.setColourPoints((Boolean)reader.Value);

                reader.Read();
                slice.setWidth((double)reader.Value);

                reader.Read();
                slice.setStep((double)reader.Value);

                reader.Read();
                slice.setEnabled((Boolean)reader.Value);

                reader.Read();
                double x = (double)reader.Value;
                reader.Read();
                double y = (double)reader.Value;
                reader.Read();
                double z = (double)reader.Value;
                slice.setOrigin(new double[] { x, y, z });

                reader.Read();
                x = (double)reader.Value;
                reader.Read();
                y = (double)reader.Value;
                reader.Read();
                z = (double)reader.Value;
                slice.setNormal(new double[] { x, y, z });

                reader.Read();
                slice.setApplyToClipping((Boolean)reader.Value);

                reader.Read();
                slice.setLock((Boolean)reader.Value);

                reader.Read();
            }
            reader.Read();
        }

        private void loadShader(JsonTextReader reader)
        {
            // Reads the "SHADER" name, the opening bracket and the first centre value.
            reader.Read();
            reader.Read();
            reader.Read();
            this.planeShader.Center[0] = (double)reader.Value;
            reader.Read();
            this.planeShader.Center[1] = (double)reader.Value;
            reader.Read();
            this.planeShader.Center[2] = (double)reader.Value;
            reader.Read();
            this.planeShader.Direction[0] = (double)reader.Value;
            reader.Read();
            this.planeShader.Direction[1] = (double)reader.Value;
            reader.Read();
            this.planeShader.Direction[2] = (double)reader.Value;
            reader.Read();
            this.planeShader.Distance = (double)reader.Value;
            reader.Read();
            this.planeShader.Offset = (double)reader.Value;
            reader.Read();
            this.planeShader.Blend = (double)reader.Value;
            reader.Read();
            this.planeShader.Repeat = (int)(long)reader.Value;
            reader.Read();
            this.planeShader.Hue = (int)(long)reader.Value;
            reader.Read();
            byte a = (byte)(long)reader.Value;
            reader.Read();
            byte r = (byte)(long)reader.Value;
            reader.Read();
            byte g = (byte)(long)reader.Value;
            reader.Read();
            byte b = (byte)(long)reader.Value;
            this.planeShader.Color_1 = Color.FromArgb(a, r, g, b);
            reader.Read();
            a = (byte)(long)reader.Value;
            reader.Read();
            r = (byte)(long)reader.Value;
            reader.Read();
            g = (byte)(long)reader.Value;
            reader.Read();
            b = (byte)(long)reader.Value;
            this.planeShader.Color_2 = Color.FromArgb(a, r, g, b);
            reader.Read();
            a = (byte)(long)reader.Value;
            reader.Read();
            r = (byte)(long)reader.Value;
            reader.Read();
            g = (byte)(long)reader.Value;
            reader.Read();
            b = (byte)(long)reader.Value;
            this.planeShader.Color_3 = Color.FromArgb(a, r, g, b);
            reader.Read();
        }

        private void loadClipping(JsonTextReader reader, ClipGroup group)
        {
            int clipsCount = 0;
            // A group's clip list starts with a bare count; the top-level list has a name, a count
            // and a "Data Array" name, all read past before the opening bracket.
            if (group != null)
            {
                reader.Read();
                clipsCount = (int)(long)reader.Value;
            }
            else
            {
                reader.Read();
                reader.Read();
                clipsCount = (int)(long)reader.Value;

                reader.Read();
            }
            reader.Read();

            for (int i = 0; i < clipsCount; i++)
            {
                // Group clips stay out of the shared clip list and go only into their group.
                // Top-level clips come from addClip with force, so they join the list without
                // becoming the render clip, with select on and invert off until the stored flags
                // are read.
                Clip clip = new Clip(true);
                if (group == null)
                {
                    clip = this.addClip(true, true, false);
                }

                reader.Read();
                clip.setName((string)reader.Value);

                reader.Read();
                reader.Read();
                clip.setSelect((Boolean)reader.Value);
                reader.Read();
                clip.setInvert((Boolean)reader.Value);
                reader.Read();
                clip.setScreenWidth((int)(long)reader.Value);
                reader.Read();
                clip.setScreenheight((int)(long)reader.Value);
                // The matrices are filled in place through the arrays the clip returns.
                for (int j = 0; j < 16; j++)
                {
                    reader.Read();
                    clip.getViewMatrix()[j] = (double)reader.Value;
                }
                for (int j = 0; j < 16; j++)
                {
                    reader.Read();
                    clip.getProjectionMatrix()[j] = (double)reader.Value;
                }
                reader.Read();
                int points = (int)(long)reader.Value;
                List<System.Drawing.Point> screenPoints = new List<System.Drawing.Point>();
                for (int j = 0; j < points; j++)
                {
                    reader.Read();
                    int x = (int)(long)reader.Value;
                    reader.Read();
                    int y = (int)(long)reader.Value;
                    System.Drawing.Point point = new System.Drawing.Point(x, y);
                    screenPoints.Add(point);
                }
                clip.setScreenPoints(screenPoints);
                reader.Read();

                if (group != null)
                {
                    group.getClips().Add(clip);
                }
            }

            reader.Read();
        }

        private void loadClipGroups(JsonTextReader reader)
        {
            reader.Read();
            reader.Read();
            int clipGroupsCount = (int)(long)reader.Value;

            reader.Read();
            reader.Read();
            for (int i = 0; i < clipGroupsCount; i++)
            {
                // Each group is added before its clips are read, and loadClipping with that group
                // consumes its count and clip array.
                ClipGroup group = this.addClipGroup();

                reader.Read();
                group.setName((string)reader.Value);

                reader.Read();
                group.setInvert((Boolean)reader.Value);

                this.loadClipping(reader, group);
            }
            reader.Read();
        }

        /// <summary>
        /// Stores the settings JSON in the "Daltarel4D" custom property, but only while the
        /// document is editing itself.
        /// </summary>
        public void onSave(IModelDoc2 modelDoc)
        {
            IModelDoc2 model = modelDoc;
            if (model != null && model.IsEditingSelf())
            {
                model.Extension.CustomPropertyManager[""].Add3(
                    "Daltarel4D", (int)swCustomInfoType_e.swCustomInfoText, this.toJSON(), 1);
            }
        }

        public void onLoad(IModelDoc2 modelDoc, Boolean forceLoad)
        {
            this.ignoreChanges = true;

            try
            {
                IModelDoc2 model = modelDoc;
                if (model != null)
                {
                    // Only a document that is editing itself is reset first; otherwise the stored
                    // settings load on top of the current state.
                    if (model.IsEditingSelf())
                    {
                        this.reset();
                    }

                    // The stored JSON is read from the same custom property that onSave writes.
                    string customV4D = model.Extension.CustomPropertyManager[""].Get("Daltarel4D");

                    this.fromJSON(customV4D);
                }
            }
            finally
            {
                // Cleared even if loading throws, so later edits mark the document dirty again.
                this.ignoreChanges = false;
            }
        }

        /// <summary>
        /// Copies the transform of the one selected component into the cloud's model matrix. The
        /// rotation comes from m[0..8], scaled by m[12], and the translation from m[9..11].
        /// </summary>
        public override void snapToModel(PointCloudObject pco)
        {
            IModelDoc2 model = (IModelDoc2)swApp.ActiveDoc;

            if (model != null)
            {
                SelectionMgr swSelMgr = (SelectionMgr)model.ISelectionManager;

                // Nothing happens unless exactly one item is selected and it is a component.
                if (swSelMgr.GetSelectedObjectCount() == 1)
                {
                    object selectedObject = swSelMgr.GetSelectedObject5(1);
                    if (selectedObject is IComponent2)
                    {
                        MathTransform mathTransform = ((IComponent2)selectedObject).Transform2;
                        double[] m = (double[]) mathTransform.ArrayData;

                        OpenTK.Matrix4d scale = OpenTK.Matrix4d.Scale(m[12]);
                        OpenTK.Matrix4d translation = OpenTK.Matrix4d.CreateTranslation(m[9], m[10], m[11]);
                        translation.M11 = m[0]; translation.M12 = m[1]; translation.M13 = m[2];
                        translation.M21 = m[3]; translation.M22 = m[4]; translation.M23 = m[5];
                        translation.M31 = m[6]; translation.M32 = m[7]; translation.M33 = m[8];
                        // m[12] scales the rotation rows; the translation row stays as it is.
                        translation = scale * translation;

                        // The product is written back over m row by row, so the cloud receives 16
                        // values with the scaled rotation in the first three rows and the
                        // translation in the fourth.
                        m[0] = translation.M11; m[1] = translation.M12; m[2] = translation.M13; m[3] = translation.M14;
                        m[4] = translation.M21; m[5] = translation.M22; m[6] = translation.M23; m[7] = translation.M24;
                        m[8] = translation.M31; m[9] = translation.M32; m[10] = translation.M33; m[11] = translation.M34;
                        m[12] = translation.M41; m[13] = translation.M42; m[14] = translation.M43; m[15] = translation.M44;

                        pco.setModelMatrix(m);
                    }
                }
            }
        }

        public override Boolean planeThroughPoints()
        {
            Boolean result = false;

            // The base call computes planeVector. A reference plane is created, and true returned,
            // only when that call succeeds and a sketch is open.
            if (base.planeThroughPoints())
            {
                IModelDoc2 model = (IModelDoc2)swApp.ActiveDoc;
                if (model != null)
                {
                    ISketchManager sketchMan = (ISketchManager)model.SketchManager;

                    if (sketchMan.ActiveSketch != null)
                    {
                        double d = this.planeVector.W /
                            Math.Sqrt(this.planeVector.X * this.planeVector.X +
                            this.planeVector.Y * this.planeVector.Y +
                            this.planeVector.Z * this.planeVector.Z);

                        Vector3d norm = new Vector3d(planeVector.X, planeVector.Y, planeVector.Z).Normalized();
                        // The centre is the unit normal scaled by -W: planeVector (0, 0, 1, -2)
                        // gives normal (0, 0, 1) and centre (0, 0, 2).
                        Vector3d center = norm * -planeVector.W;

                        // From here the three points are built, centred and turned into a plane
                        // the same way as in planeFromSlice.
                        Vector3d axis1 = Vector3d.Cross(norm, Vector3d.UnitX);
                        Vector3d axis2 = Vector3d.Cross(norm, Vector3d.UnitY);
                        if (axis1.Length == 0) {
                            axis1 = Vector3d.Cross(norm, Vector3d.UnitZ).Normalized();
                        } else if (Vector3d.Cross(axis1, axis2).Length == 0) {
                            axis2 = Vector3d.Cross(norm, Vector3d.UnitZ).Normalized();
                        }

                        axis1 = center + axis1.Normalized() * this.getBoundsRadius();
                        axis2 = center + axis2.Normalized() * this.getBoundsRadius();

                        Vector3d centroid = (center + axis1 + axis2) / 3;
                        Vector3d diff = center - centroid;

                        center += diff;
                        axis1 += diff;
                        axis2 += diff;

                        SketchPoint point = null;
                        SketchPoint point2 = null;

                        point = model.ICreatePoint2(
                            center.X, center.Y, center.Z);
                        point2 = model.ICreatePoint2(
                            axis1.X, axis1.Y, axis1.Z);
                        SketchPoint point3 = model.ICreatePoint2(
                            axis2.X, axis2.Y, axis2.Z);

                        sketchMan.Insert3DSketch(true);

                        model.ClearSelection2(true);
                        point.Select(true);
                        point2.Select(true);
                        point3.Select(true);
                        model.CreatePlaneThru3Points3(true);
                        model.ClearSelection2(true);

                        result = true;
                    }
                }
            }

            return result;
        }

        public override void copySettings()
        {
            // Serialises the whole current state, point-cloud file paths included, into the static
            // field.
            jsonSettings = this.toJSON();
        }

        public override void pasteSettings()
        {
            if (SWPluginManager.jsonSettings != null)
            {
                // The current state is reset before the copy is loaded, so pasting replaces the
                // state rather than adding to it.
                this.reset();

                this.fromJSON(SWPluginManager.jsonSettings);
            }
        }

        public override void copyClashPoints()
        {
            int count = this.getClashCount();

            // With no clash points, nothing is created.
            if (count != 0)
            {
                ModelDoc2 model = (ModelDoc2)swApp.ActiveDoc;
                SketchManager sketchMan = (SketchManager)model.SketchManager;

                // Sketch points go straight into the document and show as they are added.
                model.SetAddToDB(true);
                model.SetDisplayWhenAdded(true);

                // Three values per point: a count of 2 gives six values and sketch points at
                // (p[0], p[1], p[2]) and (p[3], p[4], p[5]).
                double[] p = new double[count * 3];
                this.getClashPoints(ref p);

                for (int i = 0; i < count; i++)
                {
                    sketchMan.CreatePoint(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
                }
            }
        }

        public override void setDirty()
        {
            ModelDoc2 model = (ModelDoc2)swApp.ActiveDoc;
            // Skipped while onLoad holds ignoreChanges, so rebuilding state from a saved document
            // does not flag it as modified.
            if (model != null && !this.ignoreChanges)
            {
                model.SetSaveFlag();
            }
        }

        public override void GrabScreen(System.Action onComplete = null)
        {
            // The capture runs through the Eto application's Invoke, on its UI thread, and
            // onComplete is called after Invoke returns.
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                ModelDoc2 model = (ModelDoc2)swApp.ActiveDoc;
                if (model != null)
                {
                    ModelView swModelView = (ModelView)model.IActiveView;
                    // The view is saved as a bitmap at its frame size to a new temp file, then
                    // read into screenshotImage.
                    string saveSlicePath = System.IO.Path.GetTempFileName();
                    model.SaveBMP(saveSlicePath, swModelView.FrameWidth, swModelView.FrameHeight);

                    // The copy frees the file, which is then deleted.
                    using (Image image = Image.FromFile(saveSlicePath))
                    {
                        screenshotImage = new Bitmap(image);
                    }
                    System.IO.File.Delete(saveSlicePath);
                }
            });

            if (onComplete != null)
            {
                onComplete();
            }
        }
    }
}
