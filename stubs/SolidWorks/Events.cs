// Stand-in for SolidWorks' event delegates (SolidWorks.Interop.sldworks), and the one helper a host's part uses to raise them.
using System;
using System.Reflection;

namespace SolidWorks.Interop.sldworks
{
    public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_FileNewNotify2EventHandler(object NewDoc, int DocType, string TemplateName);
    public delegate int DSldWorksEvents_DocumentLoadNotify2EventHandler(string docTitle, string docPath);

    public delegate int DModelViewEvents_BufferSwapNotifyEventHandler();
    public delegate int DModelViewEvents_GraphicsRenderPostNotifyEventHandler();
    public delegate int DModelViewEvents_DestroyNotify2EventHandler(int destroyType);
    public delegate int DModelViewEvents_RepaintNotifyEventHandler(int repaintType);

    public delegate int DMouseEvents_MouseLBtnDownNotifyEventHandler(int X, int Y, int WParam);
    public delegate int DMouseEvents_MouseMoveNotifyEventHandler(int X, int Y, int WParam);
    public delegate int DMouseEvents_MouseLBtnDblClkNotifyEventHandler(int X, int Y, int WParam);

    public delegate int DPartDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DPartDocEvents_DragStateChangeNotifyEventHandler(bool State);
    public delegate int DPartDocEvents_RegenNotifyEventHandler();
    public delegate int DPartDocEvents_SketchSolveNotifyEventHandler(string featName);
    public delegate int DPartDocEvents_ModifyNotifyEventHandler();
    public delegate int DPartDocEvents_DestroyNotifyEventHandler();

    public delegate int DAssemblyDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DAssemblyDocEvents_DragStateChangeNotifyEventHandler(bool State);
    public delegate int DAssemblyDocEvents_RegenNotifyEventHandler();
    public delegate int DAssemblyDocEvents_SketchSolveNotifyEventHandler(string featName);
    public delegate int DAssemblyDocEvents_ModifyNotifyEventHandler();
    public delegate int DAssemblyDocEvents_DestroyNotifyEventHandler();

    public delegate int DDrawingDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DDrawingDocEvents_DestroyNotifyEventHandler();

    public static class StandIn
    {
        /// <summary>Raises the named event (declared on the object's own class) as SolidWorks would.</summary>
        public static void Raise(object source, string eventName, params object[] args)
        {
            FieldInfo f = source.GetType().GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic);
            ((Delegate)f.GetValue(source))?.DynamicInvoke(args);
        }
    }
}
