/*
 * Base handler that ties one document to its model views and to the add-in. A table maps each
 * IModelView to the DocView subscribed to it. Attaching connects the views. Detaching disconnects
 * them and then asks the add-in to release this document. Subclasses add events for their document
 * type and call these base methods last.
 */
using System;
using System.Collections;
using System.Linq;

namespace VelroDex
{
    public class DocumentEventHandler
    {
        protected SolidWorks.Interop.sldworks.ISldWorks iSwApp = null;
        protected SolidWorks.Interop.sldworks.ModelDoc2 document = null;
        protected SwAddin userAddin = null;
        /// <summary>
        /// Keys are IModelView objects and values their DocView wrappers; Contains checks keys.
        /// </summary>
        protected Hashtable openModelViews = null;

        public DocumentEventHandler(SolidWorks.Interop.sldworks.ModelDoc2 modDoc, SwAddin addin)
        {
            this.document = modDoc;
            this.userAddin = addin;

            // The application object is reached through the add-in, so the add-in must already be
            // set up.
            this.iSwApp = (SolidWorks.Interop.sldworks.ISldWorks)userAddin.SwApp;

            this.openModelViews = new Hashtable();
        }



        public virtual bool AttachEventHandlers()
        {
            ConnectModelViews();

            return true;
        }


        public virtual bool DetachEventHandlers()
        {
            DisconnectModelViews();

            // This runs after the views are released, so the add-in drops the document only once
            // its views no longer hold handlers.
            userAddin.DetachModelDocEventHandler(document);

            return true;
        }
        

        public bool ConnectModelViews()
        {
            SolidWorks.Interop.sldworks.IModelView modelView = (SolidWorks.Interop.sldworks.IModelView)document.GetFirstModelView();

            while (modelView != null)
            {
                // Views already in the table are skipped, so calling this again only wraps newly
                // opened views and never subscribes one twice.
                if (openModelViews.Contains(modelView) == false)
                {
                    DocView newModelView = new DocView(userAddin, modelView, this);

                    newModelView.AttachEventHandlers();

                    openModelViews.Add(modelView, newModelView);
                }

                // GetNext returns null after the last view, which ends the loop; a document with
                // no views adds nothing.
                modelView = (SolidWorks.Interop.sldworks.IModelView)modelView.GetNext();
            }



            return true;
        }


        public bool DisconnectModelViews()
        {
            // A copy is walked, as entries are removed from the table on the way.
            foreach (DictionaryEntry openModelView in openModelViews.Cast<DictionaryEntry>().ToList())
            {
                ((DocView)openModelView.Value).DetachEventHandlers();
                openModelViews.Remove(openModelView.Key);
            }



            return true;
        }
        
    }

}
