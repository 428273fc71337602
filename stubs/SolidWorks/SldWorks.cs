// Stand-in for the SolidWorks application, its task pane, views and mouse (SolidWorks.Interop.sldworks): plain objects.
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class ISldWorks
    {
        private readonly IMathUtility math = new IMathUtility();

        public ModelDoc2 ActiveDoc { get; set; }
        public ModelDoc2 IActiveDoc => ActiveDoc;
        public ModelDoc2 IActiveDoc2 => ActiveDoc;

        public IMathUtility IGetMathUtility() => math;

        /// <summary>
        /// Gives a fixed revision string, where SolidWorks reports the revision of the running
        /// release.
        /// </summary>
        public string RevisionNumber() => "32.3.0";

        public void SetAddinCallbackInfo(int moduleHandle, object handler, int cookie)
        {
        }

        public void RemoveCallback(int cookie)
        {
        }

        public TaskpaneView CreateTaskpaneView3(object bitmaps, string toolTip) => new TaskpaneView();
    }

    public class SldWorks : ISldWorks
    {
        public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        public event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
        public event DSldWorksEvents_DocumentLoadNotify2EventHandler DocumentLoadNotify2;

        /// <summary>Creates a part with one view, makes it the active document and tells the listeners, as a new part does.</summary>
        public PartDoc NewPart()
        {
            PartDoc part = new PartDoc();
            ActiveDoc = part;
            FileNewNotify2?.Invoke(part, (int)swDocumentTypes_e.swDocPART, "");
            ActiveDocChangeNotify?.Invoke();
            return part;
        }
    }

    /// <summary>The add-in's pane: the stand-in shows nothing.</summary>
    public class TaskpaneView
    {
        public void DisplayWindowFromHandlex64(long handle)
        {
        }

        public void DeleteView()
        {
        }
    }

    public class ICommandManager
    {
    }

    public class IModelView
    {
        private readonly IModelDoc2 doc;
        private readonly Mouse mouse = new Mouse();

        public Camera Camera { get; set; }
        public MathTransform Orientation3 { get; } = MathTransform.Identity();
        /// <summary>Model to screen transform.</summary>
        public MathTransform Transform { get; } = MathTransform.Identity();
        /// <summary>
        /// These are fixed sizes, where SolidWorks gives the view window's current size in pixels.
        /// </summary>
        public int FrameWidth { get; } = 800;
        public int FrameHeight { get; } = 600;
        public bool UpdateAllGraphicsLayers { get; set; }
        public double[] ZoomBox { get; internal set; }

        internal IModelView(IModelDoc2 doc)
        {
            this.doc = doc;
        }

        public object GetModelDoc() => doc;

        public Mouse GetMouse() => mouse;

        public object GetNext()
        {
            int i = doc.Views.IndexOf((ModelView)this) + 1;
            return i < doc.Views.Count ? doc.Views[i] : null;
        }

        /// <summary>The stand-in's view has no perspective and draws nothing.</summary>
        public void RemovePerspective()
        {
        }

        public void IGraphicsRedraw(ref int rect)
        {
        }

        public void ProjectModelPoint(double x, double y, double z, out double sx, out double sy, out double sz)
        {
            double[] s = Transform.apply(new[] { x, y, z }, true);
            sx = s[0];
            sy = s[1];
            sz = s[2];
        }
    }

    public class ModelView : IModelView
    {
        public event DModelViewEvents_BufferSwapNotifyEventHandler BufferSwapNotify;
        public event DModelViewEvents_GraphicsRenderPostNotifyEventHandler GraphicsRenderPostNotify;
        public event DModelViewEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DModelViewEvents_RepaintNotifyEventHandler RepaintNotify;

        internal ModelView(IModelDoc2 doc) : base(doc)
        {
        }
    }

    public class Mouse
    {
        public event DMouseEvents_MouseLBtnDownNotifyEventHandler MouseLBtnDownNotify;
        public event DMouseEvents_MouseMoveNotifyEventHandler MouseMoveNotify;
        public event DMouseEvents_MouseLBtnDblClkNotifyEventHandler MouseLBtnDblClkNotify;
    }
}
