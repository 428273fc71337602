using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using AllaRo.sdk;
using AllaRo.plugin;

namespace AllaRo.api
{
	/// <summary>
	/// Object that represents a point cloud.  This object is a wrapper around
	/// the native point cloud object.
	/// </summary>
	public class PointCloudObject
	{			
		/// <summary>
		/// Values for the type argument; BRARELIN_TYPE loads from a URL and every other value loads
		/// from a file.
		/// </summary>
		public static readonly int FILE_TYPE = 0;
		public static readonly int NETWORK_TYPE = 1;
		public static readonly int BRARELIN_TYPE = 2;
		
		private int colourMode;
		/// <summary>
		/// A column-major 4x4 matrix whose translation sits in elements 12 to 14, as setLocation
		/// writes them.
		/// </summary>
		private double[] matrix = {1,0,0,0,	0,1,0,0, 0,0,1,0, 0,0,0,1 };
		private double[] identityMatrix = {1,0,0,0,	0,1,0,0, 0,0,1,0, 0,0,0,1 };
		private float ratio;
		private bool opacity;
		private double[] origin = new double[3];
		private double[] extents = new double[6];
		private bool enabled = true;
		private float brightness = 0f;
		private float contrast = 0f;
		private bool valid;
		private int type;
		private long pointCount;
		private int pointCloudID;
		private string path;
		private double scale = 1;
		private double scaleMultiplier = 1;
		private double radius;
		
		private float quality = 100f;
		private int pointSize = 2;
		private int range = 10000;
		private int strength = 25;
		private int whitePoint = 50;

		private string linkID = "";
		private bool gaussian = true;
		private int version;
		
		
		/// <summary>
		/// This lock is static, so property updates from every cloud are serialised together.
		/// </summary>
		private static readonly object myLock = new object();

		public PointCloudObject(string filePath, int type)
		{
			path = filePath;
			this.type = type;
			
			// Remains false if the native load returns -1. In that case no properties are pushed
			// and origin, radius and pointCount stay at 0.
			valid = false;
			
			if(type == BRARELIN_TYPE) {
				string loc = filePath;
				// The prefix comparison uses a lowercased path, while the prefix itself is
				// stripped from the original-case path.
				if(loc.ToLower().StartsWith(DaltarelConstants.DALTAREL_CLOUD)) {
					loc = filePath.Substring(DaltarelConstants.DALTAREL_CLOUD.Length);
				}
				pointCloudID = XStreamEngine.loadPointCloudURL(SDKUtils.StringToBytes(loc));
			}
			else {
				
				pointCloudID = XStreamEngine.loadPointCloudFile(SDKUtils.StringToBytes(filePath), true);
			}
			if(pointCloudID != -1) {
				valid = true;
				
				double[] boundingBox = new double[6];
				// The buffer is filled as min xyz followed by max xyz.
				XStreamEngine.getOrigin(pointCloudID, boundingBox);
				{
					KPoint min = new KPoint(boundingBox[0], boundingBox[1], boundingBox[2]);
					KPoint max = new KPoint(boundingBox[3], boundingBox[4], boundingBox[5]);

					// The origin is the centre of the box. For example, min (0,0,0) and max
					// (10,4,2) give (5,2,1).
					origin[0] = (min.x+max.x)/2;
					origin[1] = (min.y+max.y)/2;
					origin[2] = (min.z+max.z)/2;
					// The radius is half the box diagonal, so the sphere encloses the whole box.
					radius = KPoint.getDistance(min, max)/2;
					pointCount = XStreamEngine.getPointCount(pointCloudID);
				}
					
				
				// Pushes the default display settings to the engine once the cloud has loaded.
				refreshProperties();
			}
		}

		
		public void getBoundingBox(double[] box) {
			XStreamEngine.getBoundingBox(pointCloudID, box);
		}
		
		public int getVersion() {
			return XStreamEngine.getVersion(pointCloudID);
		}
		
		public void getTreeStructure(byte[] dataArray) {
			XStreamEngine.getTreeStructure(pointCloudID, dataArray);
		}
		
		public long getVoxelFileSize() {
			return XStreamEngine.getReserved(pointCloudID);
		}
		
		public string getLinkID() {
			return linkID;	
		}
		
		public void setLinkID(string pLink) {
			linkID = pLink;	
		}

		public int getID() {
			return pointCloudID;
		}
		
		public int getType() {
			return type;
		}
		
