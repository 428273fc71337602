namespace VelroDex
{
    public class DrawingEventHandler : DocumentEventHandler
    {

        public DrawingEventHandler(SolidWorks.Interop.sldworks.ModelDoc2 modDoc, SwAddin addin) : base(modDoc, addin)
        {
        }

        public override bool AttachEventHandlers()
        {
            SolidWorks.Interop.sldworks.DrawingDoc doc = (SolidWorks.Interop.sldworks.DrawingDoc)document;
            doc.FileSaveNotify += Doc_SaveNotify;
            doc.DestroyNotify += OnDestroy;

            return base.AttachEventHandlers();
        }

        public override bool DetachEventHandlers()
        {
            SolidWorks.Interop.sldworks.DrawingDoc doc = (SolidWorks.Interop.sldworks.DrawingDoc)document;
            doc.FileSaveNotify -= Doc_SaveNotify;
            doc.DestroyNotify -= OnDestroy;

            return base.DetachEventHandlers();
        }



        private int Doc_SaveNotify(string FileName)
        {
            // Passes the active document rather than this drawing; FileName is ignored.
            // The manager holds the active document's state only; every other document had its own
            // written to it by OnDocChange when it stopped being active.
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
