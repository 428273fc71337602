using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using AllaRo.sdk;

namespace AllaRo.api {
    /// <summary>
    /// One clip captured in a view: camera matrices, the screen polygon and viewport size at
    /// creation time, flags, and a 15-value clip box. The getters return the stored arrays and list
    /// themselves, so a caller that modifies them changes this clip.
    /// </summary>
    public class Clip {
        private string name = "Clip";
        private double[] projectionMatrix = new double[16];
        private double[] viewMatrix = new double[16];
        private string viewName = "";
        private List<Point> screenPoints = new List<Point>();
        private int screenWidth;
        private int screenHeight;
        private Guid viewID;
        /// <summary>
        /// Starts at (-999, -999) and keeps that value until setMousePoint is called.
        /// </summary>
        private Point mousePoint = new Point(-999, -999);
        private bool select = true;
        private bool invert = true;
        /// <summary>
        /// Fixed at 15 values; setClipBox copies exactly that many into this same array.
        /// </summary>
        private double[] clipBox = new double[15];

        public Clip(bool select) {
            this.select = select;
        }

        /// <summary>
        /// Euclidean pixel distance, computed after casting each coordinate to float. For example,
        /// (0,0) to (3,4) gives 5.
        /// </summary>
        private double getPointDistance(Point p1, Point p2) {
            return Math.Sqrt(((float)p2.X - (float)p1.X) * ((float)p2.X - (float)p1.X) + ((float)p2.Y - (float)p1.Y) * ((float)p2.Y - (float)p1.Y));
        }

        /// <summary>
        /// Returns the 3D bounding box of the clip as an array of 15 values.
        /// </summary>
        /// <returns></returns>
        public double[] getClipBox() {
            // Returns the stored array, not a copy.
            return this.clipBox;
        }

        public void setClipBox(double[] clip) {
            // Copies the first 15 values into the existing buffer, so the caller's array is not
            // kept. Input shorter than 15 throws, values past index 14 are ignored, and null
            // throws ArgumentNullException.
            Array.Copy(clip, this.clipBox, 15);
        }

        /// <summary>
        /// An inverted 3D clip is one which filters by what is outside of it.
        /// </summary>
        /// <returns></returns>
        public bool getInvert() {
            return this.invert;
        }

        /// <summary>
        /// A selected 3D clip is one which filters by its bounding box, not the polygon
        /// projected through the camera view.
        /// </summary>
        /// <returns></returns>
        public bool getSelect() {
            return this.select;
        }

        /// <summary>
        /// Returns a point object describing where on screen the mouse is.
        /// </summary>
        /// <returns></returns>
        public Point getMousePoint() {
            return this.mousePoint;
        }

        /// <summary>
        /// Returns the name of the clip.
        /// </summary>
        /// <returns></returns>
        public string getName() {
            return this.name;
        }

        /// <summary>
        /// Gives the view matrix in which the clip was created.
        /// </summary>
        /// <returns></returns>
        public double[] getViewMatrix() {
            // Returns the stored 16-value array, not a copy.
            return this.viewMatrix;
        }

        /// <summary>
        /// Gives the projection matrix in which the clip was created.
        /// </summary>
        /// <returns></returns>
        public double[] getProjectionMatrix() {
            // Returns the stored 16-value array, not a copy.
            return this.projectionMatrix;
        }

        /// <summary>
        /// Gives the name of the view in which the clip will be applied.
        /// </summary>
        /// <returns></returns>
        public string getView() {
            return this.viewName;
        }

        /// <summary>
        /// Gets the id of the view which this clip will be applied to.
        /// </summary>
        /// <returns></returns>
        public Guid getViewID() {
            return this.viewID;
        }

        /// <summary>
        /// Returns a list of 2D points describing the polygon (in screen space) within the 
        /// camera view.
        /// </summary>
        /// <returns></returns>
        public List<Point> getScreenPoints() {
            // Returns the stored list, not a copy.
            return this.screenPoints;
        }

        /// <summary>
        /// Returns the width of the view when the clip was created. 
        /// </summary>
        /// <returns></returns>
        public int getScreenWidth() {
            return this.screenWidth;
        }

        /// <summary>
        /// Returns the height of the view when the clip was created. 
        /// </summary>
        /// <returns></returns>
        public int getScreenHeight() {
            return this.screenHeight;
        }

        /// <summary>
        /// Sets the invert mode of the clip
        /// </summary>
        /// <param name="invert"></param>
        public void setInvert(bool invert) {
            this.invert = invert;
        }

        /// <summary>
        /// Sets the selection of the clip
        /// </summary>
        /// <param name="select"></param>
        public void setSelect(bool select) {
            this.select = select;
        }

        /// <summary>
        /// Sets the name of the clip
        /// </summary>
        /// <param name="name"></param>
        public void setName(string name) {
            this.name = name;
        }

        /// <summary>
        /// Sets the view matrix in which the clip was created.
        /// </summary>
        /// <param name="matrix"></param>
        public void setViewMatrix(double[] matrix) {
            // Copies exactly 16 values, a 4x4 matrix, into the existing buffer. Shorter input
            // throws and extra values are ignored.
            Array.Copy(matrix, this.viewMatrix, 16);
        }

        /// <summary>
        /// Sets the projection matrix in which the clip was created.
        /// </summary>
        /// <param name="matrix"></param>
        public void setProjectionMatrix(double[] matrix) {
            Array.Copy(matrix, this.projectionMatrix, 16);
        }

        /// <summary>
        /// Sets the name of the view in which the clip will be applied
        /// </summary>
        /// <param name="view"></param>
        public void setView(string view) {
            this.viewName = view;
        }

        /// <summary>
        /// Sets the id of the view in which the clip will be applied
        /// </summary>
        /// <param name="id"></param>
        public void setViewID(Guid id) {
            this.viewID = id;
        }

        /// <summary>
        /// Sets the list of points describing the polygon on screen
        /// </summary>
        /// <param name="points"></param>
        public void setScreenPoints(List<Point> points) {
            // Keeps a reference to the caller's list, so later changes to that list show up here.
            // Null is stored as given.
            this.screenPoints = points;
        }

        /// <summary>
        /// Sets the width of the viewport in which this clip was created.
        /// </summary>
        /// <param name="width"></param>
        public void setScreenWidth(int width) {
            this.screenWidth = width;
        }

        /// <summary>
        /// Sets the height of the viewport in which this clip was created.
        /// </summary>
        /// <param name="height"></param>
        public void setScreenheight(int height) {
            this.screenHeight = height;
        }

        /// <summary>
        /// Sets the mouse point.
        /// </summary>
        /// <param name="mousePoint"></param>
        public void setMousePoint(Point mousePoint) {
            // Point is a struct, so only the X and Y values are taken and nothing links back to
            // the argument.
            this.mousePoint.X = mousePoint.X;
            this.mousePoint.Y = mousePoint.Y;
        }

        /// <summary>
        /// Newline-separated dump in this order: name, view ID, view name, height, width, then the
        /// 16 view-matrix values one per line. Numbers use the current culture's format.
        /// </summary>
        public string toString() {
            string res = "";
            res = res + this.getName() + "\n";
            res = res + this.getViewID().ToString() + "\n";
            res = res + this.getView() + "\n";
            res = res + this.getScreenHeight().ToString() + "\n";
            res = res + this.getScreenWidth().ToString() + "\n";
            for (int i = 0; i < 16; i++) {
                res = res + this.viewMatrix[i].ToString() + "\n";
            }

            return res;
        }
    }
}
