/*
 * Declares the functions of the native XStreamEngine library through P/Invoke, and keeps a
 * registry that maps window Guids to integer indices. Point clouds, nodes and windows are passed
 * to the native side as integer handles. Arrays are allocated by the caller, and these
 * declarations fix no sizes, so their lengths must match what the native side expects. Text
 * reaches the engine in three ways: as pre-encoded byte arrays, as LPWStr-marshalled paths, or as
 * strings with default marshalling. Native strings come back as IntPtr.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AllaRo.sdk
{
    public class XStreamEngine
    {
        /// <summary>
        /// A process-wide flag reached through the class; no method here reads or changes it.
        /// </summary>
        public static bool forceRedraw = false;
        /// <summary>
        /// A Guid's position in this list is the window index that addWindow returns. Entries are
        /// only appended or all cleared together, so indices stay stable until resetWindows.
        /// </summary>
        private static List<Guid> windowList = new List<Guid>();
        /// <summary>
        /// The runtime loader derives the platform-specific file name from this library name.
        /// </summary>
        private const string dllString = "XStreamEngine";

        /// <summary>
        /// licenseKey uses the default DllImport string marshalling (ANSI), not the wide encoding
        /// produced by SDKUtils.StringToBytes.
        /// </summary>
        [DllImport(dllString, EntryPoint = "initEngine")]
        public static extern int initEngine(String licenseKey);

        [DllImport(dllString, EntryPoint = "dinkeyCheck")]
        public static extern int dinkeyCheck();

        [DllImport(dllString, EntryPoint = "shutdownEngine")]
        public static extern void shutdownEngine();

        /// <summary>
        /// Every bool and Boolean in these declarations lacks a MarshalAs attribute, so each uses
        /// the default 4-byte Win32 BOOL marshalling.
        /// </summary>
        [DllImport(dllString, EntryPoint = "setActiveEngine")]
        public static extern bool setActiveEngine(int uid);

        //UNREGISTERWINDOW
        [DllImport(dllString, EntryPoint = "unregisterWindow")]
        public static extern void unregisterWindow(int window);

        //SETENABLED
        [DllImport(dllString, EntryPoint = "setEnabled")]
        public static extern void setEnabled(int pointCloud, bool enabled);

        //LOADFILE
        [DllImport(dllString, EntryPoint = "loadPointCloudFile")]
        public static extern int loadPointCloudFile(byte[] pointcloud, bool editable);

        /// <summary>
        /// Like loadPointCloudFile, this takes the text as bytes rather than a string, so the
        /// caller must supply it already encoded and null-terminated, as SDKUtils.StringToBytes
        /// produces.
        /// </summary>
        [DllImport(dllString, EntryPoint = "loadPointCloudURL")]
        public static extern int loadPointCloudURL(byte[] pointcloud);

        /// <summary>
        /// username and password are also pre-encoded byte arrays.
        /// </summary>
        [DllImport(dllString, EntryPoint = "loginBrarelin")]
        public static extern int loginBrarelin(byte[] username, byte[] password, int softwareType);

        /// <summary>
        /// Returns a raw pointer. SDKUtils.GetStringFromPtr reads it with the per-platform width
        /// and turns IntPtr.Zero into an empty string.
        /// </summary>
        [DllImport(dllString, EntryPoint = "listBrarelinFiles")]
        public static extern IntPtr listBrarelinFiles();

        /// <summary>
        /// This and the two storage queries below return 64-bit values.
        /// </summary>
        [DllImport(dllString, EntryPoint = "getBrarelinBandwidth")]
        public static extern long getBrarelinBandwidth();

        [DllImport(dllString, EntryPoint = "getBrarelinStorage")]
        public static extern long getBrarelinStorage();

        [DllImport(dllString, EntryPoint = "getBrarelinStorageLimit")]
        public static extern long getBrarelinStorageLimit();

        [DllImport(dllString, EntryPoint = "getBrarelinTier")]
        public static extern int getBrarelinTier();

        //GETPOINTCOUNT
        [DllImport(dllString, EntryPoint = "getPointCount")]
        public static extern long getPointCount(int pointCloud);

        //GETORIGIN
        [DllImport(dllString, EntryPoint = "getOrigin")]
        public static extern void getOrigin(int pointCloud, double[] origin);

        //ISPROTECTED
        [DllImport(dllString, EntryPoint = "isProtected")]
        public static extern Boolean isProtected(int pointCloud);

        //GETBOUNDINGBOX
        [DllImport(dllString, EntryPoint = "getBoundingBox")]
        public static extern void getBoundingBox(int pointCloud, double[] box);

        //CLOSEFILE
        [DllImport(dllString, EntryPoint = "closePointCloud")]
        public static extern void closePointCloud(int pointcloud);

        //SETMATRIX
        [DllImport(dllString, EntryPoint = "setSolidWorksProjectionMatrix")]
        public static extern void setSolidWorksProjectionMatrix(double[] viewMatrix, double[] projectionMatrix);

        //SETCAMERA
        [DllImport(dllString, EntryPoint = "setCamera")]
        public static extern void setCamera(int window, double[] viewMatrix, double[] projectionMatrix, double[] eyePosition, double scaleToMeters, int viewSize, Boolean waitForCache, Boolean forceLoad);

        //ISNODEINFRUSTUM
        [DllImport(dllString, EntryPoint = "isNodeInFrustum")]
        public static extern Boolean isNodeInFrustum(int pointCloud, int node, double[] viewMatrix, double[] projectionMatrix);

        //SETRENDERCAMERA
        [DllImport(dllString, EntryPoint = "setRenderCamera")]
        public static extern void setRenderCamera(int window, double[] viewMatrix, double[] projectionMatrix, int[] viewport_offscreen, int[] viewport_onscreen, int lightState, float[] lightDirection, Boolean rebuildGPU);

        //RENDER
        [DllImport(dllString, EntryPoint = "render")]
        public static extern void render();

        //SETPOINTCLOUDPROPERTIES
        [DllImport(dllString, EntryPoint = "setPointCloudProperties")]
        public static extern void setPointCloudProperties(int pointCloud, int quality, float size, float ratio, int colour, Boolean smoothing, float red, float green, float blue, float brightness, float contrast, int opacity, Boolean useLasColours, Boolean clipSafe, float range, float strength, float whitePoint, float resolution, Boolean renderGaussian, float masterRed, float masterGreen, float masterBlue, float masterAlpha);

        //RESET
        [DllImport(dllString, EntryPoint = "reset")]
        public static extern void reset();

        //GETNODECOUNT
        [DllImport(dllString, EntryPoint = "getNodeCount")]
        public static extern long getNodeCount(int pointCloud);

        //GETVERSION
        [DllImport(dllString, EntryPoint = "getVersion")]
        public static extern int getVersion(int pointCloud);

        //GETRESERVED
        [DllImport(dllString, EntryPoint = "getReserved")]
        public static extern long getReserved(int pointCloud);

        //GETTREESTRUCTURE
        [DllImport(dllString, EntryPoint = "getTreeStructure")]
        public static extern void getTreeStructure(int pointCloud, byte[] structure);

        //GETNODEPOINTS
        [DllImport(dllString, EntryPoint = "getNodePoints")]
        public static extern int getNodePoints(double[] positions, byte[] colours, int pointCloud, int node, Boolean applyTransforms);

        //GETNODEPOINTCOUNT
        [DllImport(dllString, EntryPoint = "getNodePointCount")]
        public static extern int getNodePointCount(int pointCloud, int node);

        /// <summary>
        /// Puts the output buffer first, as getNodePoints and getNodeBounds do, while most other
        /// calls here take the point cloud handle first.
        /// </summary>
        [DllImport(dllString, EntryPoint = "getNodeSelections")]
        public static extern int getNodeSelections(byte[] selections, int pointCloud, int node);

        //GETNODEBOUNDS
        [DllImport(dllString, EntryPoint = "getNodeBounds")]
        public static extern void getNodeBounds(double[] bounds, int pointCloud, int node);

        //GETSELECTEDPOINTSCOUNT
        [DllImport(dllString, EntryPoint = "getSelectedPointsCount")]
        public static extern long getSelectedPointsCount();

        //SELECTPOINTSBYSCREEN
        [DllImport(dllString, EntryPoint = "selectPointsByScreen")]
        public static extern void selectPointsByScreen(double[] viewMatrix, double[] projectionMatrix, int[] viewport, int[] screenPoints, int size, Boolean unselect, Boolean invert);

        //SELECTPOINTSBYVOLUME
        [DllImport(dllString, EntryPoint = "selectPointsByVolume")]
        public static extern void selectPointsByVolume(double[] parameters, int size, Boolean unselect, Boolean invert);

        //ENABLECLIPBOX
        [DllImport(dllString, EntryPoint = "activateClipBox")]
        public static extern void activateClipBox(double[] parameters, float[] colour, int type);

        /// <summary>
        /// Takes the same view, projection and viewport arrays as selectPointsByScreen, plus one
        /// screen position. The two result arrays are allocated by the caller.
        /// </summary>
        [DllImport(dllString, EntryPoint = "findClosestPoint")]
        public static extern int findClosestPoint(double[] viewMatrix, double[] projectionMatrix, int[] viewport, int xPos, int yPos, double[] resultPosition, byte[] resultColour);

        //ACTIVATESHADER
        [DllImport(dllString, EntryPoint = "activateShader")]
        public static extern void activateShader(double[] planeNormal, double[] pointOnPlane, float blend, float offset, float distance, int repeat, Boolean hue, float[] colour1, float[] colour2, float[] colour3);

        /// <summary>
        /// Window handles here are the same integer indices that resetWindows passes to
        /// unregisterWindow, which are positions from addWindow.
        /// </summary>
        [DllImport(dllString, EntryPoint = "getWindowPointCount")]
        public static extern int getWindowPointCount(int window);

        //SELECTALLPOINTS
        [DllImport(dllString, EntryPoint = "selectAllPoints")]
        public static extern void selectAllPoints();

        //CLEARSELECTEDPOINTS
        [DllImport(dllString, EntryPoint = "clearSelectedPoints")]
        public static extern void clearSelectedPoints();

        //INVERTSELECTEDPOINTS
        [DllImport(dllString, EntryPoint = "invertSelectedPoints")]
        public static extern void invertSelectedPoints();

        //SETHIDESELECTED
        [DllImport(dllString, EntryPoint = "setHideSelectedPoints")]
        public static extern void setHideSelectedPoints(int pointCloud, Boolean hide);

        //GETSELECTEDPOINTS
        [DllImport(dllString, EntryPoint = "getSelectedPoints")]
        public static extern void getSelectedPoints(double[] positions, byte[] colours, byte[] gaussian, long from, long count);

        /// <summary>
        /// from and count are 64-bit, unlike the int count of addPoints.
        /// </summary>
        [DllImport(dllString, EntryPoint = "getWindowPoints")]
        public static extern void getWindowPoints(int window, double[] positions, byte[] colours, long from, long count);

        //SETSCALE
        [DllImport(dllString, EntryPoint = "setScale")]
        public static extern void setScale(int pointCloud, double scale);

        //SETPOINTCLOUDPOSITION
        [DllImport(dllString, EntryPoint = "setPointCloudPosition")]
        public static extern void setPointCloudPosition(int pointCloud, double[] position);

        //SAVEPPMIMAGE
        [DllImport(dllString, EntryPoint = "savePPMImage")]
        public static extern void savePPMImage([MarshalAs(UnmanagedType.LPWStr)] string filePath);

        //SETUPVECTORRENDER
        [DllImport(dllString, EntryPoint = "setupVectorRender")]
        public static extern void setupVectorRender(float param);

        //VECTORISEDISPLAY
        [DllImport(dllString, EntryPoint = "vectoriseDisplay")]
        public static extern void vectoriseDisplay(Boolean outline);

        /// <summary>
        /// getVectorLineSize and getVectorLine take a line number alongside this count.
        /// </summary>
        [DllImport(dllString, EntryPoint = "getVectorLineCount")]
        public static extern int getVectorLineCount();

        [DllImport(dllString, EntryPoint = "getVectorLineSize")]
        public static extern int getVectorLineSize(int lineNumber);

        [DllImport(dllString, EntryPoint = "getVectorLine")]
        public static extern void getVectorLine(int lineNumber, int[] lineVectors);

        //RESTOREPOINTCLOUD
        [DllImport(dllString, EntryPoint = "restorePointCloud")]
        public static extern void restorePointCloud(int pointCloud);

        //DELETESELECTEDPOINTS
        [DllImport(dllString, EntryPoint = "deleteSelectedPoints")]
        public static extern void deleteSelectedPoints();

        /// <summary>
        /// filePath is marshalled as a wide string, but licenseKey uses the default ANSI
        /// marshalling.
        /// </summary>
        [DllImport(dllString, EntryPoint = "createVPC")]
        public static extern Boolean createVPC([MarshalAs(UnmanagedType.LPWStr)] string filePath, double[] bounds, long pointCount, string licenseKey, int compressionMode);

        [DllImport(dllString, EntryPoint = "cancelVPC")]
        public static extern void cancelVPC();

        [DllImport(dllString, EntryPoint = "indexVPC")]
        public static extern void indexVPC(double noiseFilter, double resolution, double minSpacing, double scale);

        [DllImport(dllString, EntryPoint = "getVPCProgress")]
        public static extern long getVPCProgress(int type);

        /// <summary>
        /// count is a 32-bit int, while createVPC declares pointCount as 64-bit.
        /// </summary>
        [DllImport(dllString, EntryPoint = "addPoints")]
        public static extern Boolean addPoints(double[] position, byte[] colours, float[] gaussian, int count);

        [DllImport(dllString, EntryPoint = "doPointCloudCollision")]
        public static extern int doPointCloudCollision(int pointCloud, int pointCloudTest, int collisionLimit, double[] collisions);

        [DllImport(dllString, EntryPoint = "doMeshCollision")]
        public static extern int doMeshCollision(int pointCloud, int collisionLimit, double[] collisions, double[] triangles, int triangleCount, double[] modelMatrix);

        [DllImport(dllString, EntryPoint = "getCredits")]
        public static extern int getCredits();

        /// <summary>
        /// The two input arrays come with explicit byte counts, imageDataSize and textSize.
        /// </summary>
        [DllImport(dllString, EntryPoint = "ProcessImageDataAI")]
        public static extern int ProcessImageDataAI(byte[] imageData, int imageDataSize, byte[] text, int textSize, byte[] returnBuffer, int ratio, int resolution);

        /// <summary>
        /// Adds the Guid only if it is new, then returns its list position. Repeated calls with one
        /// Guid return one index: the first new Guid gets 0 and the next gets 1. Contains and
        /// IndexOf each scan the whole list.
        /// </summary>
        public static int addWindow(Guid guid)
        {
            if (!windowList.Contains(guid))
            {
                windowList.Add(guid);
            }
            return windowList.IndexOf(guid);
        }

        /// <summary>
        /// Unregisters indices 0 to Count-1 with the native side before clearing. Clearing first
        /// would make the loop run zero times. After this, addWindow numbers from 0 again.
        /// </summary>
        public static void resetWindows()
        {
            for (int index = 0; index < windowList.Count; index++)
            {
                unregisterWindow(index);
            }
            windowList.Clear();
        }

        /// <summary>
        /// Counts the Guids added since the last resetWindows.
        /// </summary>
        public static int getWindowCount()
        {
            return windowList.Count;
        }
    }
}
