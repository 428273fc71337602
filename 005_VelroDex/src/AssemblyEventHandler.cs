namespace VelroDex
{
    public class AssemblyEventHandler : DocumentEventHandler
    {

        public AssemblyEventHandler(SolidWorks.Interop.sldworks.ModelDoc2 modDoc, SwAddin addin) : base(modDoc, addin)
        {
        }





        private int Doc_SaveNotify(string FileName)
        {
            // Passes the active document, not necessarily this handler's document; FileName is
            // ignored.
            userAddin.getSWPluginManager().onSave((SolidWorks.Interop.sldworks.ModelDoc2)userAddin.SwApp.ActiveDoc);
            return 0;
        }

        private int Doc_DragStateChangeNotify(bool State)
        {
            // Drags, rebuilds, sketch solves and edits all lead to the same bounds recalculation.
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
            // Releases the view handlers when the document is destroyed.
            DetachEventHandlers();

            return 0;

        }
    }

}
