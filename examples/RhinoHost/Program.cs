using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using ZalnoRex;

namespace RhinoHost
{
    /// <summary>
    /// Does Rhino's part for the plug-in and no more: Eto on Gtk, a document with a view, the plug-in loaded, one
    /// command run, the application closed. Each step prints what it did or what it threw, and the next one runs.
    /// </summary>
    public static class Program
    {
        /// <summary>Runs one step on the UI thread once there is one, as Rhino runs plug-ins on its own.</summary>
        private static void step(string name, Func<string> action)
        {
            string line = null;
            Action run = () =>
            {
                try
                {
                    line = action();
                }
                catch (Exception e)
                {
                    Exception inner = e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    string where = (inner.StackTrace ?? "").Split('\n')[0].Trim();
                    line = "threw " + inner.GetType().Name + ": " + inner.Message.Split('\n')[0] + " " + where;
                }
            };
            // Eto is not looked at before it runs: it keeps the platform it finds on a thread's first look.
            if (ui != null && ui.IsAlive)
            {
                Eto.Forms.Application.Instance.Invoke(run);
            }
            else
            {
                run();
            }
            Console.WriteLine(name + ": " + line);
        }

        private static Thread ui;

        public static int Main(string[] args)
        {
            string commandName = args.Length > 0 ? args[0] : "XSTREAM";

            step("Eto", () =>
            {
                var ready = new ManualResetEventSlim();
                ui = new Thread(() =>
                {
                    var app = new Eto.Forms.Application(Eto.Platforms.Gtk);
                    app.Initialized += (s, e) => ready.Set();
                    app.Run();
                });
                ui.IsBackground = true;
                ui.Start();
                return ready.Wait(TimeSpan.FromSeconds(60)) ? "Gtk application running" : "Gtk did not start";
            });

            RhinoDoc doc = RhinoDoc.Create(null);
            RhinoDoc.ActiveDoc = doc;
            step("Document", () =>
            {
                RhinoView view = doc.Views.Add("Top", DefinedViewportProjection.Top, new Rectangle(0, 0, 800, 600), false);
                return "opened with view " + view.ActiveViewport.Name + " (" + view.ActiveViewportID + ")";
            });

            ZalnoRexPlugIn plugIn = null;
            Command[] commands = new Command[0];
            step("Plug-in constructor", () =>
            {
                plugIn = new ZalnoRexPlugIn();
                commands = typeof(ZalnoRexPlugIn).Assembly.GetTypes()
                    .Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract)
                    .Select(t => (Command)Activator.CreateInstance(t)).ToArray();
                return "ZalnoRexPlugIn made, load time " + plugIn.LoadTime + ", commands " + string.Join(" ", commands.Select(c => c.EnglishName));
            });
            step("Plug-in OnLoad", () =>
            {
                string message = "";
                return plugIn.Load(ref message) + " " + message;
            });
            step("Application initialized", () =>
            {
                RhinoApp.RaiseInitialized();
                return "raised";
            });

            step("Command " + commandName, () =>
            {
                Command command = commands.FirstOrDefault(c => c.EnglishName == commandName);
                return command == null ? "no such command" : command.Run(doc, RunMode.Interactive) + ", panels registered: " + string.Join(" ", Rhino.UI.Panels.GetCaptions());
            });

            step("Application closing", () =>
            {
                RhinoApp.RaiseClosing();
                return "raised";
            });

            Eto.Forms.Application.Instance.AsyncInvoke(() => Eto.Forms.Application.Instance.Quit());
            Console.WriteLine(ui.Join(TimeSpan.FromSeconds(30)) ? "Gtk application quit" : "Gtk application still running");
            return 0;
        }
    }
}
