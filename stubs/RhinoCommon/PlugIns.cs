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
    public enum PlugInLoadTime { AtStartup = 1 }

    public enum LoadReturnCode { Success = 1 }

    public abstract class PlugIn
    {
        public virtual object GetPlugInObject() => null;
        public abstract PlugInLoadTime LoadTime { get; }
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
    public enum Result { Success = 0, Cancel = 1 }

    public enum RunMode { Interactive = 0 }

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

    public enum BinaryArchiveMode { Read = 1, Write = 2, ReadWrite = 3 }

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
    public enum PanelType { PerDoc = 0 }

    /// <summary>Records the registered panel types; opening one builds it for the active document.</summary>
    public static class Panels
    {
        private static readonly List<KeyValuePair<Type, string>> registered = new List<KeyValuePair<Type, string>>();

        public static void RegisterPanel(Rhino.PlugIns.PlugIn plugIn, Type panelType, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelBehavior)
        {
            checkIcon(iconAssembly, iconResourceId);
            registered.Add(new KeyValuePair<Type, string>(panelType, caption));
        }

        public static void ChangePanelIcon(Type panelType, string iconResourceId) => checkIcon(panelType.Assembly, iconResourceId);

        /// <summary>Nothing is drawn, but an icon that is not embedded under that name fails as it would in the host.</summary>
        private static void checkIcon(Assembly assembly, string resourceId)
        {
            if (assembly.GetManifestResourceInfo(resourceId) == null) throw new ArgumentException("no embedded resource " + resourceId);
        }

        public static string[] GetCaptions() => registered.Select(r => r.Value).ToArray();

        /// <summary>Builds the panel whose type carries this id, for the active document.</summary>
        public static object OpenPanel(Guid panelId)
        {
            Type type = registered.Select(p => p.Key).FirstOrDefault(t => t.GUID == panelId);
            if (type == null) return null;
            return Activator.CreateInstance(type, RhinoDoc.ActiveDoc.RuntimeSerialNumber);
        }
    }

    public enum MouseButton { None = 0, Left = 1, Right = 2 }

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
    public enum OsnapModes { Point = 134217728 }

    public static class AppearanceSettings
    {
        /// <summary>The host's part runs in the light theme.</summary>
        public static bool UsingDefaultDarkModeColors() => false;
    }

    public static class ModelAidSettings
    {
        public static bool SnapToLocked { get; set; }
        public static OsnapModes OsnapModes { get; set; }
    }
}

namespace Rhino.Input.Custom
{
    using Rhino.Commands;

    /// <summary>Takes the next point the host's part queued in Picks; with none queued the pick is cancelled.</summary>
    public class GetPoint
    {
        public static readonly Queue<Point3d> Picks = new Queue<Point3d>();
        private Point3d point = Point3d.Unset;
        private Result result = Result.Cancel;

        /// <summary>No prompt is shown.</summary>
        public void SetCommandPrompt(string prompt) { }

        public void Get()
        {
            result = Picks.Count == 0 ? Result.Cancel : Result.Success;
            if (result == Result.Success) point = Picks.Dequeue();
        }

        public Result CommandResult() => result;
        public Point3d Point() => point;
    }

    /// <summary>Takes the next object the host's part queued in Picks; one that does not pass the filter cancels the pick.</summary>
    public class GetObject
    {
        public static readonly Queue<ObjRef> Picks = new Queue<ObjRef>();
        private readonly List<ObjRef> picked = new List<ObjRef>();
        private Result result = Result.Cancel;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;

        public void Get()
        {
            picked.Clear();
            ObjRef pick = Picks.Count > 0 ? Picks.Dequeue() : null;
            result = pick == null || (pick.Geometry().ObjectType & GeometryFilter) == 0 ? Result.Cancel : Result.Success;
            if (result == Result.Success) picked.Add(pick);
        }

        public Result CommandResult() => result;
        public ObjRef Object(int index) => picked[index];
    }
}