		private void refreshProperties() {
			lock(myLock) {
				
				// Asks for a redraw, since every change made through this method alters how the
				// cloud looks.
				XStreamEngine.forceRedraw = true;
				float eng = quality;
				
				// Above 100 the quality is scaled by 1.2, so 150 is sent as 180. At or below 100
				// it is sent unchanged, and the value is truncated to an int.
				if(quality > 100) {
					eng = quality * 1.2f;
				}
				
				// Smoothing is switched on whenever ratio is above 0. Strength and white point are
				// passed as fractions, so 25 becomes 0.25. Opacity is passed as 3 when on and 0
				// when off.
				XStreamEngine.setPointCloudProperties(pointCloudID,
				                                      (int)eng,
				                                      pointSize, 
				                                      ratio,
				                                      colourMode,
				                                      (ratio > 0),
				                                      0,
				                                      0,
				                                      0,
				                                      brightness,
				                                      contrast,
				                                      opacity ? 3 : 0,
				                                      false,
				                                      false,
				                                      range,
				                                      strength/100f,
				                                      whitePoint/100f,
				                                      0,
				                                      gaussian,
				                                      0,0,0,0);
			}
		}
		
		/// <summary>
		/// Returns the number of points in the point cloud.
		/// </summary>
		/// <returns>the number of points in the point cloud.</returns>
		public long getPointCount() {
			
			return pointCount;
		}
		
		/// <summary>
		/// Returns the opened name of the point cloud.
		/// </summary>
		/// <returns>the opened name of the point cloud.</returns>
		public string getName() {
			string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
			if(type == NETWORK_TYPE || type == BRARELIN_TYPE) {
				// Network and Brarelin paths are split on '/'. For a network cloud the part before
				// the last slash is shown in brackets after the name.
				string file = path.Substring(path.LastIndexOf("/")+1);
				file = System.IO.Path.GetFileNameWithoutExtension(file);
				if(type == NETWORK_TYPE) {
					fileName = file+" ("+path.Substring(0, path.LastIndexOf("/"))+")";	
				}
				else {
					fileName = file + " (Network)";
				}
			}
			else {			
				// Only file clouds are marked as errored in their name.
				if(!isValid()) {
					fileName += " (Error)";
				}
			}
			return fileName;
		}
		
		/// <summary>
		/// Returns the file location of the point cloud.
		/// </summary>
		/// <returns>the file location of the point cloud.</returns>
		public string getFileLocation() {
			return path;
		}
		
		/// <summary>
		/// Returns whether the point cloud loaded correctly and
		/// is valid.
		/// </summary>
		/// <returns>whether the point cloud loaded correctly and is valid.</returns>
		public bool isValid() {
			return valid;
		}
		
		/// <summary>
		/// Returns the quality that is used when loading the point cloud.
		/// </summary>
		/// <returns>the quality that is used when loading the point cloud.</returns>
		public float getQuality() {
			return quality;
		}
		
		/// <summary>
		/// Sets the quality that is used when loading the pointcloud.
		/// </summary>
		/// <param name="quality">the quality to use when loading the point cloud.</param>
		public void setQuality(float quality) {
			this.quality = quality;
			refreshProperties();
		}
		
		/// <summary>
		/// Returns whether to use gaussian blurring.
		/// </summary>
		/// <returns>whether to use gaussian blurring.</returns>
		public bool getGaussian() {
			return gaussian;
		}
		
		/// <summary>
		/// Sets whether to use gaussian blurring.
		/// </summary>
		/// <param name="gaussian">whether to use gaussian blurring.</param>
		public void setGaussian(bool gaussian) {
			this.gaussian = gaussian;
			refreshProperties();
		}
		
		/// <summary>
		/// Returns the point size that is used when loading the pointcloud.
		/// </summary>
		/// <returns>the point size that is used when loading the pointcloud.</returns>
		public int getPointSize() {
			return pointSize;
		}
		
		/// <summary>
		/// Sets the point size that is used when loading the pointcloud.
		/// </summary>
		/// <param name="pointSize">the point size to use when loading the point cloud.</param>
		public void setPointSize(int pointSize) {
			this.pointSize = pointSize;
			refreshProperties();
		}
		
		public int getStrength() {
			return strength;
		}

		public void setStrength(int strength) {
			this.strength = strength;
			refreshProperties();
		}
		
		public int getWhitePoint() {
			return whitePoint;
		}

		public void setWhitePoint(int whitePoint) {
			this.whitePoint = whitePoint;
			refreshProperties();
		}
		
		public int getRange() {
			return range;
		}
		
		public void setRange(int range) {
			this.range = range;
			refreshProperties();
		}
		
