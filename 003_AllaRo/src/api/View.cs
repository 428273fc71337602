/*
 * View holds one camera: eye, center and up vectors, a lens length and a string ID. Viewpoint is a
 * named list of such views.
 */
using System.Collections.Generic;

namespace AllaRo.api
{
	/// <summary>
	/// A class that represents a single OpenGL View.
	/// </summary>
	public class View
	{
		private double[] center = new double[3];
		private double[] eye = new double[3];
		private double[] up = new double[3];
		private string viewID;
		private double lensLength;
		
		public string ID {
			get {return viewID;}
			set { viewID = value;}
		}
		
		public double LensLength {
			get {return lensLength;}
			set { lensLength = value;}
		}
		
		public double[] Eye {
			get { return eye; }
			// Eye, Center and Up copy three elements into the array they already own. Arrays
			// returned earlier by the getter stay current, and the caller's array is not kept. The
			// assigned value needs at least three elements.
			set { 
				eye[0] = value[0];
				eye[1] = value[1];
				eye[2] = value[2];
			}
		}
		
		public double[] Center {
			get { return center; }
			set { 
				center[0] = value[0];
				center[1] = value[1];
				center[2] = value[2];
			}
		}
		
		public double[] Up {
			get { return up; }
			set { 
				up[0] = value[0];
				up[1] = value[1];
				up[2] = value[2];
			}
		}
	}
	
	public class Viewpoint
	{
		private string name = "Viewpoint";
		
		private List<View> views = new List<View>();

		
		public string Name {
			get { return name; }
			set { name = value; }
		}
		
		public List<View> getViews() {
			return views;
		}
	}
}
