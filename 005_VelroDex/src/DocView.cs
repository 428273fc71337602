/*
 * DocView ties one SolidWorks model view to a shared point-cloud renderer. The constructor gives
 * the view a sequential ID, starts one static background thread for all views, and registers
 * Escape on a global keyboard hook that every view shares. After AttachEventHandlers, the
 * buffer-swap and post-render callbacks build camera matrices from the current OpenGL state,
 * publish them into the static MatrixHolder arrays, and either render the cloud or draw 2D
 * overlays. Mouse callbacks read those published matrices to snap to the nearest cloud point,
 * collect points for sketch geometry, and build screen-space clip polygons; a key-up or
 * double-click finishes them. Insert mode and the clicked points are static, so every view shares
 * them.
 */
using System;
using System.Windows.Media.Media3D;

namespace VelroDex
{
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;
    using OpenTK;
    using System.Runtime.CompilerServices;
    using System.Drawing;
    using OpenTK.Platform;
    using System.Threading;
    using System.Windows.Forms;
    using AllaRo.api;
    using AllaRo.sdk;
    using AllaRo;
    using OpenTK.Graphics.OpenGL;
    using System.Collections.Generic;
    using Point = System.Drawing.Point;

    /// <summary>
    /// This class handles adding, removing and listening on the 3D views within the SolidWorks Session.
    /// </summary>
    public class DocView
    {

        private SolidWorks.Interop.sldworks.ISldWorks iSwApp;
        private SwAddin userAddin;
        private IModelDoc2 modelDoc;
        private ModelView mView;
        private DocumentEventHandler parent;

        private IMathUtility m_MathUtils;
        /// <summary>
        /// One hook serves every view; each constructor adds its own KeyUp handler and another
        /// Escape entry to it.
        /// </summary>
        private static GlobalKeyboardHook gHook = new GlobalKeyboardHook();
        /// <summary>
        /// Hands out view IDs in creation order; the first view gets 0, which matches the initial
        /// value of activeWindow.
        /// </summary>
        private static int windowCounter = 0;
        /// <summary>
        /// Holds the ID of the last view that rendered, so renderPointClouds can tell the engine
        /// when the rendering window has changed.
        /// </summary>
        private static int previousWindowID = -1;
        /// <summary>
        /// Written by renderPointClouds on the UI side and read by the camera thread, which polls
        /// this window's point count.
        /// </summary>
        private static int activeWindow = 0;
        /// <summary>
        /// -1 means no insert is in progress; endAddInsert makes points for 0, a polyline for 1 and
        /// a spline for 2.
        /// </summary>
        private static int insertType = -1;
        private static List<Vector3d> clickedPoints = new List<Vector3d>();

        private SWPluginManager manager;
        private Mouse mouse;

        private GLControl glControl;
        private int mouseX;
        private int mouseY;
        /// <summary>
        /// Before each search, snap writes this into cursorWorldPos[3]; callers treat a value still
        /// equal to it as no snapped point.
        /// </summary>
        private const double START_SEARCH = 999999999;
        /// <summary>
        /// Windows mouse-key flags; the double-click handler compares for equality, so the pivot is
        /// set only when exactly left button plus Shift are reported.
        /// </summary>
        private const int MK_LBUTTON = 0x0001;
        private const int MK_SHIFT = 0x0004;
        /// <summary>
        /// Slots 0 to 2 receive the snapped world position from findClosestPoint; slot 3 starts
        /// each search at START_SEARCH.
        /// </summary>
        private readonly double[] cursorWorldPos = new double[4];
        private readonly byte[] cursorColour = new byte[5];
        private int WINDOW_ID;
        private readonly System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Static so that only the first DocView ever creates it; later views reuse the same
        /// polling loop.
        /// </summary>
        private static Thread cameraThread;

