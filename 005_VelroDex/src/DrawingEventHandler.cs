namespace VelroDex
{
    public class DrawingEventHandler : DocumentEventHandler
    {

        public DrawingEventHandler(SolidWorks.Interop.sldworks.ModelDoc2 modDoc, SwAddin addin) : base(modDoc, addin)
        {
        }



        private int Doc_SaveNotify(string FileName)
        {
            // Passes the active document rather than this drawing; FileName is ignored.
            userAddin.getSWPluginManager().onSave((SolidWorks.Interop.sldworks.ModelDoc2)userAddin.SwApp.ActiveDoc);
            return 0;
        }

        public int OnDestroy()
        {
            DetachEventHandlers();

            return 0;

        }
    }
}
