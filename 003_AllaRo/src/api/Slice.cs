/*
 * Holds the state of one cross-section slice: a plane given by an origin point and a normal, its
 * width and step, a display colour, the view it belongs to, and a set of on/off flags. The origin
 * and normal each also keep their previous value. Each call to setOrigin or setNormal saves the
 * current values into the previous arrays before storing the new one. The remaining members are
 * plain accessors for the flags and settings.
 */
using System;
using AllaRo.Properties;
using System.Drawing;

namespace AllaRo.api
{
	/// <summary>
	/// Object that represents a cross-section slice.
	/// </summary>
	public class Slice
	{
		private string name = "Slice";
		private bool enabled = true;
		
		/// <summary>
		/// The origin and normal fields keep the arrays the caller passed, not copies, so later
		/// edits to those arrays show up in this slice.
		/// </summary>
		private double[] origin;
		private double[] normal;
		/// <summary>
		/// These hold the values from before the most recent setOrigin or setNormal call. At
		/// construction they equal the initial origin and normal.
		/// </summary>
		private double[] previousorigin;
		private double[] previousnormal;
		private double width;
		/// <summary>
		/// In the constructor the step starts equal to the width; setupDefaults replaces both with
		/// the stored settings.
		/// </summary>
		private double step;
		private bool attachConstructionPlane = true;
		private Color colour = Color.Red;
		
		//view
		private string viewName;
		private Guid viewID;

		/// <summary>
		/// Guid.Empty means no curve is linked to this slice.
		/// </summary>
		private Guid curveID = Guid.Empty;
		private bool curveSlice = false;		
		private bool applyToPerspectiveView = false;
		
		private bool twoPoint = false;
		private bool twoPointConfigured = false;
		private bool dragging = false;
		private bool colourPoints = false;
		private bool clipping = true;
		private bool lockSlice = false;
		private bool nativeSlice = false;
		
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="viewID">the unique view id for the view window.</param>
		/// <param name="view">the view window the slice is in.</param>
		/// <param name="origin">the 3d position of the slice origin.</param>
		/// <param name="normal">the 3d direction of the slice normal.</param>
		/// <param name="width">the width of the slice.</param>
		public Slice(Guid viewID, string view, double[] origin, double[] normal, double width)
		{
			this.origin = origin;
			this.normal = normal;
			// These are copied element by element so they are independent of the caller's arrays.
			// The constructor reads indices 0 to 2, so origin and normal need at least three
			// elements.
			this.previousorigin = new double[] {origin[0],origin[1],origin[2]};
			this.previousnormal = new double[] {normal[0],normal[1],normal[2]};
			this.width = width;
			this.step = width;
			this.viewName = view;
			this.viewID = viewID;
			// Each slice gets a random opaque colour. Next(256) gives each RGB channel a value
			// from 0 to 255, and FromArgb with three arguments sets alpha to 255.
			Random r = new Random();
			colour = Color.FromArgb(r.Next(256), r.Next(256), r.Next(256));
		}
		
		public bool getLock() {
			return lockSlice;	
		}
		
		public void setLock(bool loc) {
			lockSlice = loc;	
		}
		
		public bool getNative() {
			return nativeSlice;	
		}		
		public void setNative(bool native) {
			nativeSlice = native;	
		}
		
		public bool getColourPoints() {
			return colourPoints;	
		}
		
		public void setColourPoints(bool colour) {
			colourPoints = colour;	
		}
		
		public bool isDragging() {
			return dragging;
		}
		
		public void setDragging(bool dragging) {
			this.dragging = dragging;
		}
		
		/// <summary>
		/// This setter and setTwoPointConfigured can only turn their flags on; nothing in this
		/// class clears them again.
		/// </summary>
		public void setTwoPoint() {
			twoPoint = true;
		}

		public bool isTwoPoint() {
			return twoPoint;
		}

		public bool isTwoPointConfigured() {
			return twoPointConfigured;
		}
		
		public void setTwoPointConfigured() {
			twoPointConfigured = true;	
		}
		
		public bool getApplyToPerspectiveView() {
			return applyToPerspectiveView;
		}
		
		public void setApplyToPerspectiveView(bool apply) {
			applyToPerspectiveView = apply;
		}
		
		public bool getApplyToClipping() {
			return clipping;
		}
		
		public void setApplyToClipping(bool apply) {
			clipping = apply;
		}
		
		public bool getCurveSlice() {
			return curveSlice;
		}
		
		public void setCurveSlice(bool isCurve) {
			curveSlice = isCurve;
		}
		
		public bool isEnabled() {
			return enabled;
		}
		
		public string getName() {
			return name;
		}
		
		public string getView() {
			return viewName;
		}
		
		public Guid getViewID() {
			return viewID;
		}
		
		/// <summary>
		/// This returns the stored array itself. Writing into it moves the slice without updating
		/// the previous origin.
		/// </summary>
		public double[] getOrigin() {
			return origin;
		}
		
		public double[] getNormal() {
			return normal;
		}
		
		public double[] getPreviousOrigin() {
			return previousorigin;
		}
		
		public double[] getPreviousNormal() {
			return previousnormal;
		}
		
		public double getWidth() {
			return width;
		}
		
		public double getStep() {
			return step;
		}
		
		public bool getAttachConstructionPlane() {
			return attachConstructionPlane;	
		}
		
		public Guid getCurveID() {
			return curveID;	
		}
		
		public void setCurveID(Guid id) {
			curveID = id;
		}
		
		public void setAttachConstructionPlane(bool attach) {
			attachConstructionPlane = attach;
		}
		
		public void setEnabled(bool enabled) {
			this.enabled = enabled;
		}
		
		public void setName(string name) {
			this.name = name;
		}
		
		public void setOrigin(double[] origin) {
			// The current contents are copied into the existing previous array before the
			// reference is replaced. CopyTo throws if the current origin has more elements than
			// the three-element previous array.
			this.origin.CopyTo(previousorigin,0);
			this.origin = origin;
		}
		
		
		public void setNormal(double[] normal) {
			// Same ordering as setOrigin: the current normal is saved into previousnormal first,
			// then the new array reference is stored.
			this.normal.CopyTo(previousnormal,0);
			this.normal = normal;
		}
		
		public void setWidth(double width) {
			this.width = width;
		}
		
		public void setStep(double step) {
			this.step = step;
		}
		
		public void setView(string view) {
			viewName = view;
		}
		
		public void setViewID(Guid viewID) {
			this.viewID = viewID;
		}
		
		public Color getColour() {
			return colour;
		}
		
		public void setColour(Color colour) {
			this.colour = colour;
		}
		
		/// <summary>
		/// Sets this slice to use the defaults from the settings.
		/// </summary>
		public void setupDefaults() {
			// This goes through the setters, so only width and step change; the origin, normal and
			// flags are left untouched.
			setWidth(AllaRo.Properties.Settings.Default.Slice_Width);
			setStep(AllaRo.Properties.Settings.Default.Slice_Step);
		}
	}
}
