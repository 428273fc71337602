// Stand-in for the SolidWorks application, its task pane, views and mouse (SolidWorks.Interop.sldworks): plain objects held in lists.
using System.Collections.Generic;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class ISldWorks
    {
        public readonly List<ModelDoc2> Documents = new List<ModelDoc2>();
        public readonly Dictionary<int, object> Callbacks = new Dictionary<int, object>();
        public readonly List<TaskpaneView> TaskpaneViews = new List<TaskpaneView>();
        private readonly IMathUtility math = new IMathUtility();

        public ModelDoc2 ActiveDoc { get; set; }
        public ModelDoc2 IActiveDoc => ActiveDoc;
        public ModelDoc2 IActiveDoc2 => ActiveDoc;

        public IMathUtility IGetMathUtility() => math;

        public string RevisionNumber() => "32.3.0";

        public bool SetAddinCallbackInfo(int moduleHandle, object handler, int cookie)
        {
            Callbacks[cookie] = handler;
            return true;
        }

        public bool RemoveCallback(int cookie) => Callbacks.Remove(cookie);

        public TaskpaneView CreateTaskpaneView3(object bitmaps, string toolTip)
        {
            TaskpaneView view = new TaskpaneView { Bitmaps = (string[])bitmaps, Title = toolTip };
            TaskpaneViews.Add(view);
            return view;
        }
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
            Documents.Add(part);
            ActiveDoc = part;
            FileNewNotify2?.Invoke(part, (int)swDocumentTypes_e.swDocPART, "");
            ActiveDocChangeNotify?.Invoke();
            return part;
        }
    }

    public class TaskpaneView
    {
        public string[] Bitmaps;
        public string Title;
        public long Handle;
        public bool Deleted;

        public bool DisplayWindowFromHandlex64(long handle)
        {
            Handle = handle;
            return true;
        }

        public bool DeleteView()
        {
            Deleted = true;
            return true;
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
        public MathTransform Orientation3 { get; set; } = MathTransform.Identity();
        /// <summary>Model to screen transform.</summary>
        public MathTransform Transform { get; set; } = MathTransform.Identity();
        public int FrameWidth { get; set; } = 800;
        public int FrameHeight { get; set; } = 600;
        public bool UpdateAllGraphicsLayers { get; set; }
        public bool Perspective { get; set; }
        public double[] ZoomBox { get; set; }
        public int Redraws { get; private set; }

        public IModelView(IModelDoc2 doc)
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

        public void RemovePerspective()
        {
            Perspective = false;
        }

        public void IGraphicsRedraw(ref int rect)
        {
            Redraws++;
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

        public ModelView(IModelDoc2 doc) : base(doc)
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
