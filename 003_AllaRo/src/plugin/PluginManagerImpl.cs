/*
 * Holds the shared model of a point cloud plugin: loaded clouds, slices, clips, clip groups and
 * viewpoints, plus clash results and the plane shader. View-specific work is left to abstract
 * members that subclasses implement. The concrete methods edit these lists or the selected slice
 * and then call the abstract redraw. Point data moves in batches through XStreamEngine's
 * selection: the selected count is read, then fixed-size buffers are filled, with 3 doubles, 5
 * colour bytes and 56 extra bytes per point. Export, copy, reporting and plane fitting all read
 * from whatever that selection currently holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using AllaRo.api;
using AllaRo.file;
using AllaRo.sdk;
using AllaRo.ui;

namespace AllaRo.plugin
{
	public abstract class PluginManagerImpl : PluginManagerInterface
	{
        /// <summary>
        /// Upper bound on stored clash points; the clashes buffer holds three doubles (x, y, z) for
        /// each one.
        /// </summary>
        protected static readonly int MAX_CLASHES = 1000;
        private static readonly Matrix4d identityMatrix = Matrix4d.Identity;
        /// <summary>
        /// The identity matrix flattened row by row (M11..M44), passed to doMeshCollision as the
        /// mesh transform so triangles are used as given.
        /// </summary>
        private static readonly double[] identityArray = new double[] {
            identityMatrix.M11, identityMatrix.M12, identityMatrix.M13, identityMatrix.M14,
            identityMatrix.M21, identityMatrix.M22, identityMatrix.M23, identityMatrix.M24,
            identityMatrix.M31, identityMatrix.M32, identityMatrix.M33, identityMatrix.M34,
            identityMatrix.M41, identityMatrix.M42, identityMatrix.M43, identityMatrix.M44 };
        protected readonly List<PointCloudObject> pointClouds;
        protected readonly List<Slice> slices;
        protected readonly List<Clip> clips;
        protected readonly List<ClipGroup> clipGroups;
        protected readonly List<Viewpoint> viewpoints;
        protected readonly PlaneShader planeShader;
        /// <summary>
        /// Flat x, y, z triples; only the first clashCount * 3 entries are valid.
        /// </summary>
        protected readonly double[] clashes;
        protected int clashCount;
        protected string currentViewID;
        protected Slice selectedSlice;
        protected bool renderPointClouds;
        protected Vector4d planeVector;
        protected bool clashModeEnabled;
        private readonly System.Threading.AutoResetEvent waitHandle;
        private int lightingMode;
        protected string PROJECT_VERSION;
        private Eto.Forms.SaveFileDialog saveDialog;
        /// <summary>
        /// Static, so one grabbed screenshot is shared by every instance; ProcessImageDataAI does
        /// nothing while it is null.
        /// </summary>
        protected static System.Drawing.Bitmap screenshotImage = null;
        
        public PluginManagerImpl ()
		{
			pointClouds = new List<PointCloudObject> ();
			slices = new List<Slice> ();
			clips = new List<Clip> ();
			clipGroups = new List<ClipGroup> ();
			viewpoints = new List<Viewpoint> ();
			planeShader = new PlaneShader ();
			clashes = new double[3 * MAX_CLASHES];
			currentViewID = "";
			renderPointClouds = true;
			waitHandle = new System.Threading.AutoResetEvent (false);
			PROJECT_VERSION = "";

			// One dialog is kept and reused for saving each AI-generated image, so it remembers
			// the last chosen name.
			saveDialog = new Eto.Forms.SaveFileDialog ();
			saveDialog.Title = "Save PNG File";
			saveDialog.FileName = "untitled.png";
			saveDialog.Filters.Add (new Eto.Forms.FileFilter ("PNG Files", ".png"));
		}

		public abstract void sliceFollowCurve (bool start);

		public abstract void activateSliceForClipping ();

		public abstract void positionSlice (bool doWidth);

		public abstract void doTwoPointSlice ();

		public abstract void configurePlaneShader ();

		public abstract void enablePlaneShader (bool enable, bool allWindows);

		public abstract void returnFocus ();

		public abstract Slice addSlice (bool force);

		public abstract Viewpoint addViewpoint ();

		public abstract void processViewpoint (Viewpoint viewPoint);

		public abstract void redraw (bool allWindows);

		public abstract void focusPointCloud (PointCloudObject pointCloud);

		public abstract void alignToSlice (Slice slice);

		public abstract void alignViewToCurve ();
		
        public abstract Clip addClip(bool force, bool select, bool invert);

        public abstract void processClips(List<Clip> clips);
        
		public abstract ClipGroup addClipGroup ();
		
		public abstract void setSnap (bool snap);

		public abstract bool getSnap ();

		public abstract string getVersion ();

		public abstract void generateVector (bool outline);
		
		public abstract void calculateBounds ();
		
        public abstract void movePointClouds(List<PointCloudObject> pointClouds);

        public abstract void alignPointClouds(List<PointCloudObject> pointClouds);

        public abstract void copySettings();

        public abstract void pasteSettings();

        public abstract void copyClashPoints();

        public abstract void forcePointsReload();

        public abstract void GrabScreen(System.Action onComplete = null);

        public void setPointCloudsVisible (bool show)
		{
			renderPointClouds = show;
			redraw (true);
		}

		public bool getPointCloudsVisible ()
		{
			return renderPointClouds;
		}

		/// <summary>
		/// Tears down in order: clip groups, clips, slices, viewpoints, then clouds, each removal
		/// redrawing. Shader state, the slice selection and engine windows are cleared after that,
		/// and the UI is refreshed before a final redraw.
		/// </summary>
		public void reset ()
		{
			removeAllClipGroups ();
			removeAllClips ();
			removeAllSlices ();
			removeAllViewpoints ();
			closeAllPointClouds ();
			planeShader.reset ();
			selectedSlice = null;
			XStreamEngine.resetWindows ();
			MainETO.refreshUI ();
			redraw (false);
		}

		public void setSelectedSlice (Slice slice)
		{
			selectedSlice = slice;
		}

		public Slice getSelectedSlice ()
		{
			return selectedSlice;
		}

		public virtual void insertAppSpecificData (int type) {}

		public virtual void snapToModel (PointCloudObject pco) {}

		/// <summary>
		/// Does nothing without a selected slice; otherwise moves its origin and realigns the view
		/// to it.
		/// </summary>
		public void positionSlice (double[] position)
		{
			if (selectedSlice != null) {
				// update the origin with p1
				selectedSlice.setOrigin(position);
				// re-align to slice
				alignToSlice(selectedSlice);
				// redraw
				redraw(true);
			}
		}

        /// <summary>
        /// The slice is centred between the two picks and sized to their distance. Example: (0,0,0)
        /// and (3,4,0) give origin (1.5,2,0) and width 5.
        /// </summary>
        public void positionSlice(double[] position1, double[] position2)
        {
            if (selectedSlice != null)
            {
                // update the origin 
                double[] origin = new double[] { ((position1[0] + position2[0]) / 2), ((position1[1] + position2[1]) / 2), ((position1[2] + position2[2]) / 2) };
                double dx = position2[0] - position1[0];
                double dy = position2[1] - position1[1];
                double dz = position2[2] - position1[2];
                double width = Math.Sqrt(dx * dx + dy * dy + dz * dz);
				// Width is rounded to 6 decimals before storing, so a distance of 5.00000004
				// becomes 5.
				selectedSlice.setOrigin(origin);
                // update the width
                selectedSlice.setWidth(Math.Round(width, 6));
                // re-align to slice
                alignToSlice(selectedSlice);
                // redraw
                redraw(true);
            }
        }

        public string getCurrentViewID()
        {
            return currentViewID;
        }

        public PlaneShader getPlaneShader()
        {
            return planeShader;
        }

        /// <summary>
        /// Any path starting with "http" in any case is opened as a remote cloud; everything else is
        /// opened as a local file. The new cloud is appended to the shared list and returned.
        /// </summary>
        public virtual PointCloudObject loadPointCloud(string file)
        {
            PointCloudObject pco = null;
            if (file.ToLowerInvariant().StartsWith("http")) {
                pco = new PointCloudObject(file, PointCloudObject.BRARELIN_TYPE);
            } else {

				pco = new PointCloudObject(file, PointCloudObject.FILE_TYPE);

			}
            if (pco != null) {
                pointClouds.Add(pco);
            }
            return pco;
        }

        /// <summary>
        /// Every cloud is closed before the list is emptied; a single redraw follows.
        /// </summary>
        public virtual void closeAllPointClouds()
        {
            foreach (PointCloudObject pointCloud in pointClouds) {
                pointCloud.close();
            }
            pointClouds.Clear();
            redraw(true);
        }

        public virtual void closePointCloud(PointCloudObject pointCloud)
        {
            if (pointCloud != null)
            {
                pointCloud.close();
                pointClouds.Remove(pointCloud);
                redraw(true);
            }
        }

        public virtual void removeAllSlices()
        {
            slices.Clear();
            redraw(true);
        }

        public virtual void removeSlice(Slice slice)
        {
            slices.Remove(slice);
            redraw(true);
        }

        public virtual void removeAllViewpoints()
        {
            viewpoints.Clear();
        }

        public virtual void removeViewpoint(Viewpoint viewpoint)
        {
            viewpoints.Remove(viewpoint);
        }

        public List<Viewpoint> getViewpoints()
        {
            return viewpoints;
        }

        public List<PointCloudObject> getPointCloudsObjects()
        {
            return pointClouds;
        }

        public List<Slice> getSlices()
        {
            return slices;
        }

        public void setLightingMode(int mode)
        {
            lightingMode = mode;
            redraw(true);
        }

        public int getLightingMode()
        {
            return lightingMode;
        }

        public void removeAllClips()
        {
            clips.Clear();
            redraw(true);
        }

        public void removeClip(Clip clip)
        {
            clips.Remove(clip);
            redraw(true);
        }

        public List<Clip> getClips()
        {
            return clips;
        }

        public void removeAllClipGroups()
        {
            clipGroups.Clear();
            redraw(true);
        }

        public void removeClipGroup(ClipGroup ClipGroup)
        {
            clipGroups.Remove(ClipGroup);
            redraw(true);
        }

        public List<ClipGroup> getClipGroups()
        {
            return clipGroups;
        }

        /// <summary>
        /// The writer is chosen by extension, case-insensitively: .las, .e57 and .rcs have their
        /// own writers, and anything else, including no extension, is written as PTS.
        /// </summary>
        public virtual void exportPointCloud(string outputFile)
        {
            WriterInterface writer;
            if (outputFile.ToLowerInvariant().EndsWith(".las"))
            {
                writer = new LASWriter();
            }
            else if (outputFile.ToLowerInvariant().EndsWith(".e57"))
            {
                writer = new E57Writer();
            }
            else if (outputFile.ToLowerInvariant().EndsWith(".rcs"))
            {
                writer = new RECAPWriter();
            }
            else
            {
                writer = new PTSWriter();
            }
            // The writer is told the total up front, and points come from the engine's current
            // selection, not from the listed clouds.
            long pointCount = XStreamEngine.getSelectedPointsCount();
            writer.setOutputFile(new System.IO.FileStream(outputFile, System.IO.FileMode.Create), pointCount);
            // Buffers are sized for one batch and reused for every batch.
            int batchSize = 100000;
            double[] position = new double[3 * batchSize];
            byte[] rgbi = new byte[5 * batchSize];
            byte[] extra = new byte[56 * batchSize];
            long count = XStreamEngine.getSelectedPointsCount();
            int counter = batchSize;
            long i = 0;
            while (i < count)
            {
                // Only the last batch shrinks. For 250000 points the batches are 100000, 100000,
                // then 50000 at i = 200000.
                if ((i + counter) > count)
                {
                    counter = (int)(count - i);
                }
                XStreamEngine.getSelectedPoints(position, rgbi, extra, i, counter);
                List<KPoint> points = new List<KPoint>();
                for (int j = 0; j < counter; j++)
                {
                    KPoint point = new KPoint(position[j * 3], position[j * 3 + 1], position[j * 3 + 2]);
                    point.r = rgbi[j * 5];
                    point.g = rgbi[j * 5 + 1];
                    point.b = rgbi[j * 5 + 2];
                    point.intensity = rgbi[j * 5 + 3];
                    point.classification = rgbi[j * 5 + 4];
                    points.Add(point);
                }
                writer.writePoints(points);
                // Steps by the full batch size even after the last short batch, which just pushes
                // i past count and ends the loop.
                i += batchSize;
            }

            writer.close();
        }

        /// <summary>
        /// Shifts each cloud by modelTarget - cloudTarget. Example: cloud at (10,0,0), modelTarget
        /// (5,5,0), cloudTarget (2,5,0) gives (13,0,0). Bounds are recomputed last, after the UI
        /// refresh.
        /// </summary>
        protected virtual void doMovePointClouds(List<PointCloudObject> pointClouds, double[] modelTarget, double[] cloudTarget)
        {
            foreach (PointCloudObject pco in pointClouds)
            {
                pco.setLocation(pco.getLocation()[0] + modelTarget[0] - cloudTarget[0], pco.getLocation()[1] + modelTarget[1] - cloudTarget[1], pco.getLocation()[2] + modelTarget[2] - cloudTarget[2]);
            }
            redraw(false);
            MainETO.refreshUI();
            calculateBounds();
        }

        /// <summary>
        /// Rotates each cloud so its reference frame lines up with the given vectors, with xVector
        /// used as up and zVector as the look direction. Only the rotation is applied,
        /// post-multiplied onto the existing model matrix.
        /// </summary>
        protected virtual void doAlignPointClouds(List<PointCloudObject> pointClouds, double[] xVector, double[] zVector)
        {
            foreach (PointCloudObject pco in pointClouds)
            {
                // capture
                double[] cloudModel = pco.getModelMatrix();
                Matrix4d matrix = new Matrix4d(cloudModel[0], cloudModel[1], cloudModel[2], cloudModel[3], cloudModel[4], cloudModel[5], cloudModel[6], cloudModel[7], cloudModel[8], cloudModel[9], cloudModel[10], cloudModel[11], cloudModel[12], cloudModel[13], cloudModel[14], cloudModel[15]);

                // align cloud with vectors
                Vector3d topVectorRhino = new Vector3d(xVector[0], xVector[1], xVector[2]);
                Vector3d frontVectorRhino = new Vector3d(zVector[0], zVector[1], zVector[2]);
                topVectorRhino.Normalize();
                frontVectorRhino.Normalize();
                // Both frames use an eye at the origin, so they hold rotation only; the cloud's
                // reference frame looks along +Y with +X up.
                Matrix4d modelViewMatrix = Matrix4d.LookAt(Vector3d.Zero, frontVectorRhino, topVectorRhino);
                Matrix4d pointCloudMatrix = Matrix4d.LookAt(Vector3d.Zero, Vector3d.UnitY, Vector3d.UnitX);
                // Product of the target frame and the inverse reference frame, giving the rotation
                // that carries the reference frame onto the target.
                Matrix4d vectorAlignment = modelViewMatrix * pointCloudMatrix.Inverted();
                // Rebuilding from the extracted quaternion's axis and angle leaves a pure rotation
                // matrix, discarding anything else the product held.
                Quaterniond quarternion = vectorAlignment.ExtractRotation();
                quarternion.ToAxisAngle(out Vector3d rotationAxis, out double rotationAngle);
                vectorAlignment = Matrix4d.CreateFromAxisAngle(rotationAxis, rotationAngle);
                matrix *= vectorAlignment;

                // update
                cloudModel[0] = matrix.M11;
                // Written back in the same row-major order it was read, M11 to M44 into indices 0
                // to 15.
                cloudModel[1] = matrix.M12;
                cloudModel[2] = matrix.M13;
                cloudModel[3] = matrix.M14;
                cloudModel[4] = matrix.M21;
                cloudModel[5] = matrix.M22;
                cloudModel[6] = matrix.M23;
                cloudModel[7] = matrix.M24;
                cloudModel[8] = matrix.M31;
                cloudModel[9] = matrix.M32;
                cloudModel[10] = matrix.M33;
                cloudModel[11] = matrix.M34;
                cloudModel[12] = matrix.M41;
                cloudModel[13] = matrix.M42;
                cloudModel[14] = matrix.M43;
                cloudModel[15] = matrix.M44;
                pco.setModelMatrix(cloudModel);
            }
            redraw(false);
            MainETO.refreshUI();
            calculateBounds();
        }

        /// <summary>
        /// Axis 1 selects Y and 2 selects Z; 0 and any other value fall through to the X rotation
        /// built first.
        /// </summary>
        public virtual void flipPointCloud(int axis, double degreeAngle, List<PointCloudObject> pointClouds)
        {
            // Degrees to radians, so 90 becomes π/2.
            double radians = (Math.PI / 180) * degreeAngle;
            Matrix4d rotation = Matrix4d.CreateRotationX(radians);
            if (axis == 1)
            {
                rotation = Matrix4d.CreateRotationY(radians);
            }
            else if (axis == 2)
            {
                rotation = Matrix4d.CreateRotationZ(radians);
            }

            foreach (PointCloudObject pco in pointClouds)
            {
                // capture
                double[] cloudModel = pco.getModelMatrix();
                Matrix4d orientation = new Matrix4d(cloudModel[0], cloudModel[1], cloudModel[2], cloudModel[3], cloudModel[4], cloudModel[5], cloudModel[6], cloudModel[7], cloudModel[8], cloudModel[9], cloudModel[10], cloudModel[11], cloudModel[12], cloudModel[13], cloudModel[14], cloudModel[15]);

                // apply the rotation matrix
                orientation *= rotation;

                // update
                cloudModel[0] = orientation.M11;
                cloudModel[1] = orientation.M12;
                cloudModel[2] = orientation.M13;
                cloudModel[3] = orientation.M14;
                cloudModel[4] = orientation.M21;
                cloudModel[5] = orientation.M22;
                cloudModel[6] = orientation.M23;
                cloudModel[7] = orientation.M24;
                cloudModel[8] = orientation.M31;
                cloudModel[9] = orientation.M32;
                cloudModel[10] = orientation.M33;
                cloudModel[11] = orientation.M34;
                cloudModel[12] = orientation.M41;
                cloudModel[13] = orientation.M42;
                cloudModel[14] = orientation.M43;
                cloudModel[15] = orientation.M44;
                pco.setModelMatrix(cloudModel);
            }
            redraw(true);
        }

        public virtual void planeFromSlice()
        {

        }

		public virtual void sliceFromPlane()
        {

        }

        public virtual bool isFeedbackMode()
        {
            return false;
        }

        public virtual void cancelFeedbackMode()
        {
            
        }


		/// <summary>
		/// Pads each cloud's location by its radius on every axis to get one combined box and
		/// returns half of its diagonal. With no clouds the infinities make the result infinite.
		/// </summary>
		public virtual double getBoundsRadius()
		{
			double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
			double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
			foreach(PointCloudObject point in pointClouds)
			{
				maxX = Math.Max(maxX, point.getLocation()[0] + point.getRadius());
				maxY = Math.Max(maxY, point.getLocation()[1] + point.getRadius());
				maxZ = Math.Max(maxZ, point.getLocation()[2] + point.getRadius());
				minX = Math.Min(minX, point.getLocation()[0] - point.getRadius());
				minY = Math.Min(minY, point.getLocation()[1] - point.getRadius());
				minZ = Math.Min(minZ, point.getLocation()[2] - point.getRadius());
			}
			return	(new Vector3d(minX, minY, minZ) - new Vector3d(maxX, maxY, maxZ)).Length / 2.0;
		}

		/// <summary>
		/// Fits a least-squares plane to the selected points, capped at 10,000,000 of them. It
		/// stores the result in planeVector as (nx, ny, nz, d) with n·p + d = 0, and returns false
		/// for fewer than three points or a degenerate spread.
		/// </summary>
		public virtual bool planeThroughPoints()
		{
			List<Vector3d> points = new List<Vector3d>();
			long max = XStreamEngine.getSelectedPointsCount();
			if (max > 10000000)
			{
				max = 10000000;
			}
			if (max < 3)
			{
				return false;
			}
			// All points are read in one call, so the buffers scale with the capped count: up to
			// 640 bytes per point.
			double[] positions = new double[max * 3];
			byte[] colours = new byte[max * 5];
			byte[] extra = new byte[max * 56];
			XStreamEngine.getSelectedPoints(positions, colours, extra, 0, max);
			for (int i = 0; i < max; i++)
			{
				Vector3d point = new Vector3d(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
				points.Add(point);
			}

			// Calculate the centroid (mean) of the points.
			Vector3d sum = Vector3d.Zero;
			foreach (Vector3d point in points)
			{
				sum += point;
			}
			// The plane must pass through the centroid; it becomes the d term below.
			Vector3d centroid = sum / points.Count;

			// Calculate the covariance matrix.
			double xx = 0;
			double xy = 0;
			double xz = 0;
			double yy = 0;
			double yz = 0;
			double zz = 0;
			foreach (Vector3d point in points)
			{
				Vector3d diff = point - centroid;
				xx += diff.X * diff.X;
				xy += diff.X * diff.Y;
				xz += diff.X * diff.Z;
				yy += diff.Y * diff.Y;
				yz += diff.Y * diff.Z;
				zz += diff.Z * diff.Z;
			}

			// Each value is the determinant of the covariance with one axis removed; the largest
			// marks the axis that is most stable to solve for.
			double det_x = yy * zz - yz * yz;
			double det_y = xx * zz - xz * xz;
			double det_z = xx * yy - xy * xy;

			// Find the largest determinant to determine the best axis to use for the cross product.
			double det_max = Math.Max(det_x, det_y);
			det_max = Math.Max(det_max, det_z);

			// A non-positive maximum means the points are collinear or coincident, so no plane is
			// defined.
			if (det_max <= 0)
			{
				return false;
			}

			Vector3d normal;
			// Solving with the chosen component fixed gives the normal. Example: points on z = 0
			// make xz, yz and zz zero, so det_z wins and the normal becomes (0, 0, det_z),
			// normalised to (0,0,1).
			if (det_max == det_x)
			{
				normal = new Vector3d(det_x, xz * yz - xy * zz, xy * yz - xz * yy);
			}
			else if (det_max == det_y)
			{
				normal = new Vector3d(xz * yz - xy * zz, det_y, xy * xz - yz * xx);
			}
			else
			{
				normal = new Vector3d(xy * yz - xz * yy, xy * xz - yz * xx, det_z);
			}

			// Normalize the plane normal.
			normal = Vector3d.Normalize(normal);
			// d = -n·centroid; with the z = 0 example and any centroid, d is 0.
			this.planeVector = new Vector4d(normal.X, normal.Y, normal.Z, Vector3d.Dot(-normal, centroid));
			return true;
		}

		/// <summary>
		/// Copies the selection into a new file in two passes over the selection. The first pass
		/// finds the bounding box, needed before the file is created, and the second adds the
		/// points. All coordinates are divided by the first cloud's scale, or 1 if none is loaded.
		/// </summary>
		public virtual void copyPoints(string filePath)
		{
            int batchSize = 100000;
            double[] position = new double[3 * batchSize];
            byte[] rgbi = new byte[5 * batchSize];
            byte[] extra = new byte[56 * batchSize];
            long count = XStreamEngine.getSelectedPointsCount();
            int counter = batchSize; long i = 0;
			double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
			double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

			// first get the AABB and copy units
			double scale = 1.0;
			if (pointClouds.Count > 0)
			{
				scale = pointClouds[0].getScale(false);
			}
			while (i < count)
			{
				if ((i + counter) > count)
				{
					counter = (int)(count - i);
				}
				XStreamEngine.getSelectedPoints(position, rgbi, extra, i, counter);
				for (int j = 0; j < counter; j++)
				{
					minX = Math.Min(minX, position[j * 3] / scale);
					minY = Math.Min(minY, position[j * 3 + 1] / scale);
					minZ = Math.Min(minZ, position[j * 3 + 2] / scale);
					maxX = Math.Max(maxX, position[j * 3] / scale);
					maxY = Math.Max(maxY, position[j * 3 + 1] / scale);
					maxZ = Math.Max(maxZ, position[j * 3 + 2] / scale);
				}
				i += batchSize;
			}
			// Created with the bounds and the point count; the remaining arguments are passed as
			// fixed values.
			XStreamEngine.createVPC(filePath, new double[] { minX, minY, minZ, maxX, maxY, maxZ }, count, "7500E2DC-66D1-4B77-823D-07649D368466", 1);

			// reset the loop
            counter = batchSize; i = 0;
			while (i < count)
			{
				if ((i + counter) > count)
				{
					counter = (int)(count - i);
				}
				XStreamEngine.getSelectedPoints(position, rgbi, extra, i, counter);
				for (int j = 0; j < counter; j++)
				{
					position[j * 3] /= scale;
					position[j * 3 + 1] /= scale;
					position[j * 3 + 2] /= scale;
				}
				// Extra data is not copied; only positions and the 5 colour bytes are passed.
				XStreamEngine.addPoints(position, rgbi, null, counter);
				i += batchSize;
			}
			// Indexing runs asynchronously; the loop below blocks the calling thread, polling
			// every half second until progress reports 0.
			XStreamEngine.indexVPC(0.0, 1e-4, 0, 1.0);
			while (XStreamEngine.getVPCProgress(2) != 0)
			{
                System.Threading.Thread.Sleep(500);
            }
		}

		/// <summary>
		/// Writes a CSV of the selected points with their distance to a slice. Only the first
		/// enabled slice is written: the method returns after it. If the existing file cannot be
		/// opened, nothing is written at all.
		/// </summary>
		public virtual void generateReport(string filePath)
		{
			System.IO.FileInfo csvFile = new System.IO.FileInfo(filePath);
			if (csvFile.Exists && SDKUtils.IsFileLocked(csvFile))
			{
				return;
			}
			// The header overwrites any existing content; rows are appended one batch at a time
			// after it.
			System.IO.File.WriteAllText(filePath, "X,Y,Z,R,G,B,Intensity,Classification,Distance\n");
			foreach (Slice slice in slices)
			{
				if (slice != null && slice.isEnabled())
				{
					// The selection is rebuilt from scratch so only points passing the slice's
					// clipping are read.
					XStreamEngine.clearSelectedPoints();
					this.activateSliceForClipping();
					XStreamEngine.selectAllPoints();
					int batchSize = 100000;
					double[] position = new double[3 * batchSize];
					byte[] rgbi = new byte[5 * batchSize];
					byte[] extra = new byte[56 * batchSize];
					long count = XStreamEngine.getSelectedPointsCount();
					// An empty selection ends the whole report with only the header line written.
					if (count == 0)
					{
						XStreamEngine.clearSelectedPoints();
						return;
					}
					int counter = batchSize;
					double scale = 1.0;
					if (pointClouds.Count > 0)
					{
						scale = pointClouds[0].getScale(false);
					}
					long i = 0;
					while (i < count)
					{
						var stringBuilder = new System.Text.StringBuilder();

						if ((i + counter) > count)
						{
							counter = (int)(count - i);
						}
						XStreamEngine.getSelectedPoints(position, rgbi, extra, i, counter);
						for (int j = 0; j < counter; j++)
						{
							double x = position[j * 3];
							double y = position[j * 3 + 1];
							double z = position[j * 3 + 2];
							// The distance is measured on scaled-down coordinates, while the x, y,
							// z columns keep the raw values.
							double dist = SDKUtils.pointToPlaneDistance(slice, x / scale, y / scale, z / scale, scale);
							// Numbers are written in the invariant culture, so the decimal separator
							// is always a point and never adds a field.
							stringBuilder.AppendLine(x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture) + "," + z.ToString(CultureInfo.InvariantCulture) + "," + rgbi[j * 5].ToString() + "," + rgbi[j * 5 + 1].ToString() + "," + rgbi[j * 5 + 2].ToString() + "," + rgbi[j * 5 + 3].ToString() + "," + rgbi[j * 5 + 4].ToString() + "," + dist.ToString(CultureInfo.InvariantCulture));
						}
						System.IO.File.AppendAllText(filePath, stringBuilder.ToString());
						i += batchSize;
					}
					XStreamEngine.clearSelectedPoints();
					return;
				}
			}
		}

		/// <summary>
		/// A triangleCount of 0 means clash enabled clouds against each other; otherwise each
		/// enabled cloud is tested against the given triangles. Results from each call are kept
		/// only if the whole batch fits under MAX_CLASHES, so a batch that would overflow is
		/// dropped entirely rather than truncated.
		/// </summary>
		public virtual void doClash(double[] triangles, int triangleCount)
		{
			if (triangleCount == 0)
			{
				clashCount = 0;
				for (int i = 0; i < pointClouds.Count; i++)
				{
					if (clashCount >= MAX_CLASHES || !pointClouds[i].isEnabled())
					{
						continue;
					}
					// Starts at i and skips j == i, so each unordered pair of clouds is tested
					// once.
					for (int j = i; j < pointClouds.Count; j++)
					{
						if (clashCount >= MAX_CLASHES || !pointClouds[j].isEnabled() || j == i)
						{
							continue;
						}
						double[] coll = new double[MAX_CLASHES * 3];
						int count = XStreamEngine.doPointCloudCollision(pointClouds[i].getID(), pointClouds[j].getID(), MAX_CLASHES, coll);
						if (count + clashCount <= MAX_CLASHES)
						{
							Array.Copy(coll, 0, clashes, clashCount * 3, count * 3);
							clashCount += count;
						}
					}
				}
				return;
			}
			// This branch does not reset clashCount, so mesh results add to whatever is already
			// stored.
			for (int i = 0; i < pointClouds.Count; i++)
			{
				if (clashCount >= MAX_CLASHES || !pointClouds[i].isEnabled())
				{
					continue;
				}
				double[] coll = new double[MAX_CLASHES * 3];
				int count = XStreamEngine.doMeshCollision(pointClouds[i].getID(), MAX_CLASHES, coll, triangles, triangleCount, identityArray);
				if (count + clashCount <= MAX_CLASHES)
				{
					Array.Copy(coll, 0, clashes, clashCount * 3, count * 3);
					clashCount += count;
				}
			}
		}

		public virtual int getClashCount()
		{
			return clashCount;
		}

		/// <summary>
		/// The caller's array must hold at least getClashCount() * 3 doubles.
		/// </summary>
		public virtual void getClashPoints(ref double[] clashPoints)
		{
			Array.Copy(clashes, clashPoints, clashCount * 3);
		}

		/// <summary>
		/// Switching mode either way discards stored clash points.
		/// </summary>
		public virtual void setClashMode(bool enabled)
		{
			clashCount = 0;
			clashModeEnabled = enabled;
		}

		public virtual bool getClashMode()
		{
			return clashModeEnabled;
		}

        public virtual void setDirty()
        {
            
        }

		/// <summary>
		/// True when the project version is lower than the running version. Versions are compared
		/// part by part, so "2023.1.5" is older than "2023.10".
		/// </summary>
		private bool isOlder()
		{
			bool result = false;
			// Both strings must be two to four numeric parts, otherwise Version.Parse throws.
			Version me = Version.Parse(this.getVersion());
			if (Version.Parse(this.PROJECT_VERSION) < me)
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// True only when the project is older than the running version and its first two parts are
		/// a year of 2023 or less with minor part 0. Example: "2022.0" gives true, while "2022.3"
		/// gives false.
		/// </summary>
		protected virtual bool oldPointCloudQuality() 
		{
			bool result = false;
			if (this.isOlder())
			{
				string[] proj = this.PROJECT_VERSION.Split('.');
				if ((int.Parse(proj[0]) <= 2023) && (int.Parse(proj[1]) < 1)) 
				{
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Sends the shared screenshot and a text prompt to the engine's image generator. A
		/// returned image is offered for saving on the UI thread; otherwise an error box is shown
		/// there.
		/// </summary>
		public virtual void ProcessImageDataAI(string season, string time, string weather, int ratio, int resolution, string advancedPrompt, bool photoRealistic)
		{
			System.Drawing.Image image = null;
			if (screenshotImage == null)
			{
				return;
			}
			String prompt = "Place the image item in appropriate scenery where data is missing." +
				"Time of day should be " + time + "." +
				"Season should be " + season + "." +
				"Weather should be " + weather + ".";
			// A non-empty advanced prompt replaces the season, time and weather text entirely, but
			// the sentences appended below are still added.
			if (advancedPrompt.Length > 0)
			{
				prompt = advancedPrompt;
			}
			prompt += "Do not change the camera angle or framing of the image.";
            if (photoRealistic)
			{
				prompt += "Enhance image to be photo realistic.";
			}

			// Convert the Image to a base64 string
			System.IO.MemoryStream ms = new System.IO.MemoryStream();
			// The image travels as base64 text, encoded to UTF-8 bytes, in both directions.
			screenshotImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
			String base64Image = Convert.ToBase64String(ms.ToArray());
			
			// Convert the base64 string to a byte array
			System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
			byte[] inputBytes = encoding.GetBytes(base64Image);
            int promptCount = inputBytes.Length;
			if (promptCount == -1)
			{
				return;
			}
			byte[] textBytes = encoding.GetBytes(prompt);
			// Fixed result buffer of 70,560,000 bytes; the engine returns how many base64 bytes it
			// wrote, and anything not above 0 is treated as failure.
			int imageBufferSize = 70560000;
			byte[] imageBase64Data = new byte[imageBufferSize];
            int imageCount = XStreamEngine.ProcessImageDataAI(inputBytes, promptCount, textBytes, textBytes.Length, imageBase64Data, ratio, resolution);
			if (imageCount > 0)
			{
				// Convert the base64 string back to an Image
				String result = System.Text.Encoding.UTF8.GetString(imageBase64Data, 0, imageCount);
				byte[] byteImage = System.Convert.FromBase64String(result);
				using (var ms2 = new System.IO.MemoryStream(byteImage, 0, byteImage.Length))
				{
					image = System.Drawing.Image.FromStream(ms2);
					// Dialogs must run on the UI thread, so showing and saving are marshalled
					// there with Invoke.
					Eto.Forms.Application.Instance.Invoke(() =>
					{
						if (this.saveDialog.ShowDialog(null) == Eto.Forms.DialogResult.Ok)
						{
							image.Save(this.saveDialog.FileName);
						}
					}
					);
				}
			}
			else
			{
				Eto.Forms.Application.Instance.Invoke(() =>
				{
					Eto.Forms.MessageBox.Show("AI Error. Please try again.", Eto.Forms.MessageBoxType.Information);
				}
				);
			}
		}
	}
}
