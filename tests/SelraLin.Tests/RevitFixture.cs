using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using AllaRo.api;
using AllaRo.plugin;
using AllaRo.sdk;
using SelraLin;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Plays Revit's part. OnStartup's body uses WPF and cannot run here, so its lines up to the
    /// licence check are done as it does them (the manager and handler go where it puts them),
    /// and the point cloud engine is registered as it registers it. Events go to the handlers
    /// OnStartup would have attached.
    /// </summary>
    public class RevitFixture : IDisposable
    {
        public readonly RequestHandler Handler = new RequestHandler();
        public readonly RevitPluginManager Manager;
        private readonly VPCPointCloudEngine engine;
        private readonly SelraLinPlugin plugin = new SelraLinPlugin();

        public RevitFixture()
        {
            new EtoFixture();
            DaltarelConstants.setSoftwareType(DaltarelConstants.REVIT);
            // The manager makes a Gtk file dialog: Gtk widgets are made on its own thread only.
            Manager = Eto.Forms.Application.Instance.Invoke(() => new RevitPluginManager());
            setStatic("handler", Handler);
            setStatic("rvp", Manager);
            EtoFixture.checkLicenceRefused();
            XStreamEngine.initEngine("7500E2DC-66D1-4B77-823D-07649D368466");
            engine = new VPCPointCloudEngine();
            PointCloudEngineRegistry.RegisterPointCloudEngine(GlobalConstants.VPC_ENGINE, engine, false);
        }

        private static void setStatic(string field, object value)
        {
            typeof(SelraLinPlugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        public void Raise(string handler, object sender, EventArgs e)
        {
            typeof(SelraLinPlugin).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, new object[] { sender, e });
        }

        /// <summary>
        /// Opens a document (a new one with a 3D view when none is given) the way Revit does:
        /// opening, opened, then idling.
        /// </summary>
        public UIApplication Open(Document doc = null)
        {
            Raise("DocumentOpening", null, new DocumentOpeningEventArgs());
            if (doc == null)
            {
                doc = new Document();
                Transaction t = new Transaction(doc, "view");
                t.Start();
                View3D.CreateIsometric(doc, "{3D}");
                t.Commit();
            }
            UIApplication app = new UIApplication { ActiveUIDocument = new UIDocument(doc) };
            app.ActiveUIDocument.ActiveView = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().First();
            Raise("DocumentOpened", null, new DocumentOpenedEventArgs(doc));
            Idle(app);
            return app;
        }

        /// <summary>Closes a document the way Revit does: closing, then the accesses of its clouds freed.</summary>
        public void Close(Document doc)
        {
            Raise("DocumentClosing", null, new DocumentClosingEventArgs());
            doc.Close();
        }

        /// <summary>
        /// What VPCPointCloudEngine.CreatePointCloudAccess makes for a cloud, less PointCloudAccessBase.init, whose
        /// body uses WPF, which Mono lacks.
        /// </summary>
        internal static VPCPointCloud Access(PointCloudObject pco)
        {
            VPCPointCloud access = new VPCPointCloud(null);
            typeof(VPCPointCloud).GetField("m_pco", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(access, pco);
            typeof(PointCloudAccessBase).GetField("m_pco", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(access, pco);
            return access;
        }

        public void Idle(UIApplication app)
        {
            Raise("Application_Idling", app, new IdlingEventArgs());
        }

        /// <summary>
        /// A cloud file as the engine reads it: a count, then "x y z intensity r g b" lines.
        /// </summary>
        public static string Cloud(params string[] points)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pts");
            File.WriteAllText(path, points.Length + "\n" + string.Join("\n", points) + "\n");
            return path;
        }

        public void Dispose()
        {
            engine.Free();
        }
    }

    [CollectionDefinition("Revit")]
    public class RevitCollection : ICollectionFixture<RevitFixture>
    {
    }
}
