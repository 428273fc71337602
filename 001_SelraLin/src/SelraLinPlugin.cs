using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Forms = System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Eto.Forms;
using AllaRo.api;
using AllaRo.license;
using AllaRo.plugin;
using AllaRo.sdk;
using AllaRo.ui;
using View = Autodesk.Revit.DB.View;
using DockPosition = Autodesk.Revit.UI.DockPosition;

namespace SelraLin
{
    /// <summary>
    /// Regeneration is manual, so model changes made by this add-in are not regenerated
    /// automatically.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    public class SelraLinPlugin : IExternalApplication
    {
        /// <summary>
        /// This GUID also serves as the dockable pane id below, so the pane and the application
        /// share one identity.
        /// </summary>
        public static readonly Guid APPGUID = new Guid("{D7C963CE-B7CA-426A-8D51-6E8254D21159}");
        private static readonly DockablePaneId dpid = new DockablePaneId(APPGUID);

        /// <summary>
        /// Cleared by DocumentOpening so that the next view activation, which belongs to the
        /// document being opened, does not run the backup and restore switch.
        /// </summary>
        private static bool windowChange = true;
        private static UIApplication uiApp = null;
        private static UIView uiView = null;
        private static View view = null;

        // Revit handlers
        private static RevitPluginManager rvp;
        private static MainETO mainETO;
        private static RequestHandler handler;
        private static ExternalEvent exEvent;
        /// <summary>
        /// Feet per meter; multiplies engine coordinates in meters into Revit internal feet, e.g. 2
        /// m becomes 6.56168 ft.
        /// </summary>
        public static readonly float M_SCALE = 3.28084f;

        private static System.Timers.Timer eventTimer;

        // Communication facilitators
        public static UIApplication GetUIApplication()
        {
            return uiApp;
        }
        public static View GetView()
        {
            return view;
        }
        public static UIView GetUIView()
        {
            return uiView;
        }

        /// <summary>
        /// Runs on a thread-pool thread every 200 ms; raising the external event is how the work
        /// gets back onto the Revit API thread.
        /// </summary>
        private static void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            exEvent.Raise();
        }

        public static MainETO GetPluginUI()
        {
            return mainETO;
        }

        public static DockablePaneId GetDockablePaneID()
        {
            return dpid;
        }

        public static RevitPluginManager GetPluginManager()
        {
            return rvp;
        }

        /// <summary>
        /// Queues a request with the Revit external event handler for execution.
        /// </summary>
        /// <param name="request">Request to execute</param>
        public static void RaiseRevitRequest(RevitRequest request)
        {
            // Only queues the request; it runs when the external event is next raised, which the
            // 200 ms timer does regularly.
            handler.addRequest(request);
        }

        /// <summary>
        /// Called when a new floor plan or 3D View is opened
        /// </summary>
        private void onViewActivated(object sender, ViewActivatedEventArgs e)
        {
            // When this flag was cleared by DocumentOpening, the switch is skipped once and the
            // flag is set again at the end.
            if (windowChange)
            {
                // Activating another view of the document that is already current changes nothing,
                // so its settings are not backed up and restored.
                if (e != null && e.Document != null && VPCRevitDocument.GetCurrentDocument() != null &&
                            e.Document == VPCRevitDocument.GetCurrentDocument())
                {
                    return;
                }

                // The outgoing document's state is saved before the current document changes and
                // the incoming one's is restored after, so this order matters.
                VPCRevitDocument.Backup();
                VPCRevitDocument.SetCurrentDocument(e.Document);
                VPCRevitDocument.Restore();
            }
            windowChange = true;
        }

