/*
 * A WPF dialog that sorts Revit walls into rows by the Finch story id that
 * GeometryHelper.FindStoryIdWithSolidIntersection reports for each wall's start point, tested
 * against solids extruded from every story's exterior polygon, then uploads the checked rows to
 * the selected variant. The constructor builds the grid once. Each wall's location curve becomes
 * wall guide segments: a line gives one segment and any other curve is tessellated, and every
 * segment carries the wall width in millimetres. Walls whose two endpoints resolve to different
 * stories are selected in Revit and reported. Upload can first remove the existing story plans of
 * the checked stories, then sends one request per row; the shared updateCount counter is lowered
 * by websocket callbacks, and the dialog closes when a completed job brings it to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;

using static Finch.SyncHelper;

namespace Finch
{
    public partial class ExportStoryWalls : Window
    {

        /// <summary>
        /// Used to drive the Revit selection and passed to every story lookup.
        /// </summary>
        private Document Doc { get; set; }
        /// <summary>
        /// Only walls with a LocationCurve contribute rows; others are skipped silently.
        /// </summary>
        private List<Autodesk.Revit.DB.Wall> StoryWalls { get; set; }
        /// <summary>
        /// The source of the exterior polygons that CreateSolids extrudes for the endpoint tests.
        /// </summary>
        private List<Story> Stories { get; set; }

        /// <summary>
        /// Jobs still pending for the current upload; it is set before any callback is registered
        /// and decremented with Interlocked because WallUploadFinished reaches the UI through the
        /// Dispatcher.
        /// </summary>
        private int updateCount;

        public ExportStoryWalls(Document document, List<Autodesk.Revit.DB.Wall> storyWalls, List<Story> stories)
        {
            InitializeComponent();
            Doc = document;
            StoryWalls = storyWalls;
            Stories = stories;
            // Must run after the three properties are assigned, since it reads all of them.
            this.CreateDataGrid();
            this.dgElements.SelectedCellsChanged += DgElements_SelectedCellsChanged;
        }

        private void DgElements_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            // ToList never returns null, so the Count test decides; with no rows selected the
            // Revit selection is left as it was instead of being cleared.
            var selected = dgElements.SelectedItems.Cast<StoryWallsItem>().ToList();
            if (selected != null && selected.Count > 0)
            {
                UIDocument uiDoc = new UIDocument(Doc);
                List<ElementId> elementIds = new List<ElementId>();
                foreach (StoryWallsItem selectedItem in selected)
                {
                    // Rows from several stories merge into one Revit selection.
                    elementIds.AddRange(selectedItem.GetElements());
                }
                uiDoc.Selection.SetElementIds(elementIds);
            }
        }

        private void CreateDataGrid()
        {
            try
            {
            dgElements.Columns.Clear();

            // Group story walls by floor level
            var wallListPerFloorId = new Dictionary<string, StoryWallsItem>();
            // Built once and reused for every endpoint lookup; stories that failed to produce
            // geometry are absent, so points inside them resolve to no story.
            var solids = CreateSolids();
            List<ElementId> mismatchedStoryWalls = new List<ElementId>();

            foreach (var wall in StoryWalls)
            {
                // A wall without a curve location gets no row and no mismatch check.
                if (!(wall.Location is LocationCurve locationCurve))
                {
                    continue;
                }

                // Compute per-endpoint Finch story ids so we can flag walls whose
                // endpoints land on different floor levels.
                var startPoint = locationCurve.Curve.GetEndPoint(startOrEnd: 0);
                // The start point alone decides the row; the height returned with it becomes the
                // row's RevitFinchHeightDifference when the row is created.
                var startMatch = GeometryHelper.FindStoryIdWithSolidIntersection(Doc, startPoint, solids);
                var storyId = startMatch.storyId;
                var closestStartWallHeight = startMatch.height;

                var endPoint = locationCurve.Curve.GetEndPoint(startOrEnd: 1);
                var endMatch = GeometryHelper.FindStoryIdWithSolidIntersection(Doc, endPoint, solids);
                var endStoryId = endMatch.storyId;

                // Flagged only when the end point found a story. Example: start in A and end in B
                // is flagged and grouped under A. Start in A with no story at the end is not
                // flagged. No story at the start with B at the end is flagged.
                if (storyId != endStoryId && endStoryId != "")
                {
                    mismatchedStoryWalls.Add(wall.Id);
                }

                bool validLevel = true;
                // Walls whose start hits no story share one placeholder row built as invalid, so
                // that row can never be checked for upload.
                if (storyId == "")
                {
                    storyId = "no Finch level assigned";
                    validLevel = false;
                }

                // The first wall of a story creates its row, so the row's height comes from that
                // wall's start match; later walls of the same story leave it unchanged.
                if (!wallListPerFloorId.ContainsKey(storyId))
                {
                    wallListPerFloorId.Add(storyId, new StoryWallsItem(storyId, validLevel, closestStartWallHeight));
                }

                // Convert wall geometry to Finch coordinates and create wall guide segments
                if (wall.Location is LocationCurve wallLocationCurve)
                {
                    // A straight wall yields exactly one segment from its two endpoints.
                    if (wallLocationCurve.Curve is Line line)
                    {
                        var point1 = line.GetEndPoint(0);
                        var point2 = line.GetEndPoint(1);

                        var finchPoint1 = GeometryHelper.ToFinchGeometry(point1);
                        var finchPoint2 = GeometryHelper.ToFinchGeometry(point2);

                        // Revit reports width in internal feet; it is converted to millimetres for
                        // the segment geometry.
                        var wallGuide = new WallGuideSegment
                        {
                            LineSegment = new LineSegment(finchPoint1, finchPoint2),
                            Geometry = new GeometryType
                            {
                                Type = "simple",
                                Width = RevitHelper.FeetToMm(wall.Width),
                            }
                        };
                        // The element id is added once per segment, not once per wall.
                        wallListPerFloorId[storyId].AddElementId(wall.Id);
                        wallListPerFloorId[storyId].AddWallGuide(wallGuide);
                    }
                    else
                    {
                        // Tessellate gives a polyline approximation; n vertices produce n−1
                        // segments. Example: an arc tessellated into 5 points adds 4 segments and
                        // 4 copies of the wall's id.
                        var vertices = wallLocationCurve.Curve.Tessellate();
                        for (int i = 0; i < vertices.Count - 1; i++)
                        {
                            var point1 = vertices[i];
                            var point2 = vertices[i + 1];

                            var finchPoint1 = GeometryHelper.ToFinchGeometry(point1);
                            var finchPoint2 = GeometryHelper.ToFinchGeometry(point2);

                            var wallGuide = new WallGuideSegment
                            {
                                LineSegment = new LineSegment(finchPoint1, finchPoint2),
                                Geometry = new GeometryType
                                {
                                    Type = "simple",
                                    Width = RevitHelper.FeetToMm(wall.Width),
                                }
                            };
                            wallListPerFloorId[storyId].AddElementId(wall.Id);
                            wallListPerFloorId[storyId].AddWallGuide(wallGuide);
                        }
                    }

                }
            }

            // Rows that received no segments are left out of the grid.
            var result = new List<StoryWallsItem>();
            foreach (var row in wallListPerFloorId)
            {
                if (row.Value.WallCount > 0)
                {
                    result.Add(row.Value);
                }
            }

            dgElements.ItemsSource = result;

            if (mismatchedStoryWalls.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"{mismatchedStoryWalls.Count} wall(s) have different Finch story ids for start and endpoint and might not be uploaded to the correct story");
                // Selecting the mismatched walls lets the user see them behind the warning; any
                // later grid selection replaces this selection.
                new UIDocument(Doc).Selection.SetElementIds(mismatchedStoryWalls);
                MessageBox.Show(sb.ToString(), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            }
            catch (Exception ex)
            {
                // If the failure comes before ItemsSource is assigned, the grid stays empty, but
                // the dialog still opens.
                LogHelper.CaptureException(ex);
                MessageBox.Show(
                    $"Failed to process story wall data. The dialog may show incomplete results.\n\n{ex.Message}",
                    "Finch - Story Wall Export Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Maps each story SubId to a list of solids made by extruding its exterior polygon loops 1
        /// unit along +Z. Stories with missing polygon data, with no usable loop, or whose geometry
        /// throws are skipped with a debug log, so a SubId may be absent. Stories that share a
        /// SubId append to the same list.
        /// </summary>
        Dictionary<string, List<Solid>> CreateSolids()
        {
            var storyIdToSolid = new Dictionary<string, List<Solid>>();

            foreach (var story in Stories)
            {
                if (story.ExteriorPolygon == null || story.ExteriorPolygon.Polylines == null)
                {
                    LogHelper.Debug($"Story {story.SubId}: skipping - no exterior polygon data");
                    continue;
                }

                try
                {
                    var curveLoops = RevitHelper.FinchPolygonToListRevitCurves(story.ExteriorPolygon);
                    
                    var validCurveLoops = new List<CurveLoop>();
                    foreach (var curveLoop in curveLoops)
                    {
                        // Fewer than three curves cannot enclose an area, so the loop is dropped
                        // before CurveLoop.Create.
                        if (curveLoop.Count < 3)
                        {
                            LogHelper.Debug($"Story {story.SubId}: skipping curve loop with {curveLoop.Count} curves (need >= 3)");
                            continue;
                        }

                        try
                        {
                            // Revit throws ArgumentException for curves that don't join end to
                            // end; it is caught per loop, so the story's other loops still count.
                            var curveLoopToAdd = CurveLoop.Create(curveLoop);
                            if (curveLoopToAdd.IsOpen())
                            {
                                LogHelper.Debug($"Story {story.SubId}: skipping open curve loop");
                                continue;
                            }
                            validCurveLoops.Add(curveLoopToAdd);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                        {
                            LogHelper.Debug($"Story {story.SubId}: skipping invalid curve loop ({ex.Message})");
                        }
                    }

                    if (validCurveLoops.Count == 0)
                    {
                        LogHelper.Debug($"Story {story.SubId}: skipping - no valid curve loops");
                        continue;
                    }

                    // All valid loops of one story go into one extrusion, 1 foot deep in Revit
                    // internal units; if Revit rejects them, the outer catch skips only this
                    // story.
                    var volume = GeometryCreationUtilities.CreateExtrusionGeometry(validCurveLoops, XYZ.BasisZ, 1);
                    
                    if (!storyIdToSolid.TryGetValue(story.SubId, out var list))
                    {
                        list = new List<Solid>();
                        storyIdToSolid[story.SubId] = list;
                    }
                    list.Add(volume);
                }
                catch (Exception ex)
                {
                    LogHelper.Debug($"Story {story.SubId}: skipping - geometry creation failed: {ex.Message}");
                    LogHelper.CaptureException(ex);
                }
            }

            return storyIdToSolid;
        }

        private async void BtnUploadStoryWalls_Click(object sender, RoutedEventArgs e)
        {
            // button will be disabled after uploading
            BtnUploadStoryWalls.IsEnabled = false;

            // Returning here leaves the button disabled, so the dialog has to be reopened to
            // retry.
            if (FinchWindow.Instance.SelectedVariant == null)
            {
                MessageBox.Show("No variant selected upload aborted");
                return;
            }

            try
            {
                // IsChecked is nullable for three-state checkboxes; null is treated as unchecked.
                if (cbReplaceOldWalls.IsChecked != null)
                {
                    if (cbReplaceOldWalls.IsChecked.Value)
                    {
                        lblStatusMessage.Content = $"Removing old walls";

                        // Uses the same Upload filter as the upload list below, so only the
                        // stories about to be uploaded are removed; the invalid placeholder row
                        // never is.
                        var rows = Enumerable.Cast<StoryWallsItem>(dgElements.Items).ToList();
                        var ids = new List<string>();
                        foreach (var row in rows)
                        {
                            if (row != null && row.Upload)
                            {
                                ids.Add(row.StoryId);
                            }
                        }

                        var payload = new RemoveStoryPlansPayload
                        {
                            StoryPlans = ids
                        };

                        // Awaited, so the removal request returns before any segment upload
                        // starts.
                        await SyncHelper.RemoveStoryPlans(FinchWindow.Instance.SelectedVariant.Id, payload);
                    }
                }



                var storyWallItems = Enumerable.Cast<StoryWallsItem>(dgElements.Items).Where(x => x.Upload).ToList();
                // Set to the number of rows before any callback is registered, so an early
                // callback cannot count down from zero.
                updateCount = storyWallItems.Count();
            
                foreach (var wallItem in storyWallItems)
                {
                    // Wall Guide Segments
                    var wallGuideSegmentPayload = new WallGuideSegmentPayload
                    {
                        WallGuideSegments = wallItem.GetWallGuides().ToArray(),
                        StoryIds = new[] { wallItem.StoryId }

                    };
                    var addWallGuideAction = await SyncHelper.UploadWallGuideSegments(FinchWindow.Instance.SelectedVariant.Id, wallGuideSegmentPayload);
                    // WallUploadFinished is called with this action's id when its job status
                    // arrives.
                    WebSocketHelper.RegisterCallBack(addWallGuideAction, WallUploadFinished);
                }
            }
            catch (Exception ex)
            {
                // The button stays disabled, as on the early return above.
                MessageBox.Show(ex.Message, "Story Walls Upload Failed");
            }
        }




        /// <summary>
        /// Statuses other than Completed and Failed are ignored. Failed jobs also lower the counter
        /// but never close the dialog. Example: with 3 rows, 2 completions and 1 failure, the
        /// dialog closes only if a completion is reported last.
        /// </summary>
        private void WallUploadFinished(string actionId, WebSocketHelper.JobStatus status)
        {
            if (status == WebSocketHelper.JobStatus.Completed)
            {
                // Interlocked makes each callback see its own remaining count. Example: 3
                // completions see 2, 1 and 0, and only the last one closes the dialog.
                var left = Interlocked.Decrement(ref updateCount);
                // The label belongs to the UI thread, so the update is marshalled through the
                // Dispatcher.
                Dispatcher.Invoke(() => { return lblStatusMessage.Content = $"{left} jobs left"; });
                if (left <= 0)
                {
                    FinchWindow.Instance.UpdateStatusMessage("Story Walls uploaded");
                    // closing the dialog must run on the UI thread.
                    Dispatcher.Invoke(() => Close());
                }
            }
            else if (status == WebSocketHelper.JobStatus.Failed)
            {
                Interlocked.Decrement(ref updateCount);
                LogHelper.CaptureError($"Story wall upload failed for actionId: {actionId}");
                AnalyticsHelper.Track("story_wall_upload_failed");
                FinchWindow.Instance.UpdateStatusMessage("Story Wall upload failed");
            }
        }
    }
}
