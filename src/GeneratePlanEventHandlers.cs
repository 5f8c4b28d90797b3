/*
 * Runs the Generate Plan workflow as two Revit external events that share state through static
 * fields on GeneratePlanImport. StartGeneratePlanEventHandler has the user pick a point inside a
 * unit and finds its boundary walls with a temporary room. It then asks for entrance walls, and
 * for outer walls when none were detected, stores the results on the GeneratePlanImport window and
 * starts the generation job. GeneratePlanEventHandler later reads
 * GeneratePlanImport.generatePlanResult and replaces any earlier placement with walls or room
 * separation lines, doors, furniture and rooms. Every new element is recorded in gpAddedElements
 * and the set is grouped at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Finch.Revit;
using Sentry;

namespace Finch
{
    /// <summary>
    /// Places one generated plan result in the document; it is raised through
    /// GeneratePlanImport.generatePlanEvent after a result has been chosen.
    /// </summary>
    public class GeneratePlanEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            // A rolled back placement restores the earlier one, so it is tracked again.
            var earlierElements = GeneratePlanImport.gpAddedElements.ToList();
            // The group wraps every transaction in CreateUnit: Assimilate merges them into one
            // undo step named Generate Plan, and RollBack undoes all of them together.
            using (TransactionGroup transGroup = new TransactionGroup(GeneratePlanImport.Instance.Doc, "Generate Plan"))
            {
                transGroup.Start();
                try
                {
                    // Only exceptions from wall creation and from the grouping transaction reach
                    // this catch. Door, furniture and room failures are logged inside CreateUnit
                    // and do not roll the placement back.
                    CreateUnit(GeneratePlanImport.generatePlanResult);
                    transGroup.Assimilate();
                }
                catch (Exception e)
                {
                    LogHelper.CaptureException(e);
                    LogHelper.Debug(e.Message);
                    transGroup.RollBack();
                    GeneratePlanImport.gpAddedElements = earlierElements;
                }
            }
            // Runs after both success and rollback, so the plan window comes back in front either
            // way.
            GeneratePlanImport.BringToFront();
        }

        /// <summary>
        /// Walls and doors go into one transaction, because doors are hosted on the walls created
        /// just before them. Furniture is created next, then rooms in their own transaction after
        /// the walls are committed. Everything recorded in gpAddedElements is finally grouped under
        /// a type named after the template.
        /// </summary>
        void CreateUnit(GeneratePlanResult generatedPlanResult)
        {
            var level1 = GeneratePlanImport.Instance.ActiveLevel;
            Document doc = GeneratePlanImport.Instance.Doc;
            List<Element> unitWallElements = new List<Element>();

            using (Transaction tx = new Transaction(doc))
            {
                tx.Start("Creating Walls and Doors");
                try {
                    // The room found at the picked point, and every element from an earlier
                    // placement, are deleted. Generating again therefore replaces the previous
                    // plan instead of stacking a second one on top of it.
                    if (GeneratePlanImport.startingRoom != null && GeneratePlanImport.startingRoom.IsValidObject) {
                        doc.Delete(GeneratePlanImport.startingRoom.Id);
                    }
                    foreach (var item in GeneratePlanImport.gpAddedElements) {
                        // The validity check skips elements that are already gone, for example a
                        // door that was removed together with its host wall earlier in this loop.
                        if (item.IsValidObject) doc.Delete(item.Id);
                    }
                } catch {
                } finally {
                    // The list is cleared even when a delete throws, because the empty catch
                    // swallows the error.
                    GeneratePlanImport.gpAddedElements.Clear();
                }

                Revit.Building.SetTransactionFailureHandler(tx);
                unitWallElements = CreateUnitWalls(generatedPlanResult.PlanTemplate, level1);
                // Walls are recorded right away, so the next placement still removes them if door
                // placement fails afterwards.
                GeneratePlanImport.gpAddedElements.AddRange(unitWallElements);
                
                try {
                    // Door errors are logged and the walls still commit. A door with no matching
                    // symbol throws and stops the loop, so the doors after it are not placed.
                    CreateUnitDoors(unitWallElements, generatedPlanResult.PlanTemplate, doc, level1);
                } catch (Exception e) {
                    LogHelper.CaptureException(e);
                    LogHelper.Debug(e.Message);
                }

                tx.Commit();
            }

            var furnitureElementIds = new List<ElementId>();
            var planObjects = generatedPlanResult.PlanTemplate.PlanObjects;
            // BaseLevelElevationOffsetMm is a shared static. It is set to the active level
            // elevation in millimetres only for the Furniture.Create call, and the finally block
            // restores the previous value even when creation throws.
            var prevOffset = BIMImport.BaseLevelElevationOffsetMm;
            try
            {
                BIMImport.BaseLevelElevationOffsetMm = RevitHelper.FeetToMm(level1.Elevation);
                if (planObjects != null && planObjects.Count > 0)
                {
                    // Only runs when the template has plan objects; otherwise furnitureElementIds
                    // stays empty and no furniture is recorded.
                    furnitureElementIds = Furniture.Create(doc, planObjects, generatedPlanResult.PlanTemplate.PlanObjectTemplates, level1, null, null).AllIds;
                }
            }
            catch (Exception e)
            {
                LogHelper.CaptureException(e);
                LogHelper.Debug(e.Message);
            }
            finally
            {
                BIMImport.BaseLevelElevationOffsetMm = prevOffset;
            }

            // Only ids that still resolve to a valid element are recorded for deletion and
            // grouping.
            foreach (var id in furnitureElementIds)
            {
                var element = doc.GetElement(id);
                if (element != null && element.IsValidObject)
                {
                    GeneratePlanImport.gpAddedElements.Add(element);
                }
            }


            // A room failure is logged and the transaction still commits, keeping any rooms
            // created before the error.
            using (Transaction tx = new Transaction(doc))
            {
                tx.Start("Creating Rooms");
                try
                {
                    var roomElements = CreateRooms(doc, generatedPlanResult.PlanTemplate, level1);
                    GeneratePlanImport.gpAddedElements.AddRange(roomElements);
                }
                catch (Exception e)
                {
                    LogHelper.CaptureException(e);
                    LogHelper.Debug(e.Message);
                }
                tx.Commit();
            }

            // Ends without a group when nothing was recorded, for example when the template had no
            // wall guides, transitions, plan objects or subcontainers.
            if (GeneratePlanImport.gpAddedElements?.Count == 0)
            {
                LogHelper.Debug("No elements added by GP");
                return;
            }

            var groupIds = new List<ElementId>();
            // Elements invalidated since they were recorded are left out, because NewGroup takes
            // ids of existing elements.
            foreach (var element in GeneratePlanImport.gpAddedElements)
            {
                if (element.IsValidObject)
                {
                    groupIds.Add(element.Id);
                }
            }

            if (groupIds.Count == 0)
            {
                LogHelper.Debug("No groupable elements found");
                return;
            }

            using (Transaction tx1 = new Transaction(doc))
            {
                string name = GeneratePlanImport.generatePlanResult?.PlanTemplate?.Name;
                string id = GeneratePlanImport.generatePlanResult?.PlanTemplate?.Id;
                // Falls back to the template id when there is no name. Characters that are not
                // allowed in a group type name are stripped before it is assigned. A name already
                // in use (the template placed before) gets " (2)", " (3)" and so on.
                name = RevitHelper.RemoveIllegalCharacters(name ?? id);
                // The unique name is worked out before the transaction starts and applied to the
                // new group's type after creation.
                string typeName = Revit.Building.GetUniqueGroupTypeName(doc, name);
                tx1.Start($"Creating Group for PlanTemplate {name} ({id})");
                Revit.Building.SetTransactionFailureHandler(tx1);
                // All recorded walls, separation lines, doors, furniture and rooms become one
                // group.
                Group group = doc.Create.NewGroup(groupIds);
                // The group itself is recorded, so the next placement deletes it as well.
                GeneratePlanImport.gpAddedElements.Add(group);
                group.GroupType.Name = typeName;
                tx1.Commit();
            }
        }


        /// <summary>
        /// Converts the Finch transform array into a Revit Transform and applies it to the point.
        /// </summary>
        public static XYZ TransformPoint(XYZ point, double[] finchTransform)
        {
            return RevitHelper.FinchToTransform(finchTransform).OfPoint(point);
        }



        /// <summary>
        /// Creates one room per subcontainer at its reference point, moved into model space by that
        /// subcontainer's transform. Each room is named from the matching space type display name
        /// and tagged in the level's plan view.
        /// </summary>
        List<Element> CreateRooms(Document doc, PlanTemplate planTemplate, Level spaceLevel)
        {
            var addedRooms = new List<Element>();
            // ToDictionary throws when two space types share an Id, which ends room creation
            // before any room is made.
            var displayNameDict = planTemplate.SpaceTypes.ToDictionary(st => st.Id, dn => dn.DisplayName);
            // The view is null when the level has no associated plan view; the room tag is then
            // given InvalidElementId.
            var view = doc.GetElement(spaceLevel.FindAssociatedPlanViewId()) as View;
            foreach (var sc in planTemplate.SubContainers)
            {
                var refPoint = TransformPoint(RevitHelper.FinchToXYZ(sc.ReferencePoint), sc.Transform);
                // Only X and Y are used, so the room sits on spaceLevel whatever the Z of the
                // transformed point.
                var roomPoint = new UV(refPoint.X, refPoint.Y);
                var room = doc.Create.NewRoom(spaceLevel, roomPoint);
                addedRooms.Add(room);

                string name = sc.SpaceTypeId;
                // Without a matching space type, the raw SpaceTypeId becomes the room name.
                if (displayNameDict.ContainsKey(sc.SpaceTypeId)) { name = displayNameDict[sc.SpaceTypeId]; }
                room.Name = name;
                var roomTag = doc.Create.NewRoomTag(new LinkElementId(room.Id), roomPoint, view?.Id ?? ElementId.InvalidElementId);
                FamilySymbol fs = null;
                // The room tag setting is shared and guarded by SettingsLock; it is read under the
                // lock for each room. The tag type is only changed when the setting is still a
                // valid FamilySymbol.
                lock (BimImportOptionsConfig.SettingsLock) {
                    if (BimImportOptionsConfig.roomTagSetting != null && BimImportOptionsConfig.roomTagSetting.IsValidObject) {
                        if (BimImportOptionsConfig.roomTagSetting is FamilySymbol tagSymbol) {
                            fs = tagSymbol;
                        }
                    }
                }
                if (fs != null)
                {
                    try
                    {
                        // If the tag type cannot be changed, the failure is logged and the tag
                        // keeps the type it was created with.
                        roomTag.ChangeTypeId(fs.Id);
                    }
                    catch (Exception e)
                    {
                        LogHelper.CaptureException(e);
                        LogHelper.Debug("Failed to apply room tag type: " + e.Message);
                    }
                }
            }
            return addedRooms;
        }



        /// <summary>
        /// Places every door transition on the closest wall among the new unit walls, the boundary
        /// walls and the entrance walls picked at start.
        /// </summary>
        void CreateUnitDoors(List<Element> unitWallElements, PlanTemplate planTemplate, Document document, Level wallLevel)
        {
            // Boundary walls + generated unit walls = all walls for snap the doors  on
            List<Autodesk.Revit.DB.Wall> boundsAndUnitWalls = new List<Autodesk.Revit.DB.Wall>();

            foreach (var item in unitWallElements)
            {
                // Only walls are kept; room separation lines made for "none" guides cannot host
                // doors.
                if (item is Autodesk.Revit.DB.Wall wall)
                {
                    boundsAndUnitWalls.Add(wall);
                }
            }

            boundsAndUnitWalls.AddRange(GeneratePlanImport.boundaryWalls);

            //Entrance Walls from current GP window = walls for entrance placing
            List<Autodesk.Revit.DB.Wall> entranceWalls = new List<Autodesk.Revit.DB.Wall>();
            foreach (var entranceId in GeneratePlanImport.Instance.EntranceWalls)
            {
                // Entrance ids that no longer resolve to a wall are skipped.
                if (document.GetElement(entranceId) is Autodesk.Revit.DB.Wall entranceWall)
                {
                    entranceWalls.Add(entranceWall);
                }
            }

            List<Autodesk.Revit.DB.Wall> allWalls = boundsAndUnitWalls.Union(entranceWalls).ToList();

            foreach (Transition transition in planTemplate.Transitions)
            {
                // Transitions of any other type are ignored here.
                if (transition.Type == "door")
                {
                    double effectiveWidth = DoorHelper.GetEffectiveWidth(transition);
                    FamilySymbol doorFamilySymbol = RevitTypeHelper.GetFinchDoorSymbol(document, effectiveWidth, transition.DefinitionId);
                    if (doorFamilySymbol == null)
                    {
                        // This ends the method for all remaining transitions, and doors already
                        // placed stay in the transaction.
                        throw new Exception("Door not found");
                    }
                    var pointInput = RevitHelper.FinchToXYZ(transition.Location);
                    // Z is replaced by the level's project elevation, so the closest wall search
                    // and the placement happen at the level's height.
                    var point = new XYZ(pointInput.X, pointInput.Y, wallLevel.ProjectElevation);
                    
                    Autodesk.Revit.DB.Wall wallForDoor = DoorHelper.FindClosestWall(point, allWalls);
                    var finalDoor = DoorHelper.PlaceDoor(document, transition, effectiveWidth, doorFamilySymbol, wallForDoor, wallLevel, point, null);

                    if (finalDoor.IsValidObject)
                    {
                        GeneratePlanImport.gpAddedElements.Add(finalDoor);
                    }
                    else
                    {
                        // An invalid door is logged and not recorded, so it is neither deleted on
                        // the next run nor grouped.
                        LogHelper.Debug("Invalid door" + transition.Id);
                    }
                }
            }            
        }



        /// <summary>
        /// Turns each wall guide edge into model elements on level1. A "simple" guide becomes a
        /// wall of a width-specific type, and a "none" guide becomes a room separation line in the
        /// level's plan view. Guides of any other type produce nothing.
        /// </summary>
        List<Element> CreateUnitWalls(PlanTemplate planTemplate, Level level1)
        {
            List<Element> unitWalls = new List<Element>();
            var document = GeneratePlanImport.Instance.Doc;

            Level levelAbove = null;
            List<Level> allLevels = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .ToElements()
                .OfType<Level>()
                .ToList();

            if (allLevels != null && allLevels.Count > 0)
            {
                // The level above gives the new walls their top constraint; with no levels or no
                // level above, walls keep the default height.
                levelAbove = Revit.Building.FindLevelAbove(allLevels, level1);
            }

            // Wall types are cached by width in feet, so each width is looked up or created once
            // per call.
            Dictionary<double, WallType> wallTypesByWidth = new Dictionary<double, WallType>();
            List<Curve> boundsCurves = RevitHelper.FinchPolygonToRevitCurves(planTemplate.Bounds);
            
            
            foreach (var wallGuide in planTemplate.WallGuides.Guides)
            {
                // An edge must have exactly two vertex indices; any other count is logged,
                // reported as a warning and skipped.
                int[] vertexIds = planTemplate.WallGuides.EdgeGraph.Edges[wallGuide.Key];
                if (vertexIds.Length != 2)
                {
                    LogHelper.Debug($"Unit {planTemplate?.Id} have a edge with length that is not 2 {vertexIds?.Length}. Guide {wallGuide.Key}");
                    LogHelper.CaptureWarning($"Unit {planTemplate?.Id} have a edge with length that is not 2 {vertexIds?.Length}. Guide {wallGuide.Key}");
                    continue;
                }

                double[] p1 = planTemplate.WallGuides.EdgeGraph.Vertices[vertexIds[0]];
                double[] p2 = planTemplate.WallGuides.EdgeGraph.Vertices[vertexIds[1]];

                // Create the wall
                Curve curve = RevitHelper.FinchToRevitCurve(p1, p2);

                // Guide widths are in millimetres; the type name shows the width converted into
                // the document's display units.
                var myWidth = RevitHelper.MmToFeet(wallGuide.Value.Type.Width);

                if ((wallGuide.Value.Type.Type == "simple")) {
                    if (!wallTypesByWidth.ContainsKey(myWidth)) {
                        wallTypesByWidth.Add(myWidth, RevitTypeHelper.GetOrCreateWallType(document, RevitTypeHelper.FinchUnitWallTypeName + " " + RevitHelper.GetMmValueInDocumentUnits(document, wallGuide.Value.Type.Width), myWidth, WallFunction.Interior));
                    }
                    WallType wallType = wallTypesByWidth[myWidth];

                    // A cached type that has become invalid is fetched or created again and
                    // replaces the stale cache entry.
                    if (!wallType.IsValidObject) {
                        wallType = RevitTypeHelper.GetOrCreateWallType(document, RevitTypeHelper.FinchUnitWallTypeName + " " + RevitHelper.GetMmValueInDocumentUnits(document, wallGuide.Value.Type.Width), myWidth, WallFunction.Interior);
                        wallTypesByWidth[myWidth] = wallType;
                    }
                    // The wall is created non-structural with the default type, and its type is
                    // assigned after creation.
                    Autodesk.Revit.DB.Wall myWall = Autodesk.Revit.DB.Wall.Create(document, curve, level1.Id, false);
                    if (levelAbove != null) {
                        // The top constraint is set to the level above, so the wall height follows
                        // that level.
                        myWall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(levelAbove.Id);
                    }
                    // If the type cannot be assigned, the wall is deleted and the guide skipped,
                    // so no wall of the wrong type is left behind.
                    try {
                        myWall.WallType = wallType;
                    } catch {
                        LogHelper.Debug("Failed to set wall type " + wallType.Name + " for wall");
                        document.Delete(myWall.Id);
                        continue;
                    }
                    unitWalls.Add(myWall);

                    // Disallow wall joins at ends that lie on bounds
                    XYZ p1xyz = RevitHelper.FinchToXYZ(p1);
                    XYZ p2xyz = RevitHelper.FinchToXYZ(p2);

                    bool disallowStart = false;
                    bool disallowEnd = false;
                    foreach (var boundCurve in boundsCurves)
                    {
                        SetComparisonResult intersection = RevitHelper.IntersectCurves(curve, boundCurve);
                        
                        // An end counts as lying on the bounds when its distance to an overlapping
                        // bound curve is at most 0.1 internal units. In feet that is about 30 mm,
                        // so a wall ending 0.05 ft from the boundary is caught.
                        if (intersection == SetComparisonResult.Overlap)
                        {
                            IntersectionResult startDist = boundCurve.Project(p1xyz);
                            IntersectionResult endDist = boundCurve.Project(p2xyz);

                            if (startDist.Distance <= 0.1)
                            {
                                disallowStart = true;
                            }
                            if (endDist.Distance <= 0.1)
                            {
                                disallowEnd = true;
                            }
                        }
                    }

                    if (disallowStart)
                    {                        
                        // End index 0 is the wall's start and 1 its end; disallowing the join
                        // keeps Revit from joining the unit wall to a wall at that end.
                        WallUtils.DisallowWallJoinAtEnd(myWall, 0);
                    }
                    if (disallowEnd)
                    {                        
                        WallUtils.DisallowWallJoinAtEnd(myWall, 1);
                    }
                }
                else if (wallGuide.Value.Type.Type == "none") {
                    View view = document.GetElement(level1.FindAssociatedPlanViewId()) as View;

                    // matching the finch height at the generated level 1 
                    var level1Height = RevitHelper.FeetToMm(level1.ProjectElevation);
                    Curve curve1 = RevitHelper.FinchToRevitCurve(new double[] { p1[0], p1[1], level1Height}, new double[] { p2[0], p2[1], level1Height});
                    var array1 = new CurveArray();
                    array1.Append(curve1);
                    // The separation lines are added to the returned list, so they are recorded
                    // for deletion and grouping like the walls.
                    var separationLines = document.Create.NewRoomBoundaryLines(view.SketchPlane, array1, view);
                    foreach (var separationLine in separationLines) {
                        if (separationLine is Element element1) {
                            unitWalls.Add(element1);
                        }
                    }
                }
            }
            
            return unitWalls;
        }

        public string GetName()
        {
            return "External Event Generate Plan";
        }
        
    }

    /// <summary>
    /// Collects everything the plan window needs before a job can start: the unit boundary, the
    /// entrance walls, the outer walls, the document and the active level.
    /// </summary>
    public class StartGeneratePlanEventHandler : IExternalEventHandler
    {

        public void Execute(UIApplication app)
        {
            var failed = false;
            // The placement event is created on the first run and then reused.
            GeneratePlanImport.generatePlanEvent ??= ExternalEvent.Create(new GeneratePlanEventHandler());

            try {
                XYZ point = null;
                try {
                    
                    var pointSelectText = "Click inside the unit to generate a plan.";
                    FinchWindow.Instance.tbGeneratePlanInfo.Text = pointSelectText;
                    FinchWindow.Instance.lGpHeader.Content = "Unit";
                    // Points are picked without snapping. A cancel is logged quietly and any other
                    // error is shown; either way the plan window closes and the handler returns,
                    // and the finally block still resets the UI.
                    point = app.ActiveUIDocument.Selection.PickPoint(ObjectSnapTypes.None, pointSelectText);
                } catch (Exception ex) {
                    if (ex is Autodesk.Revit.Exceptions.OperationCanceledException) {
                        LogHelper.Debug("Room point selection canceled");
                    } else {
                        MessageBox.Show("Failed to pick a point:" + ex.Message);
                    }
                    GeneratePlanImport.SafeClose();
                    return;
                }
                Document doc = app.ActiveUIDocument.Document;

                try {
                    _ = GeneratePlanImport.Instance; // creates the window if still null
                    // Blocks the Revit thread until the plan window reports it is ready through
                    // GpWindowReady.
                    var gpWindow = GeneratePlanImport.GpWindowReady.Task.GetAwaiter().GetResult(); // returns when window is made and ready
                    var uiDoc = new UIDocument(doc);
                    // Setting the owner is posted to the window's own dispatcher, because the WPF
                    // window belongs to that thread.
                    gpWindow.Dispatcher.InvokeAsync(() => {
                        // Attach GP window to Revit main window as owner so it will go behind it but only for this session
                        new WindowInteropHelper(gpWindow).Owner = uiDoc.Application.MainWindowHandle;
                    });
                }catch(Exception ex) {
                    LogHelper.Debug("Failed to set Revit main window to owner of GP window " + ex.Message);
                }
                
                // Uses the boundary of the room at the picked point; see GetRoomBounds for how the
                // temporary room is handled.
                var (bounds, room2dGeometry, areaInFeet) = GetRoomBounds(doc, point);
                List<ElementId> boundsWalls = new List<ElementId>();
                List<ElementId> outerWalls = new List<ElementId>();
                foreach (var boundary in bounds)
                {
                    foreach (var bound in boundary)
                    {
                        if (doc.GetElement(bound.ElementId) is Autodesk.Revit.DB.Wall wallBorder)
                        {
                            boundsWalls.Add(wallBorder.Id);

                            // A wall counts as outer when its name starts with "Finch Outer Wall"
                            // or its type's function is Exterior.
                            if (wallBorder.Name.StartsWith("Finch Outer Wall") || wallBorder.WallType.Function == WallFunction.Exterior)
                            {
                                outerWalls.Add(wallBorder.Id);
                            }
                        }
                        else
                        {
                            // Boundaries that are not walls, such as room separation lines, are
                            // only logged and reported and take no further part.
                            var el = doc.GetElement(bound.ElementId);
                            LogHelper.Debug("Non wall boundary " + el?.Name);
                            LogHelper.CaptureWarning("Non wall boundary " + el?.Name);
                        }
                    }
                }

                IList<Reference> references = null;

                try
                {
                    var entranceText = "Select walls for entrance placement." + Environment.NewLine + "Click Finish to continue";
                    FinchWindow.Instance.tbGeneratePlanInfo.Text = entranceText;
                    FinchWindow.Instance.lGpHeader.Content = "Entrance";
                    // WallFilter allows only the unit's boundary walls to be picked; a cancel
                    // closes the plan window and ends the handler.
                    references = app.ActiveUIDocument.Selection.PickObjects(ObjectType.Element, new WallFilter(boundsWalls), entranceText).ToList();
                }
                catch (Exception)
                {
                    LogHelper.Debug("Entrance wall selection canceled");
                    GeneratePlanImport.SafeClose();
                    return;
                }
                List<ElementId> entrances = new List<ElementId>();
                foreach (var reference in references)
                {
                    entrances.Add(reference.ElementId);
                }
                app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId>());

                // Outer walls are only asked for when none were found automatically among the
                // boundary walls.
                if (outerWalls.Count == 0)
                {
                    IList<Reference> outerReference = null;

                    try
                    {
                        var outerText = "Select outer walls with daylight access." + Environment.NewLine + "Make sure that your Exterior walls families have their WallFunction set to Exterior";
                        FinchWindow.Instance.tbGeneratePlanInfo.Text = outerText;
                        FinchWindow.Instance.lGpHeader.Content = "Outer Walls";
                        outerReference = app.ActiveUIDocument.Selection.PickObjects(ObjectType.Element, new WallFilter(boundsWalls), outerText); 
                    }
                    catch (Exception)
                    {
                        LogHelper.Debug("Outer wall selection canceled");
                        GeneratePlanImport.SafeClose();
                        return;                        
                    }

                    foreach (var reference in outerReference)
                    {
                        outerWalls.Add(reference.ElementId);
                    }
                }

                Level activeLevel = doc.ActiveView.GenLevel;
                
                // The properties are set on the window's dispatcher. Invoke waits for this, so
                // they are all in place before StartJob runs.
                GeneratePlanImport.Instance.Dispatcher.Invoke(() =>
                {
                    GeneratePlanImport.Instance.WallElementBounds = boundsWalls;
                    GeneratePlanImport.Instance.WallCurveBounds = room2dGeometry;
                    GeneratePlanImport.Instance.OuterWalls = outerWalls;
                    GeneratePlanImport.Instance.EntranceWalls = entrances;
                    GeneratePlanImport.Instance.Doc = doc;
                    GeneratePlanImport.Instance.ActiveLevel = activeLevel;
                    GeneratePlanImport.Instance.AreaInSquareFeet = areaInFeet;
                });
            }
            catch (Exception e)
            {
                failed = true;
                GeneratePlanImport.SafeClose();
                LogHelper.CaptureException(e);
                LogHelper.Debug(e.Message);
            }
            finally
            {
                // Runs on early returns from a cancelled pick as well, so buttons are re-enabled
                // and the info text is reset in every case.
                FinchWindow.Instance.BtnGeneratePlan.IsEnabled = true;
                GeneratePlanImport.SafeInvoke((GeneratePlanImport w) => {w.BtnGenerate.IsEnabled = true;});
                app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId>());
                FinchWindow.Instance.tbGeneratePlanInfo.Text = "Generating Plans";
                FinchWindow.Instance.lGpHeader.Content = "Unit";
            }

            if (!failed)
            {
                // Runs off the Revit thread, so showing the window and starting the job do not
                // block Revit.
                Task.Run(async () => {
                    await GeneratePlanImport.ShowWindowAsync();
                    GeneratePlanImport.Instance.StartJob();
                });
            }
            else
            {
                MessageBox.Show("Generate Plan start failed", "Generate Plan failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        (IList<IList<BoundarySegment>> bounds, List<Curve> curves2d, double areaInFeets) GetRoomBounds(Document document, XYZ point)
        {
            // Returns the boundary segments, the 2D curves of the room's closed shell and the area
            // in square feet of the room at the point. A room is created there when none exists,
            // and all of it is read inside a transaction that is rolled back.
            IList<IList<BoundarySegment>> bounds;
            List<Curve> curves = new List<Curve>();
            double areaInFeets = 0;
            Room existingRoom = null;
            using (Transaction tx = new Transaction(document))
            {
                //Find location
                tx.Start("Creating temporary room");
                Room room = document.GetRoomAtPoint(point);
                if (room == null)
                {
                    // The temporary room is placed on the active view's level at the picked X and
                    // Y.
                    room = document.Create.NewRoom(document.ActiveView.GenLevel, new UV(point.X, point.Y));
                }
                else
                {
                    //If already exist, remove after finish.
                    existingRoom = room;
                }

                bounds = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
                GeometryElement geometry = room.ClosedShell;
                // Area and geometry are read before the rollback, while the room still exists.
                areaInFeets = room.Area;

                List<Curve> curves2d = new List<Curve>();

                foreach (var item in geometry)
                {
                    if (item is Solid solid)
                    {
                        GeometryHelper.Extract2dGeometry(solid, curves2d);
                    }
                }
                foreach(var item in curves2d) {
                    curves.Add(item);
                }
                // The rollback removes any temporary room; the boundary, curves and area read
                // above are kept.
                tx.RollBack();
            }
            // An existing room at the point is kept until a plan is placed, when
            // GeneratePlanEventHandler deletes it.
            GeneratePlanImport.startingRoom = existingRoom;
            return (bounds, curves, areaInFeets);
        }

        public string GetName()
        {
            return "External Event Find Walls From Point";
        }
        
    }

    /// <summary>
    /// Selection filter that only allows the given elements.
    /// </summary>
    public class WallFilter : ISelectionFilter
    {
        /// <summary>
        /// Ids of the elements the user may pick.
        /// </summary>
        private List<ElementId> validElements;

        public WallFilter(List<ElementId> elements)
        {
            validElements = elements;
        }
        public bool AllowElement(Element elem)
        {
            if (elem == null) { return false; }
            // Elements without a category are rejected before the id check.
            if (elem.Category == null) { return false; }
            return validElements.Contains(elem.Id);
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Every reference is accepted, so AllowElement alone decides what can be picked.
            return true;
        }
    }
}