        /// <summary>
        /// Called when you close a Revit document
        /// </summary>
        private void DocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            // Revit Document-specific stuff happens here
            VPCRevitDocument.RemoveDocument();
            // Cleared after removal so that nothing keeps pointing at the closed document.
            VPCRevitDocument.SetCurrentDocument(null);
        }

        /// <summary>
        /// Called when you open a Revit document
        /// </summary>
        private void DocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            // Revit Document-specific stuff happens here
            VPCRevitDocument.SetCurrentDocument(e.Document);
            // Backup runs after the opened document becomes current, so the saved state belongs to
            // the new document.
            VPCRevitDocument.Backup();

            // Read from document settings (Extensible storage API)
            RevitSettingsStorage.ReadSettings(e.Document);
            // Settings are read before the UI refresh so that the panel shows the values stored in
            // the document.
            MainETO.refreshUI();
        }

        /// <summary>
        /// Called when a Revit document is about to open
        /// </summary>
        private void DocumentOpening(object sender, DocumentOpeningEventArgs e)
        {
            // Clouds, viewpoints, clips and clip groups from the previous document are dropped
            // before the new one loads, so state never carries over between projects.
            windowChange = false;
            VPCRevitDocument.Backup();
            VPCRevitDocument.SetCurrentDocument(null);

            GetPluginManager().getPointCloudsObjects().Clear();
            GetPluginManager().getViewpoints().Clear();
            GetPluginManager().getClips().Clear();
            GetPluginManager().getClipGroups().Clear();
        }

        private void ControlledApplication_DocumentSaving(object sender, DocumentSavingEventArgs e)
        {
            SaveDocument(e.Document);
        }

        private void ControlledApplication_DocumentSavingAs(object sender, DocumentSavingAsEventArgs e)
        {
            SaveDocument(e.Document);
        }

        /// <summary>
        /// Any failure during startup is reported in a dialog, and startup still returns Succeeded.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Set Daltarel Constants
                DaltarelConstants.setSoftwareType(DaltarelConstants.REVIT);

                // Attach Eto to the running native application
                new Eto.Forms.Application(Eto.Platforms.Wpf).Attach();

                // Setup external event handlers
                handler = new RequestHandler();
                // The external event must be created here in OnStartup, on the API context, so
                // that the timer can raise it later.
                exEvent = ExternalEvent.Create(handler);

                // Init Revit-specific manager using interface
                rvp = new RevitPluginManager();
                LicenseChecker.checkLicense(true);
                // The engine is started after the license check and before the UI and the point
                // cloud engine that depend on it.
                XStreamEngine.initEngine("7500E2DC-66D1-4B77-823D-07649D368466");
                
                // Init plugin user interface
                MainETO.Init(rvp, MainETO.LEGACY);
                mainETO = new MainETO(0u);

                // Register Daltarel point cloud engine with Revit
                IPointCloudEngine vpce = new VPCPointCloudEngine();
                // The name registered here must match the engine name used by point cloud links;
                // the last argument is false.
                PointCloudEngineRegistry.RegisterPointCloudEngine(GlobalConstants.VPC_ENGINE, vpce, false);

                application.ViewActivated += new EventHandler<ViewActivatedEventArgs>(onViewActivated);
                application.ControlledApplication.DocumentClosing += DocumentClosing;
                application.ControlledApplication.DocumentOpened += DocumentOpened;
                application.ControlledApplication.DocumentOpening += DocumentOpening;
                application.ControlledApplication.DocumentSaving += ControlledApplication_DocumentSaving;
                application.ControlledApplication.DocumentSavingAs += ControlledApplication_DocumentSavingAs;
                // Idling is where the active UIApplication and view are captured, because the
                // static accessors have no other source.
                application.Idling += Application_Idling;

                //get the location of the executing assembly
                Assembly m_thisAssembly = Assembly.GetExecutingAssembly();

                //udpate the ribbon 
                application.CreateRibbonTab("Daltarel");
                // The panel belongs to the tab created just above and uses the same tab name.
                RibbonPanel panel = application.CreateRibbonPanel("Daltarel", "Point Clouds for Revit");

                // The class name string must match the full name of AddPredefinedInstanceCommand,
                // otherwise the button cannot find its command.
                PushButtonData pb1 = new PushButtonData("Manager", "Manager", m_thisAssembly.Location, "SelraLin.AddPredefinedInstanceCommand");
                pb1.LargeImage = new BitmapImage(new Uri(System.IO.Path.GetDirectoryName(m_thisAssembly.Location) + "/Resources/icon64.png"));
                panel.AddItem(pb1);

                // Wrap the native plugin UI in a dockable page
                DaltarelUIWrapper dpOld = new DaltarelUIWrapper();
                dpOld.Background = Brushes.White;
                dpOld.Content = Type.GetType("Eto.Forms.WpfHelpers, Eto.Wpf", true).GetMethod("ToNative", new[] { typeof(Eto.Forms.Control), typeof(bool) }).Invoke(null, new object[] { mainETO, true });
                // Registration has to happen during startup; the pane is looked up later by dpid.
                application.RegisterDockablePane(dpid, "Daltarel Point Clouds for Revit", dpOld as IDockablePaneProvider); ;

                // Setup the window redraw event
                eventTimer = new System.Timers.Timer(200);
                eventTimer.Elapsed += OnTimedEvent;
                eventTimer.AutoReset = true;
                eventTimer.Enabled = true;
            }
            catch (Exception e)
            {
                TaskDialog.Show("Exception from OnStartup", e.ToString());
            }
            return Result.Succeeded;
        }

        private void Application_Idling(object sender, IdlingEventArgs e)
        {
            // Idling is raised with a UIApplication as sender, and this is the only place uiApp is
            // assigned.
            uiApp = sender as UIApplication;

            if (uiApp.ActiveUIDocument != null)
            {
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                IList<UIView> uiViews = uiDoc.GetOpenUIViews();
                foreach (UIView v in uiViews)
                {
                    // The UIView that matches the active graphical view is the one later used for
                    // view-based queries.
                    if (v.ViewId == uiDoc.ActiveGraphicalView.Id)
                    {
                        uiView = v;
                        break;
                    }
                }
                view = uiDoc.ActiveGraphicalView;

                //Keep pointclouds up to date
                FilteredElementCollector elecol = new FilteredElementCollector(uiDoc.Document);

                IList<Element> ieList = elecol.OfClass(typeof(PointCloudInstance)).ToElements();

                foreach (PointCloudInstance pc in ieList)
                {
                    string linkName = pc.Name;
                    foreach (AllaRo.api.PointCloudObject pco in GetPluginManager().getPointCloudsObjects())
                    {
                        // An instance is matched to an engine cloud only by comparing the instance
                        // name with the link id.
                        if (pco.getLinkID().CompareTo(linkName) == 0)
                        {
                            Autodesk.Revit.DB.Transform trans = pc.GetTransform();
                            // Column-major 4x4 matrix: basis X, Y and Z fill columns 0 to 2 and
                            // the origin fills column 3, with the bottom row set to 0,0,0,1.
                            double[] modelMat = new double[16];
                            // The basis is a direction and has no unit: only the origin converts to metres.
                            modelMat[0] = trans.BasisX.X;
                            modelMat[1] = trans.BasisX.Y;
                            modelMat[2] = trans.BasisX.Z;
                            modelMat[3] = 0;
                            modelMat[4] = trans.BasisY.X;
                            modelMat[5] = trans.BasisY.Y;
                            modelMat[6] = trans.BasisY.Z;
                            modelMat[7] = 0;
                            modelMat[8] = trans.BasisZ.X;
                            modelMat[9] = trans.BasisZ.Y;
                            modelMat[10] = trans.BasisZ.Z;
                            modelMat[11] = 0;
                            modelMat[12] = Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(trans.Origin.X, UnitTypeId.Meters);
                            modelMat[13] = Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(trans.Origin.Y, UnitTypeId.Meters);
                            modelMat[14] = Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(trans.Origin.Z, UnitTypeId.Meters);
                            modelMat[15] = 1;
                            pco.setModelMatrix(modelMat);
                            break;
                        }
                    }
                }
            }
            // Runs on every idle tick, whether or not a document is active.
            VPCPointCloudEngine.TriggerVisibilityCheck();
        }

        private void SaveDocument(Document revitDocument)
        {
            // Writing to extensible storage needs an open transaction, so the settings are written
            // while the document is being saved.
            var t = new Transaction(revitDocument, "Save VPC schemas");
            t.Start();

            RevitSettingsStorage.WriteSettings(revitDocument);

            t.Commit();
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Stops the timer and shuts down the engine that were started in OnStartup.
            eventTimer?.Dispose();
            XStreamEngine.shutdownEngine();
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// This class is a command that can appear in the Revit addins manager
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AddPredefinedInstanceCommand : IExternalCommand
    {
        /// <summary>
        /// Show the Daltarel panel in Revit
        /// </summary>
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public Result Execute(ExternalCommandData commandData, ref String message, ElementSet elements)
        {
            // The pane must already have been registered in OnStartup, otherwise the lookup fails.
            commandData.Application.GetDockablePane(SelraLinPlugin.GetDockablePaneID()).Show();
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// This class ofers a physical UI entity that can be registered using the dockable pane service in Revit
    /// By extending Page and IDockablePane provided, this class can be used to wrap any WPF panel and make it dockable
    /// within the Revit window.
    /// </summary>
    public partial class DaltarelUIWrapper : Page, IDockablePaneProvider
    {
        public DaltarelUIWrapper()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Provides the Revit API with the Framework Element loaded by XAML in this class
        /// </summary>
        /// <param name="data"></param>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // The page itself is the hosted element, so its Content has to be set before the pane
            // is shown.
            data.FrameworkElement = this;

            DockablePaneProviderData state = new DockablePaneProviderData();

            data.InitialState = new DockablePaneState();
            data.InitialState.DockPosition = DockPosition.Right;
            // Minimum width is in device-independent units.
            data.InitialState.MinimumWidth = 400;
        }
    }
}
