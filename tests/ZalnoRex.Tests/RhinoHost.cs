using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino;
using AllaRo.sdk;
using Rhino.Display;
using ZalnoRex;

namespace Tests
{
    /// <summary>
    /// Rhino's part, as the example plays it: a document in metres with a parallel Top view (active) and a Perspective
    /// view, and the plug-in constructed and loaded once. The load stops at the licence check, which refuses.
    /// </summary>
    internal static class RhinoHost
    {
        private static ZalnoRexPlugIn plugIn;
        public static RhinoDoc Doc;
        public static RhinoView Top, Perspective;

        public static ZalnoRexPlugIn PlugIn => plugIn;

        public static RhinoPluginManager open()
        {
            Doc = RhinoDoc.Create(null);
            Doc.ModelUnitSystem = UnitSystem.Meters;
            Top = Doc.Views.Add("Top", DefinedViewportProjection.Top, new Rectangle(0, 0, 800, 600), false);
            Perspective = Doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, 800, 600), false);
            RhinoDoc.ActiveDoc = Doc;
            if (plugIn == null)
            {
                // Rhino loads plug-ins on its UI thread; Gtk widgets are made there only.
                Exception refused = null;
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    plugIn = new ZalnoRexPlugIn();
                    string message = "";
                    refused = Xunit.Record.Exception(() => plugIn.Load(ref message));
                });
                Xunit.Assert.NotNull(refused);
            }
            // A new document resets the plug-in, as Rhino's new-document event does; what a reset keeps is set back here.
            RhinoDoc.RaiseNewDocument(Doc);
            RhinoPluginManager manager = RhinoPluginManager.getInstance();
            manager.setPointCloudsVisible(true);
            manager.setSnap(false);
            manager.setClashMode(false);
            XStreamEngine.clearSelectedPoints();
            return manager;
        }

        /// <summary>A cloud file in the engine's text layout: count, then "x y z intensity r g b" a point.</summary>
        public static string cloud(params double[][] points)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vpc");
            File.WriteAllLines(path, new[] { points.Length.ToString() }.Concat(points.Select(p =>
                FormattableString.Invariant($"{p[0]} {p[1]} {p[2]} 0 {p.ElementAtOrDefault(3)} {p.ElementAtOrDefault(4)} {p.ElementAtOrDefault(5)}"))));
            return path;
        }
    }
}
