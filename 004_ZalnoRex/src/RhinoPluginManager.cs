/*
 * Connects a point-cloud plugin core to Rhino. A single manager instance subscribes to document,
 * view and object events, and passes slice and snap work to a display conduit. It turns slices,
 * clips, viewpoints and shader settings into Rhino cameras, construction planes, curves and point
 * objects. Settings travel as one flat binary record: saveSettings writes a header, then point
 * clouds, slices, clips, clip groups, plane shader and viewpoints, and loadSettings reads them
 * back in that same order, so the two must change together. Clip selection runs on worker threads
 * and goes back to the UI thread for view work, and copy/paste of settings shares one temporary
 * archive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AllaRo.sdk;
using AllaRo.api;
using AllaRo.plugin;
using RhinoFileIO = Rhino.FileIO;
using System.Drawing;
using Rhino.DocObjects;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Threading;

namespace ZalnoRex
{
	/// <summary>
	/// Only one instance is built, through getInstance. The lists and state used throughout
	/// (slices, clips, clipGroups, pointClouds, viewpoints, planeShader, selectedSlice) are not
	/// declared here, so they come from the base class.
	/// </summary>
	public class RhinoPluginManager : PluginManagerImpl
	{
		/// <summary>
		/// The conduit is handed this manager and does the drawing, slice positioning, curve
		/// alignment and snap handling. It is created and enabled once in the constructor.
		/// </summary>
		private readonly DaltarelDisplayConduit conduit;
		/// <summary>
		/// Keeps the conduit's snap state from onSaveDocument until onEndSaveDocument, so a save
		/// leaves snapping as it was.
		/// </summary>
		private bool snap = false;
		private static RhinoPluginManager instance = null;
		/// <summary>
		/// Shared by every copySettings and pasteSettings call. It is only created by copySettings,
		/// so pasting before any copy in the session does nothing.
		/// </summary>
		private static RhinoFileIO.BinaryArchiveFile baf = null;

		/// <summary>
		/// Private so that getInstance is the only way to build the manager. The Rhino events are
		/// static, so a second instance would register every handler a second time.
		/// </summary>
		private RhinoPluginManager()
		{
			
			 this.conduit = new DaltarelDisplayConduit(this);
			 this.conduit.Enabled = true;
			Rhino.RhinoDoc.EndOpenDocumentInitialViewUpdate += new EventHandler<DocumentOpenEventArgs>(onEndOpenDocument);
			// Closing a document and creating a new one both go to onNewDocument, so either clears
			// plugin state and the conduit's snap point.
			Rhino.RhinoDoc.CloseDocument += new EventHandler<DocumentEventArgs>(onNewDocument);
			Rhino.RhinoDoc.NewDocument += new EventHandler<DocumentEventArgs>(onNewDocument);
			Rhino.RhinoDoc.BeginSaveDocument += new EventHandler<DocumentSaveEventArgs>(onSaveDocument);
			Rhino.RhinoDoc.EndSaveDocument += new EventHandler<DocumentSaveEventArgs>(onEndSaveDocument);
			Rhino.Display.RhinoView.SetActive += new EventHandler<ViewEventArgs>(RhinoView_SetActive);
			// The three object events below all rerun calculateBounds, which only does work in
			// clash mode. BeforeTransformObjects fires before the objects are transformed, so that
			// call sees their previous geometry.
			Rhino.RhinoDoc.ModifyObjectAttributes += new EventHandler<Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs>(RhinoDoc_ModifyObjectAttributes);
			Rhino.RhinoDoc.BeforeTransformObjects += new EventHandler<Rhino.DocObjects.RhinoTransformObjectsEventArgs>(RhinoDoc_BeforeTransformObjects);
			Rhino.RhinoDoc.AddRhinoObject += new EventHandler<RhinoObjectEventArgs>(RhinoDoc_AddRhinoObject);
		}

		void RhinoDoc_AddRhinoObject(object sender, RhinoObjectEventArgs e)
		{
			this.calculateBounds();
		}

		void RhinoDoc_BeforeTransformObjects(object sender, Rhino.DocObjects.RhinoTransformObjectsEventArgs e)
		{
			this.calculateBounds();
		}

		void RhinoDoc_ModifyObjectAttributes(object sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e)
		{
			this.calculateBounds();
		}

		public static RhinoPluginManager getInstance()
		{
			// Creates the instance on the first request; every later call returns the same object.
			if (instance == null){
				instance = new RhinoPluginManager();
			}
			return instance;
		}
		/// <summary>
		/// Has an empty body, so calling it changes nothing.
		/// </summary>
		public override void forcePointsReload(){}

		public override void returnFocus()
		{
			Rhino.RhinoApp.SetFocusToMainWindow();
		}

		public override void redraw(bool allWindows)
		{
			// Does nothing without an active document. With allWindows false, only the active view
			// is redrawn, and nothing is redrawn if there is no active view.
			if (Rhino.RhinoDoc.ActiveDoc != null)
			{
				if (allWindows)
				{
					Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
				}
				else
				{
					if (Rhino.RhinoDoc.ActiveDoc.Views.ActiveView != null)
					{ 
						Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
					}
				}
			}
		}

		void RhinoView_SetActive(object sender, ViewEventArgs e)
		{
			// Stores the newly active viewport's ID in string form, the same form used as the view
			// key in enablePlaneShader and in viewpoint records. All views are then redrawn.
			if (this.currentViewID != e.View.ActiveViewport.Id.ToString())
			{
				this.currentViewID = e.View.ActiveViewport.Id.ToString();
			}
			this.redraw(true);
		}

		public override void positionSlice(bool doWidth)
		{
			this.conduit.positionSlice(doWidth);
		}

		public override void doTwoPointSlice()
		{
			this.conduit.doTwoPointSlice();
		}

		public override void configurePlaneShader()
		{
			// Points the shader along the active camera's direction, unitized so only its heading
			// counts: (0,0,-5) becomes (0,0,-1). The centre is the active construction plane's
			// origin. Fresh arrays replace the old ones, and an active document and view are
			// assumed.
			this.planeShader.Direction = new double[3];
			this.planeShader.Direction[0] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraDirection.X;
			this.planeShader.Direction[1] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraDirection.Y;
			this.planeShader.Direction[2] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraDirection.Z;
			Rhino.Geometry.Vector3d direction = new Vector3d(this.planeShader.Direction[0], this.planeShader.Direction[1], this.planeShader.Direction[2]);
			direction.Unitize();

			this.planeShader.Direction[0] = direction.X;
			this.planeShader.Direction[1] = direction.Y;
			this.planeShader.Direction[2] = direction.Z;

			this.planeShader.Center = new double[3];
			this.planeShader.Center[0] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.GetConstructionPlane().Plane.OriginX;
			this.planeShader.Center[1] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.GetConstructionPlane().Plane.OriginY;
			this.planeShader.Center[2] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.GetConstructionPlane().Plane.OriginZ;
		}

		private void onEndOpenDocument(object sender, DocumentOpenEventArgs args)
		{

		}

		public void onNewDocument(object sender, DocumentEventArgs args)
		{
			// reset runs first. The document passed is the one being closed or created, and its
			// snap point is removed.
			this.reset();
			this.conduit.deleteSnapPoint(args.Document);
		}

		private void onSaveDocument(object sender, Rhino.DocumentSaveEventArgs args)
		{
			// The snap state is remembered, switched off and its point removed before writing, so
			// the snap point is not saved into the file. onEndSaveDocument puts the remembered
			// state back.
			this.snap = this.conduit.getSnap();
			this.conduit.setSnap(false);
			this.conduit.deleteSnapPoint(args.Document);
		}

		private void onEndSaveDocument(object sender, Rhino.DocumentSaveEventArgs args)
		{
			this.conduit.setSnap(this.snap);
		}

		/// <summary>
		/// Layout: viewpoint count, then per viewpoint its name and view count. Each view follows
		/// as its ID string, its lens length and nine doubles for eye, center and up.
		/// viewpointsFromArchive reads the same layout. An exception stops writing at that point
		/// and is not passed on.
		/// </summary>
		private void saveViewpointToArchve(RhinoFileIO.BinaryArchiveWriter archive)
		{
			try
			{
				archive.WriteInt(this.viewpoints.Count);
				foreach (Viewpoint v in this.viewpoints)
				{
					archive.WriteString(v.Name);
					archive.WriteInt(v.getViews().Count);
					foreach (View view in v.getViews())
					{
						archive.WriteString(view.ID);
						archive.WriteDouble(view.LensLength);
						archive.WriteDouble(view.Eye[0]);
						archive.WriteDouble(view.Eye[1]);
						archive.WriteDouble(view.Eye[2]);
						archive.WriteDouble(view.Center[0]);
						archive.WriteDouble(view.Center[1]);
						archive.WriteDouble(view.Center[2]);
						archive.WriteDouble(view.Up[0]);
						archive.WriteDouble(view.Up[1]);
						archive.WriteDouble(view.Up[2]);
					}
				}
			}
			catch(Exception e)
			{
			}
		}

		/// <summary>
		/// Layout: centre and direction as three doubles each, then distance, offset and blend.
		/// Repeat and hue follow as ints, then three colours as A,R,G,B bytes, then the enable-list
		/// count and its key/flag pairs. planeShaderFromArchive mirrors this field for field.
		/// </summary>
		private void savePlaneShaderToArchive(RhinoFileIO.BinaryArchiveWriter archive)
{
			try
			{
				archive.WriteDouble(this.planeShader.Center[0]);
				archive.WriteDouble(this.planeShader.Center[1]);
				archive.WriteDouble(this.planeShader.Center[2]);
				archive.WriteDouble(this.planeShader.Direction[0]);
				archive.WriteDouble(this.planeShader.Direction[1]);
				archive.WriteDouble(this.planeShader.Direction[2]);
				archive.WriteDouble(this.planeShader.Distance);
				archive.WriteDouble(this.planeShader.Offset);
				archive.WriteDouble(this.planeShader.Blend);
				archive.WriteInt(this.planeShader.Repeat);
				archive.WriteInt(this.planeShader.Hue);
				archive.WriteByte(this.planeShader.Color_1.A);
				archive.WriteByte(this.planeShader.Color_1.R);
				archive.WriteByte(this.planeShader.Color_1.G);
				archive.WriteByte(this.planeShader.Color_1.B);
				archive.WriteByte(this.planeShader.Color_2.A);
				archive.WriteByte(this.planeShader.Color_2.R);
				archive.WriteByte(this.planeShader.Color_2.G);
				archive.WriteByte(this.planeShader.Color_2.B);
				archive.WriteByte(this.planeShader.Color_3.A);
				archive.WriteByte(this.planeShader.Color_3.R);
				archive.WriteByte(this.planeShader.Color_3.G);
				archive.WriteByte(this.planeShader.Color_3.B);
				archive.WriteInt(this.planeShader.getEnableList().Count);
				foreach (KeyValuePair<string, bool> pair in this.planeShader.getEnableList())
				{
					archive.WriteString(pair.Key);
					archive.WriteBool(pair.Value);
				}
			}
			catch(Exception e)
			{
			}
		}

		/// <summary>
		/// One record: path, enabled, point size, quality, an int written as 0, smoothing ratio, a
		/// bool written as false, brightness, contrast, colour mode, 16 model-matrix doubles and
		/// the scale multiplier. The two fixed values keep the layout that pointCloudFromArchive
		/// reads and skips.
		/// </summary>
		private void savePointCloudToArchive(RhinoFileIO.BinaryArchiveWriter archive, PointCloudObject pco)
		{
			try
			{
				archive.WriteString(pco.getFileLocation());
				archive.WriteBool(pco.isEnabled());
				archive.WriteInt(pco.getPointSize());
				archive.WriteSingle(pco.getQuality());
				int shadows = 0;
				archive.WriteInt(shadows);
				archive.WriteSingle(pco.getSmoothingRatio());
				bool temp = false;
				archive.WriteBool(temp);
				archive.WriteSingle(pco.getBrightness());
				archive.WriteSingle(pco.getContrast());
				archive.WriteInt(pco.getColourMode());
				for (int i = 0; i < 16; i++)
				{
					archive.WriteDouble(pco.getModelMatrix()[i]);
				}
				archive.WriteDouble(pco.getScaleMultiplier());
			}
			catch(Exception e)
			{
			}

		}

		private void saveSliceToArchive(RhinoFileIO.BinaryArchiveWriter archive, Slice slice)
		{
			try
			{
				// Field order of a slice record. sliceFromArchive reads it in the same order, so a
				// new field has to be appended in both methods.
				archive.WriteString(slice.getViewID().ToString());
				archive.WriteColor(slice.getColour());
				archive.WriteBool(slice.getColourPoints());
				archive.WriteString(slice.getName());
				archive.WriteString(slice.getView());
				archive.WriteDouble(slice.getWidth());
				archive.WriteDouble(slice.getStep());
				archive.WriteBool(slice.isEnabled());
				archive.WriteDouble(slice.getOrigin()[0]);
				archive.WriteDouble(slice.getOrigin()[1]);
				archive.WriteDouble(slice.getOrigin()[2]);
				archive.WriteDouble(slice.getNormal()[0]);
				archive.WriteDouble(slice.getNormal()[1]);
				archive.WriteDouble(slice.getNormal()[2]);
				archive.WriteBool(slice.getAttachConstructionPlane());
				archive.WriteBool(slice.isTwoPoint());
				archive.WriteBool(slice.getCurveSlice());
				archive.WriteBool(slice.getApplyToPerspectiveView());
				// sliceFromArchive reads this constant true as hasCurveID. The curve ID string
				// after it is therefore read back exactly when the slice is a curve slice.
				archive.WriteBool(true);
				archive.WriteBool(slice.getApplyToClipping());
				archive.WriteBool(slice.getLock());
				archive.WriteBool(slice.getNative());
				if (slice.getCurveSlice())
				{
					archive.WriteString(slice.getCurveID().ToString());
				}
			}
			catch(Exception e)
			{
			}

		}

		/// <summary>
		/// Points are integer pixels written as doubles, so the int cast in clipFromArchive gives
		/// back the same values.
		/// </summary>
		private void saveClipToArchive(RhinoFileIO.BinaryArchiveWriter archive, Clip clip)
		{
			try
			{
				archive.WriteBool(clip.getSelect());
				archive.WriteBool(clip.getInvert());
				archive.WriteString(clip.getViewID().ToString());
				archive.WriteString(clip.getName());
				archive.WriteString(clip.getView());
				archive.WriteInt(clip.getScreenWidth());
				archive.WriteInt(clip.getScreenHeight());
				for (int i = 0; i < 16; i++)
				{
					archive.WriteDouble(clip.getViewMatrix()[i]);
				}
				for (int i = 0; i < 16; i++)
				{
					archive.WriteDouble(clip.getProjectionMatrix()[i]);
				}
				int count = clip.getScreenPoints().Count;
				archive.WriteInt(count);
				for (int i = 0; i < count; i++)
				{
					archive.WriteDouble(clip.getScreenPoints()[i].X);
					archive.WriteDouble(clip.getScreenPoints()[i].Y);
				}
			}
			catch(Exception e)
			{
			}
		}

		private void saveClipGroupToArchive(RhinoFileIO.BinaryArchiveWriter archive, ClipGroup clipGroup)
		{
			try
			{
				// A group record is its name, invert flag and clip count, then full clip records
				// in the same format as top-level clips.
				archive.WriteString(clipGroup.getName());
				archive.WriteBool(clipGroup.getInvert());
				archive.WriteInt(clipGroup.getClips().Count);
				foreach (Clip c in clipGroup.getClips())
				{
					this.saveClipToArchive(archive, c);
				}
			}
			catch(Exception e)
			{
			}
		}

		public void saveSettings(RhinoFileIO.BinaryArchiveWriter archive)
		{
			// Two zero ints mark the newer header: when loadSettings reads 0 and 0, it expects the
			// version string that follows. The shadows flag is always written as false.
			archive.WriteInt(0);
			archive.WriteInt(0);
			string version = this.getVersion();
			archive.WriteString(version);


			archive.WriteInt(this.getLightingMode());
			bool shadows = false;

			archive.WriteBool(shadows);

			archive.WriteInt(pointClouds.Count);
			foreach (PointCloudObject pco in this.pointClouds)
			{
				this.savePointCloudToArchive(archive, pco);
			}

			archive.WriteInt(this.slices.Count);
			foreach (Slice slice in this.slices)
			{
				this.saveSliceToArchive(archive, slice);
			}

			archive.WriteInt(this.clips.Count);
			foreach (Clip clip in this.clips)
			{
				this.saveClipToArchive(archive, clip);
			}

			archive.WriteInt(this.clipGroups.Count);
			foreach (ClipGroup clipGroup in this.clipGroups)
			{
				this.saveClipGroupToArchive(archive, clipGroup);
			}

			this.savePlaneShaderToArchive(archive);
			this.saveViewpointToArchve(archive);
		}

		/// <summary>
		/// Adds the loaded items to whatever the lists already hold. pasteSettings calls reset
		/// first, so in that path the result replaces the old state.
		/// </summary>
		public void loadSettings(RhinoFileIO.BinaryArchiveReader archive)
		{
			int iVersion = archive.ReadInt();
			int iSubVersion = archive.ReadInt();

			// Older archives held a numeric pair instead of the string. For example, ints 2 and 5
			// give "2.5" and no string is read.
			if (iVersion == 0 && iSubVersion == 0)
			{	
				PROJECT_VERSION = archive.ReadString();
			}
			else
			{
				PROJECT_VERSION = iVersion.ToString() + "." + iSubVersion.ToString();
			}
			
	
			this.setLightingMode(archive.ReadInt());
			// Read only to move past it; the value is not used.
			bool shadows = archive.ReadBool();

			// Each section is a count followed by that many records. The read methods add what
			// they build to the manager's lists themselves, so nothing is collected here.
			int count = archive.ReadInt();
			for (int i = 0; i < count; i++)
			{
				this.pointCloudFromArchive(archive);
			}

			count = archive.ReadInt();
			for (int i = 0; i < count; i++)
			{
				this.sliceFromArchive(archive);
			}

			count = archive.ReadInt();
			for (int i = 0; i < count; i++)
			{
				this.clipFromArchive(archive);
			}

			count = archive.ReadInt();
			for (int i = 0; i < count; i++)
			{
				this.clipGroupFromArchive(archive);
			}

			this.planeShaderFromArchive(archive);

			this.viewpointsFromArchive(archive);
		}

		private void viewpointsFromArchive(RhinoFileIO.BinaryArchiveReader archive)
		{
			try
			{
				int i = archive.ReadInt();
				// Standard views only, without page layouts; these are the fallback targets when a
				// stored view ID matches no viewport.
				Rhino.Display.RhinoView[] views = RhinoDoc.ActiveDoc.Views.GetViewList(true, false);
				for (int j = 0; j < i; j++)
				{
					Viewpoint viewPoint = new Viewpoint();
					// The viewpoint is added before its views are read, so a failure partway
					// leaves it in the list with the views read so far.
					this.viewpoints.Add(viewPoint);
					viewPoint.Name = archive.ReadString();
					int vCount = archive.ReadInt();
					for (int k = 0; k < vCount; k++)
					{
						View v = new View();
						v.ID = archive.ReadString();
						v.LensLength = archive.ReadDouble();
						v.Eye[0] = archive.ReadDouble();
						v.Eye[1] = archive.ReadDouble();
						v.Eye[2] = archive.ReadDouble();
						v.Center[0] = archive.ReadDouble();
						v.Center[1] = archive.ReadDouble();
						v.Center[2] = archive.ReadDouble();
						v.Up[0] = archive.ReadDouble();
						v.Up[1] = archive.ReadDouble();
						v.Up[2] = archive.ReadDouble();
						bool found = false;
						foreach (RhinoView rv in RhinoDoc.ActiveDoc.Views)
						{
							if (rv.ActiveViewportID.ToString().CompareTo(v.ID) == 0)
							{
								found = true;
								break;
							}
						}
						// A view whose stored ID matches no viewport takes the k-th standard
						// view's ID, but only when the viewpoint holds no more views than the
						// document has. With 4 saved and 4 open views they map by position; with 5
						// saved and 4 open the unmatched IDs are kept.
						if (!found)
						{
							if (vCount <= views.Length)
							{
								v.ID = views[k].ActiveViewportID.ToString();
							}
						}
						viewPoint.getViews().Add(v);
					}
				}
			}
			catch(Exception e)
			{
			}
		}

		private void planeShaderFromArchive(RhinoFileIO.BinaryArchiveReader archive)
		{
			try
			{
				// Writes into the existing Center and Direction arrays, so they must already have
				// at least three elements.
				this.planeShader.Center[0] = archive.ReadDouble();
				this.planeShader.Center[1] = archive.ReadDouble();
				this.planeShader.Center[2] = archive.ReadDouble();
				this.planeShader.Direction[0] = archive.ReadDouble();
				this.planeShader.Direction[1] = archive.ReadDouble();
				this.planeShader.Direction[2] = archive.ReadDouble();
				this.planeShader.Distance = archive.ReadDouble();
				this.planeShader.Offset = archive.ReadDouble();
				this.planeShader.Blend = archive.ReadDouble();
				this.planeShader.Repeat = archive.ReadInt();
				this.planeShader.Hue = archive.ReadInt();
				// FromArgb takes alpha first, matching the A,R,G,B byte order written on save. C#
				// evaluates the four ReadByte calls left to right.
				this.planeShader.Color_1 = System.Drawing.Color.FromArgb((int)archive.ReadByte(), (int)archive.ReadByte(), (int)archive.ReadByte(), (int)archive.ReadByte());
				this.planeShader.Color_2 = System.Drawing.Color.FromArgb((int)archive.ReadByte(), (int)archive.ReadByte(), (int)archive.ReadByte(), (int)archive.ReadByte());
				this.planeShader.Color_3 = System.Drawing.Color.FromArgb((int)archive.ReadByte(), (int)archive.ReadByte(), (int)archive.ReadByte(), (int)archive.ReadByte());
				// Cleared first, so the loaded entries replace the current ones instead of adding
				// to them.
				this.planeShader.getEnableList().Clear();
				int count = archive.ReadInt();
				for (int i = 0; i < count; i++)
				{
					this.planeShader.getEnableList().Add(archive.ReadString(), archive.ReadBool());
				}

			}
			catch(Exception e)
			{
			}
		}

		public override PointCloudObject loadPointCloud(string file)
		{
			PointCloudObject pco = base.loadPointCloud(file);
			if (pco != null)
			{
				// The factor converts metres to the document's model units, so a millimetre
				// document gives 1000. setScale runs only when getScale(false) differs from it.
				double factor = Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Meters, Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem);
				if (pco.getScale(false) != factor)
				{
					pco.setScale(factor);
				}
			}
			return pco;
		}

		private void pointCloudFromArchive(RhinoFileIO.BinaryArchiveReader archive)
		{
			try
			{
				
				string file = archive.ReadString();
				bool enabled = archive.ReadBool();
				int pointSize = archive.ReadInt();
				float quality = archive.ReadSingle();
				// When oldPointCloudQuality() is true, a stored quality under 100 is raised to
				// 100: 60 becomes 100, while 120 stays 120.
				if (this.oldPointCloudQuality() && quality < 100.0f)
				{
					quality = 100.0f;
				}
				// These two values are read only to keep the stream in step with the fixed values
				// written by savePointCloudToArchive.
				int shadowsNotUsedButLeftForExtensibility = archive.ReadInt();
				float smoothingRatio = archive.ReadSingle();
				bool blurSharpNotUsedButLeftForExtensibility = archive.ReadBool();
				float brightness = archive.ReadSingle();
				float contrast = archive.ReadSingle();
				int defaultColourMode = 0;
				defaultColourMode = archive.ReadInt();
				double[] modelMatrix = new double[16];
				for (int i = 0; i < 16; i++)
				{
					modelMatrix[i] = archive.ReadDouble();
				}
				double pcScaleMult = archive.ReadDouble();

				// Goes through this class's loadPointCloud, so the unit scale is applied before
				// the saved values. If loading gives null, the values are dropped, but the whole
				// record has already been read.
				PointCloudObject pco = this.loadPointCloud(file);
				if (pco != null)
				{
					pco.setEnabled(enabled);
					pco.setPointSize(pointSize);
					pco.setQuality(quality);
					pco.setSmoothingRatio(smoothingRatio);
					pco.setBrightness(brightness);
					pco.setContrast(contrast);
					pco.setColourMode(defaultColourMode);
					pco.setScaleMultiplier(pcScaleMult);
					pco.setModelMatrix(modelMatrix);
				}
			}
			catch(Exception e)
			{
			}
		}

		private void sliceFromArchive(RhinoFileIO.BinaryArchiveReader archive)
		{
			try
			{
				string viewID = archive.ReadString();
				Color colour = Color.Red;
				bool colourPoints = false;
				colour = archive.ReadColor();

				colourPoints = archive.ReadBool();
				string sliceName = archive.ReadString();
				string viewName = archive.ReadString();
				string curveID = null;
				bool twoPoint = false;
				double width = archive.ReadDouble();
				double step = width;
				step = archive.ReadDouble();
				bool enabled = archive.ReadBool();

				bool attachCPlane = true;
				bool curveSlice = false;
				bool applyToPerspectiveView = false;
				bool applyToClipping = true;
				bool lock_configuration = false;
				bool isnative = false;

				double[] origin = new double[3];
				double[] normal = new double[3];
				origin[0] = archive.ReadDouble();
				origin[1] = archive.ReadDouble();
				origin[2] = archive.ReadDouble();
				normal[0] = archive.ReadDouble();
				normal[1] = archive.ReadDouble();
				normal[2] = archive.ReadDouble();

				attachCPlane = archive.ReadBool();
				twoPoint = archive.ReadBool();
				curveSlice = archive.ReadBool();
				applyToPerspectiveView = archive.ReadBool();

				// Sits in the slot where saveSliceToArchive writes a constant true. The curve ID
				// string follows only when this flag and curveSlice are both set.
				bool hasCurveID = archive.ReadBool();

				applyToClipping = archive.ReadBool();
				lock_configuration = archive.ReadBool();
				isnative = archive.ReadBool();
				
				if (hasCurveID && curveSlice)
				{
					curveID = archive.ReadString();
				}
				// The slice takes ID and name from the first viewport whose ID or name matches the
				// stored values. If none matches, the stored values are kept. new Guid throws on a
				// string that is not a GUID, which ends this record in the catch.
				foreach (RhinoView rv in RhinoDoc.ActiveDoc.Views)
				{
					if (rv.ActiveViewportID.ToString().CompareTo(viewID) == 0 || rv.ActiveViewport.Name.CompareTo(viewName) ==0)
					{
						viewName = rv.ActiveViewport.Name;
						viewID = rv.ActiveViewportID.ToString();
						
						break;
					}
				}
				
				// addSlice(true) puts a slice with zero origin and normal and an empty view into
				// the list before any setter runs. The setters then overwrite those fields with
				// the stored values.
				Slice s = this.addSlice(true);
				s.setViewID(new Guid(viewID));
				s.setColour(colour);
				s.setColourPoints(colourPoints);
				s.setName(sliceName);
				s.setEnabled(enabled);
				s.setOrigin(origin);
				s.setNormal(normal);
				s.setWidth(width);
				s.setStep(step);
				s.setView(viewName);
				s.setAttachConstructionPlane(attachCPlane);
				s.setCurveSlice(curveSlice);
				s.setApplyToPerspectiveView(applyToPerspectiveView);
				s.setApplyToClipping(applyToClipping);
				s.setLock(lock_configuration);
				s.setNative(isnative);
				if (curveID != null)
				{
					s.setCurveID(new Guid(curveID));
				}
				if (twoPoint)
				{
					// Two-point state is restored in two calls: one marks the slice as two-point,
					// the other as already configured.
					s.setTwoPoint();
					s.setTwoPointConfigured();
				}

			}
			catch(Exception e)
			{
			}
			
		}

		
		/// <summary>
		/// Returns the new clip, which addClip has already put in the top-level list, or null when
		/// reading fails. clipGroupFromArchive depends on that return value.
		/// </summary>
		private Clip clipFromArchive(RhinoFileIO.BinaryArchiveReader archive)
		{
			try
			{
				bool select = false;
				bool invert = false;

				double[] viewMatrix = new double[16];
				double[] projectionMatrix;
				int screenWidth;
				int screenHeight;
				List<System.Drawing.Point> screenPoints = new List<System.Drawing.Point>();
				select = archive.ReadBool();
				invert = archive.ReadBool();

				String viewID = archive.ReadString();
				String name = archive.ReadString();
				String view = archive.ReadString();

				screenWidth = archive.ReadInt();
				screenHeight = archive.ReadInt();
				for (int i = 0; i < 16; i++)
				{
					viewMatrix[i] = archive.ReadDouble();
				}
				projectionMatrix = new double[16];
				for (int i = 0; i < 16; i++)
				{
					projectionMatrix[i] = archive.ReadDouble();
				}

				screenPoints = new List<System.Drawing.Point>();
				int numScreenPoints = archive.ReadInt();
				for (int i = 0; i < numScreenPoints; i++)
				{
					System.Drawing.Point pt = new System.Drawing.Point((int)archive.ReadDouble(), (int)archive.ReadDouble());
					screenPoints.Add(pt);
				}


				// Same view matching as for slices: the first viewport whose ID or name matches
				// supplies both values.
				foreach (RhinoView rv in RhinoDoc.ActiveDoc.Views)
				{
					if (rv.ActiveViewportID.ToString().CompareTo(viewID) == 0 || rv.ActiveViewport.Name.CompareTo(view) == 0)
					{
						view = rv.ActiveViewport.Name;
						viewID = rv.ActiveViewportID.ToString();

						break;
					}
				}

				// Forcing keeps a loaded clip from becoming the conduit's render clip.
				Clip c = this.addClip(true, select, invert);
				c.setViewID(new Guid(viewID));
				c.setView(view);
				c.setName(name);
				c.setViewMatrix(viewMatrix);
				c.setProjectionMatrix(projectionMatrix);
				c.setScreenPoints(screenPoints);
				c.setScreenheight(screenHeight);
				c.setScreenWidth(screenWidth);
				return c;
			}
			catch (Exception e)
			{
			}
			return null;
		}

		private void clipGroupFromArchive(RhinoFileIO.BinaryArchiveReader archive)
		{
			try
			{
				// The group is added before its fields are read. clipFromArchive first adds each
				// clip to the top-level list, and this loop then moves it into the group.
				ClipGroup cg = this.addClipGroup();
				cg.setName(archive.ReadString());
				cg.setInvert(archive.ReadBool());
				int count = archive.ReadInt();
				for(int i=0; i<count; i++)
				{
					Clip c = this.clipFromArchive(archive);
					if (c!=null)
					{
						this.removeClip(c);
						cg.getClips().Add(c);
					}
				}
			}
			catch(Exception e)
			{
			}
		}

		public override void processViewpoint(Viewpoint viewPoint)
		{
			// A null viewpoint does nothing. Each stored view sets target, eye and lens length on
			// the first viewport with the same ID; views with no match are skipped. All views are
			// redrawn at the end.
			if (viewPoint != null)
			{
				foreach (View view in viewPoint.getViews())
				{
					foreach (RhinoView rv in RhinoDoc.ActiveDoc.Views)
					{
						if (rv.ActiveViewport.Id.ToString().Equals(view.ID))
						{
							rv.ActiveViewport.SetCameraLocations(new Rhino.Geometry.Point3d(view.Center[0], view.Center[1], view.Center[2]),
							new Rhino.Geometry.Point3d(view.Eye[0], view.Eye[1], view.Eye[2]));
							rv.ActiveViewport.Camera35mmLensLength = view.LensLength;
							break;
						}
					}
				}
				this.redraw(true);
			}
		}
		/// <summary>
		/// Captures every current view's camera and adds the viewpoint to the list.
		/// </summary>
		public override Viewpoint addViewpoint()
		{
			Viewpoint viewpoint = new Viewpoint();
			foreach (RhinoView rv in RhinoDoc.ActiveDoc.Views)
			{
				View view = new View();
				view.ID = rv.ActiveViewport.Id.ToString();
				view.Eye[0] = rv.ActiveViewport.CameraLocation.X;
				view.Eye[1] = rv.ActiveViewport.CameraLocation.Y;
				view.Eye[2] = rv.ActiveViewport.CameraLocation.Z;
				view.Center[0] = rv.ActiveViewport.CameraTarget.X;
				view.Center[1] = rv.ActiveViewport.CameraTarget.Y;
				view.Center[2] = rv.ActiveViewport.CameraTarget.Z;
				view.Up[0] = rv.ActiveViewport.CameraUp.X;
				view.Up[1] = rv.ActiveViewport.CameraUp.Y;
				view.Up[2] = rv.ActiveViewport.CameraUp.Z;
				view.LensLength = rv.ActiveViewport.Camera35mmLensLength;
				viewpoint.getViews().Add(view);
			}
			this.viewpoints.Add(viewpoint);
			return viewpoint;
		}

		public override Slice addSlice(bool force)
		{
			// Without force, a slice is made only in a parallel-projection active view, taking the
			// camera target as origin, the camera direction as normal, and the viewport's name and
			// ID; a perspective view returns null. With force, origin and normal stay zero, the
			// name empty and the ID Guid.Empty, for the caller to fill.
			if (force || Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.IsParallelProjection)
			{
				double[] origin = new double[3];
				double[] normal = new double[3];
				if (!force)
				{
					origin[0] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraTarget.X;
					origin[1] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraTarget.Y;
					origin[2] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraTarget.Z;
					normal[0] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraDirection.X;
					normal[1] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraDirection.Y;
					normal[2] = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraDirection.Z;
				}
				String view = "";
				Guid id = new Guid();
				if (!force)
				{
					view = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.Name;
					id = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.Id;
				}
				Slice slice = new Slice(id, view, origin, normal, 1);
				slice.setupDefaults();
				this.slices.Add(slice);
				this.redraw(true);
				return slice;
			}
			else
			{
				return null;
			}
		}

		public override Clip addClip(bool force, bool select, bool invert)
		{
			// Every clip is added to the list; only a non-forced clip becomes the conduit's render
			// clip.
			Clip clip = new Clip(true);
			clip.setSelect(select);
			clip.setInvert(invert);
			this.clips.Add(clip);
			if (!force)
			{
				this.conduit.setRenderClip(clip);
			}
			return clip;
		}

		public override void activateSliceForClipping()
		{
			if (Rhino.RhinoDoc.ActiveDoc != null)
			{
				RhinoViewport port = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
				// Only the first slice that is enabled, applies to clipping and suits the active
				// projection gets its clip box activated; later matches are ignored. A slice suits
				// any non-perspective view, and a perspective view only when it applies to
				// perspective views.
				foreach (Slice slice in this.getSlices())
				{
					if (slice.isEnabled() && slice.getApplyToClipping())
					{
						if (!port.IsPerspectiveProjection ||
							slice.getApplyToPerspectiveView())
						{
							SDKUtils.activateClipBox(slice, 0, false);
							break;
						}
					}
				}
			}
		}

		public override void focusPointCloud(PointCloudObject pointCloud)
		{
			if (Rhino.RhinoDoc.ActiveDoc != null)
			{
				// getExtents is read as minimum X,Y,Z at indices 0–2 and maximum X,Y,Z at indices
				// 3–5.
				Rhino.Geometry.Point3d boundmin = new Rhino.Geometry.Point3d(pointCloud.getExtents()[0], pointCloud.getExtents()[1], pointCloud.getExtents()[2]);
				Rhino.Geometry.Point3d boundmax = new Rhino.Geometry.Point3d(pointCloud.getExtents()[3], pointCloud.getExtents()[4], pointCloud.getExtents()[5]);

				BoundingBox bb = new BoundingBox(boundmin, boundmax);
				foreach (RhinoView rv in System.Linq.Enumerable.AsEnumerable<RhinoView>(RhinoDoc.ActiveDoc.Views))
				{
					Vector3d camDir = rv.ActiveViewport.CameraDirection;
					camDir.Unitize();
					// The box centre becomes the target, and the camera sits twice the box
					// diagonal back along its current direction. A box from (0,0,0) to (3,4,0) has
					// diagonal 5, so the camera is 10 units away. ZoomBoundingBox runs first, then
					// SetCameraLocations sets the final camera.
					double distance = boundmin.DistanceTo(boundmax) * 2;
					rv.ActiveViewport.ZoomBoundingBox(bb);
					rv.ActiveViewport.SetCameraLocations(bb.Center, Rhino.Geometry.Point3d.Subtract(bb.Center, camDir * distance));
				}
				this.redraw(true);
			}
		}
		public override void alignToSlice(Slice slice)
		{
			foreach (RhinoView rv in RhinoDoc.ActiveDoc.Views)
			{
				// Only the view whose viewport ID equals the slice's view ID is changed. Plane p
				// passes through the slice origin and is spanned by the camera's X and Y axes, so
				// it faces the camera.
				if (rv.ActiveViewport.Id.Equals(slice.getViewID()))
				{
					Rhino.Geometry.Point3d origin = new Rhino.Geometry.Point3d(slice.getOrigin()[0], slice.getOrigin()[1], slice.getOrigin()[2]);
					Rhino.Geometry.Vector3d normal = new Rhino.Geometry.Vector3d(slice.getNormal()[0], slice.getNormal()[1], slice.getNormal()[2]);
					Rhino.Geometry.Plane p = new Rhino.Geometry.Plane(origin, rv.ActiveViewport.CameraX, rv.ActiveViewport.CameraY);
					if (slice.getCurveSlice() || slice.isTwoPoint())
					{
						// For curve and two-point slices, the target moves to p's closest point to
						// the old target. The camera moves back by the old camera distance times
						// the slice normal, so the distance stays the same when the normal has
						// unit length.
						double length = rv.ActiveViewport.CameraLocation.DistanceTo(rv.ActiveViewport.CameraTarget);

						Point3d casLocation = p.ClosestPoint(rv.ActiveViewport.CameraTarget);
						Point3d newLocation = Point3d.Add(casLocation, (normal*-length));
						rv.ActiveViewport.SetCameraLocations(casLocation, newLocation);
					}

					if (slice.getAttachConstructionPlane())
					{
						// The construction plane keeps its origin projected onto p but takes the
						// camera axes, so it lies parallel to the screen.
						Rhino.Geometry.Point3d cpCas = p.ClosestPoint(rv.ActiveViewport.GetConstructionPlane().Plane.Origin);
						Rhino.Geometry.Plane cPlane = new Rhino.Geometry.Plane(cpCas, rv.ActiveViewport.CameraX, rv.ActiveViewport.CameraY);
						rv.ActiveViewport.SetConstructionPlane(cPlane);
					}
					break;
				}
			}
		}
		public override void sliceFollowCurve(bool start)
		{
			if (this.selectedSlice != null && this.selectedSlice.isEnabled())
			{
				if (Rhino.RhinoDoc.ActiveDoc != null)
				{
					Guid curveID = this.selectedSlice.getCurveID();
					// Find returns null for a deleted curve. The cast throws for non-curve geometry.
					Curve curve = (Rhino.Geometry.Curve)RhinoDoc.ActiveDoc.Objects.Find(this.selectedSlice.getCurveID())?.Geometry;
					if (curve != null)
					{

						Point3d origin = new Point3d(this.selectedSlice.getOrigin()[0], this.selectedSlice.getOrigin()[1], this.selectedSlice.getOrigin()[2]);
						Rhino.Geometry.Vector3d normal = new Rhino.Geometry.Vector3d(this.selectedSlice.getNormal()[0], this.selectedSlice.getNormal()[1], this.selectedSlice.getNormal()[2]);
						normal.Unitize();
						// The offset is the unit normal times the step, taken backward when start
						// is true: normal (0,0,2) with step 0.5 gives (0,0,0.5).
						normal = Rhino.Geometry.Vector3d.Multiply(this.selectedSlice.getStep(), normal);
						if (start)
						{
							origin = Rhino.Geometry.Point3d.Subtract(origin, normal);
						}
						else
						{
							origin = Rhino.Geometry.Point3d.Add(origin, normal);
						}
						double t = 0.0;
						curve.ClosestPoint(origin, out t);
						Plane frame;
						// The new normal is the perpendicular frame normal, which is the curve's
						// tangent at the parameter closest to the moved origin. The origin itself
						// stays at the stepped point.
						curve.PerpendicularFrameAt(t, out frame);
						this.selectedSlice.setOrigin(new double[] { origin.X, origin.Y, origin.Z });
						this.selectedSlice.setNormal(new double[] { frame.Normal.X, frame.Normal.Y, frame.Normal.Z });
						this.alignToSlice(this.selectedSlice);
						this.redraw(true);
					}
				}
			}
		}

		public override void alignViewToCurve()
		{
			// Acts only with an enabled selected slice and an open document; the conduit performs
			// the alignment.
			if (this.selectedSlice != null && this.selectedSlice.isEnabled())
			{
				if (RhinoDoc.ActiveDoc != null)
				{
					conduit.alignToCurve();
				}
			}
		}

		public override void processClips
			(List<Clip> clips)
		{ 
			// Clips are processed off the UI thread, and the worker handles them one at a time,
			// each on its own thread polled every 50 ms, so selections never overlap. The views are
			// read and redrawn through the UI thread.
			System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(this.processClipsThread), clips);
		}

		private void processClipsThread(Object clips)
		{
			// Iterates the list passed to processClips directly, so the caller must not change it
			// while clips are processed.
			foreach (Clip clip in (List<Clip>)clips)
			{
				Thread thr = new Thread(new ParameterizedThreadStart(this.processClip));
				thr.Start((Object)clip);
				while (thr.IsAlive)
				{
					Thread.Sleep(50);
				}
			}
		}

		private void processClip(Object c)
		{
			Clip clip = ((Clip)c);
			
			// At least three screen points are needed for a selection outline; with fewer, only
			// the redraw happens.
			if (clip.getScreenPoints().Count > 2)
			{
				// The viewport rectangle is 0,0 plus the clip's saved screen size. Points are
				// flattened to x0,y0,x1,y1,…; size is the point count, not the array length.
				int[] viewport = new int[] { 0, 0, clip.getScreenWidth(), clip.getScreenHeight()};
				int[] points = new int[clip.getScreenPoints().Count * 2];

				for (int i = 0; i < clip.getScreenPoints().Count; i++)
				{
					points[i * 2] = clip.getScreenPoints()[i].X;
					points[i * 2 + 1] = clip.getScreenPoints()[i].Y;
				}

				int size = clip.getScreenPoints().Count;
				// Invoke runs on the UI thread and returns when done, so slice clipping is active
				// before the engine selection starts. The clip's select flag is passed negated.
				Eto.Forms.Application.Instance.Invoke(() => this.activateSliceForClipping());
				XStreamEngine.selectPointsByScreen(clip.getViewMatrix(), clip.getProjectionMatrix(), viewport,
					points, size, !clip.getSelect(), clip.getInvert());
			}

			Eto.Forms.Application.Instance.Invoke(() => this.redraw(true));
		}

		public override ClipGroup addClipGroup()
		{
			// Groups start empty; clips are moved in afterwards, as clipGroupFromArchive does.
			ClipGroup group = new ClipGroup();
			this.clipGroups.Add(group);
			return group;
		}

		public override void exportPointCloud(string fileName)
		{
			// A null file name copies the engine's selected points into a new Rhino point cloud
			// object; any other name goes to the base export.
			if (fileName == null)
			{
				Rhino.Geometry.PointCloud cloud = new Rhino.Geometry.PointCloud();
				int batchSize = 1000000;
				double[] point = new double[3 * batchSize];
				// For each point the engine fills three doubles and five colour bytes. Bytes 0–2
				// are used as red, green and blue, and byte 3 as a grey level.
				byte[] colour = new byte[5 * batchSize];
				byte[] normals = new byte[14 * 4 * batchSize];

				long size = XStreamEngine.getSelectedPointsCount();
				int psize = batchSize;
				// Original colours are kept only when no enabled cloud has colour mode 0. One such
				// cloud makes every exported point grey from byte 3.
				bool originalColours = true;
				foreach (PointCloudObject pco in this.getPointCloudsObjects())
				{
					if (pco.getColourMode() == 0 && pco.isEnabled())
					{
						originalColours = false;
						break;
					}
				}
				// Points are fetched in batches of a million, and only the last batch is shorter.
				// For 2,500,000 selected points, batches start at 0, 1,000,000 and 2,000,000, and
				// the last one holds 500,000 points.
				for (long i = 0; i < size; i += batchSize)
				{
					if (i + psize > size)
					{
						psize = (int)(size - i);
					}

					XStreamEngine.getSelectedPoints(point, colour, normals,
						i, psize);

					for (int j = 0; j < psize; j++)
					{	
						Rhino.Geometry.Point3d p = new Rhino.Geometry.Point3d(point[j * 3], point[j * 3 + 1], point[j * 3 + 2]);
						if (originalColours)
						{
							cloud.Add(p, Color.FromArgb((int)colour[j * 5], (int)colour[j * 5 + 1], (int)colour[j * 5 + 2]));
						}
						else
						{
							cloud.Add(p, Color.FromArgb((int)colour[j * 5 + 3], (int)colour[j * 5 + 3], (int)colour[j * 5 + 3]));
							
						}
					}
				}
				Rhino.RhinoDoc.ActiveDoc.Objects.AddPointCloud(cloud);
			}
			else
			{
				base.exportPointCloud(fileName);
			}
		}

		public override void setSnap(bool snap)
		{
			this.conduit.setSnap(snap);
			this.redraw(true);
		}

		public override bool getSnap()
		{
			return this.conduit.getSnap();
		}

		/// <summary>
		/// The enabled flag is stored per viewport ID string. allWindows covers every view of the
		/// active document; otherwise only the active view is set, if there is one.
		/// </summary>
		public override void enablePlaneShader(bool enable, bool allWindows)
		{
			if (allWindows)
			{
				foreach (RhinoView rv in RhinoDoc.ActiveDoc.Views)
				{
					this.planeShader.setEnabled(rv.ActiveViewport.Id.ToString(), enable);
				}
			}
			else
			{
				if (RhinoDoc.ActiveDoc != null && RhinoDoc.ActiveDoc.Views.ActiveView  != null)
				{
					this.planeShader.setEnabled(RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.Id.ToString(), enable);
				}
			}
		}

		public override string getVersion()
		{
			// saveSettings writes this assembly version as the version string.
			return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}
		

		public override void generateVector(bool outline)
		{
			RhinoViewport viewport = null;
			foreach (Slice s in this.getSlices())
			{
				// Vectorisation only runs if an enabled slice belongs to the active view and that
				// view is a parallel projection.
				if (s.isEnabled() && s.getViewID() == Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewportID)
				{
					viewport = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
					break;
				}
			}
			if (viewport != null && viewport.IsParallelProjection)
			{
				
				// All added curves fall within one undo record, which ends after the quality
				// values are restored.
				uint recordID = Rhino.RhinoDoc.ActiveDoc.BeginUndoRecord("Daltarel4D Vectorization");
				List<float> pointSizes = new List<float>();
				// Each cloud's quality is saved and set to 150 for the vector pass. The saved
				// values are restored by position later, so getPointCloudsObjects must give the
				// same clouds in the same order.
				foreach (PointCloudObject p in this.getPointCloudsObjects())
				{
					pointSizes.Add(p.getQuality());
					p.setQuality(150);
				}
				
				XStreamEngine.setupVectorRender(0);
				XStreamEngine.vectoriseDisplay(outline);
				// Only the active view is redrawn. RhinoApp.Wait lets Rhino process pending
				// messages before the engine's line count is read.
				this.redraw(false);
				Rhino.RhinoApp.Wait();
				int count = XStreamEngine.getVectorLineCount();
				Rhino.RhinoDoc.ActiveDoc.Objects.UnselectAll();
				List<PolylineCurve> polylineCurves = new List<PolylineCurve>();
				for (int i = 0; i < count; i++)
				{
					int size = XStreamEngine.getVectorLineSize(i);
					// Each line comes back as size pixel pairs laid out x,y.
					int[] points = new int[size * 2];
					XStreamEngine.getVectorLine(i, points);
					List<Point3d> pointList = new List<Point3d>(size);
					int p = 0;
					for (int j = 0; j < size; j++)
					{
						int x = points[p];
						p++;
						int y = points[p];
						p++;
						double depth;
						Plane viewport_plane = viewport.ConstructionPlane();
						// Each pixel becomes a world line through the viewport, and the point kept
						// is where that line meets the viewport's construction plane.
						Line l = viewport.ClientToWorld(new Point2d(x, y));
						bool b = Rhino.Geometry.Intersect.Intersection.LinePlane(l, viewport_plane, out depth);
						Point3d p3 = l.PointAt(depth);

						pointList.Add(p3);
					}

					PolylineCurve plc = new PolylineCurve(pointList);
					polylineCurves.Add(plc);
				}
				// Segments are joined before adding. Each joined curve is added and selected,
				// after UnselectAll cleared the earlier selection.
				var jPC = Curve.JoinCurves(polylineCurves);
				foreach (var pc in jPC)
				{
					Guid g = Rhino.RhinoDoc.ActiveDoc.Objects.AddCurve(pc);
					Rhino.RhinoDoc.ActiveDoc.Objects.Select(g);
				}
				XStreamEngine.setupVectorRender(-1);
				int ii = 0;
				foreach (PointCloudObject p in this.getPointCloudsObjects())
				{
					p.setQuality(pointSizes[ii]);
					ii++;
				}
				this.redraw(true);
				Rhino.RhinoApp.Wait();
				Rhino.RhinoDoc.ActiveDoc.EndUndoRecord(recordID);
				
			}
		}

		public override void planeFromSlice()
		{
			Slice selected = this.getSelectedSlice();
			if (selected != null)
			{
				// Adds an unnamed named construction plane through the selected slice's origin,
				// with the slice normal. Nothing happens when no slice is selected.
				Rhino.Geometry.Plane p = new Rhino.Geometry.Plane(new Rhino.Geometry.Point3d(selected.getOrigin()[0], selected.getOrigin()[1], selected.getOrigin()[2]),
					new Rhino.Geometry.Vector3d(selected.getNormal()[0], selected.getNormal()[1], selected.getNormal()[2]));
				Rhino.RhinoDoc.ActiveDoc.NamedConstructionPlanes.Add("", p);
			}
		}

		public override void sliceFromPlane()
		{
			ConstructionPlane cp = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.GetConstructionPlane();
			if (cp != null)
			{
				// addSlice(false) returns null in a perspective view, and then nothing changes.
				// Otherwise the new slice becomes the only enabled one. setupDefaults runs again
				// before the construction plane's normal, origin and name are applied, so those
				// values win.
				Slice s = this.addSlice(false);
				if (s != null)
				{
					foreach (Slice ps in this.slices)
					{
						ps.setEnabled(false);
					}
					s.setEnabled(true);
					s.setupDefaults();
					s.setNormal(new double[] { cp.Plane.Normal.X, cp.Plane.Normal.Y, cp.Plane.Normal.Z });
					s.setOrigin(new double[] { cp.Plane.OriginX, cp.Plane.OriginY, cp.Plane.OriginZ });
					s.setName(cp.Name);
				}
			}
		}

		public override void movePointClouds(List<PointCloudObject> pointClouds)
		{
			double[] origin = new double[3] { 0, 0, 0 };
			double[] point = new double[3];
			// Only the first selected point object is used. The clouds are moved using the zero
			// origin and that point, and then the loop stops.
			foreach (Rhino.DocObjects.RhinoObject obj in Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false))
			{
				if (obj.Geometry.ObjectType == Rhino.DocObjects.ObjectType.Point)
				{
					Rhino.DocObjects.ObjRef oref = new Rhino.DocObjects.ObjRef(obj);
					Rhino.Geometry.Point p = oref.Point();
					
					point[0] = p.Location.X;
					point[1] = p.Location.Y;
					point[2] = p.Location.Z;
					this.doMovePointClouds(pointClouds, origin, point);
					break;
				}
			}
		}

		public override void alignPointClouds(List<PointCloudObject> pointClouds)
		{
			Rhino.Geometry.Vector3d direction = Rhino.Geometry.Vector3d.Zero;
			Rhino.Geometry.Vector3d upVector = Rhino.Geometry.Vector3d.Zero;
			Rhino.Geometry.Vector3d up = Rhino.Geometry.Vector3d.Zero;
			int count = 0;
			// Needs two selected curves. The first gives upVector as its start-to-end vector, the
			// second gives direction, and up = direction × upVector. (0,0,0)→(0,0,1) then
			// (0,0,0)→(1,0,0) gives up (0,−1,0). With fewer curves nothing moves; curves after the
			// second are ignored.
			foreach (Rhino.DocObjects.RhinoObject obj in Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false))
			{
				if (obj.Geometry.ObjectType == Rhino.DocObjects.ObjectType.Curve)
				{
					Rhino.DocObjects.ObjRef oref = new Rhino.DocObjects.ObjRef(obj);
					Rhino.Geometry.Curve c = oref.Curve() as Rhino.Geometry.Curve;
					Point3d start = c.PointAtStart;
					Point3d end = c.PointAtEnd;
					switch (count)
					{
						case 0:
							upVector = new Rhino.Geometry.Vector3d(end.X - start.X, end.Y - start.Y, end.Z - start.Z);
							break;
						case 1:
							direction = new Rhino.Geometry.Vector3d(end.X - start.X, end.Y - start.Y, end.Z - start.Z);
							up = Rhino.Geometry.Vector3d.CrossProduct(direction, upVector);
							this.doAlignPointClouds(pointClouds, new double[3] { direction.X, direction.Y, direction.Z }, new double[3] { up.X, up.Y, up.Z });
							break;

					}
					count++;
				}
			}
		}

		public override bool planeThroughPoints()
		{
			bool retVal = false;
			if (base.planeThroughPoints())
			{
				retVal = true;
				// planeVector's four components are taken as the plane equation a·x + b·y + c·z +
				// d = 0. The plane is added unnamed, and true is returned only when the base
				// computation succeeded.
				Rhino.Geometry.Plane p = new Rhino.Geometry.Plane(this.planeVector.X, this.planeVector.Y, this.planeVector.Z, this.planeVector.W);
				Rhino.RhinoDoc.ActiveDoc.NamedConstructionPlanes.Add("", p);
			}
			return retVal;
		}

		

		public override void calculateBounds()
		{
			if (this.getClashMode())
			{
				// Clash mode only. doClash is called once with null and zero, then once for each
				// mesh with its triangles.
				this.doClash(null, 0);
				foreach (Rhino.DocObjects.RhinoObject obj in Rhino.RhinoDoc.ActiveDoc.Objects)
				{
					foreach (Rhino.Geometry.Mesh mesh in obj.GetMeshes(Rhino.Geometry.MeshType.Any))
					{
						// Quads are split first, so Faces.Count counts triangles. Each triangle
						// gives nine doubles, for A, B and C as x,y,z. Two triangles give 18
						// doubles, and ptr, which counts vertices, ends at 6.
						mesh.Faces.ConvertQuadsToTriangles();
						Rhino.Geometry.Point3d[] verticies = mesh.Vertices.ToPoint3dArray();
						int size = mesh.Faces.Count;
						double[] points = new double[size * 9];
						int ptr = 0;
						foreach (Rhino.Geometry.MeshFace face in mesh.Faces)
						{
							points[ptr * 3] = verticies[face.A].X;
							points[ptr * 3 + 1] = verticies[face.A].Y;
							points[ptr * 3 + 2] = verticies[face.A].Z;
							ptr++;
							points[ptr * 3] = verticies[face.B].X;
							points[ptr * 3 + 1] = verticies[face.B].Y;
							points[ptr * 3 + 2] = verticies[face.B].Z;
							ptr++;
							points[ptr * 3] = verticies[face.C].X;
							points[ptr * 3 + 1] = verticies[face.C].Y;
							points[ptr * 3 + 2] = verticies[face.C].Z;
							ptr++;
						}
						this.doClash(points, size);
					}
				}
			}
		}

		public override void copySettings()
		{
			// If the file in the application-data folder is missing, it is created empty.
			String tempFileName = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RhinoSettings.tmp";
			if (!System.IO.File.Exists(tempFileName))
			{
				System.IO.File.Create(tempFileName).Dispose();
			}
			if (RhinoPluginManager.baf == null)
			{				
				// The archive object is created once and reused. Each copy opens it, writes a full
				// settings record through saveSettings and closes it again.
				RhinoPluginManager.baf = new RhinoFileIO.BinaryArchiveFile(tempFileName, RhinoFileIO.BinaryArchiveMode.ReadWrite);
			}

			if (RhinoPluginManager.baf != null)
			{
				RhinoPluginManager.baf.Open();
				this.saveSettings(RhinoPluginManager.baf.Writer);
				RhinoPluginManager.baf.Close();
			}
		}

		public override void pasteSettings()
		{
			
			if (RhinoPluginManager.baf != null)
			{
				// Replaces the current state: reset, load the record written by the last
				// copySettings, then refresh the UI.
				this.reset();
				RhinoPluginManager.baf.Open();
				this.loadSettings(RhinoPluginManager.baf.Reader);
				RhinoPluginManager.baf.Close();
				AllaRo.ui.MainETO.refreshUI();
			}
		}

		public override void copyClashPoints()
		{
			int n = this.getClashCount();
			if (n != 0)
			{
				// The engine fills three doubles per clash point, and each point becomes its own
				// Rhino point object. A count of zero adds nothing.
				double[] points = new double[n * 3];
				this.getClashPoints(ref points);
				for (int i = 0; i < n; i++)
				{
					Rhino.RhinoDoc.ActiveDoc.Objects.AddPoint(points[i * 3], points[i * 3 + 1], points[i * 3 + 2]);
				}
			}
		}

		public override void GrabScreen(Action onComplete = null)
		{
			// Invoke runs the capture on the UI thread and returns after it, so screenshotImage is
			// set before onComplete runs.
			Eto.Forms.Application.Instance.Invoke(() =>

			{

				// The three false arguments leave out the grid, world axes and construction-plane
				// axes.
				screenshotImage = RhinoDoc.ActiveDoc.Views.ActiveView.CaptureToBitmap(false, false, false);

			});

			if (onComplete != null)
			{
				onComplete.Invoke();
			}
		}
	}
}
