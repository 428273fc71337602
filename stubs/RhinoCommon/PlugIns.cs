// Stand-in for RhinoCommon: plug-ins, commands, panels, mouse callbacks, settings, point and object picking, and binary archives.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        public virtual object GetPlugInObject() => null;
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        // Host's part: load the plug-in, and write or read its part of a document file.
        public LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        public bool Write(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            if (!ShouldCallWriteDocument(options)) return false;
            WriteDocument(doc, archive, options);
            return true;
        }

        public void Read(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        // Host's part: run the command typed on the command line.
        public Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public bool IncludeHistory { get; set; }
    }

    public class FileReadOptions
    {
        public bool ImportMode { get; set; }
    }

    public enum BinaryArchiveMode { Unknown = 0, Read = 1, Write = 2, ReadWrite = 3 }

    public class BinaryArchiveWriter
    {
        private readonly BinaryWriter w;

        internal BinaryArchiveWriter(Stream stream) { w = new BinaryWriter(stream); }

        public void WriteInt(int value) => w.Write(value);
        public void WriteDouble(double value) => w.Write(value);
        public void WriteSingle(float value) => w.Write(value);
        public void WriteBool(bool value) => w.Write(value);
        public void WriteByte(byte value) => w.Write(value);
        public void WriteString(string value) => w.Write(value ?? "");
        public void WriteColor(Color value) => w.Write(value.ToArgb());
        internal void Flush() => w.Flush();
    }

    public class BinaryArchiveReader
    {
        private readonly BinaryReader r;

        internal BinaryArchiveReader(Stream stream) { r = new BinaryReader(stream); }

        public int ReadInt() => r.ReadInt32();
        public double ReadDouble() => r.ReadDouble();
        public float ReadSingle() => r.ReadSingle();
        public bool ReadBool() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public string ReadString() => r.ReadString();
        public Color ReadColor() => Color.FromArgb(r.ReadInt32());
    }

    /// <summary>A file opened for writing or reading from its start; after writing, Close cuts it where the writing ended.</summary>
    public class BinaryArchiveFile
    {
        private readonly string path;
        private readonly BinaryArchiveMode mode;
        private FileStream stream;
        private BinaryArchiveWriter writer;
        private BinaryArchiveReader reader;

        public BinaryArchiveFile(string filename, BinaryArchiveMode mode)
        {
            path = filename;
            this.mode = mode;
        }

        public bool Open()
        {
            stream = new FileStream(path, mode == BinaryArchiveMode.Read ? FileMode.Open : FileMode.OpenOrCreate,
                mode == BinaryArchiveMode.Read ? FileAccess.Read : mode == BinaryArchiveMode.Write ? FileAccess.Write : FileAccess.ReadWrite);
            writer = null;
            reader = null;
            return true;
        }

        public BinaryArchiveWriter Writer => mode == BinaryArchiveMode.Read ? null : writer ?? (writer = new BinaryArchiveWriter(stream));
        public BinaryArchiveReader Reader => mode == BinaryArchiveMode.Write ? null : reader ?? (reader = new BinaryArchiveReader(stream));

        public void Close()
        {
            if (writer != null)
            {
                writer.Flush();
                stream.SetLength(stream.Position);
            }
            stream?.Dispose();
            stream = null;
        }
    }
}

namespace Rhino.UI
{
    public enum PanelType { PerDoc = 0, System = 1 }

    /// <summary>Records the registered panel types; opening one builds it for the active document.</summary>
    public static class Panels
    {
        private class Registered
        {
            public Type Type;
            public string Caption;
            public byte[] Icon;
        }

        private static readonly List<Registered> registered = new List<Registered>();

        public static void RegisterPanel(Rhino.PlugIns.PlugIn plugIn, Type panelType, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelBehavior)
        {
            registered.Add(new Registered { Type = panelType, Caption = caption, Icon = readIcon(iconAssembly, iconResourceId) });
        }

        public static void ChangePanelIcon(Type panelType, string iconResourceId)
        {
            foreach (Registered r in registered.Where(r => r.Type == panelType))
            {
                r.Icon = readIcon(panelType.Assembly, iconResourceId);
            }
        }

        private static byte[] readIcon(Assembly assembly, string resourceId)
        {
            using (Stream s = assembly.GetManifestResourceStream(resourceId))
            {
                if (s == null) throw new ArgumentException("no embedded resource " + resourceId);
                var m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        public static string[] GetCaptions() => registered.Select(r => r.Caption).ToArray();

        /// <summary>Builds the panel whose type carries this id, for the active document.</summary>
        public static object OpenPanel(Guid panelId)
        {
            Registered r = registered.FirstOrDefault(p => p.Type.GUID == panelId);
            if (r == null) return null;
            return Activator.CreateInstance(r.Type, RhinoDoc.ActiveDoc.RuntimeSerialNumber);
        }
    }

    public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4 }

