using System.Collections.Generic;
using System.Linq;
using System;

namespace AllaRo.api
{
	/// <summary>
	/// Object that stores plane shader settings.
	/// </summary>
	public class PlaneShader
	{		
		// shader settings
		private double[] direction = new double[] {0, 0, 1};
		/// <summary>
		/// Center and eye start at the origin; reset() restores these same defaults, so keep both
		/// lists in step when changing a default.
		/// </summary>
		private double[] center = new double[3];
		private double[] eye = new double[3];
		private double distance = 10;
		private double blend = 50;
		
		private double offset = 0;
		private int repeat = 0;
		private int hue = 0;
		private System.Drawing.Color color1 = System.Drawing.Color.FromArgb(255,255,0,0);
		private System.Drawing.Color color2 = System.Drawing.Color.FromArgb(255,0,255,0);
		private System.Drawing.Color color3 = System.Drawing.Color.FromArgb(255,0,0,255);
		
		/// <summary>
		/// Keyed by view id; a view with no entry reads as disabled in isEnabled().
		/// </summary>
		private Dictionary<string, bool> enableList = new Dictionary<string, bool>();
		
		public override string ToString() {
			// Offset, blend, hue and the eye position are not included in this text.
			return "Center: "+center[0]+" "+center[1]+" "+center[2]+"\nDirection: "+direction[0]+" "+direction[1]+" "+direction[2]+
				"\nColor_1: "+color1.R+" "+color1.G+" "+color1.B+
				"\nColor_2: "+color2.R+" "+color2.G+" "+color2.B+
				"\nColor_3: "+color3.R+" "+color3.G+" "+color3.B+
				"\nDistance: "+distance+
				"\nRepeat: "+repeat;
		}
		
		
		/// <summary>
		/// Restores every shader field to its declared default, but leaves the per-view enabled
		/// states untouched.
		/// </summary>
		public void reset() {
			// Fresh arrays are allocated here, so any array previously obtained from Direction or
			// Center no longer tracks this shader after a reset.
			direction = new double[] {0, 0, 1};
			center = new double[3];
			eye = new double[3];
			distance = 10;
			offset = 0;
			blend = 50;
			
			repeat = 0;
			hue = 0;
			color1 = System.Drawing.Color.FromArgb(255,255,0,0);
			color2 = System.Drawing.Color.FromArgb(255,0,255,0);
			color3 = System.Drawing.Color.FromArgb(255,0,0,255);
			
		}
		
		
		/// <summary>
		/// The getter returns the live array, so writing to its elements changes the shader
		/// directly.
		/// </summary>
		public double[] Direction {
			get { return direction; }
			set {
				// The setter copies only the first three elements; a value shorter than three
				// throws, and extra elements are ignored.
				direction[0] = value[0];
				direction[1] = value[1];
				direction[2] = value[2];
			}
		}
		
		/// <summary>
		/// Same copy-in rule as Direction: three elements are required and the returned array is
		/// live.
		/// </summary>
		public double[] Center {
			get { return center; }
			set { 
				center[0] = value[0];
				center[1] = value[1];
				center[2] = value[2];
			}
		}
		
		public double Distance {
			get { return distance; }
			set { distance = value; }
		}
		
		public double Blend {
			get { return blend; }
			set { blend = value; }
		}
		
		public double Offset {
			get { return offset; }
			set { offset = value; }
		}
		
		public int Hue {
			get { return hue; }
			set { hue = value; }
		}
		
		public int Repeat {
			get { return repeat; }
			set { repeat = value; }
		}
		
		public System.Drawing.Color Color_1 {
			get { return color1; }
			set { color1 = value; }
		}
		
		public System.Drawing.Color Color_2 {
			get { return color2; }
			set { color2 = value; }
		}
		
		public System.Drawing.Color Color_3 {
			get { return color3; }
			set { color3 = value; }
		}	
		
		/// <summary>
		/// Set the enabled state for the passed in view id.
		/// </summary>
		/// <param name="viewID">the view id to set the enabled state on.</param>
		/// <param name="enabled">whether to enable this state for the view id.</param>
		public void setEnabled(string viewID, bool enabled) {
			// The dictionary itself is the lock object; getEnableList() hands out the same
			// instance, so callers that iterate it bypass this lock.
			lock(enableList) {
				if(enableList.ContainsKey(viewID)) {
					enableList[viewID] = enabled;
				}
				else {
					enableList.Add(viewID, enabled);
				}
			}
		}
		
		/// <summary>
		/// Returns whether the passed in view id is has an enabled state.
		/// </summary>
		/// <param name="viewID">the view id to check.</param>
		/// <returns>whether the view id is in the enabled state.</returns>
		public bool isEnabled(string viewID) {
			lock(enableList) {
				bool enabledState = false;
				// TryGetValue leaves false for an unknown id, so an unseen view counts as disabled
				// rather than throwing.
				enableList.TryGetValue(viewID, out enabledState );
				return enabledState;
			}
		}
		
		/// <summary>
		/// Enables/disables all the known views.
		/// </summary>
		/// <param name="enabled">whether to enable/disable.</param>
		public void enableAll(bool enabled) {
			lock(enableList) {
				// ToList() snapshots the pairs first, because assigning to the dictionary while
				// enumerating it directly would throw.
				foreach(KeyValuePair<string, bool> pair in enableList.ToList()) {
					enableList[pair.Key] = enabled;
				}
			}
		}
			
		/// <summary>
		/// Returns the list of enables per view id.
		/// </summary>
		/// <returns>the list of enables per view id.</returns>
		public Dictionary<string, bool> getEnableList() {
			// Returns the live dictionary, not a copy, so changes made by the caller take effect
			// immediately and are not locked.
			return enableList;
		}
	}
}
