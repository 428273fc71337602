using SolidWorks.Interop.sldworks;

namespace VelroDex
{
    public partial class SwAddin
    {
        /// <summary>
        /// Subscribes the application events the add-in answers: the active document changing, and a
        /// document opened or created.
        /// </summary>
        public bool AttachEventHandlers()
        {
            SwEventPtr.ActiveDocChangeNotify += new DSldWorksEvents_ActiveDocChangeNotifyEventHandler(OnDocChange);
            SwEventPtr.DocumentLoadNotify2 += new DSldWorksEvents_DocumentLoadNotify2EventHandler(OnDocLoad);
            SwEventPtr.FileNewNotify2 += new DSldWorksEvents_FileNewNotify2EventHandler(OnFileNew);
            return true;
        }

        int OnDocLoad(string docTitle, string docPath)
        {
            AttachModelDocEventHandler();
            return 0;
        }

        int OnFileNew(object newDoc, int docType, string templateName)
        {
            AttachModelDocEventHandler();
            return 0;
        }
    }
}
