/*
 * Groups Revit window instances by the Finch story whose extruded exterior polygon they fall in,
 * shows one grid row per story, and uploads the windows of the checked rows into the plan
 * templates of the selected variant. The constructor builds the story solids and the grid, and
 * selecting rows selects the matching Revit elements. The upload button fetches the variant's
 * stories and plan templates, converts each window into its story's local coordinates, and
 * replaces or appends template windows before sending the update. Completion comes through a
 * callback registered with WebSocketHelper under the returned action id, while a one-shot timer
 * reports a timeout; closing the dialog stops both.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Timer = System.Timers.Timer;

namespace Finch
{
    public partial class ExportStoryWindows : Window
    {
        private Document Doc { get; set; }
        /// <summary>
        /// Window instances to classify; only those with a point location end up in the grid.
        /// </summary>
        private List<FamilyInstance> StoryWindows { get; set; }

        /// <summary>
        /// Stories whose exterior polygons are extruded into containment solids in CreateSolids.
        /// </summary>
        private List<Story> Stories { get; set; }
        /// <summary>
        /// Count of pending update jobs: set to 1 before each upload and decremented by
        /// WindowUploadFinished, which closes the dialog once it reaches zero or below.
        /// </summary>
        private int updateCount;
        /// <summary>
        /// Action id returned by the plan template update; kept so OnClosed can unregister the
        /// callback.
        /// </summary>
        private string ActionID { get; set; }

        public ExportStoryWindows(Document document, List<FamilyInstance> storyWindows, List<Story> stories)
        {
            // Must run before CreateDataGrid, which uses dgElements from the XAML.
            InitializeComponent();
            Doc = document;
            StoryWindows = storyWindows;
            Stories = stories;
            CreateDataGrid();
            // The timer is static and shared by every dialog instance, so each instance subscribes
            // here and detaches in OnClosed; otherwise a closed dialog would still receive
            // Elapsed.
            uploadTimer.Elapsed += UploadTimer_Elapsed;
            dgElements.SelectedCellsChanged += DgElements_SelectedCellsChanged;
        }

        /// <summary>
        /// AutoReset false makes it fire once per Start. The interval
        /// WebSocketHelper.ProcessingTimeout is read as milliseconds by System.Timers.Timer.
        /// </summary>
        private static Timer uploadTimer = new Timer(WebSocketHelper.ProcessingTimeout)
        {
            AutoReset = false
        };

        /// <summary>
        /// Raised on a pool thread because the timer has no SynchronizingObject, so UI changes go
        /// through Dispatcher.Invoke. It re-enables the button so the user can retry, but leaves
        /// the callback registered, so a later completion can still close the dialog.
        /// </summary>
        private void UploadTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            string errorMessage = "Computing took too long." + Environment.NewLine + " Try again later.";
            LogHelper.CaptureError("ProcessingCompleteTimeOut " + errorMessage);
            AnalyticsHelper.Track("story_window_upload_timeout");

            Dispatcher.Invoke(() =>
            {
                BtnUploadStoryWindows.IsEnabled = true;
                lblStatusMessage.Content = "Upload timed out";
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // ActionID is set only once an upload has returned an id, so nothing is unregistered
            // if no upload happened.
            if (!string.IsNullOrEmpty(ActionID))
            {
                WebSocketHelper.UnregisterCallback(ActionID);
            }
            uploadTimer.Stop();
            uploadTimer.Elapsed -= UploadTimer_Elapsed;
            dgElements.SelectedCellsChanged -= DgElements_SelectedCellsChanged;

            base.OnClosed(e);
        }

        private void DgElements_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Every row is a StoryWindowsItem because CreateDataGrid builds ItemsSource only from
            // that type.
            var selectedItems = dgElements.SelectedItems.Cast<StoryWindowsItem>().ToList();

            // With no rows selected the Revit selection is left as it was rather than cleared.
            if (selectedItems != null && selectedItems.Count > 0)
            {
                var uidoc = new UIDocument(Doc);
                var revitElementsIds = new List<ElementId>();

                foreach (var item in selectedItems)
                {
                    revitElementsIds.AddRange(item.GetElements());
                }

                // Replaces the whole Revit selection with the windows of all selected rows.
                uidoc.Selection.SetElementIds(revitElementsIds);
            }
        }

        private void CreateDataGrid()
        {
            try
            {
                dgElements.Columns.Clear();

                Dictionary<string, StoryWindowsItem> storyWindows = new Dictionary<string, StoryWindowsItem>();
                // Maps each story SubId to its extruded solids; every window below is tested
                // against these.
                var storyContainers = CreateSolids();

                foreach (FamilyInstance window in StoryWindows)
                {
                    // Windows whose Location is not a single point get no row.
                    if (window.Location is LocationPoint locationPoint)
                    {
                        XYZ windowLocation = locationPoint.Point;

                        // An empty story id means no solid contained the point; the returned
                        // height ends up as the row's RevitFinchHeightDifference.
                        var (storyId, closestHeight) = GeometryHelper.FindStoryIdWithSolidIntersection(Doc, windowLocation, storyContainers);

                        bool validStory = true;
                        // Unmatched windows are collected under a single placeholder row marked
                        // invalid, which can never be checked for upload.
                        if (storyId == "")
                        {
                            storyId = "no Finch level assigned";
                            validStory = false;
                        }

                        // Add new story if needed
                        if (!storyWindows.ContainsKey(storyId))
                        {
                            // The first window seen for a story fixes the row's validity and
                            // height; later windows in that story only add to it.
                            storyWindows.Add(storyId, new StoryWindowsItem(storyId, validStory, closestHeight));
                        }

                        // create window 
                        XYZ windowPosition = windowLocation;
                        // Non-wall hosts keep the insertion point unchanged.
                        if (window.Host is Autodesk.Revit.DB.Wall wall)
                        {
                            // place window on outside surface of wall
                            double halfWallWidthFt = wall.Width / 2.0;
                            // FacingOrientation points outward, so adding half the wall width
                            // along it moves the point onto the outer face; e.g. a 0.8 ft wall
                            // shifts the point 0.4 ft.
                            windowPosition = windowLocation + window.FacingOrientation * halfWallWidthFt;
                        }
                        // Converts the Revit point into Finch's array form; this is a world
                        // position, later made story-local during upload.
                        double[] position = GeometryHelper.ToFinchGeometry(windowPosition, true);

                        // Convert Revit facing orientation to Finch direction
                        // For wall-hosted windows, FacingOrientation points outward from wall
                        XYZ facing = window.FacingOrientation;

                        double[] direction;
                        // Uses only the horizontal part of the facing vector and rescales it to
                        // unit length, e.g. facing (0.6, 0, 0.8) gives magnitude 0.6 and direction
                        // (1, 0, 0).
                        double magnitude = Math.Sqrt(facing.X * facing.X + facing.Y * facing.Y);
                        if (magnitude > 1e-10)
                        {
                            direction = new double[] {
                                facing.X / magnitude,
                                facing.Y / magnitude,
                                0.0
                            };
                        }
                        else
                        {
                            // A facing that is vertical or nearly so cannot be normalised in plan,
                            // so its almost-zero X and Y are kept as they are.
                            direction = new double[] { facing.X, facing.Y, 0.0 };
                        }

                        double scale = PlanTemplateBuilder.CalculateWindowScale(window);

                        // Each build of the grid gives every window a new GUID; the upload copies
                        // this Id unchanged.
                        WindowUpload windowUpload = new WindowUpload()
                        {
                            Type = "window",
                            DefinitionId = "standard",
                            Id = Guid.NewGuid().ToString(),
                            Location = position,
                            Direction = direction,
                            Scale = scale
                        };
                        // Window data and Revit element ids are added in step, so a row can both
                        // upload its windows and select its elements.
                        storyWindows[storyId].AddWindow(windowUpload);
                        storyWindows[storyId].AddElementId(window.Id);
                    }
                }

                // Update DataGrid
                var values = new List<StoryWindowsItem>();

                foreach (var entry in storyWindows)
                {
                    // Leaves out any story entry that has no windows.
                    if (entry.Value.WindowCount > 0)
                    {
                        values.Add(entry.Value);
                    }
                }

                // ItemsSource is assigned only after every window has been processed, so an
                // exception earlier leaves the grid without these rows.
                dgElements.ItemsSource = values;
            }
            catch (Exception ex)
            {
                // Errors are reported here rather than thrown out of the constructor, so the
                // dialog still opens.
                LogHelper.CaptureException(ex);
                MessageBox.Show(
                    "Failed to process story window data. The dialog may show incomplete results.\n\n" + ex.Message,
                    "Finch - Story Window Export Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }

        /// <summary>
        /// Extrude all exterior polygons to try if one Solid is clicked inside the storey extrusion
        /// Creating one extrusion solid per polygon (instead of merging), so that
        /// an intersection with empty space between disjoint polygons is not mistaken as an intersection with geometry
        /// </summary>
        private Dictionary<string, List<Solid>> CreateSolids()
        {
            // Stories sharing a SubId add their solids to the same list.
            Dictionary<string, List<Solid>> storyContainers = new Dictionary<string, List<Solid>>();

            foreach (Story story in Stories)
            {
                // Stories with no polygon data get no solid, so no window can be matched to them.
                if (story.ExteriorPolygon == null || story.ExteriorPolygon.Polylines == null)
                {
                    LogHelper.Debug($"Story {story.SubId}: skipping - no exterior polygon data");
                    continue;
                }

                try
                {
                    List<List<Curve>> revitReferencePlanePolygons = RevitHelper.FinchPolygonToListRevitCurves(story.ExteriorPolygon);

                    var curveLoops = new List<CurveLoop>();
                    foreach (List<Curve> curves in revitReferencePlanePolygons)
                    {
                        // Fewer than three curves cannot enclose an area.
                        if (curves.Count < 3)
                        {
                            LogHelper.Debug($"Story {story.SubId}: skipping curve loop with {curves.Count} curves (need >= 3)");
                            continue;
                        }
                        try
                        {
                            // CurveLoop.Create throws Revit's ArgumentException for curves that do
                            // not join; the catch below skips only that loop.
                            CurveLoop curveLoop = CurveLoop.Create(curves);
                            // An open loop cannot be used as an extrusion profile.
                            if (curveLoop.IsOpen())
                            {
                                LogHelper.Debug($"Story {story.SubId}: skipping open curve loop");
                                continue;
                            }
                            curveLoops.Add(curveLoop);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                        {
                            LogHelper.Debug($"Story {story.SubId}: skipping invalid curve loop ({ex.Message})");
                        }
                    }

                    if (curveLoops.Count == 0)
                    {
                        LogHelper.Debug($"Story {story.SubId}: skipping - no valid curve loops");
                        continue;
                    }

                    // Extrudes the story's valid loops together, one unit (Revit internal feet) up
                    // along Z from the plane of the curves.
                    Solid storySolid = GeometryCreationUtilities.CreateExtrusionGeometry(curveLoops, XYZ.BasisZ, 1);

                    if (!storyContainers.TryGetValue(story.SubId, out List<Solid> solids))
                    {
                        solids = new List<Solid>();
                        storyContainers[story.SubId] = solids;
                    }

                    solids.Add(storySolid);
                }
                catch (Exception ex)
                {
                    // Any other failure drops this story only; the remaining stories are still
                    // processed.
                    LogHelper.Debug($"Story {story.SubId}: skipping - geometry creation failed: {ex.Message}");
                    LogHelper.CaptureException(ex);
                }
            }

            return storyContainers;
        }

        private async void BtnUploadStoryWindows_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the async upload runs and is re-enabled on every
            // early exit, failure or timeout.
            BtnUploadStoryWindows.IsEnabled = false;
            if (FinchWindow.Instance.SelectedVariant == null)
            {
                MessageBox.Show("No variant selected, upload aborted.");
                BtnUploadStoryWindows.IsEnabled = true;
                return;
            }

            string variantId = FinchWindow.Instance.SelectedVariant.Id;
            lblStatusMessage.Content = "Fetching variant data...";

            try
            {
                // Fetch variant manifest
                var manifest = await SyncHelper.FetchManifestData(variantId);
                if (manifest == null)
                {
                    MessageBox.Show("Failed to fetch manifest data.");
                    BtnUploadStoryWindows.IsEnabled = true;
                    return;
                }

                // Manifest entries are matched by exact path; missing either one aborts the
                // upload.
                var storyInfo = manifest.Find(p => p.Path == "outputs/stories");
                var ptInfo = manifest.Find(p => p.Path == "inputs/plan_templates");
                if (storyInfo == null || ptInfo == null)
                {
                    MessageBox.Show("Could not find stories or plan templates in variant data.");
                    BtnUploadStoryWindows.IsEnabled = true;
                    return;
                }

                // Fetch both datasets in parallel
                var storiesTask = SyncHelper.FetchVariantDataFromUrl(storyInfo.Url);
                var ptTask = SyncHelper.FetchVariantDataFromUrl(ptInfo.Url);
                // Both downloads run at once; if either throws, WhenAll rethrows and control goes
                // to the catch block.
                await Task.WhenAll(storiesTask, ptTask);

                // Build story ID → Story map
                var fetchedStories = storiesTask.Result?.Value as List<Story> ?? new List<Story>();
                var fetchedPlanTemplates = ptTask.Result?.Value as List<PlanTemplate> ?? new List<PlanTemplate>();

                var storyLookup = new Dictionary<string, Story>();
                foreach (var s in fetchedStories)
                {
                    // Entries with empty ids are ignored, and on duplicate ids the first one wins.
                    if (!string.IsNullOrEmpty(s.SubId) && !storyLookup.ContainsKey(s.SubId))
                        storyLookup[s.SubId] = s;
                }

                var planTemplateLookup = new Dictionary<string, PlanTemplate>();
                foreach (var pt in fetchedPlanTemplates)
                {
                    if (!string.IsNullOrEmpty(pt.Id) && !planTemplateLookup.ContainsKey(pt.Id))
                        planTemplateLookup[pt.Id] = pt;
                }

                // Collect checked windows from DataGrid, converted to local coordinates
                var checkedItems = dgElements.Items.Cast<StoryWindowsItem>().Where(x => x.Upload).ToList();
                var localWindowsByPlanTemplateId = new Dictionary<string, List<WindowUpload>>();

                foreach (var item in checkedItems)
                {
                    // Find story for this item
                    if (!storyLookup.TryGetValue(item.StoryId, out var story) || string.IsNullOrEmpty(story.PlanTemplateId))
                    {
                        LogHelper.Debug($"Story {item.StoryId}: no matching story with planTemplateId found, skipping windows");
                        continue;
                    }

                    string ptId = story.PlanTemplateId;

                    // Compute inverse transform to convert world → unit-local coords
                    double[] inverseTransform = null;
                    // GlobalTransform is used only as a 16-value 4x4 matrix; if Invert4x4 returns
                    // null, the windows keep world coordinates just as when the matrix is missing.
                    if (story.GlobalTransform != null && story.GlobalTransform.Length == 16)
                    {
                        inverseTransform = GeometryHelper.Invert4x4(story.GlobalTransform);
                    }
                    if (inverseTransform == null)
                    {
                        LogHelper.Debug($"Story {item.StoryId}: GlobalTransform missing or invalid, using world coordinates");
                    }

                    // Stories sharing a plan template put their windows into one list for that
                    // template.
                    if (!localWindowsByPlanTemplateId.ContainsKey(ptId))
                        localWindowsByPlanTemplateId[ptId] = new List<WindowUpload>();

                    foreach (var window in item.GetWindows())
                    {
                        // Points and directions are transformed separately, so a direction goes
                        // through ApplyInverseToDirection instead of the point mapping used for
                        // positions.
                        var localWindow = new WindowUpload
                        {
                            Type = "window",
                            DefinitionId = window.DefinitionId,
                            Id = window.Id,
                            Location = inverseTransform != null
                                ? GeometryHelper.ApplyInverseToPoint(window.Location, inverseTransform)
                                : window.Location,
                            Direction = inverseTransform != null
                                ? GeometryHelper.ApplyInverseToDirection(window.Direction, inverseTransform)
                                : window.Direction,
                            Scale = window.Scale
                        };

                        localWindowsByPlanTemplateId[ptId].Add(localWindow);
                    }
                }

                // Build plan templates to update
                var planTemplatesToUpdate = new List<PlanTemplate>();
                foreach (var kv in localWindowsByPlanTemplateId)
                {
                    if (!planTemplateLookup.TryGetValue(kv.Key, out var pt))
                    {
                        LogHelper.Debug($"PlanTemplate {kv.Key}: not found in variant data, skipping");
                        continue;
                    }

                    // if replace windows is checked, always overwrite
                    if (cbReplaceOldWindows.IsChecked == true || pt.Windows == null)
                    {
                        pt.Windows = new List<WindowUpload>();
                    }

                    pt.Windows.AddRange(kv.Value);
                    planTemplatesToUpdate.Add(pt);
                }

                // Happens when no checked row maps to a story with a known plan template.
                if (planTemplatesToUpdate.Count == 0)
                {
                    MessageBox.Show("No windows could be mapped to plan templates. Check that units exist for the selected stories.");
                    BtnUploadStoryWindows.IsEnabled = true;
                    return;
                }

                lblStatusMessage.Content = "Uploading windows...";

                // setup upload timer
                updateCount = 1;
                // Stopping first restarts the full interval if the timer is still running from an
                // earlier attempt; the timeout covers the request and the processing that follows.
                uploadTimer.Stop();
                uploadTimer.Start();

                ActionID = await SyncHelper.UpdatePlanTemplates(variantId, planTemplatesToUpdate);
                if (!string.IsNullOrEmpty(ActionID))
                {
                    // The result arrives later through WindowUploadFinished, keyed by this action
                    // id.
                    WebSocketHelper.RegisterCallBack(ActionID, WindowUploadFinished);
                }
                else
                {
                    // Without an action id no callback can arrive, so the timeout is cancelled and
                    // the user can retry right away.
                    uploadTimer.Stop();
                    lblStatusMessage.Content = "Upload failed - no action ID returned";
                    BtnUploadStoryWindows.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // Reached by failures in any fetch, transform or update call; the error is logged
                // and shown, and the button comes back.
                LogHelper.CaptureException(ex);
                MessageBox.Show(
                    "Window upload failed: " + ex.Message,
                    "Finch - Story Window Export Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                BtnUploadStoryWindows.IsEnabled = true;
            }
        }

        private void WindowUploadFinished(string actionId, WebSocketHelper.JobStatus status)
        {
            // The timer is stopped for every status, so a late timeout message does not follow a
            // reported result.
            uploadTimer.Stop();

            if (status == WebSocketHelper.JobStatus.Completed)
            {

                // Interlocked keeps the decrement atomic in case callbacks arrive on different
                // threads; its int result is widened to long.
                long count = Interlocked.Decrement(ref updateCount);

                if (count <= 0)
                {
                    // Reports on the main window, then closes this dialog on the UI thread, and
                    // OnClosed unregisters the callback.
                    FinchWindow.Instance.UpdateStatusMessage("Story Windows uploaded");
                    Dispatcher.Invoke(() =>
                    {
                        Close();
                    });
                }
            }
            else if (status == WebSocketHelper.JobStatus.Failed)
            {
                // The counter drops to zero here too; a new upload resets it to 1 before sending.
                Interlocked.Decrement(ref updateCount);
                LogHelper.CaptureError("Story window upload failed for actionId: " + actionId);
                AnalyticsHelper.Track("story_window_upload_failed");
                FinchWindow.Instance.UpdateStatusMessage("Story Window upload failed");

                // Statuses other than Completed or Failed only stop the timer and change nothing
                // else.
                Dispatcher.Invoke(() =>
                {
                    BtnUploadStoryWindows.IsEnabled = true;
                    lblStatusMessage.Content = "Upload failed";
                });
            }
        }

    }

    /// <summary>
    /// Grid row for one story: its windows ready for upload, the Revit ids of the same windows, the
    /// height from classification, and an upload flag that can only be true for a valid story.
    /// </summary>
    internal class StoryWindowsItem
    {
        /// <summary>
        /// Filled in step with Windows; used to select the row's Revit elements.
        /// </summary>
        private readonly List<ElementId> Elements;
        public string StoryId { get; private set; }
        private List<WindowUpload> Windows { get; set; }
        private bool IsValid { get; set; }
        public bool Upload
        {
            get
            {
                // An invalid row always reads false, whatever was set before.
                if (!IsValid) return false;
                return ShouldUpload;
            }
            set
            {
                // Setting an invalid row is ignored and its flag forced to false, so the checkbox
                // cannot turn it on.
                if (!IsValid)
                {
                    ShouldUpload = false;
                    return;
                }
                ShouldUpload = value;
            }
        }

        private bool ShouldUpload { get; set; }
        /// <summary>
        /// Used to hide stories without windows in the grid.
        /// </summary>
        public int WindowCount
        {
            get { return Windows.Count; }
        }

        public double RevitFinchHeightDifference { get; private set; }

        public StoryWindowsItem(string storyId, bool valid, double closestHeight)
        {
            StoryId = storyId;
            RevitFinchHeightDifference = closestHeight;
            Windows = new List<WindowUpload>();
            Elements = new List<ElementId>();
            IsValid = valid;
            // Valid stories start checked, invalid ones unchecked.
            Upload = IsValid;
        }

        public List<WindowUpload> GetWindows()
        {
            // Returns the list itself rather than a copy, so changes made by a caller affect this
            // row.
            return Windows;
        }

        public List<ElementId> GetElements()
        {
            return Elements;
        }

        public void AddWindow(WindowUpload window)
        {
            Windows.Add(window);
        }

        public void AddElementId(ElementId elementId)
        {
            Elements.Add(elementId);
        }
    }
}
