// Stand-in for the Revit API (Autodesk.Revit.UI, .UI.Events, .DB.Events, .ApplicationServices, .Attributes): events are C# events the host raises.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum RegenerationOption { Manual }
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption option) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { } }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpeningEventArgs : EventArgs { }
    public class DocumentOpenedEventArgs : EventArgs { public DocumentOpenedEventArgs(Document document) { Document = document; } public Document Document { get; } }
    public class DocumentClosingEventArgs : EventArgs { }
    public class DocumentSavingEventArgs : EventArgs { public DocumentSavingEventArgs(Document document) { Document = document; } public Document Document { get; } }
    public class DocumentSavingAsEventArgs : EventArgs { public DocumentSavingAsEventArgs(Document document) { Document = document; } public Document Document { get; } }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB.Events;

    public class ControlledApplication
    {
        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;

        /// <summary>Host side: raises the document event that matches the arguments; returns how many handlers ran.</summary>
        public int Raise(EventArgs e)
        {
            Delegate d = e is DocumentOpeningEventArgs ? DocumentOpening : e is DocumentOpenedEventArgs ? DocumentOpened : e is DocumentClosingEventArgs ? DocumentClosing
                : e is DocumentSavingEventArgs ? DocumentSaving : (Delegate)DocumentSavingAs;
            d?.DynamicInvoke(this, e);
            return d?.GetInvocationList().Length ?? 0;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.UI.Events;

    public enum Result { Succeeded }
    public enum DockPosition { Right }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    /// <summary>Raise marks the event pending; the host runs the pending handlers on its API thread.</summary>
    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> pending = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        /// <summary>
        /// Returns nothing here, unlike Revit, which returns an ExternalEventRequest; raising again
        /// before RunPending keeps a single entry, so the handler runs once.
        /// </summary>
        public void Raise()
        {
            lock (pending) { if (!pending.Contains(this)) pending.Add(this); }
        }
        public static int RunPending(UIApplication app)
        {
            List<ExternalEvent> run;
            lock (pending) { run = new List<ExternalEvent>(pending); pending.Clear(); }
            run.ForEach(e => e.handler.Execute(app));
            return run.Count;
        }
    }

    public class DockablePaneId
    {
        private readonly Guid guid;
        public DockablePaneId(Guid guid) { this.guid = guid; }
        public override bool Equals(object o) => o is DockablePaneId d && d.guid == guid;
        public override int GetHashCode() => guid.GetHashCode();
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public int MinimumWidth { get; set; }
    }

    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    /// <summary>Show puts the pane on screen: nothing to draw here.</summary>
    public class DockablePane
    {
        internal static readonly Dictionary<DockablePaneId, DockablePane> registered = new Dictionary<DockablePaneId, DockablePane>();
        public void Show() { }
    }

    public class PushButtonData
    {
        /// <summary>
        /// All four arguments are dropped here, unlike Revit, which keeps them as the button's
        /// name, text, assembly and class to run.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) { }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }
    public class RibbonPanel
    {
        internal RibbonPanel() { }
        /// <summary>
        /// Adds nothing and returns nothing here; Revit adds the button to the panel and returns
        /// the created RibbonItem.
        /// </summary>
        public void AddItem(PushButtonData item) { }
    }

    public class UIControlledApplication
    {
        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<IdlingEventArgs> Idling;
        private readonly List<string> ribbonTabs = new List<string>();
        /// <summary>
        /// A repeated name is simply added again here, whereas Revit throws when the tab already
        /// exists.
        /// </summary>
        public void CreateRibbonTab(string tabName) => ribbonTabs.Add(tabName);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!ribbonTabs.Contains(tabName)) throw new ArgumentException("No ribbon tab " + tabName);
            return new RibbonPanel();
        }
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            // The title and whatever the provider puts into the data are discarded here; Revit
            // builds the pane from them.
            provider.SetupDockablePane(new DockablePaneProviderData());
            DockablePane.registered[id] = new DockablePane();
        }
        /// <summary>Host side: raises ViewActivated, or Idling with the UIApplication as sender; returns how many handlers ran.</summary>
        public int Raise(object sender, EventArgs e)
        {
            Delegate d = e is IdlingEventArgs ? (Delegate)Idling : ViewActivated;
            d?.DynamicInvoke(sender, e);
            return d?.GetInvocationList().Length ?? 0;
        }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
        public DockablePane GetDockablePane(DockablePaneId id) =>
            DockablePane.registered.TryGetValue(id, out DockablePane p) ? p : throw new InvalidOperationException("The dockable pane has not been registered.");
    }

    /// <summary>Host side: SetElementIds is what the user picks.</summary>
    public class Selection
    {
        private ICollection<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(ids);
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = new List<ElementId>(elementIds);
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        /// <summary>
        /// A fixed 800 by 600 rectangle here, not the real position and size of the view's window
        /// as in Revit.
        /// </summary>
        public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 800, 600);
        private IList<XYZ> zoomCorners = new List<XYZ>();
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => zoomCorners = new List<XYZ> { viewCorner1, viewCorner2 };
        /// <summary>
        /// Empty until ZoomAndCenterRectangle is called here; Revit always gives the two corners of
        /// the view's current extent.
        /// </summary>
        public IList<XYZ> GetZoomCorners() => new List<XYZ>(zoomCorners);
    }

    /// <summary>Each view made active is opened in a UIView of its own.</summary>
    public class UIDocument
    {
        private readonly List<UIView> openViews = new List<UIView>();
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection Selection { get; } = new Selection();
        public View ActiveGraphicalView { get; private set; }
        /// <summary>Host side: the view the user makes active.</summary>
        public View ActiveView
        {
            set
            {
                ActiveGraphicalView = value;
                if (!openViews.Any(v => v.ViewId == value.Id)) openViews.Add(new UIView(value.Id));
            }
        }
        public IList<UIView> GetOpenUIViews() => new List<UIView>(openViews);
        public void RefreshActiveView() { }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Writes a line to the console and returns nothing here; Revit shows a modal dialog and
        /// returns a TaskDialogResult.
        /// </summary>
        public static void Show(string title, string mainInstruction) => Console.WriteLine(title + ": " + mainInstruction);
    }
}
