/*
 * Runs a SolidWorks add-in through connect, a new part and disconnect, printing what each step
 * returned or threw. Main builds the application and the add-in and hands each call to step as a
 * delegate; step catches every exception, so a failing step never stops the next.
 */
using System;
using SolidWorks.Interop.sldworks;
using VelroDex;

namespace SolidWorksHost
{
    /// <summary>
    /// Does SolidWorks' part for the add-in and no more: connects it, opens a part, disconnects it.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            SldWorks app = new SldWorks();
            SwAddin addin = new SwAddin();
            step("ConnectToSW(app, 1)", () => addin.ConnectToSW(app, 1));
            step("open a part", () =>
            {
                ModelDoc2 part = app.NewPart();
                // Comparing ActiveDoc with the returned part by reference shows whether the new
                // part became the active document.
                return "document type " + part.GetType() + ", active: " + (app.ActiveDoc == part);
            });
            step("DisconnectFromSW()", () => addin.DisconnectFromSW());
        }

        private static void step(string name, Func<object> action)
        {
            try
            {
                Console.WriteLine(name + ": returned " + action());
            }
            catch (Exception e)
            {
                Console.WriteLine(name + ": threw " + e.GetType().Name + ": " + e.Message);
                if (e is System.IO.FileNotFoundException)
                {
                    Console.WriteLine("  (its body uses WPF and WindowsFormsIntegration, which Mono lacks; going on)");
                }
            }
        }
    }
}