        public DocView(SwAddin addin, IModelView mv, DocumentEventHandler doc)
        {
            // The ID is read before the increment, so IDs run 0, 1, 2 and so on.
            WINDOW_ID = windowCounter;
            windowCounter++;
            userAddin = addin;
            mView = (ModelView)mv;
            mouse = mView.GetMouse();

            iSwApp = userAddin.SwApp;
            modelDoc = (IModelDoc2)mView.GetModelDoc();
            parent = doc;

            m_MathUtils = iSwApp.IGetMathUtility();

            manager = userAddin.getSWPluginManager();

            glControl = new GLControl();
            // Passing null releases the new control's context from the calling thread.
            glControl.Context.MakeCurrent((IWindowInfo)null);
            if (cameraThread == null)
            {
                cameraThread = new Thread(cameraLoop);

                cameraThread.Start();
            }

            manager.calculateBounds();

            // Each view adds Escape again, so the list holds one entry per live view until
            // OnDestroy removes one.
            gHook.HookedKeys.Add(Keys.Escape);

            gHook.KeyUp += new KeyEventHandler(GHook_KeyUp);

            gHook.hook();
        }

        private void GHook_KeyUp(object sender, KeyEventArgs e)
        {

            // The shared hook calls every view's handler, so this check lets only the view
            // SolidWorks shows as active respond. Escape also cancels feedback mode, while any
            // key-up the hook delivers finishes a pending clip and insert.
            if (iSwApp.IActiveDoc != null && iSwApp.IActiveDoc.IActiveView == mView)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    manager.cancelFeedbackMode();
                }
                endClip();
                endAddInsert();
                manager.redraw(false);
            }

        }

        private void endAddInsert()
        {
            // With no clicked points, nothing is created and the document flags are left alone.
            if (clickedPoints.Count > 0)
            {
                modelDoc.SetDisplayWhenAdded(true);
                if (insertType == 0)
                {
                    // Mode 0 normally holds one point here, because snap calls endAddInsert right
                    // after each click in that mode.
                    foreach (Vector3d v in clickedPoints)
                    {
                        modelDoc.ICreatePoint2(v.X, v.Y, v.Z);
                    }
                }
                else if (insertType == 1)
                {
                    // Lines join each point to the next one, so points A, B, C give A-B and B-C; a
                    // single point gives no line but is still cleared.
                    Vector3d fv = clickedPoints[0];

                    bool first = true;
                    foreach (Vector3d v in clickedPoints)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            modelDoc.ICreateLine2(fv.X, fv.Y, fv.Z, v.X, v.Y, v.Z);
                            fv = v;
                        }
                    }
                }
                else if (insertType == 2)
                {
                    // Coordinates are flattened as x, y, z triples, so two points become a
                    // six-element array.
                    double[] pts = new double[3 * clickedPoints.Count];
                    int i = 0;
                    foreach (Vector3d v in clickedPoints)
                    {
                        pts[i * 3 + 0] = v.X;
                        pts[i * 3 + 1] = v.Y;
                        pts[i * 3 + 2] = v.Z;
                        i++;
                    }
                    modelDoc.CreateSpline(pts);
                }
                // Only the points are cleared; insertType is kept, so the mode stays active until
                // insertAppSpecificData is called again.
                clickedPoints.Clear();
                modelDoc.SetAddToDB(false);
                modelDoc.SetDisplayWhenAdded(true);
            }
        }

        private void snap(bool addPoint)
        {
            if (iSwApp.IActiveDoc.IActiveView == mView)
            {
                // Only the first enabled slice is activated, with false as the third argument,
                // whereas rendering passes that slice's colour flag.
                foreach (Slice clip in manager.getSlices())
                {
                    if (clip.isEnabled())
                    {
                        SDKUtils.activateClipBox(clip, 0, false);

                        break;
                    }

                }
                cursorWorldPos[3] = START_SEARCH;
                
                double[] m = new double[16];
                double[] p = new double[16];
                GL.GetDouble(GetPName.ModelviewMatrix, m);
                GL.GetDouble(GetPName.ProjectionMatrix, p);
 
                
                // The search uses the matrices and viewport published by the last
                // renderPointClouds call, so snapping matches the most recently rendered frame. A
                // result of -1 means no point is added.
                int result = XStreamEngine.findClosestPoint(MatrixHolder.viewMatrix, MatrixHolder.projectionMatrix, MatrixHolder.viewport, mouseX, mouseY, cursorWorldPos, cursorColour);
        

                if (addPoint && result != -1)
                {
                    Vector3d v = new Vector3d(cursorWorldPos[0], cursorWorldPos[1], cursorWorldPos[2]);
                    clickedPoints.Add(v);
                    // Mode 0 turns every click into a point at once; lines and splines wait for a
                    // key-up or a double-click.
                    if (insertType == 0)
                    {
                        endAddInsert();
                    }
                }
            }
        }

        private int Mouse_MouseLBtnDblClkNotify(int X, int Y, int WParam)
        {
            if (iSwApp.IActiveDoc.IActiveView == mView)
            {
                if (WParam == (MK_LBUTTON | MK_SHIFT))
                {
                    snap(false);
                    if (cursorWorldPos[3] != START_SEARCH)
                    {
                        // The pivot moves only when the search actually replaced the START_SEARCH
                        // sentinel.
                        manager.setPivotPoint(cursorWorldPos);
                    }
                }
                // Any double-click in this view also closes a pending clip and commits the
                // collected lines or spline.
                endClip();
                endAddInsert();
            }

            return 0;
        }

        private void endClip()
        {
            if (manager.getRenderClip() != null)
            {
                List<Clip> clips = new List<Clip>();
                Clip c = manager.getRenderClip();
                // The last mouse-move position becomes the final vertex, so the polygon ends where
                // the cursor is when it is closed.
                c.getScreenPoints().Add(new Point(mouseX, mouseY));
                c.setProjectionMatrix(MatrixHolder.projectionMatrix);
                c.setViewMatrix(MatrixHolder.viewMatrix);
                // Viewport slots 2 and 3 hold width and height, as returned by the GL viewport
                // query.
                c.setScreenWidth(MatrixHolder.viewport[2]);
                c.setScreenheight(MatrixHolder.viewport[3]);

                clips.Add(c);
                manager.processClips(clips);
                manager.finishRenderClip();
            }
        }

        private int Mouse_MouseLBtnDownNotify(int X, int Y, int WParam)
        {
            if (iSwApp.IActiveDoc.IActiveView == mView)
            {
                // In insert mode the snapped point is also recorded; in feedback mode the click
                // only refreshes the snapped cursor.
                if (manager.isFeedbackMode() || insertType != -1)
                {
                    snap(insertType != -1);
                }

                // The slice moves to cursorWorldPos, which only holds a new value if snap ran just
                // above; otherwise it still has the previous position.
                if (manager.getPositionSlice())
                {
                    manager.setSlicePosition(cursorWorldPos);
                }

                if (manager.getRenderClip() != null)
                {
                    Clip c = manager.getRenderClip();
                    c.setProjectionMatrix(MatrixHolder.projectionMatrix);
                    c.setViewMatrix(MatrixHolder.viewMatrix);
                    c.setScreenheight(MatrixHolder.viewport[3]);
                    c.setScreenWidth(MatrixHolder.viewport[2]);
                    // Each click appends one screen-space vertex to the clip polygon being built.
                    manager.getRenderClip().getScreenPoints().Add(new Point(X, Y));
                }
                manager.redraw(false);
            }
            return 0;
        }

        private int DocView_MouseMoveNotify(int X, int Y, int WParam)
        {
            if (iSwApp.IActiveDoc.IActiveView == mView)
            {
                // Stored for endClip and for the rubber-band vertex drawn in renderOverlays.
                mouseX = X;
                mouseY = Y;
                if (manager.isFeedbackMode() || insertType != -1)
                {
                    snap(false);
                    manager.redraw(false);
                }

                // Redrawing on every move keeps the closing edge of the clip outline following the
                // cursor.
                if (manager.getRenderClip() != null)
                {
                    manager.redraw(false);
                }
            }

            return 0;
        }

        /// <summary>
        /// Static, so it switches insert mode for all views and throws away pending points without
        /// creating them.
        /// </summary>
        public static void insertAppSpecificData(int type)
        {
            insertType = type;
            clickedPoints.Clear();
        
        }

        private void cameraLoop()
        {


            // The loop never exits. It redraws while the active window's point count keeps
            // changing between polls 50 ms apart, then rests for 100 ms. For example, counts 100
            // and then 250 cause a redraw, and the loop stops once two readings match.
            while (true)
            {
                try
                {


                    int count = 0;
                    int last_count = XStreamEngine.getWindowPointCount(activeWindow);
                    while (last_count != count)
                    {
                    
                        count = XStreamEngine.getWindowPointCount(activeWindow);
                    
                    
                        manager.redraw(false);
                    
                        Thread.Sleep(50);
                        last_count = XStreamEngine.getWindowPointCount(activeWindow);
                    }
                    Thread.Sleep(100);
                }
                catch (Exception)
                {

                }
            }

        }

        /// <summary>
        /// Computes the camera position as minus the transposed rotation times the translation of a
        /// column-major view matrix. For example, an identity rotation with translation (0, 0, -5)
        /// gives an eye at (0, 0, 5).
        /// </summary>
        private double[] CalculateEyeFromView(double[] v)
        {
            return new double[3]
            {
                -(v[0]*v[12] + v[1]*v[13] + v[2]*v[14]),
                -(v[4]*v[12] + v[5]*v[13] + v[6]*v[14]),
                -(v[8]*v[12] + v[9]*v[13] + v[10]*v[14])
            };
        }

        private void renderPointClouds()
        {
            // Points the camera thread's polling at this view.
            activeWindow = WINDOW_ID;
            IModelView view = (IModelView)modelDoc.ActiveView;
            if (manager.getPointCloudsVisible() && iSwApp.IActiveDoc2 == modelDoc && view != null)
            {
                double[] m = new double[16];
                double[] mb = new double[16];
                double[] projOffset;
                projOffset = new double[16];
                // Both matrices are read from the OpenGL state in column-major order, so index 11
                // is the perspective w term and indices 12 to 14 are the translation.
                GL.GetDouble(GetPName.ModelviewMatrix, m);
                GL.GetDouble(GetPName.ProjectionMatrix, mb);


                Array.Copy(m, projOffset, 16);

                double[] newMB = new double[16];
                double d;

                // A nonzero element 11 means a perspective projection; near zero means
                // orthographic.
                if (Math.Abs(mb[11]) > 0.0001)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        // Dividing by the magnitude of element 11 brings that term to plus or
                        // minus 1 and scales the rest of the matrix to match.
                        newMB[i] = mb[i] / Math.Abs(mb[11]);
                    }

                    double pCenter = mb[15] / Math.Abs(mb[11]);

                    // The projection's w offset is moved into the view translation. For example,
                    // mb[11] = -2 and mb[15] = 10 give pCenter 5, so m[14] = -100 becomes -105.
                    projOffset[14] = m[14] - pCenter;





                    d = 0.1;
                    // Near is fixed at 0.1, and far is at least 10000 or three times the camera
                    // distance.
                    double farDist = Math.Max(10000, Math.Abs(projOffset[14] * 3));

                    // These are the standard OpenGL perspective depth terms; with far 10000 and
                    // near 0.1 they are about -1.00002 and -0.2.
                    newMB[10] = (-(farDist + d)) / (farDist - d);
                    newMB[14] = (-2 * farDist * d) / (farDist - d);
                    newMB[11] = -1;
                    // Setting element 15 to zero removes the w offset that is now carried by the
                    // view matrix.
                    newMB[15] = 0;
                }
                else
                {
                    for (int i = 0; i < 16; i++)
                    {
                        newMB[i] = mb[i];
                    }


                    // In orthographic views the camera is pulled back 1000 units so that geometry
                    // falls between near 1 and far 10000.
                    projOffset[14] = m[14] - 1000;



                    double near = 1;
                    double far = 10000;

                    // These are the glOrtho depth terms, about -0.0002 and -1.0002 for this range.
                    newMB[10] = -2 / (far - near);
                    newMB[14] = -(far + near) / (far - near);
                    newMB[11] = 0;
                    newMB[15] = 1;
                }

                // The eye is taken from the adjusted matrix in perspective views and from the raw
                // modelview matrix in orthographic views, matching the translation each branch
                // uses.
                double[] eyeMatrix = Math.Abs(mb[11]) > 0.0001 ? projOffset : m;
                double[] eye = new double[3] {
  -(eyeMatrix[0] * eyeMatrix[12] + eyeMatrix[1] * eyeMatrix[13] + eyeMatrix[2] * eyeMatrix[14]),
  -(eyeMatrix[4] * eyeMatrix[12] + eyeMatrix[5] * eyeMatrix[13] + eyeMatrix[6] * eyeMatrix[14]),
  -(eyeMatrix[8] * eyeMatrix[12] + eyeMatrix[9] * eyeMatrix[13] + eyeMatrix[10] * eyeMatrix[14])
};

                // Published viewport values are later read by snapping, clip building and the
                // cross size in renderSketchPoint.
                GL.GetInteger(GetPName.Viewport, MatrixHolder.viewport);
                Array.Copy(SolidWorksUtils.getDIR(modelDoc, m_MathUtils), 0, MatrixHolder.lightDirection, 0, 3);
                Array.Copy(eye, 0, MatrixHolder.eyePoint, 0, 3);

                Array.Copy(projOffset, 0, MatrixHolder.viewMatrix, 0, 16);
                Array.Copy(newMB, 0, MatrixHolder.projectionMatrix, 0, 16);
            
                // The argument after 1.0 is the larger viewport dimension.
                XStreamEngine.setCamera(WINDOW_ID, MatrixHolder.viewMatrix, MatrixHolder.projectionMatrix, MatrixHolder.eyePoint,1.0,MatrixHolder.viewport[2] > MatrixHolder.viewport[3] ? MatrixHolder.viewport[2] : MatrixHolder.viewport[3],false,false);
            
                PlaneShader p = manager.getPlaneShader();
                if (p.isEnabled("0"))
                {
                    // Blend is inverted as a percentage, so 25 gives 0.75; colour channels are
                    // scaled from 0 to 255 down to 0 to 1.
                    XStreamEngine.activateShader(p.Direction, p.Center, 1f - (float)p.Blend / 100f, (float)p.Offset, (float)p.Distance, p.Repeat, p.Hue == 1, new float[] { p.Color_1.R / 255f, p.Color_1.G / 255f, p.Color_1.B / 255f }, new float[] { p.Color_2.R / 255f, p.Color_2.G / 255f, p.Color_2.B / 255f }, new float[] { p.Color_3.R / 255f, p.Color_3.G / 255f, p.Color_3.B / 255f });

                }
                
                // Only the first enabled slice is applied to the render.
                foreach (Slice clip in manager.getSlices())
                {
                    if (clip.isEnabled())
                    {
                        SDKUtils.activateClipBox(clip, 0, clip.getColourPoints());
                        break;
                    }

                }

                // The final flag is true when this view differs from the one rendered last, for
                // example after switching between two document windows.
                XStreamEngine.setRenderCamera(WINDOW_ID,  MatrixHolder.viewMatrix, MatrixHolder.projectionMatrix,  MatrixHolder.viewport,MatrixHolder.viewport, manager.getLightingMode(),MatrixHolder.lightDirection, WINDOW_ID != previousWindowID);

                XStreamEngine.setSolidWorksProjectionMatrix(m, mb);

                XStreamEngine.render(); 
                
                previousWindowID = WINDOW_ID;
            }

        }

        private void renderOverlays()
        {
            if (manager.getPointCloudsVisible() && iSwApp.IActiveDoc2 == modelDoc)
            {
                // Depth testing is off so overlays draw on top of the model and the cloud.
                GL.Disable(EnableCap.Lighting);
                GL.Disable(EnableCap.DepthTest);
                GL.LineWidth(2.0f);
                GL.MatrixMode(MatrixMode.Projection);
                GL.PushMatrix();
                GL.LoadIdentity();  // uses identity projection matrix
               
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PushMatrix();
                GL.LoadIdentity();
                // The projection stays identity and the ortho is multiplied onto the modelview,
                // mapping viewport pixels with y running downward. This matches mouse coordinates
                // and the output of ProjectModelPoint.
                GL.Ortho(MatrixHolder.viewport[0], MatrixHolder.viewport[2], MatrixHolder.viewport[3], MatrixHolder.viewport[1], -1, 1);
                

                // In any insert mode, the current snapped cursor is marked in blue.
                if (insertType > -1)
                {
                    renderSketchPoint(cursorWorldPos[0], cursorWorldPos[1], cursorWorldPos[2], Color.MediumBlue);
                }
                
                foreach (Vector3d v in clickedPoints)
                {
                    Color c = Color.Red;
                    // A failure on one point is ignored, so the remaining points still draw.
                    try
                    {
                        renderSketchPoint(v.X, v.Y, v.Z, c);
                    }catch(Exception)
                    {

                    }
                }
                // For lines and splines, a strip runs through the clicked points and on to the
                // snapped cursor when one exists.
                if (insertType > 0)
                {
                    GL.Color4(Color.Red);
                    GL.Begin(PrimitiveType.LineStrip);
                    double mX, mY, mZ;
                    foreach (Vector3d v in clickedPoints)
                    {
                        mView.ProjectModelPoint(v.X, v.Y, v.Z, out mX, out mY, out mZ);
                        GL.Vertex2(mX, mY);
                    }
                    if (cursorWorldPos[3] != START_SEARCH)
                    {
                        mView.ProjectModelPoint(cursorWorldPos[0], cursorWorldPos[1], cursorWorldPos[2], out mX, out mY, out mZ);
                        GL.Vertex2(mX, mY);
                    }
                    GL.End();
                }

                if (manager.getRenderClip() != null)
                {
                    GL.Color3(Color.LimeGreen);
                    // The outline is lime green when the clip reports selection and orange
                    // otherwise; the loop closes through the live mouse position.
                    if (!manager.getRenderClip().getSelect())
                    {
                        GL.Color3(Color.Orange);
                    }
                    GL.Begin(PrimitiveType.LineLoop);
                    foreach (Point point in manager.getRenderClip().getScreenPoints())
                    {
                        GL.Vertex2(point.X, point.Y);
                    }
                    GL.Vertex2(mouseX, mouseY);
                    GL.End();
                }


                if (manager.getClashMode())
                {
                    if (manager.getClashCount() != 0)
                    {
                        int pointCount = manager.getClashCount();
                        // The buffer is filled with x, y, z triples; pointCount decides how many
                        // are drawn.
                        manager.getClashPoints(ref rawClashPoints);
                        for (int i = 0; i < pointCount; i++)
                        {
                            renderSketchPoint(rawClashPoints[i * 3], rawClashPoints[i * 3 + 1], rawClashPoints[i * 3 + 2], Color.Red);
                        }
                    }
                }

                GL.Enable(EnableCap.DepthTest);
                // Pops happen in reverse order: the modelview is still current at this point, then
                // the projection is popped, and the mode is left on modelview.
                GL.PopMatrix();
                
                GL.MatrixMode(MatrixMode.Projection);
                GL.PopMatrix();
                
                GL.MatrixMode(MatrixMode.Modelview);
                GL.LineWidth(1.0f);
            }

        }

        private int MView_BufferSwapNotify()
        {

            // Normally the cloud renders at buffer swap and overlays render after SolidWorks
            // graphics. While vectorizing, the cloud moves to the post-render callback and
            // overlays are skipped.
            if (!manager.isVectorizing())
            {
                renderPointClouds();
            }

            return 0;


        }

        private int MView_GraphicsRenderPostNotify()
        {
            if (manager.isVectorizing())
            {
                renderPointClouds();
            }
            else
            {
                renderOverlays();
            }

            return 0;
        }

        private void renderSketchPoint(double x, double y, double z, Color color)
        {

            double mX, mY, mZ;
            mView.ProjectModelPoint(x, y, z, out mX, out mY, out mZ);
            GL.Color4(color);
            GL.Begin(PrimitiveType.Lines);
            
            // The half-width is the viewport width divided by 200 using integer division, so a
            // 1000-pixel view draws a 10-pixel cross; widths under 200 give zero.
            int width = MatrixHolder.viewport[2] / 200;
            GL.Vertex2(mX - width, mY);
            GL.Vertex2(mX + width, mY);
            GL.Vertex2(mX, mY - width);
            GL.Vertex2(mX, mY + width);
            GL.End();
        }

        /// <summary>
        /// Holds 10000 xyz points for clash results.
        /// </summary>
        private double[] rawClashPoints = new double[30000];
        
        /// <summary>
        /// Called when the view is destroyed.
        /// </summary>
        /// <param name="destroyType">The event that caused the destroy</param>
        /// <returns>Always 0</returns>
        public int OnDestroy(int destroyType)
        {
            // Only a full destroy unhooks the view; other destroy notifications are ignored.
            if (destroyType != (int)swDestroyNotifyType_e.swDestroyNotifyDestroy)
            {               
                return (0);
            }            
            // The hook is shared by every view: this view's handler and key leave it.
            gHook.KeyUp -= GHook_KeyUp;
            // Removes one of the Escape entries added per view, so the keys of other views stay
            // hooked.
            gHook.HookedKeys.Remove(Keys.Escape);
            return (0);
        }

        /// <summary>
        /// Called when the view is repainted.
        /// </summary>
        /// <param name="repaintType">The options selected when model is redrawn</param>
        /// <returns>Always 0</returns>
        public int OnRepaint(int repaintType)
        {
            return (0);
        }

        public bool AttachEventHandlers()
        {
            // Must be called after construction for rendering and mouse handling to start;
            // DetachEventHandlers removes exactly these subscriptions.
            mView.BufferSwapNotify += MView_BufferSwapNotify;
            mView.GraphicsRenderPostNotify += MView_GraphicsRenderPostNotify;
            mView.DestroyNotify2 += OnDestroy;
            mView.RepaintNotify += OnRepaint;
            mouse.MouseLBtnDownNotify += Mouse_MouseLBtnDownNotify;
            mouse.MouseMoveNotify += DocView_MouseMoveNotify;
            mouse.MouseLBtnDblClkNotify += Mouse_MouseLBtnDblClkNotify;
            return true;
        }

        public bool DetachEventHandlers()
        {
            mView.BufferSwapNotify -= MView_BufferSwapNotify;
            mView.GraphicsRenderPostNotify -= MView_GraphicsRenderPostNotify;
            mView.DestroyNotify2 -= OnDestroy;
            mView.RepaintNotify -= OnRepaint;
            mouse.MouseLBtnDownNotify -= Mouse_MouseLBtnDownNotify;
            mouse.MouseMoveNotify -= DocView_MouseMoveNotify;
            mouse.MouseLBtnDblClkNotify -= Mouse_MouseLBtnDblClkNotify;
            return true;
        }


    }
}
