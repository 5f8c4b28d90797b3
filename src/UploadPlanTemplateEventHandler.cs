using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Finch.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Settings = Finch.Properties.Settings;
using View = Autodesk.Revit.DB.View;

namespace Finch
{
    public class UploadPlanTemplateEventHandler : IExternalEventHandler
    {
        // Tolerance for point-in-polygon checks (slightly expanded boundary)
        private const double BoundaryToleranceFt = 0.25; // ~7.6 cm

        // Nominal endpoint cluster radius for the boundary graph (feet).
        private const double VertexMergeTolFt = 0.5;

        // ---------- Wall classification helpers ----------

        /// <summary>
        /// Returns true if the wall's type function is Exterior. Used to
        /// style exterior walls differently from interior partitions in the
        /// preview.
        /// </summary>
        private static bool IsExteriorWall(Autodesk.Revit.DB.Wall w)
        {
            WallType wt = w.WallType;
            return wt != null && wt.Function == WallFunction.Exterior;
        }

        /// <summary>
        /// Returns Wall.Width, or 0 when the width can't be read.
        /// </summary>
        private static double SafeWallWidthFt(Autodesk.Revit.DB.Wall wall)
        {
            try { return wall.Width; }
            catch { return 0.0; }
        }

        /// <summary>
        /// Collects the walls that have a location curve and the curve elements of a group,
        /// recursing into nested groups. visitedGroups stops a group from being flattened twice
        /// when several selected groups share it.
        /// </summary>
        private static void FlattenGroupMembers(Document doc, Group group, List<Autodesk.Revit.DB.Wall> wallsOut, List<Curve> curvesOut, HashSet<ElementId> visitedGroups)
        {
            if (group == null) return;
            // Add returns false for a group already seen, which also ends any cycle of nested
            // groups.
            if (!visitedGroups.Add(group.Id)) return;
            IList<ElementId> memberIds = group.GetMemberIds();
            if (memberIds == null) return;
            foreach (ElementId id in memberIds)
            {
                Element member = doc.GetElement(id);
                if (member == null) continue;
                if (member is Autodesk.Revit.DB.Wall wall)
                {
                    // Walls without a location curve can't take part in the trace and are skipped.
                    if (wall.Location is LocationCurve locCurve)
                    {
                        wallsOut.Add(wall);
                        curvesOut.Add(locCurve.Curve);
                    }
                }
                else if (member is CurveElement ce && ce.GeometryCurve != null)
                {
                    curvesOut.Add(ce.GeometryCurve);
                }
                else if (member is Group nested)
                {
                    FlattenGroupMembers(doc, nested, wallsOut, curvesOut, visitedGroups);
                }
            }
        }

        /// <summary>
        /// Runs on Revit's thread as an external event. The steps are: pick the boundary, trace it,
        /// gather the contents, preview, ask for a name, then upload. Every early return still
        /// reaches the outer finally, which re-enables the upload UI.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                if (app.ActiveUIDocument == null)
                {
                    MessageBox.Show("No active document.", "Upload Plan Template", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Document doc = app.ActiveUIDocument.Document;
                UIDocument uiDoc = app.ActiveUIDocument;

                HashSet<ElementId> selectedWallIds = new HashSet<ElementId>();
                List<Autodesk.Revit.DB.Wall> selectedWalls = new List<Autodesk.Revit.DB.Wall>();
                List<Curve> wallCurves = new List<Curve>();

                List<Autodesk.Revit.DB.Wall> selectedLooseWalls = new List<Autodesk.Revit.DB.Wall>();
                List<Autodesk.Revit.DB.Wall> groupSelectedWalls = new List<Autodesk.Revit.DB.Wall>();

                HashSet<ElementId> visitedGroupIds = new HashSet<ElementId>();

                // Model Group category id
                ElementId modelGroupCategoryId = new ElementId(BuiltInCategory.OST_IOSModelGroups);

                // Check if user already selected model group(s) before picking—use them directly if so
                List<Group> preSelectedGroups = uiDoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id))
                    .OfType<Group>()
                    .Where(g => g.Category != null && g.Category.Id == modelGroupCategoryId)
                    .ToList();

                // When groups are preselected, picking is skipped. Their walls stay out of
                // selectedWallIds until the perimeter detection below has classified them.
                if (preSelectedGroups.Count > 0)
                {
                    FinchWindow.Instance.tbUploadPlanTemplateInfo.Text = "Using the selected model group for the plan boundary…";
                    foreach (Group grp in preSelectedGroups)
                        FlattenGroupMembers(doc, grp, groupSelectedWalls, wallCurves, visitedGroupIds);
                    LogHelper.Debug($"Upload Plan Template: {preSelectedGroups.Count} model group(s) selected, {groupSelectedWalls.Count} wall(s) flattened");
                }
                else
                {
                    // Let user select wall(s) and/or boundary-area line(s), then click Finish to use them all
                    string prompt = "Select exterior boundary walls and/or lines, then click Finish.";
                    FinchWindow.Instance.tbUploadPlanTemplateInfo.Text = prompt;
                    ICollection<Reference> refs;
                    try
                    {
                        refs = uiDoc.Selection.PickObjects(
                            ObjectType.Element,
                            new WallOrLineFilter(),
                            prompt);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        LogHelper.Debug("Upload Plan Template: Boundary selection cancelled");
                        return;
                    }
                    // An empty pick ends the command silently, with no warning.
                    if (refs == null || refs.Count == 0)
                        return;

                    foreach (Reference reference in refs)
                    {
                        Element el = doc.GetElement(reference);
                        if (el is Autodesk.Revit.DB.Wall wall)
                        {
                            if (wall.Location is LocationCurve)
                                selectedLooseWalls.Add(wall);
                        }
                        else if (el is CurveElement curveElem && curveElem.GeometryCurve != null)
                        {
                            wallCurves.Add(curveElem.GeometryCurve);
                        }
                    }
                    foreach (Autodesk.Revit.DB.Wall w in selectedLooseWalls)
                    {
                        LocationCurve loc = w.Location as LocationCurve;
                        if (loc != null)
                        {
                            selectedWallIds.Add(w.Id);
                            selectedWalls.Add(w);
                            wallCurves.Add(loc.Curve);
                        }
                    }
                }