		/// <summary>
		/// Returns whether to use opacity when rendering the point cloud.
		/// </summary>
		/// <returns>whether to use opacity when rendering the point cloud.</returns>
		public bool getOpacity() {
			return opacity;
		}
		
		/// <summary>
		/// Sets whether to use opacity when rendering the point cloud.
		/// </summary>
		/// <param name="opacity">whether to use opacity when rendering the point cloud.</param>
		public void setOpacity(bool opacity) {
			// Only refreshes when the value actually changes, unlike the other setters.
			if(opacity != this.opacity) {
				this.opacity = opacity;
				refreshProperties();
			}
		}
		
		/// <summary>
		/// Returns the colour mode being used.
		/// </summary>
		/// <returns>the colour mode being used.</returns>
		public int getColourMode() {
			return colourMode;
		}
		
		/// <summary>
		/// Sets the colour mode being used.
		/// </summary>
		/// <param name="colourMode">the colour mode to use when rendering the point cloud.</param>
		public void setColourMode(int colourMode) {
			this.colourMode = colourMode;
			refreshProperties();
		}
		
		/// <summary>
		/// Returns the smoothing ratio used when rendering the point cloud.
		/// </summary>
		/// <returns>the smoothing ratio used when rendering the point cloud.</returns>
		public float getSmoothingRatio() {
			return ratio;
		}
		
		/// <summary>
		/// Sets the smoothing ratio used when rendering the point cloud.
		/// </summary>
		/// <param name="ratio">the smoothing ratio to use when rendering the point cloud.</param>
		public void setSmoothingRatio(float ratio) {
			this.ratio = ratio;
			refreshProperties();
		}
		
		/// <summary>
		/// Sets whether or not this point cloud is enabled to be displayed.
		/// </summary>
		/// <param name="enabled">whether to enable this point cloud to be displayed or not.</param>
		public void setEnabled(bool enabled) {
			// The engine is updated before the local flag is set.
			XStreamEngine.setEnabled(pointCloudID, enabled);
			this.enabled = enabled;
		}
		
		/// <summary>
		/// Returns whether this point cloud is enabled.
		/// </summary>
		/// <returns>whether this point cloud is enabled.</returns>
		public bool isEnabled() {
			return enabled;
		}
		
		/// <summary>
		/// Returns the bounding box of this point cloud.
		/// </summary>
		/// <returns>the array of bounding box values.</returns>
		public double[] getExtents() {
			// Refills the shared extents array from the engine on each call; the returned array is
			// reused by the next call.
			XStreamEngine.getBoundingBox(pointCloudID, extents);
			return extents;
		}
		
		/// <summary>
		/// Returns the radius of the bounding outer rectangle that represents this
		/// point cloud as a cube.
		/// </summary>
		/// <returns>the radius of the bounding outer rectangle that represents this point cloud</returns>
		public double getRadius() {
			return radius;
		}
		
		/// <summary>
		/// Returns the scale of the point cloud.
		/// </summary>
		/// <param name="multiply">whether to multiply against the multiplier.</param>
		/// <returns>the scale of the point cloud.</returns>
		public double getScale(bool multiply) {
			// The multiplier is a second factor. For example, scale 2 with a multiplier of 0.5
			// gives an effective scale of 1.
			if(multiply)
				return scale*getScaleMultiplier();
			else
				return scale;
		}
		
		/// <summary>
		/// Sets the scale of the point cloud.
		/// </summary>
		/// <param name="scale">the scale to use.</param>
		public void setScale(double scale) {
			this.scale = scale;	
			// The engine always receives the product of scale and multiplier.
			XStreamEngine.setScale(pointCloudID, scale * scaleMultiplier);
		}
		
		/// <summary>
		/// Returns the scale multiplier being used.
		/// Note: this is a value being used in addition to the scale
		/// and passed down to the point cloud.
		/// </summary>
		/// <returns>the scale multiplier being used.</returns>
		public double getScaleMultiplier() {
			return scaleMultiplier;
		}
		
		/// <summary>
		/// Sets the scale multiplier being used.
		/// Note: this is a value being used in addition to the scale
		/// and passed down to the point cloud.
		/// </summary>
		public void setScaleMultiplier(double scaleMultiplier) {
			this.scaleMultiplier = scaleMultiplier;
			XStreamEngine.setScale(pointCloudID, scale * scaleMultiplier);
		}
		
