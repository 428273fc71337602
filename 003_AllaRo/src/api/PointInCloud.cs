using System;

namespace AllaRo.api
{
	/// <summary>
	/// Object that represents a point in a point cloud.
	/// </summary>
	public class PointInCloud
	{
		/// <summary>
		/// Both fields are null until they are filled in, and reset() clears them again.
		/// </summary>
		public PointCloudObject cloud;
		
		public double[] closestScreenPointToCursor = null;
		
		public void reset() {
			closestScreenPointToCursor = null;
			cloud = null;
		}
	}
}
