/*
 * Lists the elements of the active view that carry solid or mesh geometry and uploads the ones the
 * user keeps checked as the selected variant's context input. The constructor stores the document,
 * then collects the view's elements and fills the grid through CreateDataGrid, which keeps a row
 * only when ExtractGeometryRecursive finds usable geometry. On upload, the click handler downloads
 * the variant's existing custom geometry and manifest, decides from the checkbox whether to copy
 * the existing groups, then splits each checked element's geometry into groups named by category
 * and material, each with a hex color. The groups are wrapped with the downloaded group and
 * uploaded in one call, and the window closes on success.
 */
using System;
using System.Windows;
using Autodesk.Revit.DB;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Interop;
using Autodesk.Revit.DB.Structure;

namespace Finch
{
    /// <summary>
    /// Interaction logic for CustomGeometryExport.xaml
    /// </summary>
    public partial class CustomGeometryExport : Window
    {
        /// <summary>
        /// Set in the constructor before anything reads it; the grid, the collector and both
        /// Options objects all depend on Doc.ActiveView.
        /// </summary>
        private Document Doc { get; set; }

        public CustomGeometryExport(Document document)
        {
            InitializeComponent();
            // Doc must be assigned before the next line, because FindVisibleElements and
            // CreateDataGrid both read Doc.ActiveView.
            Doc = document;

            List<Element> visibleElements = FindVisibleElements();
            CreateDataGrid(visibleElements);
        }

        private void CreateDataGrid(List<Element> visibleElements)
        {

            dgElements.Columns.Clear();

            // Geometry is read as the active view shows it, without hidden objects; the upload
            // handler builds the same options, so it extracts the same geometry that made a row
            // appear here.
            var options = new Options()
            {
                View = Doc.ActiveView,
                IncludeNonVisibleObjects = false,
            };

            var rows = new List<CustomGeometryItem>();


            foreach (var el in visibleElements)
            {
                var geometry = el.get_Geometry(options);
                // Elements with no geometry in this view get no row.
                if (geometry == null) continue;

                var solids = new List<Solid>();
                var meshes = new List<Mesh>();

                foreach (var obj in geometry)
                {
                    ExtractGeometryRecursive(obj, solids, meshes);
                }

                // An element whose geometry yields only curves, empty solids or empty meshes is
                // left out of the grid, so it can never be uploaded.
                if (solids.Count > 0 || meshes.Count > 0)
                {
                    rows.Add(new CustomGeometryItem(el));
                }
            }

            dgElements.ItemsSource = rows;
        }

