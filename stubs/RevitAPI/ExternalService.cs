// Stand-in for the Revit API (Autodesk.Revit.DB.ExternalService and .DirectContext3D): servers are kept in lists, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        internal ExternalServiceId() { }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static readonly ExternalServiceId DirectContext3DService = new ExternalServiceId();
        }
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }

    public class MultiServerService
    {
        private readonly List<IExternalServer> servers = new List<IExternalServer>();
        private List<Guid> active = new List<Guid>();
        public void AddServer(IExternalServer server) { lock (servers) servers.Add(server); }
        public void RemoveServer(Guid serverId) { lock (servers) servers.RemoveAll(s => s.GetServerId() == serverId); }
        public IList<Guid> GetActiveServerIds() { lock (servers) return new List<Guid>(active); }
        public void SetActiveServers(IList<Guid> serverIds)
        {
            lock (servers)
            {
                if (serverIds.Any(id => !servers.Any(s => s.GetServerId() == id))) throw new ArgumentException("A server id is not registered.");
                active = new List<Guid>(serverIds);
            }
        }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly MultiServerService directContext3D = new MultiServerService();
        /// <summary>
        /// Any service id other than DirectContext3DService gives null here, unlike Revit, which
        /// returns a service for each built-in id.
        /// </summary>
        public static MultiServerService GetService(ExternalServiceId id) => id == ExternalServices.BuiltInExternalServices.DirectContext3DService ? directContext3D : null;
    }
}

namespace Autodesk.Revit.DB.DirectContext3D
{
    using Autodesk.Revit.DB.ExternalService;

    public interface IDirectContext3DServer : IExternalServer
    {
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool CanExecute(View dBView);
        Outline GetBoundingBox(View dBView);
        bool UseInTransparentPass(View dBView);
        void RenderScene(View dBView, DisplayStyle displayStyle);
    }

    [Flags]
    public enum VertexFormatBits { Position = 1, Color = 4 }
    public enum PrimitiveType { TriangleList, LineList }

    public class VertexFormat { public VertexFormat(VertexFormatBits bits) { } }
    public class EffectInstance { public EffectInstance(VertexFormatBits bits) { } }
    public class VertexPositionColored { public VertexPositionColored(XYZ position, ColorWithTransparency color) { } }
    public class IndexTriangle { public IndexTriangle(int index0, int index1, int index2) { } }

    /// <summary>
    /// Added vertices and triangles are discarded here, unlike Revit, which writes them into the
    /// mapped buffer.
    /// </summary>
    public class VertexStreamPositionColored { public void AddVertices(IList<VertexPositionColored> v) { } }
    public class IndexStreamTriangle { public void AddTriangles(IList<IndexTriangle> t) { } }

    public class VertexBuffer
    {
        private readonly VertexStreamPositionColored stream = new VertexStreamPositionColored();
        public VertexBuffer(int sizeInFloats) { }
        public void Map(int mapSizeInFloats) { }
        public void Unmap() { }
        public VertexStreamPositionColored GetVertexStreamPositionColored() => stream;
        public void Dispose() { }
    }

    public class IndexBuffer
    {
        private readonly IndexStreamTriangle stream = new IndexStreamTriangle();
        public IndexBuffer(int sizeInShorts) { }
        public void Map(int mapSizeInShorts) { }
        public void Unmap() { }
        public IndexStreamTriangle GetIndexStreamTriangle() => stream;
    }

    public class Camera
    {
        public XYZ EyePosition { get; set; } = new XYZ(0, 0, 10);
        public XYZ ViewDirection { get; set; } = new XYZ(0, 0, -1);
        public XYZ UpDirection { get; set; } = new XYZ(0, 1, 0);
        public double HorizontalExtent { get; set; } = 10;
        public double VerticalExtent { get; set; } = 10;
        public double FarDistance { get; set; } = 100;
    }

    /// <summary>The camera the host sets before a render pass; flushed buffers are not drawn.</summary>
    public static class DrawContext
    {
        public static Camera Camera { get; set; } = new Camera();
        public static Camera GetCamera() => Camera;
        /// <summary>
        /// Draws nothing and ignores every argument here, unlike Revit, which draws the given
        /// buffers in the current pass.
        /// </summary>
        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount, VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount) { }
    }
}
