// Stand-in for Revit's API (RevitAPI): external services and the DirectContext3D drawing service, whose servers' buffers are checked as they are flushed.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.DirectContext3D;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static readonly ExternalServiceId DirectContext3DService = new ExternalServiceId(new Guid("a1b8e6f2-3c4d-4e5f-9a0b-1c2d3e4f5a6b"));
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

    public class ExternalService
    {
        internal readonly List<IExternalServer> servers = new List<IExternalServer>();

        internal ExternalService(ExternalServiceId serviceId) { ServiceId = serviceId; }

        public ExternalServiceId ServiceId { get; }

        public void AddServer(IExternalServer server)
        {
            if (server == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(server));
            if (server.GetServiceId()?.Guid != ServiceId.Guid) throw new Autodesk.Revit.Exceptions.ArgumentException("The server belongs to another service.");
            if (IsRegisteredServerId(server.GetServerId())) throw new Autodesk.Revit.Exceptions.ArgumentException("A server with this id is registered.");
            servers.Add(server);
        }

        public void RemoveServer(Guid serverId)
        {
            if (servers.RemoveAll(s => s.GetServerId() == serverId) == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No server has this id.");
            Removed(serverId);
        }

        internal virtual void Removed(Guid serverId) { }

        public IExternalServer GetServer(Guid serverId) => servers.FirstOrDefault(s => s.GetServerId() == serverId);
        public IList<Guid> GetRegisteredServerIds() => servers.Select(s => s.GetServerId()).ToList();
        public bool IsRegisteredServerId(Guid serverId) => servers.Any(s => s.GetServerId() == serverId);
    }

    /// <summary>A service that runs every server marked active.</summary>
    public class MultiServerService : ExternalService
    {
        private readonly List<Guid> active = new List<Guid>();

        internal MultiServerService(ExternalServiceId serviceId) : base(serviceId) { }

        public IList<Guid> GetActiveServerIds() => active.ToList();

        public void SetActiveServers(IList<Guid> serverIds)
        {
            if (serverIds.Any(id => !IsRegisteredServerId(id))) throw new Autodesk.Revit.Exceptions.ArgumentException("An id is not a registered server.");
            active.Clear();
            active.AddRange(serverIds.Distinct());
        }

        internal override void Removed(Guid serverId) => active.Remove(serverId);

        /// <summary>Draws a view: every active drawing server that can draw it renders it (again in the transparent pass if it asks).</summary>
        internal void Render(View view)
        {
            DrawContext.Begin(view);
            try
            {
                foreach (var id in active.ToList())
                {
                    if (!(GetServer(id) is IDirectContext3DServer server) || !server.CanExecute(view)) continue;
                    // Revit draws the opaque and transparent passes separately, and a server tells
                    // them apart through DrawContext.IsTransparentPass and may be culled by its
                    // GetBoundingBox result. This stub has no IsTransparentPass, never asks for
                    // the bounding box, always passes Shading, and renders twice in a row inside
                    // one Begin/End.
                    server.RenderScene(view, DisplayStyle.Shading);
                    if (server.UseInTransparentPass(view)) server.RenderScene(view, DisplayStyle.Shading);
                }
            }
            finally
            {
                DrawContext.End();
            }
        }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<Guid, ExternalService> services = new Dictionary<Guid, ExternalService>
        {
            { ExternalServices.BuiltInExternalServices.DirectContext3DService.Guid, new MultiServerService(ExternalServices.BuiltInExternalServices.DirectContext3DService) },
        };

        /// <summary>
        /// Only the DirectContext3D service is registered here, while Revit has many more built-in
        /// services; this stub has no ids for them.
        /// </summary>
        public static ExternalService GetService(ExternalServiceId serviceId) => services.TryGetValue(serviceId.Guid, out var s) ? s : null;
    }
}

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { Shading = 3 }
}

namespace Autodesk.Revit.DB.DirectContext3D
{
    public interface IDirectContext3DServer : Autodesk.Revit.DB.ExternalService.IExternalServer
    {
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool CanExecute(View view);
        bool UseInTransparentPass(View view);
        Outline GetBoundingBox(View view);
        void RenderScene(View view, DisplayStyle displayStyle);
    }

    public enum PrimitiveType { TriangleList, LineList }

    public enum VertexFormatBits { Position }