    public class MouseCallbackEventArgs : EventArgs
    {
        public MouseCallbackEventArgs(Rhino.Display.RhinoView view, System.Drawing.Point viewportPoint, MouseButton button)
        {
            View = view;
            ViewportPoint = viewportPoint;
            MouseButton = button;
        }

        public Rhino.Display.RhinoView View { get; }
        public System.Drawing.Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Enabled callbacks get each mouse event the host's part hands in, in the order they were enabled. An exception in
    /// one callback is written to the console and the next callback still gets the event.
    /// </summary>
    public class MouseCallback
    {
        private static readonly List<MouseCallback> enabled = new List<MouseCallback>();

        public bool Enabled
        {
            get => enabled.Contains(this);
            set
            {
                enabled.Remove(this);
                if (value) enabled.Add(this);
            }
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

        // Host's part: a button pressed or released, or the mouse moved, in a view.
        public static void RaiseMouseDown(MouseCallbackEventArgs e) => raise(c => c.OnMouseDown(e));
        public static void RaiseMouseMove(MouseCallbackEventArgs e) => raise(c => c.OnMouseMove(e));
        public static void RaiseMouseUp(MouseCallbackEventArgs e) => raise(c => c.OnMouseUp(e));

        private static void raise(Action<MouseCallback> call)
        {
            foreach (MouseCallback c in enabled.ToList())
            {
                try
                {
                    call(c);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(c.GetType().Name + ": " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}

namespace Rhino.UI.Dialogs
{
    /// <summary>Named by a using directive of the plug-in; nothing in it is called.</summary>
    internal static class Unused { }
}

namespace Rhino.Render
{
    /// <summary>Named by a using directive of the plug-in; nothing in it is called.</summary>
    internal static class Unused { }
}

namespace Rhino.Render.ChangeQueue
{
    /// <summary>Named by a using directive of the plug-in; nothing in it is called.</summary>
    internal static class Unused { }
}

namespace Rhino.ApplicationSettings
{
    [Flags]
    public enum OsnapModes { None = 0, Near = 2, Focus = 8, Center = 32, Vertex = 64, Knot = 128, Quadrant = 512, Midpoint = 2048, Intersection = 8192, End = 131072, Perpendicular = 524288, Tangent = 2097152, Point = 134217728 }

    public static class AppearanceSettings
    {
        public static bool DefaultDarkMode { get; set; }
        public static bool UsingDefaultDarkModeColors() => DefaultDarkMode;
    }

    public static class ModelAidSettings
    {
        public static bool SnapToLocked { get; set; }
        public static OsnapModes OsnapModes { get; set; }
    }
}

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Point = 4, Object = 12 }
}

namespace Rhino.Input.Custom
{
    using Rhino.Commands;
    using Rhino.Input;

    /// <summary>Takes the next point the host's part queued in Picks; with none queued the pick is cancelled.</summary>
    public class GetPoint
    {
        public static readonly Queue<Point3d> Picks = new Queue<Point3d>();
        private Point3d point = Point3d.Unset;
        private Result result = Result.Nothing;

        public string Prompt { get; private set; }

        public void SetCommandPrompt(string prompt) => Prompt = prompt;

        public GetResult Get()
        {
            if (Picks.Count == 0)
            {
                result = Result.Cancel;
                return GetResult.Cancel;
            }
            point = Picks.Dequeue();
            result = Result.Success;
            return GetResult.Point;
        }

        public Result CommandResult() => result;
        public Point3d Point() => point;
    }

    /// <summary>Takes the next object the host's part queued in Picks; one that does not pass the filter cancels the pick.</summary>
    public class GetObject
    {
        public static readonly Queue<ObjRef> Picks = new Queue<ObjRef>();
        private readonly List<ObjRef> picked = new List<ObjRef>();
        private Result result = Result.Nothing;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;

        public GetResult Get()
        {
            picked.Clear();
            ObjRef pick = Picks.Count > 0 ? Picks.Dequeue() : null;
            if (pick == null || (pick.Geometry().ObjectType & GeometryFilter) == 0)
            {
                result = Result.Cancel;
                return GetResult.Cancel;
            }
            picked.Add(pick);
            result = Result.Success;
            return GetResult.Object;
        }

        public Result CommandResult() => result;
        public ObjRef Object(int index) => picked[index];
    }
}
