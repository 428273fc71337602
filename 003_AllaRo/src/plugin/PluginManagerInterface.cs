using AllaRo.api;
using System;
using System.Collections.Generic;

namespace AllaRo.plugin
{
	/// <summary>
	/// Interface that represents a plugin manager class that allows you to modify specific
	/// state to manipulate points and surface data.
	/// </summary>
	public interface PluginManagerInterface
	{
		void reset();
		
		/// <summary>
		/// Aligns the point cloud to the 3D plane given by the current slice. 
		/// </summary>
		/// <param name="pco">the point cloud to snap.</param>
		void snapToModel(PointCloudObject pco);
		
		/// <summary>
		/// Loads the point cloud file.
		/// </summary>
		/// <param name="file">the point cloud file to load.</param>
		/// <returns>the point cloud object representing the point cloud loaded.</returns>
		PointCloudObject loadPointCloud(string file);
		
		/// <summary>
		/// Closes the point cloud from memory.
		/// </summary>
		/// <param name="pointCloud">the point cloud to close.</param>
		void closePointCloud(PointCloudObject pointCloud);
		
		/// <summary>
		/// Closes all the point clouds from memory.
		/// </summary>
		void closeAllPointClouds();
		
		/// <summary>
		/// Returns the list of all the point cloud objects loaded.
		/// </summary>
		/// <returns>the list of point cloud objects.</returns>
		List<PointCloudObject> getPointCloudsObjects();
		
		/// <summary>
		/// Returns the currently selected slice.
		/// </summary>
		/// <returns>the currently selected slice.</returns>
		Slice getSelectedSlice();
		
		/// <summary>
		/// Sets the selected slice.
		/// </summary>
		/// <param name="slice">the slice to select.</param>
		void setSelectedSlice(Slice slice);
		
		/// <summary>
		/// A two-point slice is defined by two picked positions.
		/// </summary>
		void doTwoPointSlice();
		/// <summary>
		/// Positions the slice using the last point the user clicked.
		/// </summary>
		/// <param name="doWidth">whether to do width.</param>
		void positionSlice(bool doWidth);
		
		/// <summary>
		/// Positions the slice using the passed in position.
		/// </summary>
		/// <param name="position">the 3d position of the slice.</param>
		void positionSlice(double[] position);
		
		/// <summary>
		/// Positions the slice using the passed in position, and orients it to the second position
		/// passed in.
		/// </summary>
		/// <param name="position1">the first position.</param>
		/// <param name="position2">the second position.</param>
		void positionSlice(double[] position1, double[] position2);
		
		/// <summary>
		/// Starts or stops the slice moving along the curve.
		/// </summary>
		void sliceFollowCurve(bool start);
		void activateSliceForClipping();
		
		/// <summary>
		/// Adds a new slice to the plugin.
		/// </summary>
		/// <param name="force">whether to force the creation of the slice.</param>
		Slice addSlice(bool force);
		
		/// <summary>
		/// Removes all the slices from the state.
		/// </summary>
		void removeAllSlices();
		
		/// <summary>
		/// Removes the specific slice from the state.
		/// </summary>
		/// <param name="slice">the slice to remove.</param>
		void removeSlice(Slice slice);
		
		/// <summary>
		/// Returns the list of all slices.
		/// </summary>
		/// <returns>the list of all slices.</returns>
		List<Slice> getSlices();
		
		/// <summary>
		/// Requests a redraw.
		/// </summary>
		/// <param name="allWindows">whether to redraw all windows.</param>
		void redraw(bool allWindows);
		
		/// <summary>
		/// Sets the lighting mode to use when drawing the point clouds.
		/// 0 = no lighting
		/// 1 = point lighting
		/// 2 = blinn lighting
		/// </summary>
		/// <param name="mode">the lighting mode to use.</param>
		void setLightingMode(int mode);
		
		/// <summary>
		/// Gets the lighting mode being used when drawing the point clouds.
		/// </summary>
		/// <returns>the lighting mode being used when drawing the point clouds.</returns>
		int getLightingMode();
		
		void focusPointCloud(PointCloudObject pointCloud);
		void alignToSlice(Slice slice);
		void alignViewToCurve();
		
		void forcePointsReload();

		
		/// <summary>
		/// Adds a new lasso clip to the state.
		/// </summary>
		/// <param name="force">whether to force the creation of the new lasso clip.</param>
		/// <param name="select">whether to select this newly created clip.</param>
		/// <param name="invert">whether to invert the contents of the clip once created.</param>
		Clip addClip(bool force, bool select, bool invert);
		
		/// <summary>
		/// Removes all the lasso clips from the state.
		/// </summary>
		void removeAllClips();
		
