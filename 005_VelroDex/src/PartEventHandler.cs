/*
 * Mirrors the assembly handler for a part document. It subscribes to the part's save, drag,
 * regeneration, sketch-solve, modify and destroy events. Every geometry-changing event asks the
 * add-in's plugin manager to recalculate bounds, and a save passes the active document to the
 * manager. Destruction detaches these events, the base class's model-view handlers and the
 * add-in's record. Attach and detach both cast to PartDoc, so the handler must be built for a
 * part.
 */
namespace VelroDex
{
    public class PartEventHandler : DocumentEventHandler
    {

        public PartEventHandler(SolidWorks.Interop.sldworks.ModelDoc2 modDoc, SwAddin addin) : base(modDoc, addin)
        {
        }

        public override bool AttachEventHandlers()
        {
            // An InvalidCastException here means a non-part document was given to this handler.
            SolidWorks.Interop.sldworks.PartDoc doc = (SolidWorks.Interop.sldworks.PartDoc)document;
            doc.FileSaveNotify += Doc_SaveNotify;
            doc.DragStateChangeNotify += Doc_DragStateChangeNotify;
            doc.RegenNotify += Doc_RegenNotify;
            doc.SketchSolveNotify += Doc_SketchSolveNotify;
            doc.ModifyNotify += Doc_ModifyNotify;
            // Subscribing to DestroyNotify ensures cleanup runs when the part closes.
            doc.DestroyNotify += OnDestroy;

            // Document events are attached before the views are connected through the base call.
            return base.AttachEventHandlers();
        }

        public override bool DetachEventHandlers()
        {
            SolidWorks.Interop.sldworks.PartDoc doc = (SolidWorks.Interop.sldworks.PartDoc)document;
            // Every subscription made in AttachEventHandlers is undone here, one for one.
            doc.FileSaveNotify -= Doc_SaveNotify;
            doc.DragStateChangeNotify -= Doc_DragStateChangeNotify;
            doc.RegenNotify -= Doc_RegenNotify;
            doc.SketchSolveNotify -= Doc_SketchSolveNotify;
            doc.ModifyNotify -= Doc_ModifyNotify;
            doc.DestroyNotify -= OnDestroy;

            return base.DetachEventHandlers();
        }





        private int Doc_SaveNotify(string FileName)
        {
            // Passes the active document, not necessarily this handler's document; FileName is
            // ignored.
            // The manager holds the active document's state only; every other document had its own
            // written to it by OnDocChange when it stopped being active.
            userAddin.getSWPluginManager().onSave((SolidWorks.Interop.sldworks.ModelDoc2)userAddin.SwApp.ActiveDoc);
            return 0;
        }

        private int Doc_DragStateChangeNotify(bool State)
        {
            // The drag state value is not used; any change triggers a bounds recalculation.
            userAddin.getSWPluginManager().calculateBounds();
            return 0;
        }
        private int Doc_RegenNotify()
        {
            userAddin.getSWPluginManager().calculateBounds();
            return 0;
        }

        private int Doc_SketchSolveNotify(string featName)
        {
            userAddin.getSWPluginManager().calculateBounds();
            return 0;
        }

        private int Doc_ModifyNotify()
        {
            userAddin.getSWPluginManager().calculateBounds();
            return 0;
        }

        public int OnDestroy()
        {
            // OnDestroy shares the detach path, which also releases the views and notifies the
            // add-in.
            DetachEventHandlers();

            return 0;

        }
    }

}
