/*
 * Lists the document's physical family instances that carry enough solid volume, optionally only
 * those in the active view, shows them in a grid and mirrors the grid selection into the Revit
 * selection. On upload, items are bucketed by their Group label, each bucket's solids are unioned
 * into Finch meshes, and the user confirms any overwrite. The meshes are then sent as the
 * variant's building_mass input, followed by centerline and grid context. A websocket callback
 * keyed by the returned action id drives status, while a shared one-shot timer reports a timeout
 * unless a callback stops or restarts it. On completion the variant's groups and buildings are
 * downloaded, groups are matched to masses by point containment, and story heights taken from mass
 * floors are uploaded per building before the window closes.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Finch.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Controls;
using System.Diagnostics;
using Mesh = Finch.Geometry.Mesh;
using Line = Autodesk.Revit.DB.Line;
using System.Timers;
using Autodesk.Revit.DB.Analysis;
using static Finch.WebSocketHelper;
using MessageBox = System.Windows.MessageBox;
using System.Net.WebSockets;
using System.ComponentModel;
using System.Threading.Tasks;
using Application = System.Windows.Application;

namespace Finch
{
    /// <summary>
    /// Interaction logic for ExportBuildingMass.xaml
    /// </summary>
    public partial class ExportBuildingMass
    {
        /// <summary>
        /// Revit document used for collectors, element lookup and the selection mirror.
        /// </summary>
        private Document Doc { get; set; }
        /// <summary>
        /// Action id returned by the building mass upload; callbacks for other ids are ignored, and
        /// OnClosed unregisters this one.
        /// </summary>
        private string ActionID { get; set; }

        /// <summary>
        /// Static, so one timer is shared by every instance of this window. AutoReset is false, so
        /// each Start yields at most one Elapsed after WebSocketHelper.ProcessingTimeout.
        /// </summary>
        private static Timer buildingMassUploadTimer = new (WebSocketHelper.ProcessingTimeout) {AutoReset = false};


        /// <summary>
        /// The grid is filled before the handlers are attached. The Elapsed subscription is on the
        /// static timer, so OnClosed must detach it again.
        /// </summary>
        public ExportBuildingMass(Document document)
        {
            InitializeComponent();
            Doc = document;
            var buildingMasses = FindBuildingMasses();
            CreateDataGrid(buildingMasses);
            buildingMassUploadTimer.Elapsed += BuildingMassUploadTimer_Elapsed;
            dgElements.SelectedCellsChanged += DgElements_SelectedCellsChanged;
        }

        /// <summary>
        /// Raised by System.Timers on a worker thread when no status for the current action stopped
        /// the timer in time. It only logs, tracks and shows a message; the window and its disabled
        /// buttons stay as they are.
        /// </summary>
        private void BuildingMassUploadTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            var msg = "Computing took too long." + Environment.NewLine + " Try reducing geometry size.";
            // The variant may be null, which is why the log line uses null-conditional access.
            var variant = FinchWindow.Instance.SelectedVariant;
            LogHelper.CaptureError($"ProcessingCompleteTimeOut {msg} variant {variant?.Name},{variant?.Id}");
            AnalyticsHelper.Track("building_mass_upload_timeout");
            System.Windows.MessageBox.Show(msg, "Compute timeout");
        }

        /// <summary>
        /// Replaces the Revit selection with the elements behind the selected rows; an empty grid
        /// selection leaves the Revit selection untouched.
        /// </summary>
        private void DgElements_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            
            var buildingMasses = dgElements.SelectedItems.Cast<BuildingMassExportItem>().ToList();
            if (buildingMasses != null && buildingMasses.Count > 0)
            {
                // A new UIDocument wraps Doc on each change; SetElementIds replaces rather than
                // extends the current selection.
                var uiDoc = new UIDocument(Doc);
                List<ElementId> ids = new List<ElementId>();
                foreach (BuildingMassExportItem buildingMass in buildingMasses)
                {
                    ids.Add(buildingMass.GetElement());
                }
                uiDoc.Selection.SetElementIds(ids);    
            }
        }

        private void CreateDataGrid(List<BuildingMassExportItem> buildingMasses)
        {
            // Existing columns are removed before the new item list is bound.
            dgElements.Columns.Clear();

            dgElements.ItemsSource = buildingMasses;
        }

        /// <summary>
        /// Buckets the rows by Group string. By default each row has its own label (F0, F1, ...),
        /// so each mass becomes its own set of meshes. After Union All, all rows share one label
        /// and all solids go into a single union. For example, rows labelled F0, F1, F1 give two
        /// buckets.
        /// </summary>
        private void BtnUploadBuildingMass_Click(object sender, RoutedEventArgs e)
        {
            if (FinchWindow.Instance.SelectedVariant == null)
            {
                MessageBox.Show("No variant selected upload aborted");
                return;
            }
            AnalyticsHelper.Track("upload_massing");
            var itemsByGroup = new Dictionary<string, List<BuildingMassExportItem>>();
            foreach (var item in dgElements.Items)
            {
                if (item is BuildingMassExportItem exportItem)
                {
                    if (!itemsByGroup.ContainsKey(exportItem.Group))
                    {
                        itemsByGroup.Add(exportItem.Group, new List<BuildingMassExportItem>());
                    }
                    itemsByGroup[exportItem.Group].Add(exportItem);
                }
            }

            var finchMeshes = new List<Finch.Geometry.Mesh>();
            // Passed by ref so the boolean-failure warning appears at most once across all
            // buckets.
            bool warnAboutBooleanFail = true;
            foreach (var key in itemsByGroup.Keys)
            {
                var solids = new List<Solid>();
                foreach (var exportItem in itemsByGroup[key])
                {
                    // Only solids feed the union; rows without solids add nothing to their bucket.
                    if (exportItem.Solids.Count > 0)
                    {
                        solids.AddRange(exportItem.Solids);
                    }
                }
                
                finchMeshes.AddRange(SolidsToMesh(solids, ref warnAboutBooleanFail));
            }

            // Checked after the meshes are built, so union warnings appear before the overwrite
            // prompt. Returning here keeps the buttons enabled.
            if (!ShouldUploadMass())
            {
                return;
            }
            
            // The buttons stay disabled from here on; the success and failure paths end in
            // BuildingUploaded, which closes the window.
            BtnUploadBuildingMass.IsEnabled = false;
            BtnUnionAll.IsEnabled = false;
            UploadBuildingMass(finchMeshes);
            
        }

        /// <summary>
        /// Being async void, any exception thrown by UploadVariantData, including the centerline
        /// and context work, must be caught here. The catch shows the error and closes the window
        /// through BuildingUploaded.
        /// </summary>
        private async void UploadBuildingMass(List<Finch.Geometry.Mesh> finchMeshes)
        {
            // Read from the combo box, the same source ShouldUploadMass has just checked for a
            // Variant.
            var variant = FinchWindow.Instance.CbVariants.SelectedItem as Variant;
            var dataPath = "inputs/building_mass";
            var data = new VariantData()
            {
                Value = finchMeshes,
                Type = "array<mesh>"
            };

            // Runs on the UI thread, where the document is read after the upload. The result arrives
            // later through UploadBuildingMassCallback.
            try
            {
                await UploadVariantData(variant.Id, dataPath, data);
            }
            catch (Exception e)
            {
                MessageBox.Show("Upload Building Mass failed: " + e.Message, "Upload Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                BuildingUploaded("Upload Failed");
            }
        }

        /// <summary>
        /// Reacts only to the action id of this window's upload. Dispatcher.Invoke moves the work
        /// onto the UI thread because it touches controls and the document. The timer is stopped
        /// for any status and restarted only on Waiting, so each Waiting message opens a fresh
        /// timeout window. Statuses other than the three handled ones clear the label.
        /// </summary>
        private void UploadBuildingMassCallback(string actionId, WebSocketHelper.JobStatus jobStatus)
        {
            if (ActionID == actionId)
            {
                Dispatcher.Invoke(() =>
                {
                    var statusMessage = "";
                    buildingMassUploadTimer.Stop();
                    
                    if (jobStatus == WebSocketHelper.JobStatus.Waiting)
                    {
                        pbJobStatus.Visibility = Visibility.Visible;
                        statusMessage = "Uploading Building Mass";
                        buildingMassUploadTimer.Start();
                    }
                    else if (jobStatus == WebSocketHelper.JobStatus.Completed)
                    {
                        statusMessage = "Building Mass Uploaded";
                        var variant = FinchWindow.Instance.SelectedVariant;
                        // The rows are copied here on the UI thread before the asynchronous
                        // follow-up starts.
                        var exportItems = dgElements.Items.Cast<BuildingMassExportItem>().ToList();
                        // The follow-up work reads the document, so it runs here on the UI thread.
                        BuildingMassUploadCompleted(variant, exportItems).ContinueWith(t => BuildingUploaded("Story heights upload failed: " + t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);

                    }
                    else if (jobStatus == WebSocketHelper.JobStatus.Failed)
                    {
                        AnalyticsHelper.Track("upload_massing_failed");
                        MessageBox.Show("Upload Building Mass failed", "Upload Failed", MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        statusMessage = "Upload Failed";
                        BuildingUploaded(statusMessage);
                        
                    }

                    lblStatusMessage.Content = statusMessage;
                });
            }
        }
        
        /// <summary>
        /// Each Task.Run(...).GetAwaiter().GetResult() runs a download off the calling thread but
        /// blocks the caller until it returns. The first call fetches the data infos; the second
        /// fetches their values keyed by data path.
        /// </summary>
        private async Task BuildingMassUploadCompleted(Variant variant, List<BuildingMassExportItem> exportItems)
        {
            AnalyticsHelper.Track("upload_massing_success");
            var uploadStep2VariantDataInfos = Task.Run(() => Download.DownloadBuildingMassStep2VariantDataInfos(variant)).GetAwaiter().GetResult();
            var targetVariantDataInfos = Task.Run(() => Download.DownloadVariantData(variant, uploadStep2VariantDataInfos)).GetAwaiter().GetResult();
            
            // Both inputs/groups and outputs/buildings are needed to link masses to buildings.
            // Without them the window closes with a message and no story heights are sent.
            if (!targetVariantDataInfos.ContainsKey("inputs/groups") || !targetVariantDataInfos.ContainsKey("outputs/buildings"))
            {
                this.BuildingUploaded("no inputs/groups or outputs/buildings found for variant");
                return;
            }
            
            // The `as` casts turn a value of any other type into an empty list rather than
            // throwing.
            var groups = targetVariantDataInfos["inputs/groups"].Value as List<InputGroup> ?? new List<InputGroup>();
            var buildings = targetVariantDataInfos["outputs/buildings"].Value as List<Building> ?? new List<Building>();
            var elementsInputGroups = new Dictionary<ElementId, string>();

            // Each group is linked to the first exported mass whose solids contain the group's
            // location. The inner break and the inSolid check stop the search at that first hit.
            // A mass that holds several groups keeps the first of them.
            foreach (var group in groups)
            {
                // Group locations come in Finch coordinates and are converted to Revit XYZ before
                // the containment test.
                Autodesk.Revit.DB.XYZ revitWorldPos = RevitHelper.FinchToXYZ(group.Location);
                bool inSolid = false;
                foreach (var massExportItem in exportItems)
                {
                    foreach (var solid in massExportItem.Solids)
                    {
                        if (RevitHelper.IsPointInsideSolid(solid, revitWorldPos))
                        {
                            LogHelper.Debug($"Group {group.Id} connected to mass {massExportItem.Name}");
                            var massElement = Doc.GetElement(massExportItem.GetElement());
                            if (!elementsInputGroups.ContainsKey(massElement.Id))
                                elementsInputGroups.Add(massElement.Id, group.Id);
                            inSolid = true;
                            break;
                        }
                    }

                    if (inSolid)
                    {
                        break;
                    }
                }

                if (!inSolid)
                {
                    LogHelper.Debug($"Group {group.Id} not connected to any mass");
                }
            }

            // Collects mass floor instances. The Cast below throws if an element of this category
            // is not a MassLevelData; that faults the task and reaches the failure continuation.
            var massLevels = new FilteredElementCollector(Doc)
                .OfCategory(BuiltInCategory.OST_MassFloor)
                .WhereElementIsNotElementType();

            var storyHeightPayload = new Dictionary<string, StoryHeightPayLoad>();
            var levelNumbering = new Dictionary<string, int>();
            var filteredMassLevels = massLevels.Cast<MassLevelData>().ToList();
            var connectedLevels = new Dictionary<string, List<MassLevelData>>();
            // Floors are sorted by the project elevation of their level, bottom to top. Because of
            // that order, consecutive entries in each building's list are adjacent stories.
            foreach (MassLevelData? massLevelData in filteredMassLevels.OrderBy(m=> (Doc.GetElement(m.LevelId) as Level).ProjectElevation).ToList())
            {
                if (elementsInputGroups.ContainsKey(massLevelData.OwningMassId))
                {
                    // only level that belong to the exported building mass are considered.
                    var owningMass = Doc.GetElement(massLevelData.OwningMassId);
                    // The building is found by matching its InputGroupId with the group linked to
                    // the owning mass. Several masses linked to the same building have their
                    // floors merged into that building's list, still in elevation order.
                    var buildingId = buildings.Find(b =>
                        b.InputGroupId == elementsInputGroups[massLevelData.OwningMassId])?.Id;
                    if(buildingId == null)
                    {
                        LogHelper.Debug($"Mass {owningMass?.Name} with inputGroup {elementsInputGroups[massLevelData.OwningMassId]} not connected to any building");
                        continue;
                    }
                    
                    if (!connectedLevels.ContainsKey(buildingId))
                    {
                        connectedLevels.Add(buildingId, new List<MassLevelData>());
                    }
                    connectedLevels[buildingId].Add(massLevelData);
                }
            }
            // Each floor gets a height from its distance to the next floor of the same building;
            // the top floor has no successor and adds no entry. Example: floors at 0, 10 and 22
            // feet give heights of 10 and 12 feet under the keys "0" and "1".
            foreach (var connectedLevel in connectedLevels.Keys)
            {
                var levels = connectedLevels[connectedLevel];
                for (int i = 0; i < levels.Count; i++)
                {
                    var massLevel = levels[i];
                    var nextLevel = i < levels.Count - 1 ? levels[i+1] : null; 
                    if(nextLevel == null)
                        continue;
                    var fromLevel = Doc.GetElement(massLevel.LevelId) as Level;
                    var toLevel = Doc.GetElement(nextLevel.LevelId) as Level;

                    if (elementsInputGroups.ContainsKey(massLevel.OwningMassId))
                    {
                        var owningMass = Doc.GetElement(massLevel.OwningMassId);
                        if (!storyHeightPayload.ContainsKey(connectedLevel))
                        {
                            storyHeightPayload.Add(connectedLevel,
                                new StoryHeightPayLoad()
                                {
                                    BuildingId = connectedLevel,
                                    LevelHeights = new SortedDictionary<string, double>(new AlphaNumericComparator<string>())
                                });
                        }

                        // The counter starts at 0 the first time a building is seen and increments
                        // afterwards, so the keys are "0", "1", ... without duplicates.
                        if (!levelNumbering.ContainsKey(connectedLevel))
                        {
                            levelNumbering.Add(connectedLevel, 0);
                        }
                        else
                        {
                            levelNumbering[connectedLevel]++;
                        }

                        // ProjectElevation is in Revit's internal feet; the difference is
                        // converted with RevitHelper.FeetToMm before it is stored. Floors of two
                        // masses at the same elevation yield a height of zero.
                        var levelHeight = toLevel.ProjectElevation - fromLevel.ProjectElevation;
                        if(levelHeight < 0)
                        {
                            LogHelper.Debug($"Level {fromLevel.Name} on Mass{massLevel.OwningMassId} belonging to building {connectedLevel} has a negative height of {levelHeight} feet");
                        }
                        storyHeightPayload[connectedLevel].LevelHeights.Add($"{levelNumbering[connectedLevel]}", RevitHelper.FeetToMm(levelHeight));
                        var options = new Autodesk.Revit.DB.Options();
                        GeometryElement geometryElement = massLevel.get_Geometry(options);
                        LogHelper.Debug($"Level {fromLevel.Name} on Mass{massLevel.OwningMassId} belonging to building {connectedLevel} with inputGroup {elementsInputGroups[massLevel.OwningMassId]}");
                    }
                }
                
            }

            // Buildings are uploaded one at a time, each awaited, and the window closes only after
            // the last one.
            foreach (var buildingId in storyHeightPayload.Keys)
            {
                LogHelper.Debug($"Building {buildingId} with {storyHeightPayload[buildingId].LevelHeights.Count} levels");
                await SyncHelper.UploadLevelHeight(variant.Id, storyHeightPayload[buildingId]);
            }

            this.BuildingUploaded("Building Mass Uploaded");
        }

        /// <summary>
        /// UpdateStatusMessage runs on the calling thread, while the close is queued on the
        /// dispatcher; closing triggers OnClosed and its cleanup.
        /// </summary>
        private void BuildingUploaded(string message)
        {
            FinchWindow.Instance.UpdateStatusMessage(message);
            // since this function is called from Task.Run we need to Dispatch to get back into main thread.
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                this.Close();
            });
        }

        /// <summary>
        /// The timer is restarted before the upload, so the timeout also covers the upload call
        /// itself. The callback is registered once the action id is known. The method then gathers
        /// centerlines and straight grids and sends them as a second upload.
        /// </summary>
        private async Task UploadVariantData(string id, string dataPath, VariantData data)
        {
            buildingMassUploadTimer.Stop();
            buildingMassUploadTimer.Start();
            ActionID = await SyncHelper.UploadVariantData(id, dataPath, data);
            WebSocketHelper.RegisterCallBack(ActionID,
                UploadBuildingMassCallback);
            
            // Style names are lowercased before the lookup, so a style named "Centerline" also
            // matches.
            string[] validnames = new string[2] { "centerline", "<centerline>" };
            FilteredElementCollector lineCollector = new FilteredElementCollector(this.Doc).OfClass(typeof(CurveElement));
            var rvtLines = new List<Line>();
            foreach (Element elem in lineCollector)
            {
                if (!elem.IsValidObject) continue;
                // Model lines and detail lines are matched separately; each yields one Revit Line.
                if (elem is ModelLine modelLine)
                {
                    if (validnames.Contains(modelLine.LineStyle.Name.ToLower()))
                    {
                        Line line = GeometryHelper.GetLine(modelLine);
                        rvtLines.Add(line);
                    }
                }

                if (elem is DetailLine detailLine)
                {
                    if (validnames.Contains(detailLine.LineStyle.Name.ToLower()))
                    {
                        Line line = GeometryHelper.GetLine(detailLine);
                        rvtLines.Add(line);
                    }
                }
            }
            
            // A start line is one whose start point coincides, within IsAlmostEqualTo tolerance,
            // with no other line's end point. Example: A from p0 to p1 and B from p1 to p2 leave A
            // as the start and B among the end lines. In a closed loop every line is removed, so
            // the loop yields no polyline. Every pair of lines is compared.
            var startLines = new List<Line>();
            for (int i = 0; i < rvtLines.Count; i++)
            {
                XYZ pt1 = rvtLines[i].GetEndPoint(0);
                startLines.Add(rvtLines[i]);
                for (int k = 0; k < rvtLines.Count; k++)
                {
                    if (k != i)
                    {
                        XYZ pt2 = rvtLines[k].GetEndPoint(1);
                        if (pt1.IsAlmostEqualTo(pt2))
                        {
                            startLines.Remove(rvtLines[i]);
                            break;
                        }
                    }
                }
            }
            // The non-start lines are what GetPolyLines chains onto each start line.
            var endLines = rvtLines.Except(startLines).ToList();
            
            var allPolylines = new List<List<Line>>();
            foreach (var line in startLines)
            {
                // One polyline is built per start line.
                allPolylines.Add(GeometryHelper.GetPolyLines(line, endLines));
            }

            var finchCenterlines = new List<Finch.Geometry.Polyline>();
            foreach (var polyline in allPolylines)
            {
                finchCenterlines.Add(GeometryHelper.ToFinchGeometry(polyline));
            }

            // GridLines
            var finchGridLines = new List<Finch.Geometry.Polyline>();
            var gridlines = new FilteredElementCollector(Doc)
                .WhereElementIsNotElementType()
                .OfCategory(BuiltInCategory.OST_Grids);
            if (gridlines.Count() > 0)
            {
                foreach (Element element in gridlines)
                {
                    if (!element.IsValidObject) continue;
                    if (element is Autodesk.Revit.DB.Grid grid)
                    {
                        // Only straight grids are exported; grids with any other curve type are
                        // skipped.
                        if (grid.Curve is Line line)
                        {
                            finchGridLines.Add(GeometryHelper.ToFinchGeometry(line));
                        }
                    }
                }
            }

            // Context is sent only when at least one centerline or grid line exists. Both
            // subgroups are always included, and either may be empty.
            if (finchCenterlines.Count > 0 || finchGridLines.Count > 0)
            {
                var finchInput = new Finch.Geometry.GeometryGroup()
                {
                    Name = "centerline",
                    Color = "#000000",
                    items = finchCenterlines.ToArray()
                };
                var finchGrid = new Finch.Geometry.GeometryGroup()
                {
                    Name = "grid_lines",
                    Color = "#000000",
                    items = finchGridLines.ToArray()
                };
                var finchContextGroup = new Finch.Geometry.GeometryGroup()
                {
                    Name = "custom geometry",
                    Color = "#000000",
                    items = new Finch.Geometry.GeometryBase[]
                    {
                        finchInput,
                        finchGrid
                    }
                };
                var contextData = new VariantData()
                {
                    Type = "context",
                    Version = "1",
                    Value = finchContextGroup,
                };

                // Sent under inputs/context after the building mass upload. Its action id is not
                // registered, so no status callback follows it.
                await SyncHelper.UploadVariantData(id, "inputs/context", contextData);
                if (finchCenterlines.Count > 0)
                {
                    AnalyticsHelper.Track("centerline");
                }

                if (finchGridLines.Count > 0)
                {
                    AnalyticsHelper.Track("grid_lines");
                }
            }
        }
        

        /// <summary>
        /// Returns false when no Variant is selected, when the download throws (after reporting the
        /// error), or when the user declines the prompt; both No and Cancel count as declining. The
        /// prompt appears only when the existing value is a non-empty list of GeometryBase; a null
        /// or empty existing mass returns true. The download blocks the calling thread until it
        /// finishes.
        /// </summary>
        private bool ShouldUploadMass()
        {
            var variant = FinchWindow.Instance.CbVariants.SelectedItem as Variant;
            if (variant == null)
            {
                return false;
            }

            VariantData existingBuildingMass = null;
            try
            {
                existingBuildingMass = Task.Run(() => Download.DownloadBuildingMass(variant)).GetAwaiter().GetResult();
                if (existingBuildingMass != null)
                {
                    if (existingBuildingMass.Value is List<Finch.Geometry.GeometryBase> list && list.Count > 0)
                    {
                        var result = MessageBox.Show(
                            $"There is already a Mass in the Variant {variant.Name}. Do you want to overwrite it?",
                            "Overwrite Mass?",
                            MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                        if (result == MessageBoxResult.Yes)
                        {
                            return true;
                        }

                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                FinchWindow.ReportError("Upload Building Mass failed, Could not download Variant Manifest", e);
                FinchWindow.Instance.UpdateStatusMessage("Download failed" + e.Message);
                return false; // failed to download, didn't upload!
            }

            return true;
        }

        private List<BuildingMassExportItem> FindBuildingMasses()
        {
            var buildingMass = new List<BuildingMassExportItem>();
            ElementId viewId = null;
            // When the main window's massing-view-only box is checked, only elements visible in
            // the active view are considered.
            if (FinchWindow.Instance.CbMassingViewOnly.IsChecked.GetValueOrDefault())
            {
                viewId = Doc.ActiveView.Id;
            }

            var exportItems = GetAllValidSolids(Doc, viewId);
            buildingMass.AddRange(exportItems);
            return buildingMass;
        }

        private static List<BuildingMassExportItem> GetAllValidSolids(Document doc, ElementId viewId)
        {
            var filterSolids = GetSolidFilter(doc, viewId);
            var opts = new Autodesk.Revit.DB.Options();
            var exportItems = new List<BuildingMassExportItem>();
            if (filterSolids is null)
                return exportItems;
            var index = 0;
            // InvalidElementId is mapped to null so that elements in no design option, whose
            // DesignOption?.Id is null, pass the comparison below when no option is active. When
            // an option is active, only elements in that option pass.
            ElementId activeDesignOptionId = DesignOption.GetActiveDesignOptionId(doc);
            if(activeDesignOptionId == ElementId.InvalidElementId)
            {
                activeDesignOptionId = null;
            }
            foreach (var e in filterSolids)
            {
                if (e is FamilyInstance fi)
                {
                    // Only include elements that are in the active design option or not in any design option at all.
                    if (e.DesignOption?.Id != activeDesignOptionId)
                    {
                        continue;
                    }
                    var listSolids = new List<Solid>();
                    var listMeshes = new List<Autodesk.Revit.DB.Mesh>();
                    var totalVolume = 0d;
                    // Top-level solids are kept when they have positive volume and at least one
                    // face. Solids inside a GeometryInstance need only positive volume, and meshes
                    // are collected only from instances. totalVolume adds every solid found,
                    // including those not kept.
                    foreach (GeometryObject o in fi.get_Geometry(opts))
                    {
                        if (o is Solid solid)
                        {
                            totalVolume += solid.Volume;
                            if (solid.Volume > 0 && solid.Faces.Size > 0)
                            {
                                listSolids.Add(solid);
                            }
                        }
                        else if(o is GeometryInstance instance)
                        {
                            foreach (GeometryObject instanceGeomObject in instance.GetInstanceGeometry())
                            {
                                if (instanceGeomObject is Solid instanceSolid)
                                {
                                    totalVolume += instanceSolid.Volume;
                                    if (instanceSolid.Volume > 0)
                                    {
                                        listSolids.Add(instanceSolid);
                                    }
                                }
                                var mesh = instanceGeomObject as Autodesk.Revit.DB.Mesh;
                                if (mesh is not null)
                                {
                                    listMeshes.Add(mesh);
                                }
                                
                            }
                        }
                    }

                    // The volume check uses the sum of all solids, so several small solids can
                    // together pass it.
                    if (!ValidMinimumVolume(totalVolume, e))
                        continue;
                    
                    if (listSolids.Count > 0 || listMeshes.Count > 0)
                    {
                        // The index counts only accepted items, so labels run F0, F1, ... without
                        // gaps and start out unique.
                        var bmExportItem = new BuildingMassExportItem()
                        {
                            Name = fi.Name,
                            Type = fi.GetType().ToString(),
                            Group = "F" + index.ToString()
                        };
                        bmExportItem.SetElement(fi.Id);
                        bmExportItem.Solids.AddRange(listSolids);
                        bmExportItem.Meshes.AddRange(listMeshes);
                        exportItems.Add(bmExportItem);
                        index++;
                    }
                }
            }

            return exportItems;
        }
        
        private static IEnumerable<Element> GetSolidFilter(Document doc, ElementId viewId)
        {
            // A null document yields null, which GetAllValidSolids turns into an empty list.
            if (doc == null)
                return null;
            // With no view id the whole document is searched; otherwise only elements visible in
            // that view are searched. The Where clause is evaluated lazily during enumeration.
            if (viewId == null)
            {
                return new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e.IsPhysicalElement());

            }
            return new FilteredElementCollector(doc, viewId).WhereElementIsNotElementType().Where(e => e.IsPhysicalElement());
        }
        private static bool ValidMinimumVolume(double totalVolume,Element element)
        {
            // Totals are compared in the units of Solid.Volume. Elements in the Mass category are
            // accepted whatever their volume.
            const double minimumVolume = 70629.40000000001;
            return totalVolume >= minimumVolume || element.Category.BuiltInCategory == BuiltInCategory.OST_Mass;
        }
        /// <summary>
        /// Unions the solids in list order. The first solid becomes the accumulator, and each later
        /// one is unioned into it. Element geometry is cloned before it takes part in a union;
        /// other solids are used directly. When a union throws, the accumulator keeps its previous
        /// value and the original solid is meshed on its own. Example: with A, B and C where B
        /// fails, the result is mesh(A∪C) plus mesh(B).
        /// </summary>
        private List<Finch.Geometry.Mesh> SolidsToMesh(List<Solid> solids, ref bool warnAboutBooleanFail)
        {
            Solid combinedSolid = null;
            var failedToUnion = new List<Solid>();
            foreach (var item in solids)
            {
                if (combinedSolid == null)
                {
                    if (item.IsElementGeometry)
                    {
                        combinedSolid = SolidUtils.Clone(item);
                    }
                    else
                    {
                        combinedSolid = item;
                    }
                }
                else
                {
                    try
                    {
                        Solid cloneItem = null;
                        if (item.IsElementGeometry)
                        {
                            cloneItem = SolidUtils.Clone(item);
                        }
                        else
                        {
                            cloneItem = item;
                        }
                        try
                        {
                            combinedSolid = BooleanOperationsUtils.ExecuteBooleanOperation(combinedSolid, cloneItem, BooleanOperationsType.Union);
                        }
                        catch (Exception)
                        {
                            failedToUnion.Add(item);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            var finchMeshes = GeometryHelper.SolidToMesh(combinedSolid).ToList();
            if (failedToUnion.Count > 0)
            {
                foreach (var item in failedToUnion)
                {
                    finchMeshes.AddRange(GeometryHelper.SolidToMesh(item));
                }
                // The flag is cleared through the ref parameter, so later buckets show no further
                // message box; the analytics event is still tracked for each bucket with failures.
                if (warnAboutBooleanFail)
                    MessageBox.Show("Some Solids failed to union, they will be uploaded as separate meshes", "Boolean Union Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                warnAboutBooleanFail = false;
                AnalyticsHelper.Track("boolean_union_fail");
            }
            return finchMeshes;
        }
        
        /// <summary>
        /// Gives every row the first row's group label, so the next upload unions all solids into
        /// one set of meshes. Refresh redraws the grid with the changed labels.
        /// </summary>
        private void BtnUnionAll_Click(object sender, RoutedEventArgs e)
        {
            string unionGroup = null;
            foreach (var item in dgElements.Items)
            {
                if (item is BuildingMassExportItem bmExportItem)
                {
                    if (unionGroup is null)
                    {
                        unionGroup = bmExportItem.Group;
                    }
                    else
                    {
                        bmExportItem.Group = unionGroup;
                    }
                }
            }
            dgElements.Items.Refresh();
        }
        
        /// <summary>
        /// Unregisters the websocket callback and detaches both handlers. Because the timer is
        /// static and shared, its Elapsed handler must be removed so it no longer reaches this
        /// closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e){
            if (!string.IsNullOrEmpty(ActionID))
            {
                WebSocketHelper.UnregisterCallback(ActionID);
            }

            buildingMassUploadTimer.Stop();
            buildingMassUploadTimer.Elapsed -= BuildingMassUploadTimer_Elapsed;
            dgElements.SelectedCellsChanged -= DgElements_SelectedCellsChanged;
            base.OnClosed(e);
        }
    }
}