        /// <summary>
        /// Adds every solid with volume and every mesh with triangles under one geometry object to
        /// the two lists, descending into geometry instances; callers pass the same lists for all
        /// of an element's objects so they gather in one place.
        /// </summary>
        private static void ExtractGeometryRecursive(GeometryObject geometryObject, 
            List<Solid> solids, List<Mesh> meshes, int depth = 0)
        {
            // Depth grows by one for each nested geometry instance, so anything more than ten
            // instance levels deep is dropped without notice.
            if (depth > 10) return;

            try
            {
                switch (geometryObject)
                {
                    case Solid solid:
                        // Solids with zero volume are not added, so they neither produce a grid
                        // row nor reach the upload.
                        if (solid.Volume > 0)
                            solids.Add(solid);
                        break;

                    case Mesh mesh:
                        if (mesh.NumTriangles > 0)
                            meshes.Add(mesh);
                        break;

                    case GeometryInstance instance:
                        try
                        {
                            // Counts what was collected before this instance, so the check before
                            // reading symbol geometry can tell whether the instance geometry added
                            // anything; entries from earlier objects do not affect the test.
                            var found = solids.Count + meshes.Count;
                            var instanceGeom = instance.GetInstanceGeometry();
                            if (instanceGeom != null)
                            {
                                foreach (var obj in instanceGeom)
                                {
                                    if (obj != null)
                                        ExtractGeometryRecursive(obj, solids, meshes, depth + 1);
                                }
                            }

                            // Symbol geometry is read only where the instance geometry gave
                            // nothing; symbol solids and meshes are moved by the instance
                            // transform.
                            var symbolGeom = instance.GetSymbolGeometry();
                            if (symbolGeom != null && solids.Count + meshes.Count == found)
                            {
                                foreach (var obj in symbolGeom)
                                {
                                    if (obj != null)
                                    {
                                        switch (obj)
                                        {
                                            case Solid symSolid when symSolid.Volume > 0:
                                                try
                                                {
                                                    // Symbol geometry lies in the symbol's own
                                                    // coordinates, so a transformed copy is added; a
                                                    // failed transform is logged and only that solid is
                                                    // lost.
                                                    var transformed = SolidUtils.CreateTransformed(symSolid, instance.Transform);
                                                    if (transformed != null && transformed.Volume > 0)
                                                        solids.Add(transformed);
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogHelper.CaptureException(ex);
                                                }
                                                break;
                                            case Mesh symMesh when symMesh.NumTriangles > 0:
                                                // The mesh is moved by the same instance transform
                                                // so it lines up with the transformed solids.
                                                meshes.Add(symMesh.get_Transformed(instance.Transform));
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure inside one instance is logged and ends only that instance;
                            // whatever it already added to the lists stays.
                            LogHelper.CaptureException(ex);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any other failure on this object is logged and swallowed, so one bad geometry
                // object never stops the element or the grid.
                LogHelper.CaptureException(ex);
            }
        }

        private List<Element> FindVisibleElements()
        {
            // Collects every element the view's collector returns, with no category filter;
            // CreateDataGrid then drops the ones without usable geometry.
            return new FilteredElementCollector(Doc, Doc.ActiveView.Id).ToList();
        }

        private async void BtnUploadCustomGeometry_Click(object sender, RoutedEventArgs e)
        {
            // The selected variant is read again for the manifest, the download and the upload, so
            // it must stay selected throughout.
            if(FinchWindow.Instance.SelectedVariant == null)
            {
                MessageBox.Show("No variant selected upload aborted");
                return;
            }

            // Stays null if the download fails; the user is then asked before anything is
            // overwritten.
            Geometry.GeometryGroup finchGroup = null;
            List<VariantDataInfo> manifest = null;
            try
            {
                // The button is off while the download runs, and the finally block turns it back
                // on even when the download throws.
                BtnUploadCustomGeometry.IsEnabled = false;
                manifest = await SyncHelper.FetchManifestData(FinchWindow.Instance.SelectedVariant.Id);
                finchGroup = await Download.DownloadCustomGeometry(FinchWindow.Instance.SelectedVariant, manifest);
            }
            catch (Exception)
            {
                //could not fetch the manifest, asked below
            }
            finally
            {
                BtnUploadCustomGeometry.IsEnabled = true;
            }

            // DownloadCustomGeometry returns null when its download fails, so a listed context
            // without a group means the existing geometry could not be read.
            if ((manifest == null || finchGroup == null && manifest.Exists(p => p.Path == "inputs/context"))
                && MessageBox.Show("Could not fetch the existing custom geometry on this variant. Do you want to overwrite it?", "Overwrite Custom Geometry", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;


            // Maps each group name to its geometry; colors uses the same names, but a name may
            // have no color, which the group builder checks.
            Dictionary<string, List<Geometry.GeometryBase>> customGroups = new Dictionary<string, List<Geometry.GeometryBase>>();
            Dictionary<string, string> colors = new Dictionary<string, string>();

                
            // When checked, existing groups are copied except the hidden layers; two existing
            // groups with one name are joined into one list that keeps the first one's color.
            if (cbAddGeometry.IsChecked ?? false)
            {
                if (finchGroup != null)
                {
                    foreach (var el in finchGroup.items)
                    {
                        if (!(el is Geometry.GeometryGroup g)) continue;
                        if (Geometry.GeometryGroup.CustomGeometryHiddenLayers.Contains(g.Name)) continue;

                        //straight copy groups that are not revit geometry
                        if (customGroups.ContainsKey(g.Name))
                        {
                            customGroups[g.Name].AddRange(g.items.ToArray());
                        }
                        else
                        {
                            customGroups.Add(g.Name, g.items.ToList());
                            colors.Add(g.Name, g.Color);
                        }
                    }
                }
            }
            else
            {
                // When unchecked, no existing group is copied into customGroups; the user is asked
                // only if the download holds something other than a hidden-layer group.
                bool containsNonRevit = false;
                if (finchGroup != null)
                {
                    foreach (var el in finchGroup.items)
                    {
                        // True for any item that is not a group, or a group whose name is not a
                        // hidden layer; one such item is enough to ask.
                        if (!(el is Geometry.GeometryGroup g && Geometry.GeometryGroup.CustomGeometryHiddenLayers.Contains(g.Name)))
                        {
                            containsNonRevit = true;
                            break;
                        }
                    }
                }

                if (containsNonRevit)
                {
                    MessageBoxResult result = MessageBox.Show("Do you want to overwrite existing custom geometry on this variant?", "Overwrite Custom Geometry", MessageBoxButton.OKCancel);
                    if (result != MessageBoxResult.OK) return;
                }
            }

            var options = new Options()
            {
                View = Doc.ActiveView,
                IncludeNonVisibleObjects = false,
            };

            Dictionary<ElementId, Autodesk.Revit.DB.Material> materials = new Dictionary<ElementId, Autodesk.Revit.DB.Material>();

            // Only rows still checked for upload are processed, in grid order.
            foreach (var c in dgElements.Items)
            {
                if (!(c is CustomGeometryItem item && item.Upload)) continue;

                var geometry = item.Element.get_Geometry(options);

                //new name with same color, simmilar to static geometry
                string name = item.Category;
                // A null or empty category name becomes "No Category", so every element has a
                // group name.
                if (name == "" || name == null) name = "No Category";

                // The category group exists before the mesh loop, which indexes it directly; it
                // can stay empty if the element has only solids.
                if (!customGroups.ContainsKey(name))
                    customGroups.Add(name, new List<Geometry.GeometryBase>());

                // Material lookups are cached across all elements; an id that is not a Material is
                // stored as null and later colors its group white.
                foreach (var matId in item.Element.GetMaterialIds(false))
                {
                    if (!materials.ContainsKey(matId))
                    {
                        var mat = Doc.GetElement(matId) as Autodesk.Revit.DB.Material;
                        materials.Add(matId, mat);
                    }
                }

                var solids = new List<Solid>();
                var meshes = new List<Mesh>();

                foreach (var obj in geometry)
                {
                    ExtractGeometryRecursive(obj, solids, meshes);
                }

                foreach (var solid in solids)
                {
                    // Solid faces come back split by material id, and each id gets its own group
                    // named by the category followed by the id's text.
                    var topoMesh = GeometryHelper.TopoSolidToMesh(solid);

                    foreach (var materialId in topoMesh.Keys)
                    {
                        if (!customGroups.ContainsKey(name + materialId))
                        {
                            customGroups.Add(name + materialId, new List<Geometry.GeometryBase>());
                        }
                        customGroups[name + materialId].AddRange(topoMesh[materialId]);

                        //color
                        if (!colors.ContainsKey(name + materialId))
                        {
                            if (!materials.ContainsKey(materialId))
                            {
                                // A material id that none of the uploaded elements listed gets
                                // grey, unlike a listed id with no material, which gets white.
                                colors.Add(name + materialId, "#808080");
                            }
                            else
                            {
                                colors.Add(name + materialId, GetMaterialColor(materials[materialId]));
                            }
                            
                        }
                    }
                        
                }

                //the less efficient method

                foreach (var mesh in meshes)
                {
                    // Meshes go to the plain category group, and that group's color comes from the
                    // first mesh or solid group to claim the name; later meshes' materials do not
                    // change it.
                    var finchMesh = GeometryHelper.ToFinchGeometry(mesh);
                    customGroups[name].Add(finchMesh);

                    if(!colors.ContainsKey(name))
                    {
                        if(!materials.ContainsKey(mesh.MaterialElementId))
                        {
                            colors.Add(name, "#808080");
                        } else
                        {
                            colors.Add(name, GetMaterialColor(materials[mesh.MaterialElementId]));
                        }
                        
                    }
                }
            }

            // One named group per dictionary key, colored when a color was recorded for that name.
            List<Geometry.GeometryBase> groups = new List<Geometry.GeometryBase>();
            foreach (var key in customGroups.Keys)
            {
                var g = new Geometry.GeometryGroup(customGroups[key].ToArray())
                {
                    Name = key
                };

                if (colors.ContainsKey(key)) 
                    g.Color = colors[key];

                groups.Add(g);
            }

            // The downloaded group is passed along even when it is null after a failed download.
            var allGeometry = new Geometry.GeometryGroup(finchGroup, groups);

            VariantData data = new VariantData()
            {
                Type = "context",
                Value = allGeometry
            };

            // Uploaded as the variant's context input, so its earlier content there is replaced.
            // The button stays disabled while it runs, so a second click starts no second upload.
            BtnUploadCustomGeometry.IsEnabled = false;
            try
            {
                // On failure the message is shown, the button comes back and the window stays open
                // so the user can retry; on success the status is updated and the window closes.
                await SyncHelper.UploadVariantData(FinchWindow.Instance.SelectedVariant.Id, "inputs/context", data);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Custom Geometry Upload Failed");
                BtnUploadCustomGeometry.IsEnabled = true;
                return;
            }

            FinchWindow.Instance.UpdateStatusMessage("Custom Geometry Uploaded");

            this.Close();
        }


        /// <summary>
        /// Returns "#RRGGBB" from the material color, or white when the material is null.
        /// </summary>
        private static string GetMaterialColor(Autodesk.Revit.DB.Material material)
        {
            if (material == null)
            {
                return "#FFFFFF";
            }

            // For red 255, green 128, blue 0 this builds "#FF8000", since each byte gives two
            // uppercase hex digits.
            return "#" + ByteToString(material.Color.Red) + ByteToString(material.Color.Green) + ByteToString(material.Color.Blue);
        }

        private static string ByteToString(byte b)
        {
            //Convert the byte to string formated as two hex characters.
            return BitConverter.ToString(new byte[1] { b });
        }
    }

    /// <summary>
    /// One grid row; Upload starts true, so every listed element is uploaded unless the user
    /// unchecks it, and Category is null for elements without a category.
    /// </summary>
    public class CustomGeometryItem
    {
        public CustomGeometryItem(Element element)
        {
            this.Upload = true;
            this.Name = element.Name;
            this.Category = element.Category?.Name;
            this.Element = element;
        }

        public bool Upload { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public Element Element { get; set; }
    }
}
