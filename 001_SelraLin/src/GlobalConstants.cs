using System;

namespace SelraLin
{
    /// <summary>
    /// Holds shared constants only.
    /// </summary>
    public class GlobalConstants
    {
        public GlobalConstants()
        {
        }

        /// <summary>
        /// Renderer name
        /// </summary>
        public static readonly string VPC_ENGINE = "Daltarel Point Cloud (VPC)";

        /// <summary>
        /// This is the length of Guid.ToString() in its default format, 36 characters.
        /// </summary>
        public static readonly int GUID_LENGTH = Guid.NewGuid().ToString().Length;

        /// <summary>
        /// These command codes must stay distinct.
        /// </summary>
        public static readonly int REPAINT = 0;
        /// <summary>
        /// Remove point cloud
        /// </summary>
        public static readonly int DELETE_POINTCLOUD = 2;

        /// <summary>
        /// Open point cloud
        /// </summary>
        public static readonly int OPEN_POINTCLOUD = 3;

        /// <summary>
        /// Zoom point cloud
        /// </summary>
        public static readonly int ZOOM_POINTCLOUD = 4;

        /// <summary>
        /// Link point cloud
        /// </summary>
        public static readonly int LINK_POINTCLOUD = 5;
        /// <summary>
        /// Change point cloud
        /// </summary>
        public static readonly int CHANGE_POINTCLOUD = 6;

        public static readonly int SCREENSHOT = 7;

        /// <summary>
        /// Code that guards view access must use this same instance.
        /// </summary>
        public static readonly object VIEW_LOCK = new object();

        /// <summary>
        /// Used to safegauard out of memory errors
        /// </summary>
        public static readonly int MAX_POINTS = 2000000;
    }
}
