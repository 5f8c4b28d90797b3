using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Revit.SDK.Samples.DuplicateGraphics.CS;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Finch
{
    /// <summary>
    /// A struct which contains a mesh, and a color
    /// </summary>
    public struct MeshWithColor
    {
        /// <summary>
        /// A mesh
        /// </summary>
        public Mesh Mesh { get; set; }

        /// <summary>
        /// The color of the mesh
        /// </summary>
        public System.Drawing.Color Color { get; set; }

        /// <summary>
        /// Pairs a mesh with the colour its drawing server will use.
        /// </summary>
        public MeshWithColor(Mesh mesh, System.Drawing.Color color)
        {
            Mesh = mesh;
            Color = color;
        }
    }

    /// <summary>
    /// a class which implement an External event to show calculated results in revit
    /// </summary>
    public class FinchContext3D : IExternalEventHandler
    {
        /// <summary>
        /// a static member hold an instance of this class
        /// </summary>
        public static FinchContext3D applicationInstance;

        // The registered drawing servers, tracked so they can be removed again.
        List<FinchDrawingServer> servers;

        private HashSet<Document> documents;
        public static System.Drawing.Color SelectedColor = System.Drawing.Color.FromArgb(63, 90, 248);//3F5AF8
        public static System.Drawing.Color DefaultColor = System.Drawing.Color.FromArgb(221, 221, 221);//DDDDDD
        /// <summary>
        /// A pending batch for Execute to draw. Null means the next Execute removes this handler's
        /// drawing servers for the active document.
        /// </summary>
        public static List<MeshWithColor> ToAddMeshes = null;

        /// <summary>
        /// The newest instance replaces the static one, so later static calls track servers in this
        /// instance's lists.
        /// </summary>
        public FinchContext3D()
        {
            servers = new List<FinchDrawingServer>();
            documents = new HashSet<Document>();
            applicationInstance = this;
        }

        public void Execute(UIApplication app)
        {
            if (ToAddMeshes != null)
            {
                AddNewMeshes(app.ActiveUIDocument.Document, ToAddMeshes);
                // Cleared after drawing so the next raise does not draw the same batch again.
                ToAddMeshes = null;
                return;
            }

            UnregisterServers(app.ActiveUIDocument.Document, true);
        }

        public string GetName()
        {
            return "External Event FinchContext3D Handler";
        }

        public static void AddNewMeshes(Document doc, List<MeshWithColor> meshes)
        {
            if (applicationInstance == null)
            {
                applicationInstance = new FinchContext3D();
            }

            // All active servers are removed first, so old meshes are no longer drawn and the views get refreshed.
            applicationInstance.UnregisterServers(doc, true);

            // With a null or empty list the call still clears the current overlay, which makes it
            // a way to hide all meshes.
            if (meshes == null || meshes.Count == 0)
                return;


            UIDocument uiDoc = new UIDocument(doc);

            foreach (var revitMesh in meshes)
            {
                // Entries without a mesh are skipped instead of getting a server with nothing to
                // draw.
                if (revitMesh.Mesh == null)
                    continue;

                applicationInstance.AddRevitMeshServer(uiDoc, revitMesh);
            }

            RefreshView(doc);
        }

        private static void RefreshView(Document doc)
        {
            // Show Mesh visual after registration and refresh
            UIDocument uiDoc = new UIDocument(doc);
            uiDoc.UpdateAllOpenViews();
        }

        public void AddRevitMeshServer(UIDocument uiDocument, MeshWithColor revitMesh)
        {
            // Register server for visualization and set the result as active

                ExternalService directContext3DService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
                FinchDrawingServer meshServer = new FinchDrawingServer(uiDocument, revitMesh.Mesh, revitMesh.Color);
                directContext3DService.AddServer(meshServer);
                servers.Add(meshServer);

                // A new server is not drawn until its id is in the active list; appending to the
                // current ids keeps meshes from this batch that are already registered visible.
                MultiServerService multiServerService = directContext3DService as MultiServerService;
                IList<Guid> serverIds = multiServerService.GetActiveServerIds();
                serverIds.Add(meshServer.GetServerId());
                multiServerService.SetActiveServers(serverIds);

                // The document is remembered so that unregistering with no document can refresh
                // every view that drew a mesh.
                documents.Add(uiDocument.Document);

        }

        /// <summary>
        /// Unregister any servers that we have added. 
        /// </summary>
        private void UnregisterServers(Document document, bool updateViews)
        {
            ExternalService directContext3DService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
            if (directContext3DService == null)
                return;

            // Only FinchDrawingServer entries are removed, so servers registered by other add-ins
            // stay. A null document removes them for every document.
            var serverIds = directContext3DService.GetRegisteredServerIds();
            foreach (Guid id in serverIds)
            {
                FinchDrawingServer server = directContext3DService.GetServer(id) as FinchDrawingServer;
                if (server == null)
                    continue;
                if (document == null || document.Equals(server.Document))
                    directContext3DService.RemoveServer(id);
            }

            if (document != null)
            {
                servers.RemoveAll(server => document.Equals(server.Document));

                if (updateViews)
                    RefreshView(document);
                documents.Remove(document);
            }
            else
            {
                servers.Clear();
                if (updateViews)
                    foreach (Document doc in documents)
                        RefreshView(doc);
                documents.Clear();
            }
        }
    }
}
