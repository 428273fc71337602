using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using AllaRo.api;
using AllaRo.plugin;
using AllaRo.sdk;
using SolidWorks.Interop.sldworks;
using VelroDex;

namespace Tests
{
    /// <summary>
    /// SolidWorks' part for the tests: behind the licence check, the stand-in application with an open
    /// part and the add-in's manager built on it; clouds written as tiny PTS files in a temp folder.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public static readonly double[] Identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public readonly SldWorks App = new SldWorks();
        public readonly PartDoc Part;
        public readonly SWPluginManager Manager;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public Session()
        {
            licence();
            Directory.CreateDirectory(folder);
            Part = App.NewPart();
            Manager = Eto.Forms.Application.Instance.Invoke(() => new SWPluginManager(App));
        }

        /// <summary>The licence check as ConnectToSW makes it, on the Eto thread; it must stay refused.</summary>
        public static void licence()
        {
            DaltarelConstants.setSoftwareType(DaltarelConstants.SOLIDWORKS);
            EtoFixture.checkLicenceRefused();
        }

        public string file(string name) => Path.Combine(folder, name);

        /// <summary>Loads a cloud of the given x, y, z points.</summary>
        public PointCloudObject cloud(params double[] xyz)
        {
            StringBuilder sb = new StringBuilder().AppendLine((xyz.Length / 3).ToString());
            for (int i = 0; i < xyz.Length; i += 3)
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} 0 200 100 50", xyz[i], xyz[i + 1], xyz[i + 2]));
            }
            string path = file("cloud" + Manager.getPointCloudsObjects().Count + ".pts");
            File.WriteAllText(path, sb.ToString());
            return Manager.loadPointCloud(path);
        }

        /// <summary>
        /// The part's DocView as the part's handler makes it, less its constructor's GLControl, keyboard hook and
        /// camera thread: Mono's WinForms loads GTK 2, which cannot share the process with Eto's GTK 3.
        /// </summary>
        public DocView docView()
        {
            DocView view = (DocView)FormatterServices.GetUninitializedObject(typeof(DocView));
            ModelView mv = Part.IActiveView;
            set(view, "iSwApp", App);
            set(view, "mView", mv);
            set(view, "mouse", mv.GetMouse());
            set(view, "modelDoc", Part);
            set(view, "manager", Manager);
            view.AttachEventHandlers();
            return view;
        }

        private static void set(object o, string field, object value)
        {
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        }

        public void Dispose()
        {
            Manager.reset();
            XStreamEngine.clearSelectedPoints();
            Directory.Delete(folder, true);
        }
    }
}
