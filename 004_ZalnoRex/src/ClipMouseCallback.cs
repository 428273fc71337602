using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalnoRex
{
    /// <summary>
    /// Builds a polygon clip from viewport clicks while a clip is set. A null clip means the
    /// callback ignores the mouse.
    /// </summary>
    public class ClipMouseCallback : MouseCallback
    {

        private AllaRo.api.Clip currentClip = null;
        private AllaRo.plugin.PluginManagerInterface manager;

        public ClipMouseCallback(AllaRo.plugin.PluginManagerInterface manager)
        {
            this.manager = manager;
        }

        public void  setClip(AllaRo.api.Clip clip)
        {
            currentClip = clip;
        }

        public AllaRo.api.Clip getClip()
        {
            return currentClip;
        }

        /// <summary>
        /// Records the viewport, its matrices and its size when the clip is started, so the screen
        /// points can later be related to this view.
        /// </summary>
        private void initialiseClip(MouseCallbackEventArgs e)
        {
            Double[] projectionMatrix = new double[16];
            Double[] viewMatrix = new double[16];
            Utils.getViewMatrix(e.View.DisplayPipeline, viewMatrix, projectionMatrix);
            currentClip.setView(e.View.ActiveViewport.Name);
            currentClip.setViewID(e.View.ActiveViewport.Id);
            currentClip.setViewMatrix(viewMatrix);
            currentClip.setProjectionMatrix(projectionMatrix);
            currentClip.setScreenheight(e.View.ActiveViewport.Bounds.Height);
            currentClip.setScreenWidth(e.View.ActiveViewport.Bounds.Width);
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (currentClip != null)
            {

                //initialise the clip as soon as the mouse is pressed 
                if (currentClip.getScreenPoints().Count == 0)
                {
                    // This runs only on the first press, when the point list is empty, so the clip
                    // belongs to the view that was clicked first.
                    initialiseClip(e);

                }
                // Clicks in another view are left to Rhino: the clip's points belong to its own view.
                else if (!currentClip.getViewID().Equals(e.View.ActiveViewport.Id))
                {
                    return;
                }

                //Clicking the left button adds a point
                if (e.MouseButton.Equals(MouseButton.Left))
                {

                    currentClip.getScreenPoints().Add(new System.Drawing.Point(e.ViewportPoint.X, e.ViewportPoint.Y));
                }
                //Clicking the right button finishes the clip and passes it to Daltarel to apply
                else if (e.MouseButton.Equals(MouseButton.Right))
                {
                    currentClip.getScreenPoints().Add(new System.Drawing.Point(e.ViewportPoint.X, e.ViewportPoint.Y));
                    // Right-click adds the last point and then repeats the first one to close the
                    // polygon. For example, clicking A, B, then right-clicking C gives A, B, C, A.
                    currentClip.getScreenPoints().Add(new System.Drawing.Point(currentClip.getScreenPoints()[0].X, currentClip.getScreenPoints()[0].Y));
                    // Moves the rubber-band point to (-999,-999), away from the visible viewport.
                    currentClip.setMousePoint(new System.Drawing.Point( -999,  -999));
                    List<AllaRo.api.Clip> list = new List<AllaRo.api.Clip>();
                    list.Add(currentClip);
                    manager.processClips(list);
                    // Clearing the clip stops further capture. A new clip needs setClip again.
                    currentClip = null;
                }

                // Cancelling stops Rhino from also handling the click, for example as a selection.
                e.Cancel = true;
                manager.redraw(false);

            }

        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            // The mouse point is only tracked while a clip is being drawn.
            if (currentClip != null)
            {
                //update the last point with the coordinate of the mouse, as Daltarel draws a rubber band from this point
                currentClip.setMousePoint(new System.Drawing.Point(e.ViewportPoint.X, e.ViewportPoint.Y));
                e.Cancel = true;
                // Redraws so that the rubber band follows the cursor.
                manager.redraw(false);
            }

        }


    }
}