                // Lines count toward the minimum of three, so three separator lines alone are
                // enough to continue.
                if (wallCurves.Count < 3)
                {
                    MessageBox.Show("At least 3 walls or lines are required to define a boundary (including those inside the selected model group).", "Upload Plan Template", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Compute boundary polygon from the selected wall edges, using the
                // half-width of the thickest selected or group wall as the
                // snapping scale.
                double maxHalfWidthFt = 0.0;
                foreach (Autodesk.Revit.DB.Wall w in selectedWalls.Concat(groupSelectedWalls))
                {
                    double halfWidth = SafeWallWidthFt(w) / 2.0;
                    if (halfWidth > maxHalfWidthFt) maxHalfWidthFt = halfWidth;
                }

                // Near-axis straightening is turned on only for group selections, whose wall sets
                // tend to carry small misalignments.
                List<XYZ> boundsPoints = ComputeBoundaryPolygonFromCurves(wallCurves, maxHalfWidthFt,
                    straightenNearAxisEdges: groupSelectedWalls.Count > 0);
                if (boundsPoints == null || boundsPoints.Count < 3)
                {
                    MessageBox.Show("Could not compute a boundary from the selected elements. Ensure they form a closed loop.", "Upload Plan Template", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // ---- Reconcile boundary with rooms ----
                // For model groups the wall trace is cleaned of spikes and then,
                // where rooms (or else spaces) lie inside it, replaced by the
                // outline merged from their boundaries if that outline is close
                // enough to the trace. Otherwise the cleaned trace is used.
                if (groupSelectedWalls.Count > 0)
                {
                    ElementId activeViewIdForRooms = doc.ActiveView.Id;
                    // The spike-cleaned trace is used both to look for rooms and as the fallback
                    // outline.
                    List<XYZ> traceForCheck = RemoveDegenerateSpikes(boundsPoints, maxHalfWidthFt);
                    List<SpatialElement> candidateRooms = FindRoomsWithinBounds(doc, activeViewIdForRooms, traceForCheck).Cast<SpatialElement>().ToList();
                    string spaceKind = "rooms";
                    if (candidateRooms.Count == 0)
                    {
                        // Spaces are tried only when no rooms with area are found inside the
                        // trace.
                        candidateRooms = FindSpacesWithinBounds(doc, activeViewIdForRooms, traceForCheck);
                        spaceKind = "spaces";
                    }

                    bool usedRoomBounds = false;
                    if (candidateRooms.Count > 0)
                    {
                        List<Curve> spaceBoundaryCurves = ComputeBoundaryCurvesFromSpatialElements(candidateRooms);
                        if (spaceBoundaryCurves.Count >= 3)
                        {
                            List<XYZ> roomBounds = ComputeBoundaryPolygonFromCurves(
                                spaceBoundaryCurves, maxHalfWidthFt, straightenNearAxisEdges: true);
                            if (roomBounds != null && roomBounds.Count >= 3 &&
                                RoomBoundsAcceptable(roomBounds, traceForCheck))
                            {
                                // The room-derived outline replaces the wall trace only when it
                                // matches the trace closely in area, extent and position.
                                boundsPoints = roomBounds;
                                usedRoomBounds = true;
                                LogHelper.Debug($"Upload Plan Template: refined boundary from {candidateRooms.Count} {spaceKind} " +
                                    $"({roomBounds.Count} verts) replacing wall trace ({traceForCheck.Count} verts)");
                            }
                        }
                    }
                    if (!usedRoomBounds)
                    {
                        boundsPoints = traceForCheck;
                        LogHelper.Debug($"Upload Plan Template: using cleaned wall trace ({boundsPoints.Count} verts)");
                    }
                }

                // ---- Detect perimeter walls among group members ----
                // A group wall counts as a boundary wall when its centerline
                // lies on the computed boundary.
                if (groupSelectedWalls.Count > 0)
                {
                    // Wall classification uses the final boundary, which is either the room
                    // outline or the cleaned trace. Only walls found on it get their openings
                    // shifted and the outline inset.
                    foreach (Autodesk.Revit.DB.Wall w in groupSelectedWalls)
                    {
                        if (selectedWallIds.Contains(w.Id)) continue;
                        LocationCurve wLoc = w.Location as LocationCurve;
                        if (wLoc == null) continue;
                        if (IsWallOnBoundary(wLoc.Curve, boundsPoints, SafeWallWidthFt(w)))
                        {
                            selectedWallIds.Add(w.Id);
                            selectedWalls.Add(w);
                        }
                    }
                    LogHelper.Debug($"Upload Plan Template: {groupSelectedWalls.Count} group wall(s), {selectedWalls.Count} classified perimeter");
                }

                // ---- Boundary inset ----
                // The computed boundary sits on the centerlines of the boundary
                // walls. Each edge is shifted inward by half the width of its
                // nearest boundary wall for the uploaded outline.
                List<XYZ> uploadBounds = selectedWalls.Count > 0
                    ? InsetBoundaryPolygon(boundsPoints, selectedWalls)
                    : boundsPoints;

                ElementId activeViewId = doc.ActiveView.Id;

                // ---- Elements inside the boundary ----
                // Walls: any wall other than the boundary walls whose curve
                // touches the inside of the bounds.
                List<Autodesk.Revit.DB.Wall> wallsInBounds = FindWallsWithinBounds(doc, activeViewId, boundsPoints, selectedWallIds);

                // Doors: every door whose placement point is inside the bounds,
                // plus doors hosted on the boundary walls.
                List<FamilyInstance> allDoorsInBounds = FindDoorsWithinBounds(doc, activeViewId, boundsPoints);
                List<FamilyInstance> boundaryDoorInBounds = FindWallHostedInstances(doc, selectedWallIds, allDoorsInBounds,
                    new BuiltInCategory[] { BuiltInCategory.OST_Doors }, skipNested: false, boundsPoints: boundsPoints);
                List<FamilyInstance> allDoors = allDoorsInBounds.Concat(boundaryDoorInBounds).ToList();
                if (boundaryDoorInBounds.Count > 0)
                    LogHelper.Debug($"Upload Plan Template: {boundaryDoorInBounds.Count} boundary wall door(s) added");

                // Windows: same approach as doors.
                List<FamilyInstance> allWindowsInBounds = FindWindowsWithinBounds(doc, activeViewId, boundsPoints);
                List<FamilyInstance> boundaryWindowInBounds = FindWallHostedInstances(doc, selectedWallIds, allWindowsInBounds,
                    new BuiltInCategory[] { BuiltInCategory.OST_Windows }, skipNested: false, boundsPoints: boundsPoints);
                List<FamilyInstance> allWindows = allWindowsInBounds.Concat(boundaryWindowInBounds).ToList();
                if (boundaryWindowInBounds.Count > 0)
                    LogHelper.Debug($"Upload Plan Template: {boundaryWindowInBounds.Count} boundary wall window(s) added");

                // Furniture / model families in bounds (the FurnitureCategories),
                // plus those hosted on the boundary walls.
                List<FurnitureItemObject> furnitureItems = new List<FurnitureItemObject>();
                List<FamilyInstance> furnitureInBounds = FindFurnitureWithinBounds(doc, activeViewId, boundsPoints);
                List<FamilyInstance> wallHostedInBounds = FindWallHostedInstances(doc, selectedWallIds, furnitureInBounds, RevitHelper.FurnitureCategories, skipNested: true, boundsPoints: boundsPoints);
                furnitureInBounds.AddRange(wallHostedInBounds);
                if (wallHostedInBounds.Count > 0)
                {
                    LogHelper.Debug($"Upload Plan Template: {wallHostedInBounds.Count} boundary wall furniture item(s) added");
                }
                List<FamilyInstance> furnitureInstances = new List<FamilyInstance>();
                List<Group> furnitureGroups = new List<Group>();
                Options furnitureGeomOptions = FurnitureExport.CreateFurnitureGeometryOptions(doc);
                HashSet<ElementId> processedFurnitureGroupTypeIds = new HashSet<ElementId>();
                IReadOnlyList<string> baseInnerSubcats = Array.Empty<string>();
                IReadOnlyList<string> baseOuterSubcats = Array.Empty<string>();
                // Members of the model groups picked as the boundary are treated
                // as loose instances rather than extracted as a group.
                HashSet<ElementId> preSelectedGroupIds = new HashSet<ElementId>(preSelectedGroups.Select(g => g.Id));

                if (furnitureInBounds.Count > 0)
                {
                    // Split furniture into loose instances and the groups that
                    // hold the rest; groups are extracted once per group type.
                    List<FamilyInstance> looseInstances = new List<FamilyInstance>();
                    HashSet<ElementId> groupedIds = new HashSet<ElementId>();
                    foreach (FamilyInstance fi in furnitureInBounds)
                    {
                        // Instances in any other group are collected by group id, and that group
                        // is extracted as a whole.
                        if (fi.GroupId != ElementId.InvalidElementId
                            && !preSelectedGroupIds.Contains(fi.GroupId))
                            groupedIds.Add(fi.GroupId);
                        else
                            looseInstances.Add(fi);
                    }
                    furnitureInstances = looseInstances;
                    // Initial pass uses empty inner/outer subcategory lists;
                    // the dialog's choice can trigger a re-extraction below.
                    try
                    {
                        if (looseInstances.Count > 0)
                        {
                            furnitureItems = FurnitureExport.ExtractFurnitureGeometryFromInstances(doc, looseInstances, null, baseInnerSubcats, baseOuterSubcats);
                        }
                        if (groupedIds.Count > 0)
                        {
                            ProcessGroupGeometry(doc, groupedIds, furnitureGeomOptions, processedFurnitureGroupTypeIds, furnitureGroups, furnitureItems, baseInnerSubcats, baseOuterSubcats);
                        }
                    }
                    catch (ViewValidationException vex)
                    {
                        LogHelper.Debug("Upload Plan Template: Skipping furniture extraction (view not suitable): " + vex.Message);
                    }
                }

                // ---- DWG / Import files ----
                // Import instances whose bounding-box center lies inside the
                // bounds are extracted as objects too, loose or per group.
                List<ImportInstance> importsInBounds = FindImportInstancesWithinBounds(doc, activeViewId, boundsPoints);
                if (importsInBounds.Count > 0)
                {
                    List<ImportInstance> ungroupedImports = new List<ImportInstance>();
                    HashSet<ElementId> importGroupIds = new HashSet<ElementId>();
                    foreach (ImportInstance imp in importsInBounds)
                    {
                        if (imp.GroupId != ElementId.InvalidElementId && !preSelectedGroupIds.Contains(imp.GroupId))
                            importGroupIds.Add(imp.GroupId);
                        else
                            ungroupedImports.Add(imp);
                    }
                    try
                    {
                        if (ungroupedImports.Count > 0)
                        {
                            List<FurnitureItemObject> fromImports = FurnitureExport.ExtractFurnitureGeometryFromImportInstances(doc, ungroupedImports, null);
                            furnitureItems.AddRange(fromImports);
                            LogHelper.Debug($"Upload Plan Template: Extracted {fromImports.Count} furniture item(s) from {ungroupedImports.Count} ungrouped DWG import instance(s)");
                        }
                        if (importGroupIds.Count > 0)
                        {
                            ProcessGroupGeometry(doc, importGroupIds, furnitureGeomOptions, processedFurnitureGroupTypeIds, furnitureGroups, furnitureItems, baseInnerSubcats, baseOuterSubcats);
                            LogHelper.Debug($"Upload Plan Template: Extracted group geometry from {importGroupIds.Count} group(s) containing DWG import instances");
                        }
                    }
                    catch (Exception impEx)
                    {
                        LogHelper.CaptureException(impEx);
                        LogHelper.Debug("Upload Plan Template: Skipping import instance extraction: " + impEx.Message);
                    }
                }

                LogHelper.Debug($"Upload Plan Template: Found {wallsInBounds.Count} walls, {allDoors.Count} doors, {allWindows.Count} windows, {furnitureItems.Count} furniture items within bounds");

                // Gather every exported subcategory present, so the name dialog can
                // offer them for the inner/outer bounds mapping.
                SortedSet<string> presentSubcats = FurnitureExport.CollectPresentSubcategoryNames(
                    doc, furnitureInstances, furnitureGroups, furnitureGeomOptions);

                // ---- Compute inward bounds-offset for openings on selected walls ----
                Dictionary<ElementId, XYZ> doorBoundsOffsets = ComputeBoundaryOpeningOffsets(allDoors, selectedWallIds, boundsPoints);
                if (doorBoundsOffsets.Count > 0)
                {
                    LogHelper.Debug($"Upload Plan Template: {doorBoundsOffsets.Count} boundary door(s) shifted inward");
                }
                Dictionary<ElementId, XYZ> windowBoundsOffsets = ComputeBoundaryOpeningOffsets(allWindows, selectedWallIds, boundsPoints);
                if (windowBoundsOffsets.Count > 0)
                {
                    LogHelper.Debug($"Upload Plan Template: {windowBoundsOffsets.Count} boundary window(s) shifted inward");
                }

                // Get selected org ID on UI thread, then fetch org programs for the dialog
                string orgId = null;
                // The WPF window belongs to the UI thread, so its selection is read through a
                // synchronous Dispatcher.Invoke.
                FinchWindow.Instance.Dispatcher.Invoke(() =>
                {
                    orgId = FinchWindow.Instance.CbOrganization.SelectedValue?.ToString();
                });

                // Fetch programs if in org mode
                List<string> availablePrograms = new List<string>();
                if (!string.IsNullOrEmpty(orgId))
                {
                    try
                    {
                        // Task.Run keeps the async call off Revit's thread while Revit blocks for
                        // the result. A failure leaves the program list empty.
                        availablePrograms = Task.Run(async () => await SyncHelper.FetchOrgPrograms(orgId)).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Debug("Upload Plan Template: Failed to fetch programs: " + ex.Message);
                    }
                }

                // Find the first model group inside the bounds for the default template name
                string suggestedName = FindModelGroupNameWithinBounds(doc, boundsPoints);

                // Values chosen in the name/destination dialog.
                string templateName = null;
                bool useSpaces = false;
                bool uploadToOrg = false;
                bool includeObjects = true;
                List<string> uploadTags = null;
                string uploadProgram = null;
                string uploadContinent = null;
                bool autoGenerateBounds = false;
                List<string> innerBoundsNames = new List<string>();
                List<string> outerBoundsNames = new List<string>();
                List<FurnitureItemObject> selectedFurnitureItems = null;

                // ---- Generate preview curves in the active plan view ----
                // The preview lives inside a transaction group that is rolled
                // back once the dialog closes, so nothing persists in the project.
                TransactionGroup previewGroup = new TransactionGroup(doc, "Finch Plan Template Preview");
                try
                {
                    // The preview is drawn only in plan views; other views go straight to the
                    // dialog.
                    if (doc.ActiveView is ViewPlan)
                    {
                        previewGroup.Start();
                        try
                        {
                            using (Transaction previewTx = new Transaction(doc, "Create Preview Curves"))
                            {
                                previewTx.Start();

                                // Preview lines are clipped to the uploaded (inset) outline.
                                List<CurveElement> separatorsInBounds = FindRoomSeparatorsWithinBounds(doc, activeViewId, boundsPoints);
                                ElementId boundsId = CreateBoundsPreviewRegion(doc, doc.ActiveView, uploadBounds);
                                List<Autodesk.Revit.DB.Wall> exteriorWallsInBounds = wallsInBounds.Where(IsExteriorWall).ToList();
                                List<Autodesk.Revit.DB.Wall> interiorWallsInBounds = wallsInBounds.Where(w => !IsExteriorWall(w)).ToList();
                                List<ElementId> exteriorWallPreviewIds = CreateWallPreviewCurves(doc, doc.ActiveView, exteriorWallsInBounds, uploadBounds);
                                List<ElementId> interiorWallPreviewIds = CreateWallPreviewCurves(doc, doc.ActiveView, interiorWallsInBounds, uploadBounds);
                                List<ElementId> separatorPreviewIds = CreateSeparatorPreviewCurves(doc, doc.ActiveView, separatorsInBounds, uploadBounds);
                                ApplyPreviewOverrides(doc.ActiveView, boundsId, exteriorWallPreviewIds, interiorWallPreviewIds, separatorPreviewIds);

                                // Commit so the view shows the preview; the enclosing
                                // group is rolled back in `finally` below.
                                previewTx.Commit();
                            }
                            uiDoc.RefreshActiveView();
                        }
                        catch (Exception previewEx)
                        {
                            LogHelper.Debug("Upload Plan Template: Preview failed: " + previewEx.Message);
                        }
                    }

                    // Show name/destination dialog on UI thread.
                    FinchWindow.Instance.Dispatcher.Invoke(() =>
                    {
                        PlanTemplateNameDialog dialog = new PlanTemplateNameDialog(availablePrograms, suggestedName, furnitureItems, presentSubcats);
                        // Closing the dialog without confirming leaves templateName null, which
                        // ends the command below.
                        if (dialog.ShowDialog() == true)
                        {
                            templateName = dialog.TemplateName;
                            useSpaces = dialog.UseSpaces;
                            uploadToOrg = dialog.UploadToOrg;
                            includeObjects = dialog.IncludeObjects;
                            uploadTags = dialog.Tags;
                            uploadProgram = dialog.SelectedProgram;
                            uploadContinent = dialog.Continent;
                            selectedFurnitureItems = dialog.SelectedFurnitureItems;
                            autoGenerateBounds = dialog.AutoGenerateBounds;
                            innerBoundsNames = dialog.InnerBoundsSubcategories;
                            outerBoundsNames = dialog.OuterBoundsSubcategories;
                        }
                    });
                }
                finally
                {
                    // Undo the preview.
                    if (previewGroup.HasStarted())
                        previewGroup.RollBack();
                }

                if (string.IsNullOrEmpty(templateName))
                    return; // user cancelled

                // ---- Collect space-defining elements ----
                List<SpatialElement> spaces;
                List<CurveElement> separators;

                // Rooms or spaces for the upload are gathered again with the final boundary,
                // following the dialog's choice. This is separate from the earlier lookup used to
                // refine the outline.
                if (useSpaces)
                {
                    spaces = FindSpacesWithinBounds(doc, activeViewId, boundsPoints);
                    separators = FindSpaceSeparatorsWithinBounds(doc, activeViewId, boundsPoints);
                    LogHelper.Debug($"Upload Plan Template: Using MEP Spaces ({spaces.Count} found), {separators.Count} space separator(s)");
                }
                else
                {
                    spaces = FindRoomsWithinBounds(doc, activeViewId, boundsPoints).Cast<SpatialElement>().ToList();
                    separators = FindRoomSeparatorsWithinBounds(doc, activeViewId, boundsPoints);
                    LogHelper.Debug($"Upload Plan Template: Using Rooms ({spaces.Count} found), {separators.Count} room separator(s)");
                }

                // Furniture alone is not enough to upload.
                if (wallsInBounds.Count == 0 && allDoors.Count == 0 && allWindows.Count == 0 && spaces.Count == 0)
                {
                    MessageBox.Show("No walls, doors, windows, or rooms/spaces found within the bounds.", "Upload Plan Template", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Determine measurement system from the Revit document
                string measurementSystem = doc.DisplayUnitSystem == DisplayUnit.METRIC ? "metric" : "imperial";
                LogHelper.Debug($"Upload Plan Template: Measurement system: {measurementSystem}");

                // If user chose not to include objects, suppress furniture
                if (!includeObjects) {
                    furnitureItems = new List<FurnitureItemObject>();
                    furnitureInstances = new List<FamilyInstance>();
                    importsInBounds = new List<ImportInstance>();
                    LogHelper.Debug("Upload Plan Template: Furniture/objects excluded by user");
                } else if (selectedFurnitureItems != null) {
                    // Build comparison sets from the user's selection: match by name, symbol id or group type id
                    HashSet<string> selectedNames = new HashSet<string>(
                        selectedFurnitureItems.Where(f => !string.IsNullOrEmpty(f.name)).Select(f => f.name),
                        StringComparer.OrdinalIgnoreCase);
                    HashSet<ElementId> selectedSymbolIds = new HashSet<ElementId>(
                        selectedFurnitureItems.Where(f => f.revitElement != null).Select(f => f.revitElement.Symbol.Id));
                    HashSet<ElementId> selectedGroupTypeIds = new HashSet<ElementId>(
                        selectedFurnitureItems.Where(f => f.groupTypeId != null).Select(f => f.groupTypeId));

                    // Replace furnitureItems with only those the user left checked
                    furnitureItems = selectedFurnitureItems;

                    // Keep only FamilyInstances whose symbol was selected
                    furnitureInstances = furnitureInstances.Where(fi => selectedSymbolIds.Contains(fi.Symbol.Id)).ToList();

                    // Keep only Groups whose GroupType was selected
                    furnitureGroups = furnitureGroups.Where(g => selectedGroupTypeIds.Contains(g.GroupType.Id)).ToList();

                    // Keep ImportInstances whose parent group type was selected,
                    // or, when ungrouped, whose block name (without the "DWG: "
                    // prefix) was selected.
                    importsInBounds = importsInBounds.Where(imp =>
                    {
                        if (imp.GroupId != ElementId.InvalidElementId)
                        {
                            Group parentGroup = doc.GetElement(imp.GroupId) as Group;
                            return parentGroup?.GroupType != null && selectedGroupTypeIds.Contains(parentGroup.GroupType.Id);
                        }
                        string block = FurnitureExport.StripDwgPrefix(FurnitureExport.GetImportInstanceBlockName(imp));
                        return selectedNames.Contains(block);
                    }).ToList();

                    // ---- Re-extract geometry with the user's inner/outer mapping ----
                    // The initial extraction ran with empty subcategory lists; redo
                    // it now that the dialog has supplied the inner/outer choice.
                    if (autoGenerateBounds)
                    {
                        if (innerBoundsNames.Count > 0 || outerBoundsNames.Count > 0)
                        {
                            try
                            {
                                Options opts = FurnitureExport.CreateFurnitureGeometryOptions(doc);
                                // Instances are looked up again by id so the re-extraction uses
                                // the current elements.
                                List<FamilyInstance> freshInstances = furnitureInstances
                                    .Select(fi => doc.GetElement(fi.Id) as FamilyInstance)
                                    .Where(fi => fi != null)
                                    .ToList();
                                List<FurnitureItemObject> fresh = FurnitureExport.ExtractFurnitureGeometryFromInstances(
                                    doc, freshInstances, opts, innerBoundsNames, outerBoundsNames);
                                HashSet<ElementId> processedNow = new HashSet<ElementId>();
                                List<Group> groupsListNow = new List<Group>();
                                ProcessGroupGeometry(doc, furnitureGroups.Select(g => g.Id), opts, processedNow, groupsListNow, fresh, innerBoundsNames, outerBoundsNames);
                                // Preserve items with no family/group (can't re-extract) from the initial pass.
                                fresh.AddRange(furnitureItems.Where(f => f.revitElement == null && f.groupTypeId == null));
                                furnitureItems = fresh;
                                LogHelper.Debug($"Upload Plan Template: Re-extracted furniture with bounds mapping (inner: {innerBoundsNames.Count}, outer: {outerBoundsNames.Count})");
                            }
                            catch (Exception mapEx)
                            {
                                LogHelper.CaptureException(mapEx);
                                LogHelper.Debug("Upload Plan Template: Bounds mapping re-extraction failed, uploading without custom bounds: " + mapEx.Message);
                            }
                        }
                    }

                    LogHelper.Debug($"Upload Plan Template: Including {furnitureItems.Count} furniture item(s) (user selection)");
                } else {
                    LogHelper.Debug($"Upload Plan Template: Including {furnitureItems.Count} furniture item(s)");
                }

                // Destination library
                string uploadOrgId = (uploadToOrg && !string.IsNullOrEmpty(orgId)) ? orgId : null;
                LogHelper.Debug($"Upload Plan Template: Destination: {(uploadOrgId != null ? $"org '{uploadOrgId}'" : "personal library")}");

                // Fetch remote space types so they are merged into the upload.
                Dictionary<string, SpaceTypeUpload> remoteSpaceTypes = null;
                try
                {
                    // orgId is passed even when it is null. A failure leaves remoteSpaceTypes
                    // null, and the builder receives null.
                    remoteSpaceTypes = Task.Run(async () => await SyncHelper.FetchPlanTemplateSpaceTypes(orgId)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    LogHelper.Debug("Upload Plan Template: Failed to fetch remote space types, using defaults: " + ex.Message);
                }

                List<Program> programsToSend = null;
                if (uploadProgram != null) {
                    // Next(0x1000000) returns 0..16777215, which always formats to six hex digits;
                    // 255 becomes "#0000FF". Each upload gets a new program id and colour.
                    programsToSend = new List<Program>() { new Program() { Id = Guid.NewGuid().ToString(), DisplayName = uploadProgram, Color = $"#{new Random().Next(0x1000000):X6}" } };
                }
                string templateJson = PlanTemplateBuilder.BuildUploadJson(uploadBounds, wallsInBounds, allDoors, allWindows, spaces, separators, templateName, doc, doorBoundsOffsets, windowBoundsOffsets, remoteSpaceTypes, furnitureItems, furnitureInstances, furnitureGroups, uploadTags, programsToSend, uploadContinent, importsInBounds, autoGenerateBounds);
                LogHelper.Debug($"Upload Plan Template JSON:\n{templateJson}");

                // ---- Upload the template JSON ----
                FinchWindow.Instance.ToggleProgress(true, true);
                try
                {
                    // Blocks Revit's thread until the upload finishes; the progress indicator is
                    // switched off in the finally block either way.
                    bool success = Task.Run(async () => await SyncHelper.UploadPlanTemplate(templateJson, uploadOrgId)).GetAwaiter().GetResult();

                    if (success)
                    {
                        AnalyticsHelper.Track("upload_plan_template");
                        string destinationLabel = uploadOrgId != null ? "the organization library" : "your personal library";
                        MessageBox.Show($"Plan template '{templateName}' uploaded successfully to {destinationLabel}.", "Upload Plan Template", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Failed to upload plan template. Check the debug log for details.", "Upload Plan Template", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                finally
                {
                    FinchWindow.Instance.ToggleProgress(false, false);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User pressed Esc during picking — silently dismiss.
                LogHelper.Debug("Upload Plan Template: User cancelled");
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                MessageBox.Show("Error uploading plan template: " + ex.GetType().Name + ": " + ex.Message, "Upload Plan Template", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The null check covers a window that was already closed, so re-enabling never
                // throws from this block.
                FinchWindow.Instance?.EnableUploadPlanGui(true);
            }
        }

        /// <summary>
        /// Computes a 2D outer boundary polygon from the given curves.
        ///
        /// Pipeline:
        ///   1. Close small L/T-corner gaps by pulling nearby endpoint pairs
        ///      onto the intersection of their two lines.
        ///   2. Split each segment where other segments' endpoints touch it,
        ///      cluster endpoints into shared vertices, and build an adjacency
        ///      graph.
        ///   3. Bridge close open endpoints, prune remaining dead ends.
        ///   4. Trace every face of the graph and keep the one with the largest
        ///      |area|, wound counter-clockwise. Optionally straighten
        ///      near-axis jitter.
        ///   5. If that face doesn't span the wall extent, fall back to a
        ///      concave hull of the graph vertices.
        /// </summary>
        private static List<XYZ> ComputeBoundaryPolygonFromCurves(List<Curve> wallCurves, double maxHalfWidthFt = 0.0, bool straightenNearAxisEdges = false)
        {
            (int, int) CanonicalEdge(int first, int second) => first < second ? (first, second) : (second, first);

            if (wallCurves.Count < 3) return null;

            // Vertex merge tolerance: endpoints within this distance count as
            // the same graph vertex. Half-width driven, clamped to 0.5..1.0 ft.
            double mergeTol = Math.Min(1.0, Math.Max(VertexMergeTolFt, maxHalfWidthFt + 0.1));
            double vertexMergeTolSq = mergeTol * mergeTol;

            // Distance within which another segment's endpoint splits a segment.
            double onBoundaryTol = Math.Max(1.0, mergeTol);

            // Bridge tolerance for dead-end pairing: two open endpoints within
            // this distance get a connector edge added between them.
            double bridgeTol = Math.Min(3.0, mergeTol * 2.0);

            LogHelper.Debug($"ComputeBoundaryPolygon: {wallCurves.Count} curves, maxHalfWidth={maxHalfWidthFt:F2} ft, mergeTol={mergeTol:F2} ft, bridgeTol={bridgeTol:F2} ft");

            // 1) Cache endpoints once.
            XYZ[] start = new XYZ[wallCurves.Count];
            XYZ[] end = new XYZ[wallCurves.Count];
            for (int w = 0; w < wallCurves.Count; w++)
            {
                start[w] = wallCurves[w].GetEndPoint(0);
                end[w] = wallCurves[w].GetEndPoint(1);
            }

            // ---- Pass 1: Extend near-endpoint pairs to line-line intersection ----
            // When an endpoint of one wall sits very close to an endpoint of
            // another, compute the intersection of the two wall lines and pull
            // both endpoints onto it, provided it is near both.
            double intersectionTolSq = vertexMergeTolSq * 4;
            // Every pair of curves is compared, so this pass is O(n²). A curve whose endpoint was
            // already moved by an earlier pair is compared using its moved endpoint.
            for (int wA = 0; wA < wallCurves.Count; wA++)
            {
                for (int wB = wA + 1; wB < wallCurves.Count; wB++)
                {
                    XYZ aStart = start[wA];
                    XYZ aEnd = end[wA];
                    XYZ bStart = start[wB];
                    XYZ bEnd = end[wB];

                    bool endpointsClose = false;
                    // This loop only tests whether any endpoint pair is close. The loop below then
                    // snaps every endpoint pair that is within tolerance, not just the first one
                    // found.
                    foreach ((int, int) pair in EndpointPairs)
                    {
                        XYZ endA = pair.Item1 == 0 ? aStart : aEnd;
                        XYZ endB = pair.Item2 == 0 ? bStart : bEnd;
                        if (GeometryHelper.DistSq2D(endA, endB) <= vertexMergeTolSq) { endpointsClose = true; break; }
                    }
                    if (!endpointsClose) continue;

                    // Compute the line-line intersection of the two walls.
                    XYZ intersection = GeometryHelper.LineLineIntersection2D(aStart, aEnd, bStart, bEnd);
                    if (intersection == null) continue;

                    // Confirm the intersection is near both endpoints (i.e., only
                    // close the gap, don't make a distant merge).
                    foreach ((int, int) pair in EndpointPairs)
                    {
                        XYZ endA = pair.Item1 == 0 ? aStart : aEnd;
                        XYZ endB = pair.Item2 == 0 ? bStart : bEnd;
                        if (GeometryHelper.DistSq2D(endA, endB) > vertexMergeTolSq) { continue; }
                        if (GeometryHelper.DistSq2D(intersection, endA) > intersectionTolSq) continue;
                        if (GeometryHelper.DistSq2D(intersection, endB) > intersectionTolSq) continue;

                        // Only X and Y are snapped; each endpoint keeps its own Z, so walls at
                        // different base heights stay where they were vertically.
                        XYZ newEndA = new XYZ(intersection.X, intersection.Y, endA.Z);
                        XYZ newEndB = new XYZ(intersection.X, intersection.Y, endB.Z);
                        // Pull both endpoints onto the intersection.
                        if (pair.Item1 == 0) start[wA] = newEndA; else end[wA] = newEndA;
                        if (pair.Item2 == 0) start[wB] = newEndB; else end[wB] = newEndB;
                    }
                }
            }

            // --- Diagnostic: dump corrected wall segments so we can inspect them ---
            if (DumpBoundaryTrace)
            {
                try
                {
                    StringBuilder dSb = new StringBuilder();
                    dSb.AppendLine($"# ComputeBoundaryPolygon input: {wallCurves.Count} corrected wall segments (feet); maxHalfWidth={maxHalfWidthFt:F3} mergeTol={mergeTol:F3} bridgeTol={bridgeTol:F3}");
                    for (int w = 0; w < wallCurves.Count; w++)
                    {
                        dSb.AppendLine($"{start[w].X:F4},{start[w].Y:F4} -> {end[w].X:F4},{end[w].Y:F4}");
                    }
                    string dPath = Path.Combine(Path.GetTempPath(), "finch_boundary_input.txt");
                    File.WriteAllText(dPath, dSb.ToString());
                    LogHelper.Debug($"ComputeBoundaryPolygon: dumped {wallCurves.Count} input segments to {dPath}");
                }
                catch (Exception dEx) { LogHelper.Debug($"ComputeBoundaryPolygon: input dump failed: {dEx.Message}"); }
            }

            // 2) POINT-ON-SEGMENT vertex subdivision. For every wall segment,
            //    endpoints of other segments lying within onBoundaryTol of its
            //    interior become extra vertices, and each piece between them
            //    is emitted as a graph edge.
            List<(XYZ from, XYZ to)> edges = new List<(XYZ from, XYZ to)>();
            for (int w = 0; w < wallCurves.Count; w++)
            {
                XYZ wStart = start[w];
                XYZ wEnd = end[w];

                // The SortedSet orders the split parameters along the segment and drops exact
                // duplicates. That ordering is what lets the loop below emit the pieces in
                // sequence.
                SortedSet<double> midParams = new SortedSet<double>();
                for (int other = 0; other < wallCurves.Count; other++)
                {
                    if (w == other) continue;
                    for (int ev = 0; ev < 2; ev++)
                    {
                        XYZ candidate = ev == 0 ? start[other] : end[other];
                        double dMid = GeometryHelper.DistanceToSegment2D(candidate, wStart, wEnd);
                        if (dMid <= onBoundaryTol)
                        {
                            double dx = wEnd.X - wStart.X;
                            double dy = wEnd.Y - wStart.Y;
                            double len2 = dx * dx + dy * dy;
                            // Zero-length segments get no split points and are emitted whole; the
                            // clustering step then drops them.
                            if (len2 > 1e-10)
                            {
                                // This is the projection parameter of the candidate point onto the
                                // segment, clamped to 0..1. On a 20 ft segment, 0.01 is 0.2 ft.
                                // Endpoints closer than that to either end are left to vertex
                                // clustering instead of creating a tiny piece.
                                double param = ((candidate.X - wStart.X) * dx + (candidate.Y - wStart.Y) * dy) / len2;
                                param = Math.Max(0.0, Math.Min(1.0, param));
                                if (param > 0.01 && param < 0.99)
                                {
                                    midParams.Add(param);
                                }
                            }
                        }
                    }
                }

                XYZ prev = wStart;
                foreach (double p in midParams)
                {
                    // The split point's Z is interpolated along the segment. Only X and Y take
                    // part in clustering.
                    XYZ mid = new XYZ(
                        wStart.X + p * (wEnd.X - wStart.X),
                        wStart.Y + p * (wEnd.Y - wStart.Y),
                        wStart.Z + p * (wEnd.Z - wStart.Z));
                    edges.Add((prev, mid));
                    prev = mid;
                }
                edges.Add((prev, wEnd));
            }

            // 3) Build vertex clusters + adjacency from edges (not original walls).
            List<XYZ> vertices = new List<XYZ>();
            HashSet<(int, int)> edgeSet = new HashSet<(int, int)>();
            Dictionary<int, List<int>> adj = new Dictionary<int, List<int>>();

            // Returns the nearest existing vertex within mergeTol, or adds the point as a new
            // vertex. A vertex keeps the position of the first point that created it and is never
            // averaged, so the order of edges decides where clusters sit.
            int UpsertVertex(XYZ pt)
            {
                int foundIdx = -1;
                double bestDistSq = vertexMergeTolSq;
                for (int v = 0; v < vertices.Count; v++)
                {
                    double d = GeometryHelper.DistSq2D(pt, vertices[v]);
                    if (d <= bestDistSq) { bestDistSq = d; foundIdx = v; }
                }
                if (foundIdx >= 0) return foundIdx;
                vertices.Add(pt);
                return vertices.Count - 1;
            }

            foreach ((XYZ from, XYZ to) in edges)
            {
                int fromIdx = UpsertVertex(from);
                int toIdx = UpsertVertex(to);
                // A piece whose two ends fall into the same cluster is dropped. A piece that
                // repeats an existing edge is also dropped, because edgeSet stores undirected
                // pairs with the smaller index first.
                if (fromIdx != toIdx && edgeSet.Add(CanonicalEdge(fromIdx, toIdx)))
                {
                    if (!adj.ContainsKey(fromIdx)) adj[fromIdx] = new List<int>();
                    if (!adj.ContainsKey(toIdx)) adj[toIdx] = new List<int>();
                    adj[fromIdx].Add(toIdx);
                    adj[toIdx].Add(fromIdx);
                }
            }

            // ---- Pass 4: Bridge open endpoints, closest pairs first ----
            List<int> openEndpoints = adj.Where(kvp => kvp.Value.Count == 1).Select(kvp => kvp.Key).ToList();
            List<(double d2, int a, int b)> candidates = new List<(double d2, int a, int b)>();
            for (int a = 0; a < openEndpoints.Count; a++)
            {
                for (int b = a + 1; b < openEndpoints.Count; b++)
                {
                    double d2 = GeometryHelper.DistSq2D(vertices[openEndpoints[a]], vertices[openEndpoints[b]]);
                    // Coincident vertices (d2 ≈ 0) are not bridged, and neither are pairs farther
                    // apart than bridgeTol.
                    if (d2 > 1e-10 && d2 <= bridgeTol * bridgeTol)
                        candidates.Add((d2, openEndpoints[a], openEndpoints[b]));
                }
            }
            // Candidates are processed closest first. The degree-1 check below means each open
            // endpoint gets at most one bridge, so the nearest partner wins. For example, if A–B
            // is 0.4 ft and A–C is 0.9 ft, only A–B is bridged.
            candidates.Sort((x, y) => x.d2.CompareTo(y.d2));
            int bridgeCount = 0;
            foreach ((double d2, int a, int b) in candidates)
            {
                if (adj[a].Count == 1 && adj[b].Count == 1 && edgeSet.Add(CanonicalEdge(a, b)))
                {
                    adj[a].Add(b);
                    adj[b].Add(a);
                    bridgeCount++;
                }
            }
            if (bridgeCount > 0)
                LogHelper.Debug($"ComputeBoundaryPolygon: Bridged {bridgeCount} open-endpoint gap(s) within {bridgeTol:F2} ft ({openEndpoints.Count} open endpoints before bridging)");

            // ---- Pass 5: Prune dead-end vertices (count==1) by removing their only edge ----
            Queue<int> deadEndQueue = new Queue<int>(
                adj.Where(kvp => kvp.Value.Count == 1).Select(kvp => kvp.Key));
            while (deadEndQueue.Count > 0)
            {
                int vIdx = deadEndQueue.Dequeue();
                if (!adj.ContainsKey(vIdx)) continue;
                // A vertex left with no edges is simply removed from the graph.
                if (adj[vIdx].Count == 0) { adj.Remove(vIdx); continue; }
                int neighbor = adj[vIdx][0];
                edgeSet.Remove(CanonicalEdge(vIdx, neighbor));
                if (adj.ContainsKey(neighbor))
                {
                    adj[neighbor].Remove(vIdx);
                    if (adj[neighbor].Count == 1) deadEndQueue.Enqueue(neighbor);
                }
                adj.Remove(vIdx);
            }
            LogHelper.Debug($"ComputeBoundaryPolygon: After dead-end pruning: {adj.Count} vertices, {edgeSet.Count} edges");

            // ---- Pass 6: Log disconnected wall groups (info only) ----
            int compCount = CountConnectedComponents(adj);
            if (compCount > 1)
            {
                LogHelper.Debug($"ComputeBoundaryPolygon: Selected walls form {compCount} disconnected groups; only the largest contributes to the boundary.");
            }

            // ---- Pass 7: Multi-seed face traversal ----
            // Trace the face started by every directed half-edge in the graph
            // and keep the one with the largest |signed area|.
            HashSet<(int, int)> usedHalfEdges = new HashSet<(int, int)>();
            // The step cap is 4 steps per remaining vertex plus 16. A face that would need more
            // steps than that is dropped.
            int stepCap = adj.Count * 4 + 16;
            List<int> bestFace = null;
            double bestAreaSigned = 0.0;
            double bestAreaAbs = -1.0;
            int boundarySeedCount = 0;
            foreach ((int, int) edge in edgeSet)
            {
                (int a, int b)[] starts = { (edge.Item1, edge.Item2), (edge.Item2, edge.Item1) };
                foreach ((int, int) seed in starts)
                {
                    int startFrom = seed.Item1;
                    int startTo = seed.Item2;
                    if (usedHalfEdges.Contains((startFrom, startTo))) continue;

                    List<int> face = TraceFace(startFrom, startTo, adj, vertices, usedHalfEdges, stepCap);
                    if (face == null || face.Count < 3) continue;

                    boundarySeedCount++;
                    double area = ComputeSignedArea(face, vertices);
                    double areaAbs = Math.Abs(area);
                    // The comparison is strict, so when two faces have the same area the one
                    // traced first is kept. The largest face normally comes from the outer side of
                    // the outline.
                    if (areaAbs > bestAreaAbs)
                    {
                        bestAreaAbs = areaAbs;
                        bestAreaSigned = area;
                        bestFace = face;
                    }
                }
            }

            if (bestFace != null)
            {
                // Winding: positive signed area = CCW (what we want).
                // Negative signed area = CW; reverse to standardize.
                bool wasReversed = bestAreaSigned < 0.0;
                if (wasReversed)
                    bestFace.Reverse();

                List<XYZ> ring = bestFace.Select(i => vertices[i]).ToList();

                // STRAIGHTEN (use-case gated): flatten small jitter on nearly
                // axis-aligned edges.
                if (straightenNearAxisEdges)
                {
                    // An edge counts as near-axis when its off-axis drift is at most mergeTol and
                    // less than a third of its length, which is under about 18.4°. For example,
                    // (0,0)→(0.3,10) qualifies with mergeTol 0.5, but (0,0)→(0.3,0.6) does not.
                    double axisTol = mergeTol;
                    int n = ring.Count;
                    // Work on copies so nudging decisions read the ORIGINAL ring.
                    List<XYZ> orig = new List<XYZ>(ring);
                    bool EdgeIsVertical(int from, int to) =>
                        Math.Abs(orig[to].Y - orig[from].Y) >= Math.Abs(orig[to].X - orig[from].X);
                    double[] nX = new double[n];
                    double[] nY = new double[n];
                    for (int i = 0; i < n; i++)
                    {
                        nX[i] = orig[i].X;
                        nY[i] = orig[i].Y;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        int prevI = (i - 1 + n) % n;
                        int nextJ = (j + 1) % n;
                        // Near-vertical edge i→j with a small X offset: move i onto
                        // j's column when only the next edge is vertical, j onto
                        // i's column when only the previous one is, else meet halfway.
                        double dxEdge = Math.Abs(orig[j].X - orig[i].X);
                        double dyEdge = Math.Abs(orig[j].Y - orig[i].Y);
                        if (dxEdge > 1e-6 && dxEdge <= axisTol && dxEdge * 3.0 < dyEdge)
                        {
                            bool prevVertical = EdgeIsVertical(prevI, i);
                            bool nextVertical = EdgeIsVertical(j, nextJ);
                            // When only the next edge is vertical, vertex i moves onto j's column
                            // so that the following wall stays put. The mirrored case moves j
                            // instead. When the neighbours don't decide, both vertices meet at the
                            // midpoint X.
                            if (nextVertical && !prevVertical)
                                nX[i] = orig[j].X;
                            else if (prevVertical && !nextVertical)
                                nX[j] = orig[i].X;
                            else
                            {
                                double sharedX = (orig[i].X + orig[j].X) * 0.5;
                                nX[i] = sharedX;
                                nX[j] = sharedX;
                            }
                        }
                        // Near-horizontal edge i→j: mirror the logic on rows.
                        else if (dyEdge > 1e-6 && dyEdge <= axisTol && dyEdge * 3.0 < dxEdge)
                        {
                            bool prevHorizontal = !EdgeIsVertical(prevI, i);
                            bool nextHorizontal = !EdgeIsVertical(j, nextJ);
                            if (nextHorizontal && !prevHorizontal)
                                nY[i] = orig[j].Y;
                            else if (prevHorizontal && !nextHorizontal)
                                nY[j] = orig[i].Y;
                            else
                            {
                                double sharedY = (orig[i].Y + orig[j].Y) * 0.5;
                                nY[i] = sharedY;
                                nY[j] = sharedY;
                            }
                        }
                    }
                    for (int i = 0; i < n; i++)
                        ring[i] = new XYZ(nX[i], nY[i], ring[i].Z);
                }

                // The extent check compares against every vertex left in the pruned graph, not
                // just the face.
                List<XYZ> candidatePoints = adj.Keys.Select(i => vertices[i]).ToList();

                // This rejects a winning face that encloses only part of the building, for example
                // one room of a graph with a missing wall.
                if (FaceCoversExtent(ring, candidatePoints))
                {
                    LogHelper.Debug($"ComputeBoundaryPolygon: Outer boundary {ring.Count} vertices, area={bestAreaAbs:F2} sq ft (signed {bestAreaSigned:F2}{(wasReversed ? ", reversed to CCW" : "")}; {boundarySeedCount} faces traced)");
                    return ring;
                }
                LogHelper.Debug($"ComputeBoundaryPolygon: Best traced face ({ring.Count} verts, area={bestAreaAbs:F2} sq ft) spans only part of the wall extent; using concave-hull fallback.");
            }

            // 8) No face or the traced face was rejected — concave hull on the
            //    graph vertices, with a per-edge length cap of
            //    max(bridgeTol × 4, mergeTol × 8).
            LogHelper.Debug("ComputeBoundaryPolygon: No usable face; falling back to bounded concave hull");
            // Fewer than three graph vertices leaves nothing to hull, so the raw cached endpoints
            // are used instead. These endpoints already include the pass-1 snapping.
            List<XYZ> enclosedPoints = adj.Count >= 3
                ? adj.Keys.Select(i => vertices[i]).ToList()
                : new List<XYZ>();
            if (enclosedPoints.Count < 3)
            {
                // No graph data at all — fall back to the raw wall endpoints.
                enclosedPoints = new List<XYZ>();
                for (int w = 0; w < wallCurves.Count; w++)
                {
                    enclosedPoints.Add(start[w]);
                    enclosedPoints.Add(end[w]);
                }
            }

            // bridgeTol is always 2 × mergeTol here, so both terms equal 8 × mergeTol. The hull
            // edge cap is therefore 4 ft at mergeTol 0.5 and 8 ft at mergeTol 1.0.
            double hullMaxEdgeLen = Math.Max(bridgeTol * 4, mergeTol * 8);
            return ComputeConcaveHull2D(enclosedPoints, hullMaxEdgeLen);
        }

        /// <summary>
        /// Walks one face of the wall graph starting from a directed half-edge
        /// (startFrom → startTo) and returns it when the cycle closes back at
        /// startFrom. At every vertex the next edge is the one with the
        /// smallest counter-clockwise angle from the reversed incoming edge;
        /// going straight back is only allowed at a vertex with a single
        /// neighbour. Returns null if the walk reuses a half-edge, hits a
        /// missing vertex or exceeds stepCap.
        /// </summary>
        private static List<int> TraceFace(int startFrom, int startTo, Dictionary<int, List<int>> adj, List<XYZ> vertices, HashSet<(int, int)> usedHalfEdges, int stepCap)
        {
            // The face is recorded as vertex indices, with the start vertex first and no closing
            // repeat.
            List<int> face = new List<int>();

            int currentFrom = startFrom;
            int currentTo = startTo;
            for (int step = 0; step < stepCap; step++)
            {
                // Meeting an already walked half-edge means the walk has entered a loop that does
                // not return to the start, or has joined a face another trace already took.
                if (usedHalfEdges.Contains((currentFrom, currentTo))) return null;
                usedHalfEdges.Add((currentFrom, currentTo));
                face.Add(currentFrom);

                // This requires at least three vertices before a return to the start counts as a
                // face, so a bare out-and-back along one edge is not accepted.
                if (face.Count > 2 && currentTo == startFrom) return face;

                if (!adj.ContainsKey(currentTo))
                    return null;
                List<int> neighbors = adj[currentTo];
                if (neighbors.Count == 0) return null;

                // Angles are measured counter-clockwise from the direction back
                // to the previous vertex, normalized into (0, 2π].
                double refAngle = Math.Atan2(vertices[currentFrom].Y - vertices[currentTo].Y, vertices[currentFrom].X - vertices[currentTo].X);
                int next = -1;
                double minAngle = double.MaxValue;
                foreach (int n in neighbors)
                {
                    // Turning straight back is allowed only at a dead end. Otherwise the walk
                    // would bounce along the edge it came from.
                    if (n == currentFrom && neighbors.Count > 1) continue;
                    double angle = Math.Atan2(vertices[n].Y - vertices[currentTo].Y, vertices[n].X - vertices[currentTo].X) - refAngle;
                    while (angle < 1e-10) angle += 2 * Math.PI;
                    while (angle > 2 * Math.PI + 1e-10) angle -= 2 * Math.PI;
                    if (angle < minAngle) { minAngle = angle; next = n; }
                }
                if (next < 0) return null;
                currentFrom = currentTo;
                currentTo = next;
            }
            // Reaching stepCap without closing is treated as failure, and the half-edges walked so
            // far stay marked as used.
            return null;
        }

        /// <summary>
        /// Computes the SIGNED polygon area of a face traversal (positive =
        /// counter-clockwise winding, negative = clockwise). Callers take the
        /// maximum |area| to find the outer boundary, then reverse the chosen
        /// face so the result is CCW.
        /// </summary>
        private static double ComputeSignedArea(List<int> face, List<XYZ> vertices)
        {
            // Shoelace sum. The square (0,0),(1,0),(1,1),(0,1) gives 2, which halves to an area of
            // +1 (counter-clockwise).
            double signedDouble = 0.0;
            int n = face.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                XYZ v1 = vertices[face[i]];
                XYZ v2 = vertices[face[j]];
                signedDouble += v1.X * v2.Y - v2.X * v1.Y;
            }
            return signedDouble / 2.0;
        }

        private static List<XYZ> ComputeConvexHull2D(List<XYZ> points)
        {
            List<XYZ> pts = new List<XYZ>();
            // Deduplicate points (within 1e-9)
            foreach (XYZ p in points)
            {
                bool isDuplicate = false;
                foreach (XYZ existing in pts)
                {
                    if (Math.Abs(p.X - existing.X) < 1e-9 && Math.Abs(p.Y - existing.Y) < 1e-9)
                    {
                        isDuplicate = true;
                        break;
                    }
                }
                if (!isDuplicate) pts.Add(p);
            }
            // Two or fewer distinct points are returned as they are; callers treat a count under 3
            // as no boundary.
            if (pts.Count < 3) return pts;
            // Sort by X, then Y
            pts.Sort((a, b) => {
                int cmp = a.X.CompareTo(b.X);
                return cmp != 0 ? cmp : a.Y.CompareTo(b.Y);
            });
            int n = pts.Count;
            // This is a monotone-chain hull. The buffer needs at most 2n slots, because the upper
            // pass reuses the lower pass's tail.
            XYZ[] hull = new XYZ[2 * n];
            int k = 0;
            // Lower hull
            for (int i = 0; i < n; i++)
            {
                while (k >= 2 && Cross2D(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
                hull[k++] = pts[i];
            }
            // Upper hull
            int t = k + 1;
            for (int i = n - 2; i >= 0; i--)
            {
                while (k >= t && Cross2D(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
                hull[k++] = pts[i];
            }
            // The last point written repeats the first, so it is dropped.
            return hull.Take(k - 1).ToList();
        }


        /// <summary>
        /// Computes the 2D cross product of vectors (A-O) and (B-O).
        /// </summary>
        private static double Cross2D(XYZ o, XYZ a, XYZ b)
        {
            // Positive when o→a→b turns counter-clockwise, and zero when the three points are
            // collinear.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        /// <summary>
        /// Counts how many separate clusters the adjacency graph has (so the
        /// logs can flag disconnected wall groups).
        /// </summary>
        private static int CountConnectedComponents(Dictionary<int, List<int>> adj)
        {
            HashSet<int> visited = new HashSet<int>();
            Stack<int> stack = new Stack<int>();
            int count = 0;
            foreach (int start in adj.Keys)
            {
                if (visited.Contains(start)) continue;
                count++;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int v = stack.Pop();
                    // visited.Add returns false for a vertex that was pushed twice, so such
                    // duplicates cost nothing.
                    if (visited.Add(v) && adj.TryGetValue(v, out List<int> nbs))
                    {
                        foreach (int nb in nbs)
                        {
                            if (!visited.Contains(nb)) stack.Push(nb);
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Checks whether a face's bounding box covers at least 60% of the
        /// reference bounding box in both X and Y, filtering out faces that
        /// only enclose a small sub-region of the building.
        /// </summary>
        private static bool FaceCoversExtent(List<XYZ> face, List<XYZ> reference)
        {
            // An empty reference set accepts any face.
            if (reference.Count == 0) return true;

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            void Acc(XYZ p) { if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X; if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y; }
            foreach (XYZ p in reference) Acc(p);
            double refW = maxX - minX, refH = maxY - minY;

            double fMinX = double.MaxValue, fMinY = double.MaxValue;
            double fMaxX = double.MinValue, fMaxY = double.MinValue;
            foreach (XYZ p in face)
            {
                if (p.X < fMinX) fMinX = p.X; if (p.X > fMaxX) fMaxX = p.X;
                if (p.Y < fMinY) fMinY = p.Y; if (p.Y > fMaxY) fMaxY = p.Y;
            }
            // A reference span under 1e-6 on an axis passes that axis automatically. For example,
            // with a reference extent of 50 × 30 ft, the face needs at least 30 × 18 ft.
            bool xOk = refW < 1e-6 || (fMaxX - fMinX) >= 0.6 * refW;
            bool yOk = refH < 1e-6 || (fMaxY - fMinY) >= 0.6 * refH;
            return xOk && yOk;
        }

        /// <summary>
        /// Fallback: starts from the convex hull and repeatedly inserts the
        /// interior point closest to any hull edge longer than maxEdgeLen,
        /// pulling the hull inward around the walls.
        /// </summary>
        private static List<XYZ> ComputeConcaveHull2D(List<XYZ> points, double maxEdgeLen)
        {
            // Start with the 2D convex hull as the initial polygon
            List<XYZ> hull = ComputeConvexHull2D(points);
            // The input is returned unchanged when there are fewer than 3 hull points or the edge
            // cap is not positive.
            if (hull.Count < 3 || maxEdgeLen <= 0)
                return hull;

            // Identify interior points (not on the convex hull)
            List<XYZ> interior = points.Where(p => !hull.Any(h => Math.Abs(h.X - p.X) < 1e-9 && Math.Abs(h.Y - p.Y) < 1e-9)).ToList();
            if (interior.Count == 0)
                return hull;

            double maxEdgeLenSq = maxEdgeLen * maxEdgeLen;
            // Each pass inserts at most one point, and the iteration limit also bounds the loop
            // when insertions keep happening.
            int iterLimit = points.Count * 4 + 16;   // fail-safe: don't spin forever
            bool inserted = true;
            while (inserted && iterLimit-- > 0 && interior.Count > 0)
            {
                inserted = false;
                // Iterate over each edge of the current hull polygon
                for (int i = 0; i < hull.Count; i++)
                {
                    int nextI = (i + 1) % hull.Count;
                    XYZ edgeA = hull[i];
                    XYZ edgeB = hull[nextI];
                    double edgeLenSq = GeometryHelper.DistSq2D(edgeA, edgeB); // compare squared to avoid sqrt

                    // If the edge is already within our max length, skip it
                    if (edgeLenSq <= maxEdgeLenSq) continue;

                    // Find the interior point closest to this long edge among
                    // those nearer to both endpoints than the edge is long
                    int bestIdx = -1;
                    double bestDist = double.MaxValue;
                    for (int p = 0; p < interior.Count; p++)
                    {
                        // A point is eligible only if it is closer to both ends than the edge is
                        // long. This keeps the inserted vertex between the edge's endpoints
                        // instead of far to one side.
                        if (GeometryHelper.DistSq2D(edgeA, interior[p]) < edgeLenSq &&
                            GeometryHelper.DistSq2D(edgeB, interior[p]) < edgeLenSq)
                        {
                            double d = GeometryHelper.DistanceToSegment2D(interior[p], edgeA, edgeB);
                            if (d < bestDist)
                            {
                                bestDist = d;
                                bestIdx = p;
                            }
                        }
                    }

                    // Insert the found point into the polygon
                    if (bestIdx >= 0)
                    {
                        // Inserting at nextI places the point between edgeA and edgeB. The loop
                        // then restarts from the first edge, because the hull's indices have
                        // shifted.
                        hull.Insert(nextI, interior[bestIdx]);
                        interior.RemoveAt(bestIdx);
                        inserted = true;
                        break;
                    }
                }
            }

            return hull;
        }

        /// <summary>
        /// For each opening (door or window) hosted on a selected wall, computes
        /// its location shifted by half the host wall's width perpendicular to
        /// the wall, toward the inside of the boundary.
        /// </summary>
        private static Dictionary<ElementId, XYZ> ComputeBoundaryOpeningOffsets(List<FamilyInstance> openings, HashSet<ElementId> selectedWallIds, List<XYZ> centerlineBounds)
        {
            Dictionary<ElementId, XYZ> result = new Dictionary<ElementId, XYZ>();
            foreach (FamilyInstance opening in openings)
            {
                // Only openings whose host is one of the boundary walls get an offset. All other
                // openings keep their own location.
                if (!(opening.Host is Autodesk.Revit.DB.Wall hostWall) || !selectedWallIds.Contains(hostWall.Id)) continue;
                if (!(opening.Location is LocationPoint openingLoc)) continue;
                LocationCurve wLoc = hostWall.Location as LocationCurve;
                if (wLoc == null) continue;

                XYZ P = openingLoc.Point;
                XYZ tangent = null;
                try
                {
                    // The tangent comes from the curve derivative at the projected point, which
                    // also handles arcs. The chord is used only when the projection or derivative
                    // fails or has no horizontal length.
                    IntersectionResult ir = wLoc.Curve.Project(P);
                    if (ir != null)
                    {
                        XYZ deriv = wLoc.Curve.ComputeDerivatives(ir.Parameter, false).BasisX;
                        if (deriv != null && (deriv.X * deriv.X + deriv.Y * deriv.Y) > 1e-12)
                            tangent = deriv;   // direction at the projected point — correct for arcs too
                    }
                }
                catch { /* fall through to chord direction */ }

                if (tangent == null)
                {
                    XYZ ws = wLoc.Curve.GetEndPoint(0);
                    XYZ we = wLoc.Curve.GetEndPoint(1);
                    tangent = new XYZ(we.X - ws.X, we.Y - ws.Y, 0);   // chord fallback (straight walls)
                }

                double len = Math.Sqrt(tangent.X * tangent.X + tangent.Y * tangent.Y);
                if (len < 1e-10) continue;
                // (nx, ny) is the tangent rotated 90° to the left. Its side relative to the
                // boundary depends on the wall's drawing direction, so it is tested below.
                double nx = -tangent.Y / len;
                double ny = tangent.X / len;
                // A width of 0 (unreadable) makes the shifted point equal the location point.
                double wallWidth = SafeWallWidthFt(hostWall);
                double shift = wallWidth / 2.0;

                // The sign flips only when the left side is outside and the right side is inside.
                // If neither side is inside, the left side is kept.
                if (!GeometryHelper.IsPointInPolygon2D(new XYZ(P.X + nx * shift, P.Y + ny * shift, P.Z), centerlineBounds))
                {
                    if (GeometryHelper.IsPointInPolygon2D(new XYZ(P.X - nx * shift, P.Y - ny * shift, P.Z), centerlineBounds))
                    {
                        nx = -nx;
                        ny = -ny;
                    }
                }
                // For an 8-inch wall (0.667 ft) the opening moves 0.333 ft inward. Z is unchanged.
                result[opening.Id] = new XYZ(P.X + nx * shift, P.Y + ny * shift, P.Z);
            }
            return result;
        }

        /// <summary>
        /// Returns true if a wall's centerline lies on the boundary polygon:
        /// its start, end and mid points are checked against the polygon edges.
        /// </summary>
        private static bool IsWallOnBoundary(Curve wallCurve, List<XYZ> centerlineBounds, double wallWidthFt)
        {
            if (wallCurve == null || centerlineBounds == null || centerlineBounds.Count < 3) return false;

            // Tolerance: wall half-width + 0.1 ft, at least BoundaryToleranceFt.
            double tol = Math.Max(BoundaryToleranceFt, wallWidthFt / 2.0 + 0.1);

            XYZ[] samples;
            try
            {
                // Evaluate(0.5, true) takes the normalised midpoint of the curve, so arcs are
                // sampled at their middle.
                samples = new XYZ[] {
                    wallCurve.GetEndPoint(0),
                    wallCurve.GetEndPoint(1),
                    wallCurve.Evaluate(0.5, true)
                };
            }
            catch { return false; }

            int hits = 0, total = centerlineBounds.Count;
            foreach (XYZ pt in samples)
            {
                double minDist = double.MaxValue;
                for (int c = 0; c < total; c++)
                {
                    XYZ a = centerlineBounds[c];
                    XYZ b = centerlineBounds[(c + 1) % total];
                    double d = GeometryHelper.DistanceToSegment2D(pt, a, b);
                    if (d < minDist) minDist = d;
                }
                if (minDist <= tol) hits++;
            }

            // Straight walls need all three samples on the boundary, other
            // curves two of three.
            int minHits = (wallCurve is Line) ? 3 : 2;
            return hits >= minHits;
        }

        /// <summary>
        /// Collects the boundary curves (at wall centers) of the given rooms or spaces.
        /// </summary>
        private static List<Curve> ComputeBoundaryCurvesFromSpatialElements(IEnumerable<SpatialElement> elements)
        {
            List<Curve> curves = new List<Curve>();
            SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center
            };
            foreach (SpatialElement element in elements)
            {
                IList<IList<BoundarySegment>> loops;
                try
                {
                    // An element whose boundary can't be read is skipped, so the rest still
                    // contribute curves.
                    loops = element.GetBoundarySegments(options);
                }
                catch (Exception ex)
                {
                    LogHelper.Debug($"GetBoundarySegments failed for {element.Id}: {ex.Message}");
                    continue;
                }
                if (loops == null) continue;
                foreach (IList<BoundarySegment> loop in loops)
                {
                    if (loop == null) continue;
                    foreach (BoundarySegment segment in loop)
                    {
                        Curve curve = segment.GetCurve();
                        if (curve != null) curves.Add(curve);
                    }
                }
            }
            return curves;
        }

        /// <summary>
        /// Accepts the room-derived outline only if its area is within ±20% of
        /// the wall trace, its extent isn't much smaller than the trace's, and
        /// all of its vertices lie within 1 ft of the trace.
        /// </summary>
        private static bool RoomBoundsAcceptable(List<XYZ> roomBounds, List<XYZ> wallTrace)
        {
            double roomArea = Math.Abs(GeometryHelper.PolygonSignedArea2D(roomBounds));
            double traceArea = Math.Abs(GeometryHelper.PolygonSignedArea2D(wallTrace));
            // A degenerate outline on either side is rejected rather than divided by.
            if (roomArea < 1e-6 || traceArea < 1e-6) return false;

            double ratio = roomArea / traceArea;
            // For a 1000 sq ft trace, rooms from 800 to 1200 sq ft pass; 750 is rejected.
            if (ratio < 0.8 || ratio > 1.2)
            {
                LogHelper.Debug($"Upload Plan Template: room bounds area ratio {ratio:F3} out of band; rejecting");
                return false;
            }

            double roomWidth = roomBounds.Max(p => p.X) - roomBounds.Min(p => p.X);
            double roomHeight = roomBounds.Max(p => p.Y) - roomBounds.Min(p => p.Y);
            double traceWidth = wallTrace.Max(p => p.X) - wallTrace.Min(p => p.X);
            double traceHeight = wallTrace.Max(p => p.Y) - wallTrace.Min(p => p.Y);

            // Both conditions must hold to reject: the room is more than 1 ft narrower and also
            // narrower than 85%. For a 40 ft trace, 38.5 ft passes and 33 ft (82.5%) is rejected.
            if (roomWidth < traceWidth - 1.0 && roomWidth / Math.Max(traceWidth, 1e-6) < 0.85) return false;
            if (roomHeight < traceHeight - 1.0 && roomHeight / Math.Max(traceHeight, 1e-6) < 0.85) return false;

            foreach (XYZ p in roomBounds)
            {
                // Any room vertex more than 1 ft outside the trace rejects the whole room outline.
                if (!GeometryHelper.IsPointWithinOrNearPolygon2D(p, wallTrace, 1.0)) return false;
            }
            return true;
        }

        /// <summary>
        /// True when the path apex→a and apex→c point roughly the same way
        /// (angle under 60°), i.e. the polygon doubles back at the apex.
        /// </summary>
        private static bool IsReversal(XYZ apex, XYZ a, XYZ c)
        {
            double ax = a.X - apex.X;
            double ay = a.Y - apex.Y;
            double cx = c.X - apex.X;
            double cy = c.Y - apex.Y;
            double lenA = Math.Sqrt(ax * ax + ay * ay);
            double lenC = Math.Sqrt(cx * cx + cy * cy);
            // A zero-length arm counts as a reversal, so a repeated vertex next to a tip lets the
            // spike test remove it.
            if (lenA < 1e-9 || lenC < 1e-9) return true;
            // The threshold is a cosine of 0.5, so arms less than 60° apart count as doubling
            // back.
            return (ax * cx + ay * cy) / (lenA * lenC) > 0.5;
        }

        /// <summary>
        /// Cleans a traced boundary: drops near-duplicate vertices, narrow
        /// out-and-back spikes (about a wall thickness wide) and nearly
        /// collinear vertices. Returns the input if too little would remain.
        /// </summary>
        private static List<XYZ> RemoveDegenerateSpikes(List<XYZ> poly, double maxHalfWidthFt)
        {
            // Rings of three or fewer vertices are returned unchanged.
            if (poly == null || poly.Count < 4) return poly;

            // A spike can be up to one full wall thickness plus 0.2 ft wide, with a minimum of 0.5
            // ft. A largest half-width of 0.25 gives 0.7 ft.
            double spikeSpan = Math.Max(0.5, 2.0 * maxHalfWidthFt + 0.2);
            double spikeSpanSq = spikeSpan * spikeSpan;
            // Consecutive vertices within 0.05 ft are duplicates; a middle vertex within 0.02 ft
            // of its neighbours' segment is collinear.
            double duplicateTolSq = 0.05 * 0.05;
            double collinearTol = 0.02;

            List<XYZ> ring = new List<XYZ>(poly);
            bool changed = true;
            // Each pass makes one removal and restarts. Duplicates go first, then spikes, then
            // collinear points, so a spike left behind by a duplicate is still caught.
            while (changed && ring.Count >= 4)
            {
                changed = false;

                // Near-duplicate consecutive vertices
                for (int i = 0; i < ring.Count; i++)
                {
                    int j = (i + 1) % ring.Count;
                    if (GeometryHelper.DistSq2D(ring[i], ring[j]) <= duplicateTolSq)
                    {
                        ring.RemoveAt(j);
                        changed = true;
                        break;
                    }
                }
                if (changed) continue;

                // Narrow spikes: i → tip → back where back returns close to i
                for (int i = 0; ring.Count >= 5 && i < ring.Count; i++)
                {
                    int tip = (i + 1) % ring.Count;
                    int back = (i + 2) % ring.Count;
                    if (tip != i && back != i && tip != back
                        && GeometryHelper.DistSq2D(ring[i], ring[back]) <= spikeSpanSq
                        && IsReversal(ring[tip], ring[i], ring[back]))
                    {
                        // The higher index is removed first so the lower index still points to the
                        // right vertex. This matters when back wraps to 0.
                        ring.RemoveAt(Math.Max(tip, back));
                        ring.RemoveAt(Math.Min(tip, back));
                        changed = true;
                        break;
                    }
                }
                if (changed) continue;

                // Nearly collinear vertices
                for (int i = 0; i < ring.Count; i++)
                {
                    int mid = (i + 1) % ring.Count;
                    int next = (i + 2) % ring.Count;
                    if (GeometryHelper.DistanceToSegment2D(ring[mid], ring[i], ring[next]) <= collinearTol)
                    {
                        ring.RemoveAt(mid);
                        changed = true;
                        break;
                    }
                }
            }

            // If cleaning would leave fewer than 3 vertices, the original ring is returned.
            return ring.Count < 3 ? poly : ring;
        }

        /// <summary>
        /// Offsets each edge of the (CCW-normalized) polygon inward by half the
        /// width of the nearest selected wall and rebuilds the corners from the
        /// intersections of adjacent offset edges. Corners that would move more
        /// than three offsets away fall back to the offset edge's start.
        /// </summary>
        private static List<XYZ> InsetBoundaryPolygon(List<XYZ> polygon, List<Autodesk.Revit.DB.Wall> selectedWalls)
        {
            int n = polygon.Count;
            if (n < 3) return polygon;

            // The inset works on a counter-clockwise copy, so the left normal (-dy, dx) used below
            // points inward. The caller's list is not reversed in place.
            double twiceArea = 0.0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                twiceArea += polygon[i].X * polygon[j].Y - polygon[j].X * polygon[i].Y;
            }
            if (twiceArea < 0.0)
            {
                polygon = new List<XYZ>(polygon);
                polygon.Reverse();
            }

            double[] offsets = new double[n];
            // Each edge takes half the width of the wall whose chord is nearest to the edge
            // midpoint. With no usable wall the offset is 0 and the edge stays on the centerline.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                XYZ mid = new XYZ((polygon[i].X + polygon[j].X) / 2.0, (polygon[i].Y + polygon[j].Y) / 2.0, 0.0);
                double nearestDist = double.MaxValue;
                double nearestWidth = 0.0;
                foreach (Autodesk.Revit.DB.Wall wall in selectedWalls)
                {
                    LocationCurve loc = wall.Location as LocationCurve;
                    if (loc == null) continue;
                    double d = GeometryHelper.DistanceToSegment2D(mid, loc.Curve.GetEndPoint(0), loc.Curve.GetEndPoint(1));
                    if (d < nearestDist)
                    {
                        nearestDist = d;
                        nearestWidth = SafeWallWidthFt(wall);
                    }
                }
                offsets[i] = nearestWidth / 2.0;
            }

            (XYZ from, XYZ to)[] shifted = new (XYZ from, XYZ to)[n];
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double dx = polygon[j].X - polygon[i].X;
                double dy = polygon[j].Y - polygon[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length edge is kept as it is, because it has no direction to offset
                // along.
                if (len < 1e-10)
                {
                    shifted[i] = (polygon[i], polygon[j]);
                    continue;
                }
                double nx = -dy / len;
                double ny = dx / len;
                double offset = offsets[i];
                shifted[i] = (new XYZ(polygon[i].X + nx * offset, polygon[i].Y + ny * offset, polygon[i].Z),
                              new XYZ(polygon[j].X + nx * offset, polygon[j].Y + ny * offset, polygon[j].Z));
            }

            List<XYZ> result = new List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                int prev = (i - 1 + n) % n;
                // Each new corner is where the shifted previous edge meets the shifted current
                // edge. Parallel neighbours give null and fall back to the shifted start point.
                XYZ corner = GeometryHelper.LineLineIntersection2D(shifted[prev].from, shifted[prev].to, shifted[i].from, shifted[i].to);
                if (corner != null)
                {
                    // A corner more than three offsets from its original vertex is dropped. Very
                    // sharp angles would otherwise throw it far away. For a 0.8 ft wall the offset
                    // is 0.4 and the limit is 1.2 ft.
                    double maxMove = Math.Max(offsets[prev], offsets[i]) * 3.0;
                    if (GeometryHelper.DistSq2D(corner, polygon[i]) > maxMove * maxMove)
                        corner = null;
                }
                result.Add(corner ?? shifted[i].from);
            }
            return result;
        }

        /// <summary>
        /// Adds every group to furnitureGroups and extracts geometry once per
        /// group type.
        /// </summary>
        private static void ProcessGroupGeometry(Document doc, IEnumerable<ElementId> groupIds, Options geomOptions, HashSet<ElementId> processedGroupTypeIds, List<Group> furnitureGroups, List<FurnitureItemObject> furnitureItems, IReadOnlyList<string> innerBoundsNames, IReadOnlyList<string> outerBoundsNames)
        {
            foreach (ElementId groupId in groupIds)
            {
                Group group = doc.GetElement(groupId) as Group;
                if (group?.GroupType == null) continue;
                // Every group is added to furnitureGroups, but geometry is extracted only once per
                // group type. Further instances of the same type reuse that first item.
                furnitureGroups.Add(group);
                if (!processedGroupTypeIds.Add(group.GroupType.Id)) continue;
                FurnitureItemObject? item = FurnitureExport.ExtractFurnitureGeometryFromGroup(doc, group, geomOptions, innerBoundsNames, outerBoundsNames);
                if (item.HasValue)
                    furnitureItems.Add(item.Value);
            }
        }

        /// <summary>
        /// Finds non-nested furniture-category instances in the view whose
        /// origin (or, failing that, bounding-box center) is inside the bounds.
        /// </summary>
        private List<FamilyInstance> FindFurnitureWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints)
        {
            List<FamilyInstance> result = new List<FamilyInstance>();
            ElementMulticategoryFilter categoryFilter = new ElementMulticategoryFilter(RevitHelper.FurnitureCategories);
            FilteredElementCollector collector = new FilteredElementCollector(doc, activeViewId)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(categoryFilter);
            bool debug = Settings.Default.Debug;
            int candidateCount = 0;
            int nestedCount = 0;
            int noPointCount = 0;
            int outOfBoundsCount = 0;

            string Describe(FamilyInstance fi) =>
                $"'{fi.Symbol?.FamilyName}' / '{fi.Symbol?.Name}' ({fi.Category?.Name}, id {fi.Id})";

            foreach (Element element in collector)
            {
                if (!(element is FamilyInstance fi)) continue;
                candidateCount++;
                // Nested components are skipped; only their top-level host is collected.
                if (fi.SuperComponent != null)
                {
                    nestedCount++;
                    continue;
                }
                if (!(fi.Location is LocationPoint))
                {
                    noPointCount++;
                    continue;
                }
                // The transform origin is tested first. The bounding-box centre is the fallback
                // for items whose origin sits outside the outline while their body is inside.
                if (GeometryHelper.IsPointInPolygon2D(fi.GetTransform().Origin, boundsPoints))
                {
                    result.Add(fi);
                    continue;
                }
                XYZ center = TryGetBoundingBoxCenter(fi);
                if (center != null && GeometryHelper.IsPointInPolygon2D(center, boundsPoints))
                {
                    result.Add(fi);
                    if (debug)
                        LogHelper.Debug($"Furniture collection: kept via bbox center (origin out of bounds) {Describe(fi)}");
                }
                else
                {
                    outOfBoundsCount++;
                    if (debug)
                        LogHelper.Debug($"Furniture collection: OUT-OF-BOUNDS {Describe(fi)}");
                }
            }

            if (debug)
            {
                LogHelper.Debug($"Furniture collection in '{(doc.GetElement(activeViewId) as View)?.Name}': {candidateCount} candidate(s) -> kept {result.Count}; skipped {nestedCount} nested, {noPointCount} no-point, {outOfBoundsCount} out-of-bounds");
                foreach (FamilyInstance kept in result)
                    LogHelper.Debug($"  kept furniture: {Describe(kept)}");
            }
            return result;
        }

        private static XYZ TryGetBoundingBoxCenter(Element elem)
        {
            try
            {
                // A null view gives the model bounding box, so view cropping does not move the
                // centre.
                BoundingBoxXYZ bb = elem.get_BoundingBox(null);
                if (bb == null) return null;
                XYZ center = (bb.Min + bb.Max) / 2.0;
                return bb.Transform != null ? bb.Transform.OfPoint(center) : center;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds instances of the given categories hosted on the selected walls
        /// that aren't already in existingInstances. When bounds are given,
        /// instances on straight walls must lie within or near the bounds.
        /// </summary>
        private List<FamilyInstance> FindWallHostedInstances(Document doc, HashSet<ElementId> selectedWallIds, IEnumerable<FamilyInstance> existingInstances, BuiltInCategory[] categories, bool skipNested = false, List<XYZ> boundsPoints = null)
        {
            HashSet<ElementId> existingIds = new HashSet<ElementId>(existingInstances.Select(e => e.Id));
            ElementMulticategoryFilter categoryFilter = new ElementMulticategoryFilter(categories);
            // This collector covers the whole document, not just the active view. Hosted items are
            // therefore found even when the view hides them.
            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(categoryFilter);
            List<FamilyInstance> result = new List<FamilyInstance>();
            foreach (Element element in collector)
            {
                // Instances already in existingInstances are skipped, so concatenating the two
                // lists never repeats an element.
                if (!(element is FamilyInstance fi) || existingIds.Contains(fi.Id)) continue;
                if (skipNested && fi.SuperComponent != null) continue;
                if (!(fi.Host is Autodesk.Revit.DB.Wall hostWall) || !selectedWallIds.Contains(hostWall.Id)) continue;
                // The near-bounds check applies only on straight hosts; instances on curved
                // boundary walls are kept wherever they are. The tolerance is BoundaryToleranceFt.
                if (boundsPoints != null
                    && (hostWall.Location as LocationCurve)?.Curve is Line
                    && fi.Location is LocationPoint instanceLoc
                    && !GeometryHelper.IsPointWithinOrNearPolygon2D(instanceLoc.Point, boundsPoints, BoundaryToleranceFt))
                    continue;
                result.Add(fi);
            }
            return result;
        }

        /// <summary>
        /// Finds import instances in the view whose bounding-box center is inside the bounds.
        /// </summary>
        private List<ImportInstance> FindImportInstancesWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints)
        {
            List<ImportInstance> result = new List<ImportInstance>();
            FilteredElementCollector collector = new FilteredElementCollector(doc, activeViewId).OfClass(typeof(ImportInstance));
            View view = doc.GetElement(activeViewId) as View;
            foreach (Element element in collector)
            {
                if (!(element is ImportInstance import)) continue;
                // The bounding box is taken in the view, so its centre can shift with the view's
                // crop.
                BoundingBoxXYZ bb = element.get_BoundingBox(view);
                if (bb != null && GeometryHelper.IsPointInPolygon2D((bb.Min + bb.Max) / 2.0, boundsPoints))
                    result.Add(import);
            }
            return result;
        }

        private List<Autodesk.Revit.DB.Wall> FindWallsWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints, HashSet<ElementId> selectedWallIds)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc, activeViewId)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType();
            List<Autodesk.Revit.DB.Wall> result = new List<Autodesk.Revit.DB.Wall>();
            foreach (Element element in collector)
            {
                if (!(element is Autodesk.Revit.DB.Wall wall)) continue;
                if (wall.Location is LocationCurve loc
                    && !selectedWallIds.Contains(wall.Id)
                    && IsCurveWithinBounds(loc.Curve, boundsPoints))
                    result.Add(wall);
            }
            return result;
        }

        private List<FamilyInstance> FindDoorsWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints)
        {
            return FindPointInstancesWithinBounds(doc, activeViewId, boundsPoints, BuiltInCategory.OST_Doors);
        }

        private List<FamilyInstance> FindWindowsWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints)
        {
            return FindPointInstancesWithinBounds(doc, activeViewId, boundsPoints, BuiltInCategory.OST_Windows);
        }

        /// <summary>
        /// Non-nested instances of a category whose location point is inside the bounds.
        /// </summary>
        private static List<FamilyInstance> FindPointInstancesWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints, BuiltInCategory category)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc, activeViewId)
                .OfCategory(category)
                .WhereElementIsNotElementType();
            List<FamilyInstance> result = new List<FamilyInstance>();
            foreach (Element element in collector)
            {
                if (!(element is FamilyInstance fi) || fi.SuperComponent != null) continue;
                if (fi.Location is LocationPoint loc && GeometryHelper.IsPointInPolygon2D(loc.Point, boundsPoints))
                    result.Add(fi);
            }
            return result;
        }

        private List<Room> FindRoomsWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc, activeViewId)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType();
            List<Room> result = new List<Room>();
            foreach (Element element in collector)
            {
                // Rooms with no area (unplaced or not enclosed) are skipped.
                if (!(element is Room room) || room.Area <= 0.0) continue;
                if (room.Location is LocationPoint loc && GeometryHelper.IsPointInPolygon2D(loc.Point, boundsPoints))
                    result.Add(room);
            }
            return result;
        }

        private List<SpatialElement> FindSpacesWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc, activeViewId)
                .OfCategory(BuiltInCategory.OST_MEPSpaces)
                .WhereElementIsNotElementType();
            List<SpatialElement> result = new List<SpatialElement>();
            foreach (Element element in collector)
            {
                if (!(element is SpatialElement space) || space.Area <= 0.0) continue;
                if (space.Location is LocationPoint loc && GeometryHelper.IsPointInPolygon2D(loc.Point, boundsPoints))
                    result.Add(space);
            }
            return result;
        }

        private List<CurveElement> FindRoomSeparatorsWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints)
        {
            return FindSeparatorsWithinBounds(doc, activeViewId, boundsPoints, BuiltInCategory.OST_RoomSeparationLines);
        }

        private List<CurveElement> FindSpaceSeparatorsWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints)
        {
            return FindSeparatorsWithinBounds(doc, activeViewId, boundsPoints, BuiltInCategory.OST_MEPSpaceSeparationLines);
        }

