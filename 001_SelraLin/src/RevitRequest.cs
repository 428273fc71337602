using System;
using System.Drawing;
using AllaRo.api;

namespace SelraLin
{
    /// <summary>
    /// One piece of Revit API work queued for the API thread: a GlobalConstants command code, the
    /// cloud it acts on (or null) and a callback run on the API thread after the command.
    /// </summary>
    public class RevitRequest
    {
        public RevitRequest(int command, PointCloudObject pointCloud = null, Action callback = null)
        {
            Command = command;
            PointCloud = pointCloud;
            Callback = callback;
        }

        public int Command { get; }

        public PointCloudObject PointCloud { get; }

        public Action Callback { get; }

        /// <summary>
        /// Filled by a SCREENSHOT request before its callback runs.
        /// </summary>
        public Bitmap Image { get; set; }
    }
}