		/// <summary>
		/// Remove the specific lasso clip from the state.
		/// </summary>
		/// <param name="Clip">the lasso clip to remove.</param>
		void removeClip(Clip Clip);
		
		/// <summary>
		/// Returns the list of all Clips.
		/// </summary>
		/// <returns>the list of all Clips.</returns>
		List<Clip> getClips();
		/// <summary>
		/// Applies the given clips to the point display.
		/// </summary>
		void processClips(List<Clip> clips);
		
		/// <summary>
		/// Adds a new lasso clip group to the state.
		/// </summary>
		/// <returns>the newly created lasso clip group.</returns>
		ClipGroup addClipGroup();
		
		/// <summary>
		/// Removes all the lasso clip groups from the state.
		/// </summary>
		void removeAllClipGroups();
		
		/// <summary>
		/// Remove the specific lasso clip group from the state.
		/// </summary>
		/// <param name="ClipGroup">the lasso clip group to remove.</param>
		void removeClipGroup(ClipGroup ClipGroup);
		
		/// <summary>
		/// Returns the list of all Clip Groups.
		/// </summary>
		/// <returns>the list of all Clip Groups.</returns>
		List<ClipGroup> getClipGroups();
		void exportPointCloud(string fileName);
		
		void setSnap(bool snap);
		bool getSnap();
		
		/// <summary>
		/// Returns the single shared PlaneShader, whose enable states are stored per view id.
		/// </summary>
		PlaneShader getPlaneShader();
		void configurePlaneShader();
		/// <summary>
		/// Switches the plane shader for the current view or, when allWindows is set, for every
		/// view.
		/// </summary>
		void enablePlaneShader(bool enable, bool allWindows);
		/// <summary>
		/// The id returned here matches the keys used by PlaneShader.setEnabled.
		/// </summary>
		string getCurrentViewID();
		
		/// <summary>
		/// Adds a new view point to the state.
		/// </summary>
		/// <returns>the newly created view point.</returns>
		Viewpoint addViewpoint();
		
		/// <summary>
		/// Removes all the view points from the state.
		/// </summary>
		void removeAllViewpoints();
		
		/// <summary>
		/// Remove the specific view point from the state.
		/// </summary>
		/// <param name="viewPoint">the view point to remove.</param>
		void removeViewpoint(Viewpoint viewPoint);
		
		/// <summary>
		/// Returns the list of all view points.
		/// </summary>
		/// <returns>the list of all view points.</returns>
		List<Viewpoint> getViewpoints();
		/// <summary>
		/// Applies a saved viewpoint's views to the open windows.
		/// </summary>
		void processViewpoint(Viewpoint viewPoint);
		
		void returnFocus();
		
		void setPointCloudsVisible(bool show);
		bool getPointCloudsVisible();
		

		
		/// <summary>
		/// VersionChecker splits this string on '.' and expects four numeric parts.
		/// </summary>
		string getVersion();
		void generateVector(bool outline);
		void insertAppSpecificData(int type);
		void movePointClouds(List<PointCloudObject> pointClouds);
		void alignPointClouds(List<PointCloudObject> pointClouds);
		/// <summary>
		/// The angle is given in degrees around the given axis.
		/// </summary>
		void flipPointCloud(int axis, double degreeAngle, List<PointCloudObject> pointClouds);
		void planeFromSlice();
		void sliceFromPlane();
		/// <summary>
		/// Reports whether an interactive feedback operation is in progress; cancelFeedbackMode
		/// ends it.
		/// </summary>
		bool isFeedbackMode();
		void cancelFeedbackMode();
		void calculateBounds();
		/// <summary>
		/// Valid after calculateBounds has been called.
		/// </summary>
		double getBoundsRadius();

		bool planeThroughPoints();
		void copyPoints(string filePath);
		void generateReport(string filePath);
		
		bool getClashMode();
		
		/// <summary>
		/// The triangles array holds the triangle coordinates, and triangleCount gives how many
		/// triangles are in it.
		/// </summary>
		void doClash(double[] triangles, int triangleCount);
		int getClashCount();
		void setClashMode(bool enabled);
		
		/// <summary>
		/// Passed by ref so that the implementation can replace the array.
		/// </summary>
		void getClashPoints(ref double[] clashPoints);
		
		void copySettings();
		void pasteSettings();
		void copyClashPoints();
		void setDirty();
		void ProcessImageDataAI(string season, string time, string weather, int ratio, int resolution, string advancedPrompt, bool photoRealistic);
		/// <summary>
		/// The onComplete callback runs once the capture has finished, and may be null.
		/// </summary>
		void GrabScreen(System.Action onComplete = null);
	}

}