    public class VertexFormat
    {
        /// <summary>
        /// Revit's VertexFormat keeps its bits; this one drops them, and nothing in this stub reads
        /// a format.
        /// </summary>
        public VertexFormat(VertexFormatBits bits) { }
    }

    public class EffectInstance
    {
        public EffectInstance(VertexFormatBits bits) { }

        /// <summary>Nothing is shown here, so the colour is not kept.</summary>
        public void SetColor(Color color) { }
    }

    // ---- vertices and indices ----

    public class VertexPosition
    {
        public VertexPosition(XYZ position) { Position = position; }
        public XYZ Position { get; }
        public static int GetSizeInFloats() => 3;
    }

    public class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2) { Index0 = index0; Index1 = index1; Index2 = index2; }
        public int Index0 { get; }
        public int Index1 { get; }
        public int Index2 { get; }
        public static int GetSizeInShortInts() => 3;
    }

    /// <summary>A vertex buffer: its streams write vertices while it is mapped.</summary>
    public class VertexBuffer
    {
        internal readonly List<XYZ> positions = new List<XYZ>();
        private int mappedSize = -1;

        public VertexBuffer(int sizeInFloats) { SizeInFloats = sizeInFloats; }

        public int SizeInFloats { get; }

        public void Map(int sizeInFloats)
        {
            if (sizeInFloats > SizeInFloats) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(sizeInFloats), "More than the buffer holds.");
            mappedSize = sizeInFloats;
            positions.Clear();
        }

        public void Unmap() => mappedSize = -1;

        internal void Write(XYZ position, int floats)
        {
            if (mappedSize < 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
            if ((positions.Count + 1) * floats > mappedSize) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The mapped part of the buffer is full.");
            positions.Add(position);
        }

        public VertexStreamPosition GetVertexStreamPosition() => new VertexStreamPosition(this);
    }

    public class VertexStreamPosition
    {
        private readonly VertexBuffer buffer;
        internal VertexStreamPosition(VertexBuffer buffer) { this.buffer = buffer; }
        public void AddVertex(VertexPosition vertex) => buffer.Write(vertex.Position, VertexPosition.GetSizeInFloats());
    }

    /// <summary>An index buffer: its streams write triangles, lines or points while it is mapped.</summary>
    public class IndexBuffer
    {
        internal readonly List<int> indices = new List<int>();
        private int mappedSize = -1;

        public IndexBuffer(int sizeInShortInts) { SizeInShortInts = sizeInShortInts; }

        public int SizeInShortInts { get; }

        public void Map(int sizeInShortInts)
        {
            if (sizeInShortInts > SizeInShortInts) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(sizeInShortInts), "More than the buffer holds.");
            mappedSize = sizeInShortInts;
            indices.Clear();
        }

        public void Unmap() => mappedSize = -1;

        internal void Write(params int[] values)
        {
            if (mappedSize < 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
            if (indices.Count + values.Length > mappedSize) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The mapped part of the buffer is full.");
            indices.AddRange(values);
        }

        public IndexStreamTriangle GetIndexStreamTriangle() => new IndexStreamTriangle(this);
    }

    public class IndexStreamTriangle
    {
        private readonly IndexBuffer buffer;
        internal IndexStreamTriangle(IndexBuffer buffer) { this.buffer = buffer; }
        public void AddTriangle(IndexTriangle triangle) => buffer.Write(triangle.Index0, triangle.Index1, triangle.Index2);
    }

    /// <summary>The drawing context of a render pass: it checks what is flushed against the buffers.</summary>
    public static class DrawContext
    {
        private static View current;

        internal static void Begin(View view) => current = view;

        internal static void End() => current = null;

        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount, VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
        {
            if (current == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("FlushBuffer is called only while rendering.");
            int per = primitiveType == PrimitiveType.TriangleList ? 3 : primitiveType == PrimitiveType.LineList ? 2 : 1;
            if (vertexCount > vertexBuffer.positions.Count || indexCount > indexBuffer.indices.Count || (start + primitiveCount) * per > indexCount)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The counts exceed what the buffers hold.");
            var indices = indexBuffer.indices.Skip(start * per).Take(primitiveCount * per).ToList();
            if (indices.Any(i => i < 0 || i >= vertexCount)) throw new Autodesk.Revit.Exceptions.ArgumentException("An index is outside the vertices.");
        }
    }
}
