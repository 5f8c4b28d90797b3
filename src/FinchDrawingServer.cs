using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using System;

namespace Revit.SDK.Samples.DuplicateGraphics.CS
{
    /// <summary>
    /// A DirectContext3D server that draws one mesh in one colour in the 3D views of its document.
    /// FinchContext3D registers one per preview mesh and removes them again by document.
    /// </summary>
    public class FinchDrawingServer : IDirectContext3DServer
    {
        // Each server gets its own id, as several are registered with the service at once.
        private readonly Guid serverId = Guid.NewGuid();
        private readonly Mesh mesh;
        private readonly System.Drawing.Color color;

        public FinchDrawingServer(UIDocument uiDocument, Mesh mesh, System.Drawing.Color color)
        {
            Document = uiDocument.Document;
            this.mesh = mesh;
            this.color = color;
        }

        public Document Document { get; }

        public Guid GetServerId() => serverId;
        public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;
        public string GetName() => "Finch mesh preview";
        public string GetVendorId() => "Finch";
        public string GetDescription() => "Draws a mesh of the import preview.";
        public string GetApplicationId() => "";
        public string GetSourceId() => "";
        public bool UsesHandles() => false;

        // Only the 3D views of the server's own document draw the mesh.
        public bool CanExecute(View view) => view is View3D && Document.Equals(view.Document);

        // The preview colours are opaque.
        public bool UseInTransparentPass(View view) => false;

        public Outline GetBoundingBox(View view)
        {
            var vertices = mesh.Vertices;
            if (vertices.Count == 0)
                return null;
            XYZ min = vertices[0], max = vertices[0];
            foreach (XYZ v in vertices)
            {
                min = new XYZ(Math.Min(min.X, v.X), Math.Min(min.Y, v.Y), Math.Min(min.Z, v.Z));
                max = new XYZ(Math.Max(max.X, v.X), Math.Max(max.Y, v.Y), Math.Max(max.Z, v.Z));
            }
            return new Outline(min, max);
        }

        /// <summary>
        /// Writes the mesh triangles into buffers and flushes them with a flat colour effect.
        /// </summary>
        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            var vertices = mesh.Vertices;
            int triangleCount = mesh.NumTriangles;
            if (vertices.Count == 0 || triangleCount == 0)
                return;

            int vertexFloats = vertices.Count * VertexPosition.GetSizeInFloats();
            var vertexBuffer = new VertexBuffer(vertexFloats);
            vertexBuffer.Map(vertexFloats);
            var vertexStream = vertexBuffer.GetVertexStreamPosition();
            foreach (XYZ v in vertices)
                vertexStream.AddVertex(new VertexPosition(v));
            vertexBuffer.Unmap();

            int indexShorts = triangleCount * IndexTriangle.GetSizeInShortInts();
            var indexBuffer = new IndexBuffer(indexShorts);
            indexBuffer.Map(indexShorts);
            var indexStream = indexBuffer.GetIndexStreamTriangle();
            for (int i = 0; i < triangleCount; i++)
            {
                MeshTriangle triangle = mesh.get_Triangle(i);
                indexStream.AddTriangle(new IndexTriangle((int)triangle.get_Index(0), (int)triangle.get_Index(1), (int)triangle.get_Index(2)));
            }
            indexBuffer.Unmap();

            var format = new VertexFormat(VertexFormatBits.Position);
            var effect = new EffectInstance(VertexFormatBits.Position);
            effect.SetColor(new Color(color.R, color.G, color.B));

            DrawContext.FlushBuffer(vertexBuffer, vertices.Count, indexBuffer, indexShorts, format, effect, PrimitiveType.TriangleList, 0, triangleCount);
        }
    }
}
