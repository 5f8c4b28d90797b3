/*
 * Lets the user choose which buildings or stories of a design variant to import into a Revit
 * document, previews that choice as colored meshes, and then shows progress while the import runs.
 * The constructor takes the parsed variant data, restores the saved checkbox values, fills the
 * grid and the base-level list, and clears InitializeSettings last. Toggling rows restarts a
 * one-shot timer whose callback recolors the preview meshes and hands them to the 3D context
 * through a static list and an external event. On import, the ticked rows become static building
 * and story filters plus a base-level elevation offset, which the build code reads through static
 * members; the project is then refetched and a build external event is raised. Static helpers
 * route progress, error, warning and completion updates to this window through BIMImportWindow,
 * which is set when an import starts and cleared on close.
 */
using Autodesk.Revit.DB;
using Finch.Geometry;
using Finch.Properties;
using Settings = Finch.Properties.Settings;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Finch
{

    public partial class BIMImport : Window
    {
        /// <summary>
        /// Revit document used to list levels, to find a material for the preview meshes, and to
        /// pass to the options dialog.
        /// </summary>
        private Document document { get; set; }
        private List<Building> buildings { get; set; }
        private List<Story> stories { get; set; }
        private List<WallSegment> wallSegments { get; set; }
        private List<Transition> transitions { get; set; }
        private List<WindowInstance> windowInstances { get; set; }
        private List<PlanObjectInstance> planObjectInstances { get; set; }
        /// <summary>
        /// Snapped and always added to the outer wall width choices in the options dialog, even
        /// when no wall segment has the "outer" scope.
        /// </summary>
        private double outerWallWidth { get; set; }


        /// <summary>
        /// One-shot 50 ms timer used as a debounce: every toggle calls Stop then Start, so a burst
        /// of quick changes causes one preview refresh. Its Elapsed event runs on a thread-pool
        /// thread, not the UI thread.
        /// </summary>
        private System.Timers.Timer previewTimer = new System.Timers.Timer(50) { AutoReset = false };
        /// <summary>
        /// Built lazily the first time each filter type is shown and then reused, so Import flags
        /// survive switching between Buildings and Stories.
        /// </summary>
        private List<BimImportItem> buildingsList;
        private List<BimImportItem> storiesList;
        /// <summary>
        /// True only while the constructor runs, so checkbox events raised by restoring saved
        /// values are not written back to Settings.
        /// </summary>
        private bool InitializeSettings;

        /// <summary>
        /// Static so the build code can read the options without a reference to the window; they
        /// are set from Settings in RestoreSavedSettigns and from the checkboxes in
        /// Cb_CheckedChanged.
        /// </summary>
        public static bool CreateViewSheets { get; set; } = false;
        public static bool ImportFurniture { get; set; } = false;
        public static bool CreateRooms { get; set; } = true;
        /// <summary>
        /// Elevation offset in mm to shift all geometry so it is centered on the chosen base level.
        /// Set to 0 when "None" is selected (elevations come directly from JSON).
        /// </summary>
        public static double BaseLevelElevationOffsetMm { get; set; } = 0;

        /// <summary>
        /// Set only when an import starts and cleared in OnClosed; every static progress helper
        /// does nothing while it is null.
        /// </summary>
        private static BIMImport BIMImportWindow { get; set; }
        /// <summary>
        /// An empty set means no filtering and every building is imported; see
        /// ShouldImportBuilding. StoryFilter follows the same rule for stories.
        /// </summary>
        private static HashSet<string> BuildingFilter { get; set; }
        private static HashSet<string> StoryFilter { get; set; }

        // Import progress window state
        private ObservableCollection<ImportStep> importSteps;

        // Modal warning prompt state
        private static DispatcherFrame warningFrame;
        /// <summary>
        /// Answer chosen in the warning prompt; ConfirmUnfittedPlans reads it once its dispatcher
        /// frame has ended.
        /// </summary>
        private static bool warningProceed;

        /// <summary>
        /// Null window and plan-object lists become empty lists; the other lists are stored as
        /// given. The filter combo box must be filled before CreateDataGrid, because CreateDataGrid
        /// and UpdatePreviewGraphics branch on its selected value.
        /// </summary>
        public BIMImport(Autodesk.Revit.DB.Document document, List<Building> buildings, List<Story> stories, List<WallSegment> wallSegments, List<Transition> transitions, double outerWallWidth, List<PlanObjectInstance> planObjectInstances, List<WindowInstance> windowInstances = null)
        {
            InitializeComponent();
            this.document = document;
            this.buildings = buildings;
            this.stories = stories;
            this.wallSegments = wallSegments;
            this.transitions = transitions;
            this.windowInstances = windowInstances ?? new List<WindowInstance>();
            this.planObjectInstances = planObjectInstances ?? new List<PlanObjectInstance>();
            this.outerWallWidth = outerWallWidth;
            // The filters are static, so they are reset here to stop a previous window's selection
            // from carrying over into this one.
            BuildingFilter = new HashSet<string>();
            StoryFilter = new HashSet<string>();


            previewTimer.Elapsed += PreviewTimer_Elapsed;

            InitializeSettings = true;

            cbSelectFilterType.Items.Clear();
            cbSelectFilterType.ItemsSource = new List<string>() { "Buildings", "Stories" };
            cbSelectFilterType.SelectedIndex = 0;

            RestoreSavedSettigns();

            // Load saved build config defaults (create views, rooms) from Data Storage
            BimImportConfigPersistence.LoadConfig(document);

            this.dgElements.IsReadOnly = true;


            CreateDataGrid();

            PopulateBaseLevelComboBox();

            // Cleared only after every control is set up, so checkbox changes from now on are
            // saved.
            InitializeSettings = false;
        }

        /// <summary>
        /// Copies the persisted values both into the checkboxes and into the static flags.
        /// CreateViewSheets has no checkbox in this window and is set only from Settings.
        /// </summary>
        private void RestoreSavedSettigns()
        {
            CbImportFurniture.IsChecked = Settings.Default.ImportFurniture;
            CbCreateRooms.IsChecked = Settings.Default.CreateRooms;

            CreateViewSheets = Settings.Default.CreateViews;
            ImportFurniture = Settings.Default.ImportFurniture;
            CreateRooms = Settings.Default.CreateRooms;
        }

        /// <summary>
        /// Populates the base level combo box with "None" plus all existing Revit levels.
        /// </summary>
        private void PopulateBaseLevelComboBox()
        {
            // The first entry is always the "None" choice; its ElevationMm of 0 is ignored because
            // IsNone makes BtnImportBIM skip the offset.
            var items = new List<BaseLevelItem>();

            // "None" option — uses original JSON elevations
            items.Add(new BaseLevelItem
            {
                DisplayName = "None (use original elevations)",
                ElevationMm = 0,
                IsNone = true
            });

            // Add all existing levels, ordered by elevation
            var levels = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            // Each level becomes an entry whose label shows its elevation rounded to whole
            // millimetres; for example, a level at 10 ft (3048 mm) shows as "<name> (3048 mm)".
            foreach (var level in levels)
            {
                // NOTE: Level.Elevation returns feet (internal); convert to mm
                double elevationMm = RevitHelper.FeetToMm(level.Elevation);
                items.Add(new BaseLevelItem
                {
                    DisplayName = $"{level.Name} ({elevationMm:F0} mm)",
                    ElevationMm = elevationMm,
                    IsNone = false
                });
            }

            cbBaseLevel.ItemsSource = items;
            cbBaseLevel.DisplayMemberPath = "DisplayName";
            // "None" is selected by default, so the import offset stays 0 unless the user picks a
            // level.
            cbBaseLevel.SelectedIndex = 0; // Default to "None"
        }

        /// <summary>
        /// Shared by both checkboxes: each change saves both values. If either checkbox is in the
        /// indeterminate (null) state, nothing is saved.
        /// </summary>
        private void Cb_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (InitializeSettings) return;
            if (CbImportFurniture.IsChecked == null || CbCreateRooms.IsChecked == null)
            {
                return;
            }

            Settings.Default.ImportFurniture = CbImportFurniture.IsChecked.Value;
            Settings.Default.CreateRooms = CbCreateRooms.IsChecked.Value;
            Settings.Default.Save();

            ImportFurniture = CbImportFurniture.IsChecked.Value;
            CreateRooms = CbCreateRooms.IsChecked.Value;

            return;
        }

        /// <summary>
        /// Elapsed runs off the UI thread, so the refresh is marshalled with a synchronous Invoke;
        /// UpdatePreviewGraphics reads WPF controls and must run on their dispatcher.
        /// </summary>
        private void PreviewTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdatePreviewGraphics();
            });
        }

        /// <summary>
        /// Detaches ItemsSource before clearing the columns. The edit handler is unhooked during
        /// the clear and hooked again in finally, even if clearing throws.
        /// </summary>
        private void ClearDataGrid()
        {
            // Guard against null or uninitialized DataGrid
            if (this.dgElements == null || this.dgElements.Columns == null)
            {
                return;
            }
            
            // Temporarily unhook to avoid events firing while we clear
            this.dgElements.CellEditEnding -= this.DgElements_CellEditEnding;
            try
            {
                this.dgElements.ItemsSource = null; // detach DataGrid from old ItemsSource
                this.dgElements.Columns.Clear(); // clear columns fully
            }
            finally
            {
                this.dgElements.CellEditEnding += this.DgElements_CellEditEnding;
            }
        }

        /// <summary>
        /// Cancelled edits are ignored; any other finished edit restarts the debounce timer so the
        /// preview follows the new values.
        /// </summary>
        private void DgElements_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Cancel)
            {
                return;
            }

            // Don't call UpdateLayout in here - it can cause unexpected behavior
            previewTimer.Stop();
            previewTimer.Start();
        }

        /// <summary>
        /// Releases any open warning prompt with "cancel" first, so a caller blocked in
        /// ConfirmUnfittedPlans returns false instead of waiting on a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Ensure any pending warning frame is released before closing
            ReleaseWarningFrame(false);

            // Detach events and clean up DataGrid
            if (this.dgElements != null)
            {
                this.dgElements.CellEditEnding -= this.DgElements_CellEditEnding;
            }
            ClearDataGrid();


            // Unhooks Elapsed before stopping and disposing the timer, so a pending tick does not
            // call back into a closed window.
            if (previewTimer != null)
            {
                previewTimer.Elapsed -= this.PreviewTimer_Elapsed;
                previewTimer.Stop();
                previewTimer.Dispose();
            }

            // Dispose step list data
            StepList.ItemsSource = null;
            importSteps = null;

            // Sets the shared mesh list to null and raises the 3D external event again, so the
            // preview meshes this window supplied are no longer offered to the 3D context.
            FinchContext3D.ToAddMeshes = null;
            FinchWindow.Instance.externalEventFinchContext3D.Raise();
            FinchWindow.Instance.EnableProjectGui(true);

            // Clearing the static reference turns every later progress, warning or flush call from
            // the build code into a no-op.
            BIMImportWindow = null;

            base.OnClosed(e);
        }


        /// <summary>
        /// Fills the grid for the selected filter type. Story rows are explicitly set to Import =
        /// false, so nothing is selected in Stories mode until the user ticks rows. Building rows
        /// keep whatever Import value BimImportItem starts with.
        /// </summary>
        private void CreateDataGrid()
        {
            // Guard against null or uninitialized DataGrid
            if (this.dgElements == null || this.dgElements.Columns == null)
            {
                return;
            }
            
            ClearDataGrid();

            if (cbSelectFilterType.SelectedValue.ToString() == "Buildings")
            {
                if (buildingsList == null)
                {
                    buildingsList = new List<BimImportItem>();
                    foreach (var building in buildings)
                    {
                        var bii = new BimImportItem(building.Id, "", building.Name, building.Mesh);
                        buildingsList.Add(bii);
                    }
                }
                this.dgElements.ItemsSource = buildingsList;
            }
            else if (cbSelectFilterType.SelectedValue.ToString() == "Stories")
            {
                if (storiesList == null)
                {
                    storiesList = new List<BimImportItem>();
                    foreach (var story in stories)
                    {
                        // Looks up each story's building by id; a story whose building is not
                        // found gets a null building name.
                        var building = buildings.Find(b => b.Id == story.BuildingId);
                        var bii = new BimImportItem(story.BuildingId, story.Id, (building != null) ? building.Name : null, story.ExteriorMesh);
                        bii.Import = false;
                        storiesList.Add(bii);
                    }
                }
                this.dgElements.ItemsSource = storiesList;
            }


            // Update the graphics preview
            UpdatePreviewGraphics();
        }


        /// <summary>
        /// Splits the rows of the current filter type into ticked and unticked meshes, converts
        /// both groups to Revit meshes with one shared material, and colors them selected or
        /// default. Revit geometry must be handled in a Revit API context, so the result is stored
        /// in the static ToAddMeshes and the external event is raised for the 3D context to pick it
        /// up.
        /// </summary>
        private void UpdatePreviewGraphics()
        {
            List<BimImportItem> list = null;
            if (cbSelectFilterType.SelectedValue.ToString() == "Buildings")
            {
                list = buildingsList;
            }
            else if (cbSelectFilterType.SelectedValue.ToString() == "Stories")
            {
                list = storiesList;
            }

            // Null when the matching list has not been built yet.
            if (list == null) return;

            var selectedMeshes = new List<Finch.Geometry.Mesh>();
            var unselectedMeshes = new List<Finch.Geometry.Mesh>();
            foreach (var elem in list)
            {
                if (elem.Import) selectedMeshes.Add(elem.GetStoryMesh() as Finch.Geometry.Mesh);
                else unselectedMeshes.Add(elem.GetStoryMesh() as Finch.Geometry.Mesh);
            }

            // Uses the first material found for every preview mesh; only the assigned colors tell
            // selected and unselected apart.
            ElementId id = RevitHelper.FindElement(document, typeof(Autodesk.Revit.DB.Material)).Id;
            List<Autodesk.Revit.DB.Mesh> selectedRevitMeshes = RevitHelper.FinchToRevitMeshes(selectedMeshes, id);
            List<Autodesk.Revit.DB.Mesh> unselectedRevitMeshes = RevitHelper.FinchToRevitMeshes(unselectedMeshes, id);

            var meshesWithColor = new List<MeshWithColor>();
            foreach (var mesh in selectedRevitMeshes)
            {
                meshesWithColor.Add(new MeshWithColor(mesh, FinchContext3D.SelectedColor));
            }
            foreach (var mesh in unselectedRevitMeshes)
            {
                meshesWithColor.Add(new MeshWithColor(mesh, FinchContext3D.DefaultColor));
            }

            FinchContext3D.ToAddMeshes = meshesWithColor;

            FinchWindow.Instance.externalEventFinchContext3D.Raise();
            return;
        }

        /// <summary>
        /// Async void click handler. It disables the button, fills the static filters from the
        /// grid, computes the base-level offset, switches the window to the progress view,
        /// refetches the project, and raises the build event. The finally block re-enables the
        /// button on every path after the variant check.
        /// </summary>
        private async void BtnImportBIM(object sender, RoutedEventArgs e)
        {
            // Disable the button to prevent multiple clicks
            BtnBimImport.IsEnabled = false;

            // Check if a variant is selected
            if (FinchWindow.Instance.SelectedVariant == null)
            {
                MessageBox.Show("No variant selected import aborted");
                BtnBimImport.IsEnabled = true; // Re-enable locally
                return;
            }

            // Track whether the import completed successfully
            bool importSucceeded = false;

            try
            {
                FinchWindow.Instance.CloseFinchViewsInRevit();
                BuildingFilter.Clear();
                StoryFilter.Clear();

                // Reads the grid's current rows, so only the active filter type counts. In
                // Buildings mode only BuildingFilter is filled, which imports every story of the
                // ticked buildings. If no row is ticked, both filters stay empty, which
                // ShouldImport treats as "import everything".
                foreach (var item in this.dgElements.Items)
                {
                    BimImportItem bii = item as BimImportItem;
                    if (bii == null || !bii.Import) continue;
                    BuildingFilter.Add(bii.GetBuildingId());
                    if (cbSelectFilterType.SelectedValue.ToString() == "Stories")
                    {
                        StoryFilter.Add(bii.GetStoryId());
                    }
                }

                // Compute base level offset
                BaseLevelItem selectedBaseLevel = cbBaseLevel.SelectedItem as BaseLevelItem;
                // Reset on every import, so a previous run's offset never carries over when "None"
                // is chosen.
                BaseLevelElevationOffsetMm = 0;
                if (selectedBaseLevel != null && !selectedBaseLevel.IsNone)
                {
                    // Find the minimum original elevation across all stories being imported
                    double minOriginalElevation = double.MaxValue;
                    // Finds the lowest elevation of the stories that will be imported, using the z
                    // of each center polyline's first point. Example: stories at 3000 and 6000 mm
                    // with a base level at 0 mm give an offset of 0 − 3000 = −3000 mm, which moves
                    // the lowest story onto that level.
                    foreach (Story story in stories)
                    {
                        if (!ShouldImportStory(story.BuildingId, story.Id)) continue;
                        var polygon = story.CenterPolygon as Finch.Geometry.Polygon;
                        if (polygon?.Polylines == null) continue;
                        foreach (var polyline in polygon.Polylines)
                        {
                            double z = polyline.points[0][2];
                            if (z < minOriginalElevation)
                                minOriginalElevation = z;
                        }
                    }

                    // If no imported story has a center polygon, the minimum stays at MaxValue and
                    // the offset stays 0.
                    if (minOriginalElevation < double.MaxValue)
                    {
                        BaseLevelElevationOffsetMm = selectedBaseLevel.ElevationMm - minOriginalElevation;
                    }
                }

                // Must be set before InitializeProgress and the build event, because the static
                // progress helpers called during the build find this window only through this
                // reference.
                BIMImportWindow = this;

                InitializeProgress();

                FinchWindow.Instance.ToggleProgress(true, false);
                FinchWindow.Instance.UpdateStatusMessage("Loading Data");

                // First get the updated project
                var projects = await SyncHelper.FetchProjects((FinchWindow.Instance.CbOrganization.SelectedValue)?.ToString());

                // Picks the selected project out of the refreshed list by id. If it is no longer
                // listed, the existing SelectedProject is kept and the build still runs.
                var updatedProject = projects.Where(p => p.Id == FinchWindow.Instance.SelectedProject.Id)
                    .FirstOrDefault();
                if (updatedProject != null)
                {
                    FinchWindow.Instance.SelectedProject = await SyncHelper.FetchProject(updatedProject.Id);
                }
                // Raising the event only queues the Revit build. importSucceeded therefore means
                // the build was handed off, not that any elements were created.
                FinchWindow.Instance.externalEventBuild.Raise();
                importSucceeded = true;
            }
            catch (Exception ex)
            {
                // Once InitializeProgress has run, the error appears inside the progress view;
                // failures before that point fall back to a message box.
                if (ProgressScrollViewer.Visibility == System.Windows.Visibility.Visible)
                {
                    ErrorText.Text = "Error loading variant: " + ex.Message;
                    ErrorBorder.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    MessageBox.Show("Error loading variant " + ex.Message);
                }

                FinchWindow.Instance.UpdateStatusMessage("Finished");
                FinchWindow.Instance.ToggleProgress(false, false);

                // The failure event reuses the same metadata as the success event and adds the
                // exception message.
                var errorMetadata = BuildBimSuccessMetadata();
                errorMetadata["error_message"] = ex.Message;
                AnalyticsHelper.Track("download_bim_failed", errorMetadata);
            }
            finally
            {
                // Track successful download only
                if (importSucceeded)
                {
                    var successMetadata = BuildBimSuccessMetadata();
                    AnalyticsHelper.Track("download_bim_success", successMetadata);
                }

                // Always re-enable the button when the method finishes
                BtnBimImport.IsEnabled = true;
            }
        }

        /// <summary>
        /// Checks if a building should be imported based on the current filter.
        /// </summary>
        public static bool ShouldImportBuilding(string buildingId)
        {
            // Returns true for every building when the filter is empty or not yet created.
            if (BuildingFilter == null || BuildingFilter.Count == 0) return true;
            return BuildingFilter.Contains(buildingId);
        }

        /// <summary>
        /// Checks if a story should be imported based on the current filter.
        /// </summary>
        public static bool ShouldImportStory(string buildingId, string storyId)
        {
            // When a story filter exists, a story must be in it and its building must also pass
            // ShouldImportBuilding. Example: in Stories mode with only S1 of B1 ticked, the
            // filters are {B1} and {S1}, so S2 of B1 is excluded and S1 is included.
            if (StoryFilter == null || StoryFilter.Count == 0)
                return ShouldImportBuilding(buildingId);
            return StoryFilter.Contains(storyId) && ShouldImportBuilding(buildingId);
        }

        /// <summary>
        /// Builds analytic metadata for BIM download events including organization, variant, project, and building information
        /// </summary>
        private Dictionary<string, object> BuildBimSuccessMetadata()
        {
            // Any exception is logged and swallowed, so analytics never breaks the import; in that
            // case the metadata collected so far is returned.
            var metadata = new Dictionary<string, object>();
            try
            {
                if (FinchWindow.Instance == null)
                {
                    LogHelper.Debug("FinchWindow.Instance is null in BuildBimSuccessMetadata");
                    return metadata;
                }

                if (FinchWindow.Instance.SelectedVariant != null)
                {
                    metadata["variant_id"] = FinchWindow.Instance.SelectedVariant.Id;
                    metadata["variant_name"] = FinchWindow.Instance.SelectedVariant.Name;
                }
                if (FinchWindow.Instance.SelectedProject != null)
                {
                    metadata["project_id"] = FinchWindow.Instance.SelectedProject.Id;
                    metadata["project_name"] = FinchWindow.Instance.SelectedProject.Name;
                }
                if ((FinchWindow.Instance.CbOrganization.SelectedValue) != null)
                {
                    metadata["organization_id"] = FinchWindow.Instance.CbOrganization.SelectedValue.ToString();
                }

                // Add building filter information
                if (buildings != null)
                {
                    metadata["total_buildings"] = buildings.Count;

                    // Add which buildings are being imported
                    var importedBuildings = buildings.Where(b =>
                        BuildingFilter == null || BuildingFilter.Count == 0 || BuildingFilter.Contains(b.Id)
                    ).ToList();

                    metadata["imported_buildings"] = importedBuildings.Count;
                    metadata["imported_building_ids"] = importedBuildings.Select(b => b.Id).ToArray();
                    metadata["imported_building_names"] = importedBuildings.Select(b => b.Name).ToArray();
                }

                if (stories != null)
                {
                    metadata["total_stories"] = stories.Count;

                    var importedStories = stories.Where(s =>
                        ShouldImportStory(s.BuildingId, s.Id)
                    ).ToList();

                    metadata["imported_stories"] = importedStories.Count;
                }

                // Add import options
                metadata["import_furniture"] = ImportFurniture;
                metadata["create_rooms"] = CreateRooms;
                metadata["create_view_sheets"] = CreateViewSheets;
                metadata["base_level_offset_mm"] = BaseLevelElevationOffsetMm;

                if (cbSelectFilterType.SelectedValue != null)
                {
                    metadata["filter_type"] = cbSelectFilterType.SelectedValue.ToString();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Debug("Error building BIM analytics metadata: " + ex.Message);
            }
            return metadata;
        }

        /// <summary>
        /// Unless the feature is gated, collects the distinct snapped wall widths per scope, the
        /// door and window widths per definition, and the furniture used in this variant, then
        /// passes them to the modal options dialog.
        /// </summary>
        private void BtnImportOptions_Click(object sender, RoutedEventArgs e)
        {
            if (FinchWindow.enableExportOptionsCheck && !AuthHelper.HasExportOptionsAccess())
            {
                var upgradeDialog = new MessageDialogWithLink(
                    "To access this feature, please upgrade to Finch Standard. ",
                    "View pricing here",
                    "https://pricing.vendor.example/enterprise_pricing",
                    " or contact sales@vendor.example for assistance with your upgrade.",
                    "Upgrade Required")
                {
                    Owner = this
                };
                upgradeDialog.ShowDialog();

                return;
            }

            Dictionary<string, List<double>> widthsByScope = new Dictionary<string, List<double>>();

            // Groups wall segments by scope and keeps one entry per snapped width, so widths that
            // snap to the same value appear as one option.
            foreach (var ws in wallSegments)
            {
                if (!widthsByScope.ContainsKey(ws.Scope))
                {
                    widthsByScope[ws.Scope] = new List<double>();
                }

                double snappedWidth = FinchHelper.SnapWidth(ws.Geometry.Width);

                if (!widthsByScope[ws.Scope].Contains(snappedWidth))
                {
                    widthsByScope[ws.Scope].Add(snappedWidth);
                }
            }

            List<double> outerWallWidths = new List<double>();
            List<double> storyWallWidths = new List<double>();
            List<double> unitWallWidths = new List<double>();

            // The window's outer wall width is added first, then merged with the "outer" segment
            // widths. Scopes other than outer, story and unit are not passed on.
            outerWallWidths.Add(FinchHelper.SnapWidth(this.outerWallWidth));
            if (widthsByScope.ContainsKey("outer"))
            {
                outerWallWidths.AddRange(widthsByScope["outer"]);
            }
            if (widthsByScope.ContainsKey("story"))
            {
                storyWallWidths.AddRange(widthsByScope["story"]);
            }
            if (widthsByScope.ContainsKey("unit"))
            {
                unitWallWidths.AddRange(widthsByScope["unit"]);
            }

            // Distinct is needed here because the seeded outer width may equal one of the segment
            // widths; each list is then sorted ascending.
            outerWallWidths = outerWallWidths.Distinct().ToList();
            outerWallWidths.Sort();

            storyWallWidths = storyWallWidths.Distinct().ToList();
            storyWallWidths.Sort();

            unitWallWidths = unitWallWidths.Distinct().ToList();
            unitWallWidths.Sort();

            // Build door definition widths dictionary
            // Key: DefinitionId, Value: List of unique effective widths including frame
            Dictionary<string, List<double>> doorWidthsByDefinition = new Dictionary<string, List<double>>();

            if (transitions != null)
            {
                foreach (var transition in transitions)
                {
                    // Only transitions of type "door" that have a definition id are counted; each
                    // contributes its effective width once per definition.
                    if (transition.Type == "door" && !string.IsNullOrEmpty(transition.DefinitionId))
                    {
                        double effectiveWidth = DoorHelper.GetEffectiveWidth(transition);

                        if (!doorWidthsByDefinition.ContainsKey(transition.DefinitionId))
                        {
                            doorWidthsByDefinition[transition.DefinitionId] = new List<double>();
                        }

                        if (!doorWidthsByDefinition[transition.DefinitionId].Contains(effectiveWidth))
                        {
                            doorWidthsByDefinition[transition.DefinitionId].Add(effectiveWidth);
                        }
                    }
                }
            }

            // Sort the widths for each definition
            foreach (var kvp in doorWidthsByDefinition)
            {
                kvp.Value.Sort();
            }

            // Build window definition widths dictionary
            // Key: DefinitionId, Value: List of unique widths
            Dictionary<string, List<double>> windowWidthsByDefinition = new Dictionary<string, List<double>>();

            if (windowInstances != null)
            {
                foreach (var wi in windowInstances)
                {
                    if (!string.IsNullOrEmpty(wi.DefinitionId))
                    {
                        // Windows follow the same rule as doors: one entry per distinct effective
                        // width for each definition id, sorted afterwards.
                        double width = WindowHelper.GetEffectiveWidth(wi);

                        if (!windowWidthsByDefinition.ContainsKey(wi.DefinitionId))
                        {
                            windowWidthsByDefinition[wi.DefinitionId] = new List<double>();
                        }

                        if (!windowWidthsByDefinition[wi.DefinitionId].Contains(width))
                        {
                            windowWidthsByDefinition[wi.DefinitionId].Add(width);
                        }
                    }
                }
            }

            // Sort the widths for each definition
            foreach (var kvp in windowWidthsByDefinition)
            {
                kvp.Value.Sort();
            }

            // Build furniture item list from objects actually used in this variant
            var furnitureItems = new List<FurnitureItemOption>();

            // Collect PlanObjectTemplateIds referenced in this variant's PlanObjectInstances
            if (Furniture.FurnitureObjects != null && Furniture.FurnitureObjects.Count > 0)
            {
                var usedTemplateIds = new HashSet<string>();
                if (this.planObjectInstances != null && this.planObjectInstances.Count > 0)
                {
                    foreach (var poi in this.planObjectInstances)
                    {
                        if (!string.IsNullOrEmpty(poi.PlanObjectTemplateId))
                            usedTemplateIds.Add(poi.PlanObjectTemplateId);
                    }
                }

                // Find unique FurnitureObject entries for the used templates, excluding
                // "FromModel (<Group Name>)" imports (they come from the project file and
                // aren't creatable as library furniture in the export config).
                var seenNames = new HashSet<string>();
                foreach (var fObj in Furniture.FurnitureObjects)
                {
                    if (!usedTemplateIds.Contains(fObj.Id)) continue;
                    // The first object with a given name wins. The name is recorded before the
                    // FromModel check, so a skipped FromModel entry also blocks any later entry
                    // with the same name.
                    if (!seenNames.Add(fObj.Name)) continue;
                    if (FinchHelper.HasFromModelGroupTag(fObj.Tags)) continue;
                    string kind = fObj.ObjectType ?? "furniture";
                    // A null ObjectType defaults to "furniture" and null tags become an empty
                    // list. Every option is created with InvalidElementId as its element id.
                    furnitureItems.Add(new FurnitureItemOption(fObj.Name, ElementId.InvalidElementId, fObj.Name, kind, fObj.Tags ?? new List<string>()));
                }

                furnitureItems = furnitureItems.OrderBy(f => f.FurnitureName).ToList();
            }

            BimImportOptionsConfig win = new BimImportOptionsConfig(
                this.document,
                outerWallWidths, storyWallWidths, unitWallWidths,
                doorWidthsByDefinition, windowWidthsByDefinition, furnitureItems)
            {
                Owner = this,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };

            // Modal; nothing from the dialog is read back here.
            win.ShowDialog();


            return;
        }




        /// <summary>
        /// SelectedIndex is -1 while the items are being replaced, so the grid is rebuilt only for
        /// a real selection.
        /// </summary>
        private void cbSelectFilterType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbSelectFilterType.SelectedIndex == -1)
            {
                // Incomplete selection
                return;
            }

            CreateDataGrid();
            return;
        }





        /// <summary>
        /// The grid is read-only, so a click in the "Import" column flips the flag directly.
        /// Refresh redraws the rows to show the new value, and the debounce timer schedules a
        /// preview update.
        /// </summary>
        private void dgElements_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Get the DataGrid and cell that was clicked.
            var dataGrid = e.Source as DataGrid;

            if (dataGrid != null)
            {
                if ((dataGrid.CurrentCell.IsValid) && ((dataGrid.CurrentColumn.Header).ToString() == "Import"))
                {
                    BimImportItem item = dataGrid.CurrentItem as BimImportItem;
                    if (item != null)
                    {
                        item.Import = !(item.Import);
                        this.dgElements.Items.Refresh();

                        previewTimer.Stop();
                        previewTimer.Start();
                    }
                }
            }
        }

        #region Import Progress Window

        /// <summary>
        /// Step order matters: SetImportStep indexes these five steps, and ShowImportComplete
        /// treats index 3 as "Building Revit elements".
        /// </summary>
        private static ObservableCollection<ImportStep> CreateTopLevelSteps()
        {
            return new ObservableCollection<ImportStep>
            {
                new ImportStep { Name = "Clearing old data" },
                new ImportStep { Name = "Downloading data" },
                new ImportStep { Name = "Processing variant data" },
                new ImportStep { Name = "Building Revit elements" },
                new ImportStep { Name = "Finalizing" }
            };
        }

        /// <summary>
        /// Hides the selection content, shows the progress view, and resets the error, warning and
        /// close-button state left over from any earlier run.
        /// </summary>
        private void InitializeProgress()
        {
            ContentPanel.Visibility = System.Windows.Visibility.Collapsed;
            ProgressScrollViewer.Visibility = System.Windows.Visibility.Visible;

            importSteps = CreateTopLevelSteps();
            StepList.ItemsSource = importSteps;

            ImportProgressBar.Maximum = importSteps.Count;
            ImportProgressBar.Value = 0;
            ImportStatusText.Text = "Loading project data...";
            ErrorBorder.Visibility = System.Windows.Visibility.Collapsed;
            WarningBorder.Visibility = System.Windows.Visibility.Collapsed;
            WarningList.ItemsSource = null;
            BtnCloseSuccess.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Updates the step statuses so all steps before the given index are complete,
        /// the step at the given index is active, and all after are pending.
        /// </summary>
        private void UpdateStep(int stepIndex)
        {
            // Example: index 2 marks steps 0–1 Completed, step 2 InProgress and steps 3–4 Pending,
            // and sets the bar to 2 of 5. A status is assigned only when it changes.
            if (importSteps == null) return;

            for (int i = 0; i < importSteps.Count; i++)
            {
                var newStatus = i < stepIndex ? ImportStepStatus.Completed
                              : i == stepIndex ? ImportStepStatus.InProgress
                              : ImportStepStatus.Pending;
                if (importSteps[i].Status != newStatus)
                    importSteps[i].Status = newStatus;
            }

            ImportProgressBar.Value = stepIndex;
        }


        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Marks the wheel event as handled and raises a copy on the outer scroll viewer, so
        /// scrolling over the step list moves the whole progress view.
        /// </summary>
        private void StepList_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            e.Handled = true;
            var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            };
            ProgressScrollViewer.RaiseEvent(eventArg);
        }

        /// <summary>
        /// Copies the static reference into a local so a close between the null check and the call
        /// cannot null it. Invoke is synchronous, so the calling build thread waits until the UI
        /// has applied the change.
        /// </summary>
        private static void InvokeOnWindow(Action<BIMImport> action)
        {
            var win = BIMImportWindow;
            if (win == null) return;
            win.Dispatcher.Invoke(() => action(win));
        }

        internal static void SetImportStep(int stepIndex)
        {
            InvokeOnWindow(w => w.UpdateStep(stepIndex));
        }

        internal static void SetImportStatus(string text)
        {
            InvokeOnWindow(w => w.ImportStatusText.Text = text);
        }

        internal static void SetImportProgress(double value)
        {
            InvokeOnWindow(w => w.ImportProgressBar.Value = value);
        }

        /// <summary>
        /// Shows the message in the error panel and hides the progress bar.
        /// </summary>
        internal static void ShowImportError(string message)
        {
            InvokeOnWindow(w =>
            {
                w.ErrorText.Text = message;
                w.ErrorBorder.Visibility = System.Windows.Visibility.Visible;
                w.ImportProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Tells the user the import stopped, hides the progress bar and shows the close button.
        /// </summary>
        internal static void ShowImportCancelled()
        {
            InvokeOnWindow(w =>
            {
                w.ImportStatusText.Text = "Import cancelled. Fix the plans in Finch, then run the import again.";
                w.ImportProgressBar.Visibility = System.Windows.Visibility.Collapsed;
                w.BtnCloseSuccess.Visibility = System.Windows.Visibility.Visible;
            });
        }

        /// <summary>
        /// Shows the modal warning prompt for unit plans whose floor plan doesn't match the
        /// unit's outline, blocking the calling thread until the user
        /// clicks "Continue anyway" (returns true) or "Cancel import" (returns false, which
        /// should abort the import).
        /// </summary>
        /// <returns>
        /// True if the import should proceed despite the misplaced plans; false if the user
        /// cancelled so they can fix the plans first.
        /// </returns>
        internal static bool ConfirmUnfittedPlans(IReadOnlyList<UnfittedUnit> unfittedUnits)
        {
            // Returns true (proceed) without prompting when there is no window, no unfitted units,
            // a caller not on the window's UI thread, or a prompt already open.
            var win = BIMImportWindow;
            if (win == null || unfittedUnits == null || unfittedUnits.Count == 0) return true;
            if (!win.Dispatcher.CheckAccess()) return true;
            if (warningFrame != null) return true; // already showing one; avoid nesting

            warningProceed = false;
            // The frame lives in a static field so the button handlers and OnClosed can end it
            // through ReleaseWarningFrame.
            warningFrame = new DispatcherFrame();
            try
            {
                string countText = unfittedUnits.Count == 1
                    ? "1 unit has"
                    : $"{unfittedUnits.Count} units have";
                win.WarningText.Text =
                    $"{countText} a floor plan that does not match the unit shape, so their walls, doors and furniture may be misplaced. " +
                    "Open the unit in Finch and click \"Fit plan\" (or \"Unlink\", if the plan is shared by units of different shapes). " +
                    "Cancel to fix them first, or import anyway and accept the misplaced geometry.";
                win.WarningList.ItemsSource = unfittedUnits;
                win.WarningBorder.Visibility = System.Windows.Visibility.Visible;

                // Show the action buttons and bring the warning into view so they're
                // visible even when the step list is tall.
                win.WarningButtons.Visibility = System.Windows.Visibility.Visible;
                // Forces layout so the newly visible warning has a size before BringIntoView
                // scrolls it into view.
                win.WarningBorder.UpdateLayout();
                win.WarningBorder.BringIntoView();

                // A modal dispatcher frame: keeps the UI responsive (including this window's
                // own button handlers) while the import waits for the user's answer.
                Dispatcher.PushFrame(warningFrame);
            }
            finally
            {
                // Clearing the frame lets later prompts open again. The warning text and list stay
                // visible; only the buttons are hidden.
                warningFrame = null;
                win.WarningButtons.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Stays false when the frame was ended by Cancel or by closing the window.
            return warningProceed;
        }

        private void BtnWarningContinue_Click(object sender, RoutedEventArgs e)
        {
            ReleaseWarningFrame(true);
        }

        private void BtnWarningCancel_Click(object sender, RoutedEventArgs e)
        {
            ReleaseWarningFrame(false);
        }

        /// <summary>
        /// Does nothing when no prompt is open. Setting Continue to false makes the pending
        /// PushFrame return after the current dispatcher work finishes.
        /// </summary>
        private static void ReleaseWarningFrame(bool proceed)
        {
            if (warningFrame == null) return;
            warningProceed = proceed;
            warningFrame.Continue = false;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FinchHelper.OpenInBrowser(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        /// <summary>
        /// Pumps the dispatcher so pending WPF layout/render passes and delegate
        /// invocations complete before the caller continues.
        /// Only runs on the window's dispatcher thread; it inserts a message at the end
        /// of the WPF queue and pushes a frame until it's processed.
        /// </summary>
        internal static void FlushUI()
        {
            // Only acts on the window's own UI thread. The Background-priority callback runs after
            // higher-priority layout and render work, so the frame ends only once that work is
            // done.
            var win = BIMImportWindow;
            if (win == null) return;
            if (!win.Dispatcher.CheckAccess())
                return;
            var frame = new DispatcherFrame();
            win.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Replaces the step list with seven per-building steps and rescales the bar to 7, so later
        /// SetImportStep indexes refer to these sub-steps. The area step's label depends on
        /// skipAreas.
        /// </summary>
        internal static void SetBuildingSubSteps(string buildingName, int buildingIndex, int buildingCount, bool skipAreas)
        {
            InvokeOnWindow(w =>
            {
                // Replace step list with building sub-steps
                string areaLabel = skipAreas ? "Skipping areas (Design Option active)" : "Creating areas";
                w.importSteps = new ObservableCollection<ImportStep>
                {
                    new ImportStep { Name = "Creating levels" },
                    new ImportStep { Name = "Creating floors" },
                    new ImportStep { Name = "Creating walls" },
                    new ImportStep { Name = "Creating views" },
                    new ImportStep { Name = "Creating units" },
                    new ImportStep { Name = "Creating rooms" },
                    new ImportStep { Name = areaLabel }
                };
                w.StepList.ItemsSource = w.importSteps;
                w.BuildingInfoText.Text = $"Building: {buildingName} ({buildingIndex} of {buildingCount})";
                w.BuildingInfoText.Visibility = System.Windows.Visibility.Visible;
                w.ImportStatusText.Text = "";
                w.ImportProgressBar.Maximum = w.importSteps.Count;
                w.ImportProgressBar.Value = 0;
            });
        }

        /// <summary>
        /// Puts back a fresh five-step list in the Pending state and resets the bar's maximum to 5;
        /// its value is left for the next SetImportStep call to set.
        /// </summary>
        internal static void RestoreTopLevelSteps()
        {
            InvokeOnWindow(w =>
            {
                w.importSteps = CreateTopLevelSteps();
                w.StepList.ItemsSource = w.importSteps;
                w.BuildingInfoText.Visibility = System.Windows.Visibility.Collapsed;
                w.ImportProgressBar.Maximum = w.importSteps.Count;
            });
        }

        /// <summary>
        /// Rebuilds the top-level list with the measured timings, nests each building and its
        /// sub-steps under step 3, fills the bar, and shows the total time and the close button.
        /// </summary>
        internal static void ShowImportComplete(ImportTimer timer)
        {
            InvokeOnWindow(w =>
            {
                long totalMs = timer.ElapsedMs;

                // Get timing data from the timer
                var mainStages = timer.GetMainStages();
                var buildingDetails = timer.GetBuildingDetails();

                // Restore original top-level steps and populate with real timings
                w.importSteps = CreateTopLevelSteps();

                // Update the first 5 steps with main stage timings
                int stepsToUpdate = Math.Min(w.importSteps.Count, mainStages.Count);
                // Only the first min(5, stage count) steps get a duration and Completed; with
                // three stages, steps 3 and 4 keep Pending even though the bar is shown full.
                for (int i = 0; i < stepsToUpdate; i++)
                {
                    w.importSteps[i].Duration = ImportTimer.FormatDuration(mainStages[i].ms);
                    w.importSteps[i].Status = ImportStepStatus.Completed;
                }

                // Update "Building Revit elements" step with child steps
                if (buildingDetails.Count > 0 && 3 < w.importSteps.Count)
                {
                    var buildingStep = w.importSteps[3];

                    // Calculate total building time
                    long totalBuildingMs = 0;
                    foreach (var building in buildingDetails)
                    {
                        totalBuildingMs += building.ms;
                    }
                    buildingStep.Duration = ImportTimer.FormatDuration(totalBuildingMs);

                    // Add each building as a child step
                    foreach (var building in buildingDetails)
                    {
                        var buildingChild = new ImportStep
                        {
                            Name = building.name,
                            Duration = ImportTimer.FormatDuration(building.ms),
                            Status = ImportStepStatus.Completed
                        };

                        // Add sub-steps for this building
                        foreach (var subStep in building.steps)
                        {
                            buildingChild.Children.Add(new ImportStep
                            {
                                Name = subStep.name,
                                Duration = ImportTimer.FormatDuration(subStep.ms),
                                Status = ImportStepStatus.Completed
                            });
                        }

                        buildingStep.Children.Add(buildingChild);
                    }
                }

                w.StepList.ItemsSource = w.importSteps;
                w.ImportProgressBar.Maximum = w.importSteps.Count;
                w.ImportProgressBar.Value = w.importSteps.Count;
                w.ImportStatusText.Text = "Import completed in " + ImportTimer.FormatDuration(totalMs);
                w.BuildingInfoText.Visibility = System.Windows.Visibility.Collapsed;
                w.BtnCloseSuccess.Visibility = System.Windows.Visibility.Visible;
            });
        }

        /// <summary>
        /// Close runs OnClosed, which releases any open prompt and clears the static window
        /// reference.
        /// </summary>
        internal static void CloseBimImportWindow()
        {
            BIMImportWindow?.Close();
        }

        #endregion
    }
}