        private static List<CurveElement> FindSeparatorsWithinBounds(Document doc, ElementId activeViewId, List<XYZ> boundsPoints, BuiltInCategory category)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc, activeViewId)
                .OfCategory(category)
                .WhereElementIsNotElementType();
            List<CurveElement> result = new List<CurveElement>();
            foreach (Element element in collector)
            {
                if (!(element is CurveElement separator)) continue;
                Curve curve = separator.GeometryCurve;
                if (curve != null && IsCurveWithinBounds(curve, boundsPoints))
                    result.Add(separator);
            }
            return result;
        }

        /// <summary>
        /// Finds the first Model Group whose placement point is inside the boundary
        /// and returns its GroupType name for use as the template name default.
        /// </summary>
        private static string FindModelGroupNameWithinBounds(Document doc, List<XYZ> boundsPoints)
        {
            FilteredElementCollector groupCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(Group))
                .WhereElementIsNotElementType();
            foreach (Element ge in groupCollector)
            {
                if (!(ge is Group group)) continue;
                LocationPoint loc = group.Location as LocationPoint;
                if (loc == null) continue;
                if (GeometryHelper.IsPointInPolygon2D(loc.Point, boundsPoints))
                    return group.GroupType?.Name;
            }
            return null;
        }

        /// <summary>
        /// Returns true if the Curve's midpoint or either endpoint falls
        /// inside the boundary polygon. Used to filter walls, separators, etc.
        /// </summary>
        private static bool IsCurveWithinBounds(Curve curve, List<XYZ> boundsPoints)
        {
            XYZ start = curve.GetEndPoint(0);
            XYZ end = curve.GetEndPoint(1);
            XYZ mid = curve.Evaluate(0.5, true);
            return GeometryHelper.IsPointInPolygon2D(mid, boundsPoints)
                || GeometryHelper.IsPointInPolygon2D(start, boundsPoints)
                || GeometryHelper.IsPointInPolygon2D(end, boundsPoints);
        }

        /// <summary>
        /// Draws the uploaded boundary as a filled region in the given view,
        /// using the first filled region type in the document.
        /// </summary>
        private static ElementId CreateBoundsPreviewRegion(Document doc, View view, List<XYZ> boundsPoints)
        {
            try
            {
                double shortCurveTol = doc.Application.ShortCurveTolerance;
                Autodesk.Revit.DB.CurveLoop loop = new Autodesk.Revit.DB.CurveLoop();
                for (int i = 0; i < boundsPoints.Count; i++)
                {
                    XYZ a = boundsPoints[i];
                    XYZ b = boundsPoints[(i + 1) % boundsPoints.Count];
                    // Edges shorter than the short-curve tolerance are skipped because
                    // Line.CreateBound rejects them. If this leaves the loop open,
                    // FilledRegion.Create throws and the preview has no region.
                    if (a.DistanceTo(b) < shortCurveTol) continue;
                    loop.Append(Autodesk.Revit.DB.Line.CreateBound(a, b));
                }
                Element anyRegionType = new FilteredElementCollector(doc)
                    .OfClass(typeof(FilledRegionType))
                    .FirstElement();
                // Without any filled region type in the document, no region is drawn and the
                // overrides skip it.
                if (anyRegionType == null) return ElementId.InvalidElementId;
                FilledRegion region = FilledRegion.Create(doc, anyRegionType.Id, view.Id, new List<Autodesk.Revit.DB.CurveLoop> { loop });
                return region.Id;
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"Upload Plan Template: CreateBoundsPreviewRegion failed: {ex.Message}");
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Draws wall curves as detail lines in the active plan view.
        /// </summary>
        private static List<ElementId> CreateWallPreviewCurves(Document doc, View view, List<Autodesk.Revit.DB.Wall> walls, List<XYZ> boundsPoints = null)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (Autodesk.Revit.DB.Wall wall in walls)
            {
                if (!(wall.Location is LocationCurve wallLoc)) continue;
                CreateClippedPreviewCurves(doc, view, wallLoc.Curve, boundsPoints, ids);
            }
            return ids;
        }

        /// <summary>
        /// Draws room/space separator curves as detail lines.
        /// </summary>
        private static List<ElementId> CreateSeparatorPreviewCurves(Document doc, View view, List<CurveElement> separators, List<XYZ> boundsPoints = null)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (CurveElement separator in separators)
            {
                if (separator.GeometryCurve == null) continue;
                CreateClippedPreviewCurves(doc, view, separator.GeometryCurve, boundsPoints, ids);
            }
            return ids;
        }

        /// <summary>
        /// Creates detail curve(s) for a curve, clipped to lie fully within the uploaded polygon.
        /// </summary>
        private static void CreateClippedPreviewCurves(Document doc, View view, Curve curve, List<XYZ> boundsPoints, List<ElementId> ids)
        {
            if (boundsPoints == null)
            {
                ids.Add(doc.Create.NewDetailCurve(view, curve).Id);
                return;
            }

            // The curve is broken into straight pieces before clipping, so arcs are previewed as
            // polylines inside the outline.
            List<(XYZ a, XYZ b)> segments = GeometryHelper.CurveToLineSegments(curve);
            double tol = doc.Application.ShortCurveTolerance;
            foreach ((XYZ a, XYZ b) in segments)
            {
                List<(XYZ a, XYZ b)> clippedParts = GeometryHelper.ClipSegmentToPolygon(a, b, boundsPoints);
                foreach ((XYZ a, XYZ b) part in clippedParts)
                {
                    if (part.a.DistanceTo(part.b) < tol) continue;
                    Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(part.a, part.b);
                    ids.Add(doc.Create.NewDetailCurve(view, line).Id);
                }
            }
        }

        /// <summary>
        /// Applies preview overrides: a light-blue solid fill for the bounds
        /// region, highlighted thick lines for exterior walls, blue lines for
        /// interior walls and thinner blue lines for separators.
        /// </summary>
        private static void ApplyPreviewOverrides(
            View view,
            ElementId boundsId,
            List<ElementId> exteriorWallIds,
            List<ElementId> interiorWallIds,
            List<ElementId> separatorIds)
        {
            Autodesk.Revit.DB.Color previewBlue = new Autodesk.Revit.DB.Color(0x3F, 0x5A, 0xF8);
            Autodesk.Revit.DB.Color templateHighlight = new Autodesk.Revit.DB.Color(0xF8, 0xC4, 0x3F);

            if (boundsId != ElementId.InvalidElementId)
            {
                FillPatternElement solidFill = new FilteredElementCollector(view.Document)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill);
                OverrideGraphicSettings boundsOvr = new OverrideGraphicSettings();
                boundsOvr.SetProjectionLineColor(previewBlue);
                boundsOvr.SetProjectionLineWeight(6);
                if (solidFill != null)
                {
                    boundsOvr.SetSurfaceForegroundPatternId(solidFill.Id);
                    boundsOvr.SetSurfaceForegroundPatternColor(previewBlue);
                }
                // The fill is 90% transparent, so elements under the preview region stay visible.
                boundsOvr.SetSurfaceTransparency(90);
                view.SetElementOverrides(boundsId, boundsOvr);
            }

            OverrideGraphicSettings thinOvr = new OverrideGraphicSettings();
            thinOvr.SetProjectionLineColor(previewBlue);
            thinOvr.SetProjectionLineWeight(6);

            OverrideGraphicSettings thickOvr = new OverrideGraphicSettings();
            thickOvr.SetProjectionLineColor(templateHighlight);
            thickOvr.SetProjectionLineWeight(8);

            OverrideGraphicSettings separatorOvr = new OverrideGraphicSettings();
            separatorOvr.SetProjectionLineColor(previewBlue);
            separatorOvr.SetProjectionLineWeight(4);

            foreach (ElementId id in exteriorWallIds)
                view.SetElementOverrides(id, thickOvr);
            foreach (ElementId id in interiorWallIds)
                view.SetElementOverrides(id, thinOvr);
            foreach (ElementId id in separatorIds)
                view.SetElementOverrides(id, separatorOvr);
        }

        public string GetName()
        {
            return "External Event Upload Plan Template";
        }

        // All four endpoint-pairing combinations between two walls
        private static readonly (int, int)[] EndpointPairs = new[] {
            (0, 0), (0, 1), (1, 0), (1, 1)
        };

        // ---- Diagnostic dump toggle ----
        // When true, the corrected boundary input segments are written to a
        // .txt under %TEMP% on every upload.
        private static readonly bool DumpBoundaryTrace = false;
    }
}