		/// <summary>
		/// Closes the point cloud from memory.
		/// </summary>
		public void close() {
			// The cloud is disabled before the native close, and the id is not cleared afterwards.
			setEnabled(false);
			XStreamEngine.closePointCloud(pointCloudID);
			
		}
		
		
		/// <summary>
		/// Fisher-Yates shuffle in place; a list of 0 or 1 items is left unchanged.
		/// </summary>
		private static void Shuffle(List<KPoint> list)  
		{  
		    Random rng = new Random();  
		    int n = list.Count;  
		    while (n > 1) {  
		        n--;  
		        int k = rng.Next(n + 1);  
		        KPoint value = list[k];  
		        list[k] = list[n];  
		        list[n] = value;  
		    }  
		}  
		
		
		/// <summary>
		/// Returns the brightness being used when rendering the point cloud.
		/// </summary>
		/// <returns>the brightness being used when rendering the point cloud.</returns>
		public float getBrightness() {
			return brightness;
		}
		
		/// <summary>
		/// Sets the brightness being used when rendering the point cloud.
		/// </summary>
		/// <param name="brightness">the brightness to use when rendering the point cloud.</param>
		public void setBrightness(float brightness) {
			this.brightness = brightness;
			refreshProperties();
		}
		
		/// <summary>
		/// Returns the contrast being used when rendering the point cloud.
		/// </summary>
		/// <returns>the contrast being used when rendering the point cloud.</returns>
		public float getContrast() {
			return contrast;
		}
		
		/// <summary>
		/// Sets the contrast being used when rendering the point cloud.
		/// </summary>
		/// <param name="contrast">the contrast to use when rendering the point cloud.</param>
		public void setContrast(float contrast) {
			this.contrast = contrast;
			refreshProperties();
		}
		
		/// <summary>
		/// Sets the 3d location for this point cloud.
		/// </summary>
		/// <param name="x">the x position.</param>
		/// <param name="y">the y position.</param>
		/// <param name="z">the z position.</param>
		public void setLocation(double x, double y, double z) {
		
			// Subtracts the scaled origin so that the cloud's centre lands on (x,y,z). For
			// example, origin 5 at scale 2 placed at x=0 gives a translation of -10.
			matrix[12] = x - origin[0] * getScale(true);
			matrix[13] = y - origin[1] * getScale(true);
			matrix[14] = z - origin[2] * getScale(true);
			XStreamEngine.setPointCloudPosition(pointCloudID, matrix);
		}
		
		/// <summary>
		/// Returns the model matrix for this point cloud.
		/// </summary>
		/// <returns> the model matrix.</returns>
		public double[] getModelMatrix() {
			return matrix;
		}
		
		/// <summary>
		/// Sets the model matrix for this point cloud.
		/// </summary>
		/// <param name="modelMatrix">the model matrix to use.</param>
		public void setModelMatrix(double[] modelMatrix) {
			// Requires at least 16 elements; the values are copied into the owned matrix.
			for(int i = 0; i < 16; i++) {
	 			matrix[i] = modelMatrix[i];
			}
 			
 			XStreamEngine.setPointCloudPosition(pointCloudID, matrix);
		}
		
		/// <summary>
		/// Returns the 3d location of this point cloud.
		/// </summary>
		/// <returns>the 3d point array location.
		/// 0 = x,
		/// 1 = y,
		/// 2 = z.
		/// </returns>
		public double[] getLocation() {
			// Adds the scaled origin back to the translation, which reverses setLocation when no
			// rotation is applied.
			return new double[] {matrix[12] + getOrigin()[0], matrix[13] + getOrigin()[1], matrix[14] + getOrigin()[2]}; 	
		}
		
		/// <summary>
		/// Returns the origin of the point cloud.  The origin is the center
		/// of the outer rectangle that bounds the point cloud.
		/// </summary>
		/// <returns>the 3d point array origin.
		/// 0 = x,
		/// 1 = y,
		/// 2 = z.
		/// </returns>
		public double[] getOrigin() {
			// Returns a new scaled copy each time, so the stored origin stays unscaled.
			return new double[] {origin[0] * getScale(true), origin[1] * getScale(true), origin[2] * getScale(true)};
		}
		
		/// <summary>
		/// Resets the model matrix of the point cloud back to the identity.
		/// </summary>
		public void reset() {
			// Copies from the identity array rather than reassigning, so references from
			// getModelMatrix() stay live.
			for(int i = 0; i < 16; i++) {
				matrix[i] = identityMatrix[i];
			}
			XStreamEngine.setPointCloudPosition(pointCloudID, matrix);
		}
	}
}
