/*
 * Drives the SelraLin add-in through a Revit session in order: startup, a new document with an
 * isometric 3D view, then the opening, opened, view-activated and idling events. It then runs
 * pending external events and AddPredefinedInstanceCommand, followed by saving, closing and
 * shutdown. Each step goes through Step, so a throwing step prints its error and the run carries
 * on.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using SelraLin;

namespace RevitHost
{
    /// <summary>
    /// Does Revit's part for the SelraLin add-in: starts it, opens a document, raises the events
    /// Revit raises, runs its command and shuts it down, printing what each step did.
    /// </summary>
    static class Program
    {
        static void Step(string name, Func<object> step)
        {
            try
            {
                Console.WriteLine(name + ": " + step());
            }
            catch (Exception e)
            {
                // Unwraps one level, so an exception wrapped by an invoked handler shows its
                // cause, and only the message's first line is printed.
                Exception inner = e.InnerException ?? e;
                Console.WriteLine(name + ": threw " + inner.GetType().Name + ": " + inner.Message.Split('\n')[0]);
            }
        }

        static void Main()
        {
            UIControlledApplication controlled = new UIControlledApplication();
            SelraLinPlugin plugin = new SelraLinPlugin();
            Step("OnStartup", () => plugin.OnStartup(controlled));

            Document doc = new Document();
            // The view is created inside a transaction, as Revit requires for document changes.
            Transaction t = new Transaction(doc, "Default 3D view");
            t.Start();
            View3D view = View3D.CreateIsometric(doc, "{3D}");
            t.Commit();
            UIDocument uiDoc = new UIDocument(doc);
            uiDoc.ActiveView = view;
            UIApplication uiApp = new UIApplication();

            Step("DocumentOpening", () => controlled.ControlledApplication.Raise(new DocumentOpeningEventArgs()) + " handler(s) ran");
            // Set only after DocumentOpening, so handlers of that event find no active document.
            uiApp.ActiveUIDocument = uiDoc;
            Step("DocumentOpened", () => controlled.ControlledApplication.Raise(new DocumentOpenedEventArgs(doc)) + " handler(s) ran");
            Step("ViewActivated", () => controlled.Raise(uiApp, new ViewActivatedEventArgs(doc)) + " handler(s) ran");
            Step("Idling", () => controlled.Raise(uiApp, new IdlingEventArgs()) + " handler(s) ran");
            // Runs the external events raised so far, such as the requests queued through
            // RequestHandler by earlier handlers.
            Step("External events", () => ExternalEvent.RunPending(uiApp) + " ran");

            string message = "";
            Step("AddPredefinedInstanceCommand", () => new AddPredefinedInstanceCommand().Execute(new ExternalCommandData(uiApp), ref message, new ElementSet()));
            Step("DocumentSaving", () => controlled.ControlledApplication.Raise(new DocumentSavingEventArgs(doc)) + " handler(s) ran");
            Step("DocumentClosing", () => controlled.ControlledApplication.Raise(new DocumentClosingEventArgs()) + " handler(s) ran");
            Step("Document closed", () => { doc.Close(); return "the accesses of its point cloud instances freed"; });
            Step("OnShutdown", () => plugin.OnShutdown(controlled));
        }
    }
}
