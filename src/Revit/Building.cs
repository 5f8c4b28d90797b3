/*
 * Turns a building's imported story, unit, wall, opening and space data into Revit levels, floors,
 * walls, doors, windows, views, groups, rooms and areas in one document. Build runs the steps in a
 * fixed order, each in its own transaction with the same failure preprocessor: levels, floors and
 * walls first, then views, units, story windows, and finally rooms and areas. Units that share a
 * plan template and handedness are built once, grouped, and then copied to every other such unit
 * with a relative transform. Instance lists, above all walls, carry results from one step to the
 * next, since doors and windows look for their host walls there. A static project bounding box
 * gathers floor extents across buildings so that MoveElevationMarkers can place the elevation
 * markers around all of them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Finch.Geometry;

namespace Finch.Revit
{
    using Floor = Autodesk.Revit.DB.Floor;
    using Line = Autodesk.Revit.DB.Line;
    using Wall = Autodesk.Revit.DB.Wall;

    /// <summary>
    /// Two instances are equal when their BuildingId matches. The input collections (stories,
    /// floorPoints, units, spaces, wallSegments, windowInstances and the lookups) are not filled
    /// anywhere in this class, so they must be populated before Build is called.
    /// </summary>
    public class Building
    {
        public List<Floor> floors = new List<Floor>();                                                              //  Lista med alla våningar
        public List<Wall> walls = new List<Wall>();                                                                 //  Temporär lista med alla väggar, bör rensas efter att allt skapats
        public List<Story> stories = new List<Story>();                                                            //  Informationi från Backend
        /// <summary>
        /// Keyed by story id. CreateWalls turns each polyline segment into an outer wall, and
        /// CreateFloors turns each polygon into one floor whose loops are its polylines.
        /// </summary>
        public Dictionary<string, List<Finch.Geometry.Polygon>> floorPoints = new Dictionary<string, List<Finch.Geometry.Polygon>>();  //  Outerwall-Polygonerna på varje våning
        /// <summary>
        /// Parallel to floorPoints: for a story id, entry k belongs to the k-th polygon in
        /// floorPoints. CreateWalls indexes it per polygon, so the list must be at least as long as
        /// that story's polygon list.
        /// </summary>
        public Dictionary<string, List<string>> floorPointsSubId = new Dictionary<string, List<string>>();

        /// <summary>
        /// Keyed by story id. It supplies GlobalTransform for unit world matrices and
        /// FindStoryHeight for wall heights. CheckAboveLevel indexes it directly, so every level it
        /// checks needs its story id here.
        /// </summary>
        public Dictionary<string, Finch.Story> finchStories = new Dictionary<string, Finch.Story>();


        /// <summary>
        /// Keyed by unit id. Furniture is created only for the unit that builds a plan-template
        /// group, so copies get furniture only through the group.
        /// </summary>
        public Dictionary<string, List<PlanObjectInstance>> unitPlanObjectInstances = new Dictionary<string, List<PlanObjectInstance>>();


        public List<WallSegment> wallSegments = new List<WallSegment>();                                            //  Informationi från Backend
        public List<Divider> dividers = new List<Divider>();                                                        //  Informationi från Backend
        public List<Transition> transitions = new List<Transition>();                                               //  Dörrar
        public List<WindowInstance> windowInstances = new List<WindowInstance>();                                   //  Window instances from extraction
        public List<FamilyInstance> windows = new List<FamilyInstance>();                                           //  Placerade fönster

        /// <summary>
        /// Replaced in Build by the result of CreateLevels, which follows the order of stories.
        /// </summary>
        public List<Level> levels = new List<Level>();                                                              //  Alla projektemts levels, finch:s version
        public List<FamilyInstance> doors = new List<FamilyInstance>();                                             //  Temporär lista med alla dörrar, bör rensas efter att allt skapats

        public List<Space> spaces = new List<Space>();                                                              //  Spaces = rum från backend, hålls här i värdefoll bara för att skapa rum och areor
        public List<Room> roomList = new List<Room>();                                                              //  Rum i detta buildingen

        public List<ViewPlan> viewPlans = new List<ViewPlan>();                                                     //  Alla viewplans (etasjeplaner) för detta buildingen        
        public List<ViewSheet> viewSheets = new List<ViewSheet>();                                                  //  Alla viewsheets för detta buildingen        
        public List<ViewSection> viewSections = new List<ViewSection>();                                            //  Alla viewsections för detta buildingen

        public Dictionary<string, Unit> units = new Dictionary<string, Unit>();                                    //  Informationi från Backend
        public Dictionary<string, string> planTemplateNames = new Dictionary<string, string>();                    //  Maps plan template IDs to their names for areas
        public Dictionary<string, Finch.Project.Program> programs = new Dictionary<string, Finch.Project.Program>();               //  Maps program IDs to their programs
        public Dictionary<string, PlanTemplate> planTemplates = new Dictionary<string, PlanTemplate>();             //  Plan templates lookup by ID
        public Dictionary<string, PlanAttachment> planAttachments = new Dictionary<string, PlanAttachment>();        //  Attachments lookup by id

        /// <summary>
        /// Coordinates are in millimetres, since BuildingHeight and SetTopFloorWallHeight convert
        /// its Z values with MmToFeet.
        /// </summary>
        public BoundingBox BoundingBox { get; set; }                                                               // Building bounding box

        /// <summary>
        /// Static, so it spans every Building built in the session. AddToProjectBoundingBox widens
        /// it with each floor's box in feet, and MoveElevationMarkers reads it.
        /// </summary>
        public static Autodesk.Revit.DB.BoundingBoxXYZ boundingBoxProject;

        public IFinchDebug debug;

        /// <summary>
        /// In millimetres. It is the default for actualFloorThicknessFt, the thickness of the
        /// "Finch Floor" type, and the last fallback in GetFloorTypeThickness.
        /// </summary>
        private static readonly double slabThickness = 500; // default floor slab thickness in mm
        public string BuildingId { get; }
        public string BuildingName { get; set; }                                                                    //  Building name        

        /// <summary>
        /// The setter takes millimetres and stores feet. The getter converts the stored feet to the
        /// document's display units, so a value read back equals the value set only when the
        /// document shows millimetres. The backing field starts at 0 until the setter runs.
        /// CreateWalls uses it as the outer wall type width, and CreateFloors offsets floor
        /// outlines by half of it.
        /// </summary>
        public double OuterWallDefaultWidth { 
            get { return RevitHelper.GetFeetValueInDocumentUnits(document, outerWallDefaultWidthft); }
            set { outerWallDefaultWidthft = RevitHelper.MmToFeet(value); }
        }

        public double StoryWallDefaultWidth { 
            get { return RevitHelper.GetFeetValueInDocumentUnits(document, storyWallDefaultWidthft); }
            set { storyWallDefaultWidthft = RevitHelper.MmToFeet(value); }
        }

        public double InnerWallDefaultWidth { 
            get { return RevitHelper.GetFeetValueInDocumentUnits(document, innerWallDefaultWidthft); }
            set { innerWallDefaultWidthft = RevitHelper.MmToFeet(value); }
        }
        private double outerWallDefaultWidthft;
        private double innerWallDefaultWidthft;
        private double storyWallDefaultWidthft;
        /// <summary>
        /// Starts at 500 mm in feet (about 1.64 ft) from the constructor. CreateFloors replaces it
        /// with the chosen floor type's thickness. Story inner wall heights and unit wall base
        /// offsets subtract it, so CreateFloors must run before CreateWalls and CreateUnits.
        /// </summary>
        private double actualFloorThicknessFt;

        public double BuildingHeight
        {
            get
            {
                // Worked example: a box from Z 0 to 30000 mm gives 30000 mm, returned as about
                // 98.4 ft. CreateViews uses it for the size of both sections.
                double buildingHeight = this.BoundingBox.Max[2] - this.BoundingBox.Min[2];
                return RevitHelper.MmToFeet(buildingHeight);
            }
        }

        public Document document;

        /// <summary>
        /// Filled by CreateLevels, which clears it first. CreateFloors looks up each story's level
        /// here, so CreateLevels must run before CreateFloors.
        /// </summary>
        private readonly Dictionary<string, Level> StoryLevel = new Dictionary<string, Level>(); // Finch StoryId -> RevitLevel

        /// <summary>
        /// Creates no Revit elements. It stores the document and id and sets the floor thickness to
        /// the 500 mm default until CreateFloors chooses a type.
        /// </summary>
        public Building(
            Document doc,
            string buildingId,
            IFinchDebug debugForm
            )
        {
            debug = debugForm;
            document = doc;
            BuildingId = buildingId;
            actualFloorThicknessFt = RevitHelper.MmToFeet(slabThickness);
        }

        /// <summary>
        /// Only BuildingId is compared, which keeps this consistent with GetHashCode, so two
        /// instances built from the same building count as the same key in sets and dictionaries.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Building))
            {
                return false;
            }
            return this.BuildingId == ((Building)obj).BuildingId;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(BuildingId);
        }

        /// <summary>
        /// Sets Finch's failure preprocessor on a transaction so that failures raised while
        /// committing are handled without warning dialogs.
        /// </summary>
        public static void SetTransactionFailureHandler(Transaction transaction)
        {
            var options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new FinchFailureHandling());
            transaction.SetFailureHandlingOptions(options);
        }

        /// <summary>
        /// The steps depend on their order: walls need the floor thickness set by CreateFloors,
        /// views need floors for their crop box, and story windows need the unit walls to exist as
        /// hosts. CreateUnits opens its own transactions, and Revit does not allow a second
        /// Transaction to start while another is open, so it runs between the others. The import
        /// step numbers 0 to 6 drive the progress display, and timer may be null.
        /// </summary>
        public void Build(bool? createFurniture, bool createRooms, ImportTimer timer = null)
        {
            using (Transaction t = new Transaction(document))
            {
                t.Start("Creating Levels, Floors and Story Walls");

                SetTransactionFailureHandler(t);

                timer?.StartStage("CreateLevels");
                BIMImport.SetImportStep(0);
                BIMImport.FlushUI();
                // The returned levels replace the field, because CreateWalls, CreateViews and
                // CreateUnits all read this.levels.
                this.levels = CreateLevels();
                timer?.StartStage("CreateFloors");
                BIMImport.SetImportStep(1);
                BIMImport.FlushUI();
                // Must run after CreateLevels, since each floor is placed on the level that
                // CreateLevels stored in StoryLevel for its story.
                CreateFloors();
                timer?.StartStage("CreateWalls");
                BIMImport.SetImportStep(2);
                BIMImport.FlushUI();
                // Runs after CreateFloors so that story inner wall heights subtract the thickness
                // of the floor type actually chosen.
                CreateWalls(levels, true);

                t.Commit();
            }
            using (Transaction t = new Transaction(document))
            {
                t.Start("Creating Views");

                SetTransactionFailureHandler(t);

                timer?.StartStage("CreateViews");
                BIMImport.SetImportStep(3);
                BIMImport.FlushUI();
                // Crop boxes come from floors on each level, so the floors must already be
                // committed in the previous transaction.
                CreateViews(this.levels);
                t.Commit();
            }
            timer?.StartStage("CreateUnits");
            BIMImport.SetImportStep(4);
            BIMImport.FlushUI();
            CreateUnits(createFurniture, createRooms, timer);

            // Story-level windows: placed on walls without a unit
            using (Transaction t = new Transaction(document))
            {
                t.Start("Creating Story Windows");
                SetTransactionFailureHandler(t);
                // Runs after CreateUnits, so a story window can find its host among the outer,
                // story and unit walls in this.walls.
                CreateStoryWindows(timer);
                t.Commit();
            }

            using (Transaction t = new Transaction(document))
            {
                t.Start("Creating Rooms and Areas");

                SetTransactionFailureHandler(t);

                timer?.StartStage("CreateRooms");
                BIMImport.SetImportStep(5);
                BIMImport.FlushUI();
                timer?.FlushAccumulated();
                if (createRooms)
                {
                    CreateRooms();
                }
                timer?.StartStage("CreateAreas");
                BIMImport.SetImportStep(6);
                BIMImport.FlushUI();
                // Areas are only created when no design option is active in the document.
                // Otherwise this step is skipped while rooms are still created.
                if (DesignOption.GetActiveDesignOptionId(document) == ElementId.InvalidElementId)
                {
                    CreateAreas();
                }
                t.Commit();
            }            
            timer?.FlushAccumulated();
        }

        /// <summary>
        /// Builds every unit in sorted key order. The first unit for each (plan template,
        /// handedness) pair creates its rooms, walls, doors, windows and furniture in place and
        /// groups them. Later units with the same pair copy that group with a relative transform,
        /// then add room tags and their own facade windows. Each unit runs inside its own try
        /// block, so a failing unit is logged and the loop goes on.
        /// </summary>
        private void CreateUnits(
            bool? createFurniture,
            bool createRooms,
            ImportTimer timer = null)
        {
            // Per-run caches (these must NOT be static, as we may import multiple buildings in same session)
            Dictionary<double, WallType> unitWallTypeCache = new Dictionary<double, WallType>();
            // Both caches share the (plan template id, handedness) key: transformCache holds the
            // inverse world transform of the unit that built the group, and copiedGroupCache holds
            // that group.
            Dictionary<(string planTemplateId, int handedness), Transform> transformCache = new Dictionary<(string planTemplateId, int handedness), Transform>();
            Dictionary<(string planTemplateId, int handedness), Group> copiedGroupCache = new Dictionary<(string planTemplateId, int handedness), Group>();
            // Maps the story id stored on each level to the level. The first level wins for a
            // repeated id, and levels with an empty id are left out.
            Dictionary<string, Level> levelsByFinchId = new Dictionary<string, Level>();
            foreach (Level level in this.levels)
            {
                string finchLevelId = DataStorageHelper.ReadFinchLevelId(level);
                if (!levelsByFinchId.ContainsKey(finchLevelId) && finchLevelId != "")
                {
                    levelsByFinchId.Add(finchLevelId, level);
                }
            }

            // Default options, shared by every group copy in this run.
            CopyPasteOptions copyPasteOptions = new CopyPasteOptions();

            // The sort fixes which unit of a template and handedness pair builds the source group,
            // and so whose rooms, walls and furniture are copied to the rest.
            var sortedUnitKeys = units.Keys.OrderBy(x => x);

            // Prepare furniture family symbols once per building. Each group's creators then
            // only read this result.
            FurniturePrepareResult furnitureSymbols = null;
            // A null createFurniture counts as false. Symbols are prepared from every unit's
            // instances at once, so each later Furniture.Create call only reads the prepared
            // result.
            if (createFurniture == true)
            {
                var allFurnitureInstances = new List<PlanObjectInstance>();
                foreach (var kvp in this.unitPlanObjectInstances)
                    allFurnitureInstances.AddRange(kvp.Value);
                if (allFurnitureInstances.Count > 0)
                    furnitureSymbols = Furniture.PrepareSymbols(document, allFurnitureInstances, Furniture.FurnitureObjects, timer);
            }

            int totalUnitCount = units.Count;
            int processedUnitCount = 0;
            var unitProgressSw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var key in sortedUnitKeys)
            {
                processedUnitCount++;
                BIMImport.SetImportStatus($"Creating unit {processedUnitCount}/{totalUnitCount}");
                // Progress moves from 4 toward 5 to match import step 4. For example, with 10
                // units the third gives 4.3. An empty units dictionary never enters the loop, so
                // there is no division by zero.
                BIMImport.SetImportProgress(4.0 + (double)processedUnitCount / totalUnitCount);
                // Throttled: flush the UI at most ~3 times per second.
                if (unitProgressSw.ElapsedMilliseconds > 300)
                {
                    BIMImport.FlushUI();
                    unitProgressSw.Restart();
                }

                try
                {
                    Unit unit = units[key];

                    // Units without a plan template cannot be built as plans.
                    if (unit.PlanTemplateId == null || !planTemplates.TryGetValue(unit.PlanTemplateId, out var unitPlanTemplate))
                    {
                        LogHelper.Debug($"Unit {key} has no usable plan template (PlanTemplateId='{unit.PlanTemplateId}') - skipping");
                        continue;
                    }
                    
                    // Level det hör till
                    if (!levelsByFinchId.TryGetValue(unit.StoryId ?? "", out var level))
                    {
                        LogHelper.Debug($"StoryId {unit.StoryId} for unit {unit.Id} not found");
                        continue;
                    }

                    // World = parent attachment transform x floor global transform (same transform that
                    // places bounds/walls).

                    Transform currentUnitTransform = RevitHelper.FinchToTransform(TryGetUnitWorldMatrix(unit, out var unitWorldMatrix) ? unitWorldMatrix : unit.GlobalTransform);

                    // The key includes handedness, so a mirrored and an unmirrored unit of the
                    // same template never share a group. Copying an unmirrored group with a
                    // mirroring transform would otherwise have to carry the flip.
                    int currentHandedness = Handedness(currentUnitTransform);
                    
                    var transformCacheKey = (unit.PlanTemplateId, currentHandedness);
                    if (!copiedGroupCache.ContainsKey(transformCacheKey))
                    {
                        // Walls rise to the level above only when it is more than 2000 mm higher
                        // and its gap matches the story height. Otherwise levelAbove stays null
                        // and the walls get an explicit height from SetTopFloorWallHeight.
                        Level levelAbove = FindLevelAbove(levels, level);
                        levelAbove = CheckAboveLevel(level, levelAbove);
                        if (levelAbove == null)
                        {
                            LogHelper.Debug("StoryId " + unit.StoryId + ", Level Above not found");
                        }

                        List<Room> unitRooms = new List<Room>();
                        List<RoomTag> roomTags = new List<RoomTag>();

                        // Rooms are made in their own committed transaction before the walls.
                        // Errors are logged and the commit still runs, so any rooms made before
                        // the error stay.
                        if (createRooms)
                        {
                            var roomSw = System.Diagnostics.Stopwatch.StartNew();
                            using (Transaction t = new Transaction(document))
                            {
                                t.Start("Creating Rooms for Unit " + unit.Id);

                                SetTransactionFailureHandler(t);

                                try
                                {
                                    var (createdRooms, createdTags) = CreateRoomsForUnit(level, unit.Id);
                                    unitRooms = createdRooms;
                                    roomTags = createdTags;
                                    // Track rooms for cleanup
                                    this.roomList.AddRange(createdRooms);
                                    LogHelper.Debug($"Created {createdRooms.Count} rooms for unit {unit.Id}");
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.CaptureException(ex);
                                    LogHelper.Debug("Failed to create rooms for unit " + unit.Id + ": " + ex.Message);
                                    // Continue without rooms
                                }

                                t.Commit();
                            }
                            roomSw.Stop();
                            timer?.AddDuration("CreateRoomsForUnit", roomSw.ElapsedMilliseconds);
                        }

                        // Walls, doors and inner windows share one transaction. Door and window
                        // errors are caught here. An exception from CreateUnitWalls leaves the
                        // block without Commit, so disposing the transaction rolls the whole step
                        // back, and the outer catch logs the unit.
                        var unitWallIds = new List<ElementId>();
                        var doorIds = new List<ElementId>();
                        var innerWindowIds = new List<ElementId>();
                        using (Transaction t = new Transaction(document))
                        {
                            t.Start("Creating Walls and Doors");
                            SetTransactionFailureHandler(t);

                            var wallsSw = System.Diagnostics.Stopwatch.StartNew();
                            unitWallIds = CreateUnitWalls(unitWallTypeCache, key, level, levelAbove);
                            wallsSw.Stop();
                            timer?.AddDuration("CreateUnitWalls", wallsSw.ElapsedMilliseconds);
                            try
                            {
                                var doorsSw = System.Diagnostics.Stopwatch.StartNew();
                                doorIds = CreateUnitDoors(key, timer);
                                doorsSw.Stop();
                                timer?.AddDuration("CreateUnitDoors", doorsSw.ElapsedMilliseconds);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.CaptureException(ex);
                                LogHelper.Debug(ex.Message);
                            }

                            try
                            {
                                var facadeWindowsSw = System.Diagnostics.Stopwatch.StartNew();
                                // With facadeOnly false both inner and facade windows of this unit
                                // are placed, but only the inner ones (Item1) are grouped. Facade
                                // windows stay outside the group because each copied unit places
                                // its own.
                                innerWindowIds = CreateUnitWindows(key, timer, facadeOnly: false).Item1;
                                facadeWindowsSw.Stop();
                                timer?.AddDuration("CreateUnitWindows", facadeWindowsSw.ElapsedMilliseconds);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.CaptureException(ex);
                                LogHelper.Debug(ex.Message);
                            }

                            t.Commit();
                        }

                        var furnitureIds = new List<ElementId>();
                        // Only the unit that builds the group gets furniture. Its ids are grouped,
                        // so every copy carries the same furniture.
                        if (createFurniture == true && unitPlanObjectInstances.ContainsKey(unit.Id))
                        {
                            var furnitureInstances = unitPlanObjectInstances[unit.Id];
                            try
                            {
                                // Debug: Log transform info before furniture creation
                                Transform inv = currentUnitTransform.Inverse;
                                LogHelper.Debug($"Unit {unit.Id} transform - Origin: ({currentUnitTransform.Origin.X:F2},{currentUnitTransform.Origin.Y:F2}), BasisX: ({currentUnitTransform.BasisX.X:F3},{currentUnitTransform.BasisX.Y:F3}), BasisY: ({currentUnitTransform.BasisY.X:F3},{currentUnitTransform.BasisY.Y:F3})");
                                LogHelper.Debug($"Unit {unit.Id} inverse - Origin: ({inv.Origin.X:F2},{inv.Origin.Y:F2}), BasisX: ({inv.BasisX.X:F3},{inv.BasisX.Y:F3}), BasisY: ({inv.BasisY.X:F3},{inv.BasisY.Y:F3})");

                                var furnitureResult = Furniture.Create(document, furnitureInstances, Furniture.FurnitureObjects, level, timer, furnitureSymbols);
                                furnitureIds = furnitureResult.AllIds;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.CaptureException(ex);
                                LogHelper.Debug(ex.Message);
                                // Continue without furniture
                            }
                        }

                        // unitWallIds holds the ids of walls and room boundary lines returned
                        // by CreateUnitWalls. When that list is empty, no group is created and
                        // nothing is cached. The next unit with the same key then tries to build
                        // the group again.
                        if (unitWallIds.Count == 0) //no walls found, hence the groupWalls fails
                        {
                            continue;
                        }
                        // This first pass only drops wall and boundary ids that no longer resolve
                        // to an element. Door, window and furniture ids are appended unchecked and
                        // are filtered with the rest when the group is created.
                        var elementIdsList = new List<ElementId>();

                        // Include walls, doors and windows
                        foreach(ElementId eid in unitWallIds)
                        {
                            if(document.GetElement(eid) != null)
                            {
                                elementIdsList.Add(eid);
                            }
                            else
                            {
                                LogHelper.Debug($"Element {eid} not found");
                            }
                        }
                        elementIdsList.AddRange(doorIds);
                        elementIdsList.AddRange(innerWindowIds);
                        elementIdsList.AddRange(furnitureIds);

                        foreach (Room room in unitRooms)
                        {
                            if (room != null && room.IsValidObject)
                            {
                                elementIdsList.Add(room.Id);
                            }
                        }

                        // Add room tags to group
                        foreach (RoomTag roomTag in roomTags)
                        {
                            if (roomTag != null && roomTag.IsValidObject)
                            {
                                elementIdsList.Add(roomTag.Id);
                            }
                        }

                        // Create the group for this plan template and cache it with the inverse transform

                        var groupCreationSw = System.Diagnostics.Stopwatch.StartNew();
                        using (Transaction t = new Transaction(document))
                        {
                            // The template name, or its id when the name is null, with illegal
                            // characters removed, is used both in the transaction name and as the
                            // base for the group type name.
                            string planTemplateName = RevitHelper.RemoveIllegalCharacters(unitPlanTemplate.Name ?? unitPlanTemplate.Id);
                            t.Start($"Creating Group for PlanTemplate {planTemplateName} ({unit.PlanTemplateId})");
                            SetTransactionFailureHandler(t);

                            // Every id is checked again, since an element may have been removed
                            // after its id was collected. Only ids that resolve to a valid element
                            // go into NewGroup.
                            var groupElementIds = new List<ElementId>();
                            foreach (ElementId elementId in elementIdsList)
                            {
                                var element = document.GetElement(elementId);
                                if (element == null)
                                {
                                    LogHelper.Debug($"Element {elementId} not found when creating group for unit {unit.Id}");
                                    continue;
                                }

                                if (!element.IsValidObject)
                                {
                                    LogHelper.Debug($"Element {elementId} is not a valid object when creating group for unit {unit.Id}");
                                    continue;
                                }

                                groupElementIds.Add(elementId);
                            }

                            Group group = document.Create.NewGroup(groupElementIds);
                            copiedGroupCache.Add(transformCacheKey, group);

                            // Mirrored groups get a " (mirrored)" suffix so that both handedness
                            // variants of one template have distinct group type names. A name
                            // already in use (a template of that name placed before) gets " (2)",
                            // " (3)" and so on.
                            group.GroupType.Name = GetUniqueGroupTypeName(document, currentHandedness < 0 ? $"{planTemplateName} (mirrored)" : planTemplateName);
                            // The inverse maps the source unit's world placement back to
                            // template-local space. Copies multiply their own world transform by
                            // it.
                            transformCache.Add(transformCacheKey, currentUnitTransform.Inverse);

                            t.Commit();
                        }
                        groupCreationSw.Stop();
                        timer?.AddDuration("CreateGroup", groupCreationSw.ElapsedMilliseconds);
                    }
                    else //type already created somewhere, and we have the transform
                    {
                        // Make a copy
                        var copySw = System.Diagnostics.Stopwatch.StartNew();
                        using (Transaction t = new Transaction(document))
                        {
                            t.Start("Creating Group For Unit " + unit.Id);

                            SetTransactionFailureHandler(t);

                            // Create the unit specific transform
                            Transform copiedInverseTransform = transformCache[transformCacheKey];
                            // Worked example with the same rotation: if the source unit sits at
                            // (10,0,0) and this unit at (30,5,0), the cached inverse moves by
                            // (-10,0,0) and the product moves by (20,5,0), taking the group from
                            // the source position to this one.
                            Transform unitSpecificTransform = currentUnitTransform.Multiply(copiedInverseTransform);
                            var groupIdList = new List<ElementId> { copiedGroupCache[transformCacheKey].Id };

                            var copyElementsSw = System.Diagnostics.Stopwatch.StartNew();
                            // Copying the group instance gives a new instance of the same group
                            // type, so the group type name set above is shared by all copies.
                            ICollection<ElementId> copiedIds = ElementTransformUtils.CopyElements(document, groupIdList, document, unitSpecificTransform, copyPasteOptions);
                            copyElementsSw.Stop();
                            timer?.AddDuration("CopyGroup > CopyElements", copyElementsSw.ElapsedMilliseconds);

                            // Create room tags for rooms in the copied group (with tooltip setting support)
                            if (createRooms)
                            {
                                // Rooms are collected from members of any copied group as well as
                                // from any room returned directly. Tags are created for them here
                                // because tags for copied rooms are made separately from the copy.
                                List<Room> copiedRooms = new List<Room>();
                                foreach (ElementId copiedId in copiedIds)
                                {
                                    var element = document.GetElement(copiedId);
                                    if (element is Group copiedGroup)
                                    {
                                        // Search group members for rooms
                                        foreach (var memberId in copiedGroup.GetMemberIds())
                                        {
                                            if (document.GetElement(memberId) is Room room)
                                            {
                                                copiedRooms.Add(room);
                                            }
                                        }
                                    }
                                    else if (element is Room copiedRoom)
                                    {
                                        copiedRooms.Add(copiedRoom);
                                    }
                                }

                                // Get floor plan view for this level
                                ViewPlan floorPlanView = document.GetElement(level.FindAssociatedPlanViewId()) as ViewPlan;
                                if (floorPlanView == null)
                                {
                                    LogHelper.Debug($"Warning: No floor plan view found for level {level.Name}, room tags will not be created for unit {unit.Id}");
                                }

                                // Create room tags for copied rooms (using tooltip setting)
                                FamilySymbol copiedRoomTagSymbol = GetConfiguredRoomTagSymbol();
                                var copiedRoomTagsSw = System.Diagnostics.Stopwatch.StartNew();
                                int tagCreatedCount = 0;
                                foreach (Room copiedRoom in copiedRooms)
                                {
                                    try
                                    {
                                        // Get the room's actual location
                                        if (copiedRoom.Location is LocationPoint copiedLocPoint)
                                        {
                                            // The tag is placed at the copied room's location
                                            // point, which has already been moved by the copy
                                            // transform. Rooms without a point location get no
                                            // tag.
                                            UV labelPos = new UV(copiedLocPoint.Point.X, copiedLocPoint.Point.Y);

                                            var copiedRoomTag = document.Create.NewRoomTag(
                                                new LinkElementId(copiedRoom.Id),
                                                labelPos,
                                                floorPlanView?.Id ?? ElementId.InvalidElementId
                                            );

                                            if (copiedRoomTag != null && copiedRoomTag.IsValidObject)
                                            {
                                                tagCreatedCount++;

                                                // Set type if available
                                                if (copiedRoomTagSymbol != null)
                                                {
                                                    try
                                                    {
                                                        copiedRoomTag.ChangeTypeId(copiedRoomTagSymbol.Id);
                                                    }
                                                    catch (Exception typeEx)
                                                    {
                                                        LogHelper.Debug($"Failed to set room tag type: {typeEx.Message}");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.CaptureException(ex);
                                        LogHelper.Debug($"Failed to create room tag for room {copiedRoom.Id}: {ex.Message}");
                                    }
                                }
                                copiedRoomTagsSw.Stop();
                                timer?.AddDuration("CopyGroup > RoomTags", copiedRoomTagsSw.ElapsedMilliseconds);

                                LogHelper.Debug($"Created {tagCreatedCount} room tags for {copiedRooms.Count} rooms in copied unit {unit.Id}");
                            }

                            // Create facade windows for the copied unit
                            try
                            {
                                var facadeCopySw = System.Diagnostics.Stopwatch.StartNew();
                                // facadeOnly true places only this unit's "outerWalls" windows,
                                // and Item2 holds their ids. Inner windows already came with the
                                // group.
                                List<ElementId> copyFacadeWindowIds = CreateUnitWindows(unit.Id, timer, facadeOnly: true).Item2;
                                facadeCopySw.Stop();
                                timer?.AddDuration("CopyGroup > FacadeWindows", facadeCopySw.ElapsedMilliseconds);
                                LogHelper.Debug($"Created {copyFacadeWindowIds.Count} facade windows for copied unit {unit.Id}");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.CaptureException(ex);
                                LogHelper.Debug("Failed to create facade windows for unit " + unit.Id + ": " + ex.Message);
                                // Continue without facade windows for this unit
                            }

                            t.Commit();
                        }
                        copySw.Stop();
                        timer?.AddDuration("CopyGroup", copySw.ElapsedMilliseconds);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.CaptureException(ex);
                    LogHelper.Debug("Unit " + key + " failed: " + ex.Message);
                }
            }
        }

        // finds units which doesn't fit in  it's plan template bounds (outer wall polygon vs polygon of
        // plan template). These are the cases where the plan doesn't match it's bounds.
        public List<UnfittedUnit> FindUnfittedUnits()
        {
            var result = new List<UnfittedUnit>();
            foreach (var key in units.Keys.OrderBy(x => x))
            {
                Unit unit = units[key];
                if (unit.PlanTemplateId == null || !planTemplates.TryGetValue(unit.PlanTemplateId, out var unitPlanTemplate))
                {
                    continue;
                }

                if (TryGetUnitWorldMatrix(unit, out var world) && !PlanFitCheck.PlanFitsUnit(unitPlanTemplate.Bounds, world, unit.Polygon))
                {
                    result.Add(new UnfittedUnit
                    {
                        UnitId = unit.Id,
                        StoryId = RawStoryId(unit.StoryId),
                        Label = DescribeUnit(unit),
                    });
                }
            }
            return result;
        }

        // Maps a stripped story id to the story's raw SubId; falls back to the stripped id.
        private string RawStoryId(string strippedStoryId)
        {
            if (strippedStoryId != null && finchStories.TryGetValue(strippedStoryId, out var story) && !string.IsNullOrEmpty(story.SubId))
                return story.SubId;
            return strippedStoryId;
        }

        /// <summary>
        /// Called only for units whose PlanTemplateId is set, since TryGetValue throws on a null
        /// key. Example result: "Tower 3 - unit u1 (plan "Studio")", with the template id used when
        /// no name is known and the building name when the unit has no story id.
        /// </summary>
        private string DescribeUnit(Unit unit)
        {
            planTemplateNames.TryGetValue(unit.PlanTemplateId, out var templateName);
            if (string.IsNullOrEmpty(templateName))
                templateName = unit.PlanTemplateId;
            string storyName = string.IsNullOrEmpty(unit.StoryId) ? BuildingName : GetLevelName(unit.StoryId);
            return $"{storyName} - unit {unit.Id} (plan \"{templateName}\")";
        }

        /// <summary>
        /// Single source of a unit's world matrix: channel attachment × building storey parent -
        /// the same chain used for bounds/walls.
        /// </summary>
        private bool TryGetUnitWorldMatrix(Unit unit, out double[] world)
        {
            world = null;
            if (unit == null || string.IsNullOrEmpty(unit.PlanAttachmentId))
                return false;
            if (!planAttachments.TryGetValue(unit.PlanAttachmentId, out var attachment) || attachment?.Transform == null || attachment.Transform.Length != 16)
                return false;
            if (unit.StoryId == null || !finchStories.TryGetValue(unit.StoryId, out var story))
                return false;
            var storyGlobal = story?.GlobalTransform;
            if (storyGlobal == null || storyGlobal.Length != 16)
                return false;
            // The story's global matrix is applied on the left, so the attachment transform is
            // applied first and the story transform after it.
            world = Compose(storyGlobal, attachment.Transform);
            return true;
        }

        /// <summary>
        /// Multiplies two row-major 4x4 matrices (S · A).
        /// </summary>
        private static double[] Compose(double[] s, double[] a)
        {
            var result = new double[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                        sum += s[row * 4 + k] * a[k * 4 + col]; // row of S · column of A
                    result[row * 4 + col] = sum;
                }
            return result;
        }

        /// <summary>
        /// Handedness of the unit transform: -1 for a mirrored (left-handed) transform, otherwise 1.
        /// Mirrored units get their own group so that group reuse keeps the mirroring.
        /// </summary>
        private static int Handedness(Transform t)
        {
            double cross = t.BasisX.CrossProduct(t.BasisY).Z;
            return cross < 0 ? -1 : 1;
        }

        // Creates doors for a specific unit
        // Find transitions where unitId matches and create doors for those
        private List<ElementId> CreateUnitDoors(string unitId, ImportTimer timer = null)
        {
            List<ElementId> unitDoorIds = new List<ElementId>();
            foreach (Transition transition in this.transitions)
            {
                if (transition.UnitId == unitId && transition.Type == "door")
                {
                    // A door symbol is looked up by effective width and definition id. A door
                    // with a missing symbol is skipped, so the doors placed keep their ids.
                    var effectiveWidth = DoorHelper.GetEffectiveWidth(transition);

                    var doorSymbolSw = System.Diagnostics.Stopwatch.StartNew();
                    FamilySymbol loadedDoorSymbol = RevitTypeHelper.GetFinchDoorSymbol(document, effectiveWidth, transition.DefinitionId);
                    doorSymbolSw.Stop();
                    timer?.AddDuration("Doors > GetSymbol", doorSymbolSw.ElapsedMilliseconds);
                    if (loadedDoorSymbol == null)
                    {
                        LogHelper.Debug($"Door symbol not found for definitionId='{transition.DefinitionId}', width={effectiveWidth}");
                        continue;
                    }

                    var findWallSw = System.Diagnostics.Stopwatch.StartNew();
                    // The offset Z is used only while searching for the wall. The point is then
                    // moved to the host wall level's elevation.
                    XYZ xyz = RevitHelper.FinchToXYZ(RevitHelper.OffsetPointZ(transition.Location, BIMImport.BaseLevelElevationOffsetMm));
                    // A door with no wall to host it is skipped, as a window is.
                    Wall hostWall = DoorHelper.FindWall(xyz, walls);
                    if (hostWall == null)
                    {
                        LogHelper.Debug($"No wall found for door at location ({xyz.X:F2}, {xyz.Y:F2})");
                        continue;
                    }
                    Level level = document.GetElement(hostWall.LevelId) as Level;
                    xyz = new XYZ(xyz.X, xyz.Y, level.ProjectElevation); // Set the door at the same height as the wall
                    findWallSw.Stop();
                    timer?.AddDuration("Doors > FindWall", findWallSw.ElapsedMilliseconds);

                    FamilyInstance doorInstance = DoorHelper.PlaceDoor(document, transition, effectiveWidth, loadedDoorSymbol, hostWall, level, xyz, timer);
                    doors.Add(doorInstance);
                    unitDoorIds.Add(doorInstance.Id);
                }
            }
            return unitDoorIds;
        }

        // Creates windows for a specific unit or facade windows
        // Find window instances where unitId matches and create windows for those
        // Returns (innerWindowIds, facadeWindowIds)
        private (List<ElementId>, List<ElementId>) CreateUnitWindows(string unitId, ImportTimer timer = null, bool facadeOnly = false)
        {
            var unitWindowIds = new List<ElementId>();
            var facadeWindowIds = new List<ElementId>();

            // With no walls at all, no window could find a host, so both lists are returned empty.
            if (this.walls.Count == 0)
            {
                LogHelper.Debug($"No walls found, skipping window creation for unit {unitId}");
                return (unitWindowIds, facadeWindowIds);
            }

            foreach (var windowInstance in this.windowInstances)
            {
                // Filter by unitId and facade scope
                if (windowInstance.UnitId != unitId)
                    continue;

                bool isFacadeOrOuterWallWindow = windowInstance.Attachment?.Type == "outerWalls";
                if (facadeOnly && !isFacadeOrOuterWallWindow)
                    continue;

                FamilyInstance window = PlaceWindow(windowInstance, timer);
                if (window != null)
                {
                    if (isFacadeOrOuterWallWindow)
                        facadeWindowIds.Add(window.Id);
                    else
                        unitWindowIds.Add(window.Id);
                }
            }

            return (unitWindowIds, facadeWindowIds);
        }

        /// <summary>
        /// Create story-level windows (windows without unit assignment).
        /// These are placed on the nearest wall at their location.
        /// </summary>
        private List<ElementId> CreateStoryWindows(ImportTimer timer = null)
        {
            var storyWindowIds = new List<ElementId>();

            if (this.walls.Count == 0)
            {
                return storyWindowIds;
            }

            foreach (var windowInstance in this.windowInstances)
            {
                // Only windows without unit assignment (unit windows are handled separately)
                if (!string.IsNullOrEmpty(windowInstance.UnitId))
                    continue;

                FamilyInstance window = PlaceWindow(windowInstance, timer);
                if (window != null)
                {
                    storyWindowIds.Add(window.Id);
                }
            }

            LogHelper.Debug($"Created {storyWindowIds.Count} story-level windows");
            return storyWindowIds;
        }

        /// <summary>
        /// Place a window family instance at the specified location on a nearby wall
        /// </summary>
        private FamilyInstance PlaceWindow(WindowInstance window, ImportTimer timer = null)
        {
            var width = WindowHelper.GetEffectiveWidth(window);
            var height = WindowHelper.GetEffectiveHeight(window);

            var symbolSw = System.Diagnostics.Stopwatch.StartNew();
            FamilySymbol windowSymbol = RevitTypeHelper.GetFinchWindowSymbol(document, width, height, window.DefinitionId);
            symbolSw.Stop();
            timer?.AddDuration("Windows > GetSymbol", symbolSw.ElapsedMilliseconds);
            if (windowSymbol == null)
            {
                LogHelper.Debug($"Window symbol not found for definitionId='{window.DefinitionId}', width={width}");
                return null;
            }

            // Convert location to Revit XYZ
            var findWallSw = System.Diagnostics.Stopwatch.StartNew();
            XYZ locationXYZ = RevitHelper.FinchToXYZ(RevitHelper.OffsetPointZ(window.Location, BIMImport.BaseLevelElevationOffsetMm));

            // Find a wall near this location
            Wall hostWall = DoorHelper.FindWall(locationXYZ, walls);
            if (hostWall == null)
            {
                LogHelper.Debug($"No wall found for window {window.Id} at location ({locationXYZ.X:F2}, {locationXYZ.Y:F2})");
                return null;
            }

            Level level = document.GetElement(hostWall.LevelId) as Level;
            locationXYZ = new XYZ(locationXYZ.X, locationXYZ.Y, level.ProjectElevation);
            findWallSw.Stop();
            timer?.AddDuration("Windows > FindWall", findWallSw.ElapsedMilliseconds);

            // Make sure the window family is activated
            if (!windowSymbol.IsActive)
            {
                windowSymbol.Activate();
            }

            // Create the window instance (no parameter flip - not a door)
            var instanceSw = System.Diagnostics.Stopwatch.StartNew();
            FamilyInstance windowInstance = document.Create.NewFamilyInstance(
                locationXYZ,
                windowSymbol,
                hostWall,
                level,
                Autodesk.Revit.DB.Structure.StructuralType.NonStructural
            );
            instanceSw.Stop();
            timer?.AddDuration("Windows > NewInstance", instanceSw.ElapsedMilliseconds);

            // Regenerate so LocationCurve is up to date for flipFacing
            var regenSw = System.Diagnostics.Stopwatch.StartNew();
            // Runs once per window so that the new instance and its host geometry are current
            // before the facing is checked. Its cost is recorded under "Windows > Regenerate".
            document.Regenerate();
            regenSw.Stop();
            timer?.AddDuration("Windows > Regenerate", regenSw.ElapsedMilliseconds);

            // Orient the window to face the correct direction
            Line hostWallLine = (hostWall.Location as LocationCurve).Curve as Line;
            XYZ faceDir = RevitHelper.PointToXYZ(window.Direction, false);
            XYZ wallDir = hostWallLine.Direction;

            // Worked example: a wall running along +X (angle 0) with the window facing +Y (π/2)
            // gives -π/2, which is ≤ 0, so the facing is flipped. Facing -Y gives π/2, so nothing
            // changes. Differences are wrapped into -π to π before the test.
            double faceAngle = Math.Atan2(faceDir.Y, faceDir.X);
            double wallAngle = Math.Atan2(wallDir.Y, wallDir.X);
            double angleDiff = wallAngle - faceAngle;
            if (angleDiff < -Math.PI) angleDiff += 2 * Math.PI;
            if (angleDiff > Math.PI) angleDiff -= 2 * Math.PI;

            if (angleDiff <= 0)
            {
                windowInstance.flipFacing();
            }

            // Set sill height (offset from level)
            Parameter offsetParam = windowInstance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
            if (offsetParam != null)
            {
                // A null sill height becomes 900 mm, and the value is stored in feet. Families
                // without the sill parameter keep their own default.
                double sillHeight = window.SillHeight ?? 900.0; // Default 900mm
                offsetParam.Set(RevitHelper.MmToFeet(sillHeight));
            }

            windows.Add(windowInstance);
            return windowInstance;
        }

        /// <summary>
        /// Returns the lowest level more than 2000 mm (about 6.56 ft) above bottomLevel, or null
        /// when none is. Example: with levels at 0, 1 and 3 m above a level at 0, the 3 m level is
        /// returned.
        /// </summary>
        public static Level FindLevelAbove(List<Level> levels, Level bottomLevel)
        {
            var sortedLevels = levels.OrderBy(l => l.Elevation);
            foreach (var level in sortedLevels)
            {
                if (level.Elevation > bottomLevel.Elevation + RevitHelper.MmToFeet(2000))
                {
                    return level;
                }
            }
            return null;
        }

        

        /// <summary>
        /// Each polyline of n points gives n-1 straight curves between consecutive points, moved by
        /// the base level offset. A closed outline needs its first point repeated at the end to
        /// yield a closing curve.
        /// </summary>
        private List<Curve> CreateBoundsList(Unit unit)
        {
            var boundsCurves = new List<Curve>();
                        
            foreach (var polyline in unit.BoundsPolygon.Polylines)
            {
                for (var i = 0; i < polyline.points.Length - 1; i++)
                {
                    var baseLevel1 = RevitHelper.OffsetPointZ(polyline.points[i], BIMImport.BaseLevelElevationOffsetMm);
                    var baseLevel2 = RevitHelper.OffsetPointZ(polyline.points[i + 1], BIMImport.BaseLevelElevationOffsetMm);
                    var curve = RevitHelper.FinchToRevitCurve(baseLevel1, baseLevel2);
                    boundsCurves.Add(curve);
                }
            }
            return boundsCurves;
        }

        /// <summary>
        /// Only wall guides with Source "unit-plan" are built. "simple" guides become interior
        /// walls and "none" guides become room boundary lines in the level's plan view. The
        /// returned ids hold the boundary lines and the walls after collinear joining, and those
        /// walls are also added to this.walls.
        /// </summary>
        private List<ElementId> CreateUnitWalls(
            Dictionary<double, WallType> unitWallTypeCache,
            string unitId,
            Level level,
            Level levelAbove)
        {
            var boundIds = new List<ElementId>();
            Unit unit = units[unitId];
            var boundsCurves = CreateBoundsList(unit);
            // This local list shadows the field of the same name. It holds only this unit's walls
            // until they are joined and appended to the field at the end.
            List<Wall> walls = new List<Wall>();
            foreach (var plan_guide in units[unitId].WallGuides.Guides)
            {
                //Skip creating outerWall here, plan guides become inner walls in the unit.
                if (plan_guide.Value.Source == "unit-plan")
                {
                    // Edges are indexed by the guide's key and must hold exactly two vertex
                    // indices. Any other length is logged as a warning and no element is created
                    // for that guide.
                    int[] edge = unit.WallGuides.EdgeGraph.Edges[plan_guide.Key];
                    if (edge.Length != 2)
                    {
                        LogHelper.Debug($"Unit {unit?.Id} have a edge with length that is not 2 {edge?.Length}. Guide {plan_guide.Key}");
                        LogHelper.CaptureWarning($"Unit {unit?.Id} have a edge with length that is not 2 {edge?.Length}. Guide {plan_guide.Key}");
                    } else
                    {
                        var point1_base_level = RevitHelper.OffsetPointZ(unit.WallGuides.EdgeGraph.Vertices[edge[0]], BIMImport.BaseLevelElevationOffsetMm);
                        var point2_base_level = RevitHelper.OffsetPointZ(unit.WallGuides.EdgeGraph.Vertices[edge[1]], BIMImport.BaseLevelElevationOffsetMm);
                        var curve = RevitHelper.FinchToRevitCurve(point1_base_level, point2_base_level);
                        // The width in feet is the cache key, so every guide of the same width in
                        // this run reuses one wall type, named after the width in document units.
                        var width = RevitHelper.MmToFeet(plan_guide.Value.Type.Width);

                        if (plan_guide.Value.Type.Type == "simple")
                        {
                            if (!unitWallTypeCache.ContainsKey(width))
                            {
                                unitWallTypeCache.Add(
                                    width,
                                    RevitTypeHelper.GetOrCreateWallType(
                                        document,
                                        RevitTypeHelper.FinchUnitWallTypeName + " " + RevitHelper.GetMmValueInDocumentUnits(document, plan_guide.Value.Type.Width),
                                        width,
                                        WallFunction.Interior));
                            }

                            WallType wallType = unitWallTypeCache[width];
                            // A cached type can stop being valid, for example after a rolled-back
                            // transaction. It is then looked up or created again and stored back
                            // in the cache.
                            if (!wallType.IsValidObject)
                            {
                                wallType = RevitTypeHelper.GetOrCreateWallType(
                                    document,
                                    RevitTypeHelper.FinchUnitWallTypeName + " " + RevitHelper.GetMmValueInDocumentUnits(document, plan_guide.Value.Type.Width),
                                    width,
                                    WallFunction.Interior);
                                unitWallTypeCache[width] = wallType;
                            }

                            Wall wall = Wall.Create(document, curve, level.Id, false);
                            wall.WallType = wallType;

                            // Walls go up to the level above when CreateUnits found a matching
                            // one. Otherwise they get an explicit height from
                            // SetTopFloorWallHeight.
                            if (levelAbove != null)
                            { wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(levelAbove.Id); }
                            else
                            { this.SetTopFloorWallHeight(wall, level); }

                            Parameter baseOffsetParameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                            if (baseOffsetParameter != null && !baseOffsetParameter.IsReadOnly)
                            {
                                // The base is lowered by the floor thickness, so the wall starts
                                // at the underside of the slab. It is set again after joining
                                // because the joiner may return different wall elements.
                                baseOffsetParameter.Set(-this.actualFloorThicknessFt);
                            }
                            walls.Add(wall);

                            var p1_orig = RevitHelper.FinchToXYZ(point1_base_level);
                            var p2_orig = RevitHelper.FinchToXYZ(point2_base_level);
                            // Prevent joins caused by coincident/overlapping inner walls
                            bool startOverlap = false;
                            bool endOverlap = false;
                            // When the wall overlaps a bounds curve and an end lies within 0.1 ft
                            // of that curve, joining is disallowed at that end. End 0 is the start
                            // and end 1 is the end.
                            foreach (var bCurve in boundsCurves)
                            {
                                if (RevitHelper.IntersectCurves(curve, bCurve) == SetComparisonResult.Overlap)
                                {
                                    var r1 = bCurve.Project(p1_orig);
                                    var r2 = bCurve.Project(p2_orig);
                                    if (r1.Distance <= 0.1) startOverlap = true;
                                    if (r2.Distance <= 0.1) endOverlap = true;
                                }
                            }
                            if (startOverlap) WallUtils.DisallowWallJoinAtEnd(wall, 0);
                            if (endOverlap) WallUtils.DisallowWallJoinAtEnd(wall, 1);
                        }
                        else if (plan_guide.Value.Type.Type == "none")
                        {
                            // Create line boundaries within plan view, returns their ids
                            ViewPlan viewPlan = document.GetElement(level.FindAssociatedPlanViewId()) as ViewPlan;
                            Curve curve1 = RevitHelper.FinchToRevitCurve(point1_base_level, point2_base_level);

                            CurveArray curveArray = new CurveArray();
                            curveArray.Append(curve1);
                            
                            foreach (var element in document.Create.NewRoomBoundaryLines(viewPlan.SketchPlane, curveArray, viewPlan))
                            {
                                Element element1 = element as Element;
                                if(element1 != null && !(element1 is Wall))
                                {
                                    boundIds.Add(element1.Id);
                                }
                            }

                        }
                    }
                }
            }

            // Merge touching collinear walls so they appear as one element
            walls = WallJoiner.JoinColinearWalls(document, walls);
            foreach (var room_wall in walls)
            {
                Parameter baseOffsetParameter = room_wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (baseOffsetParameter != null && !baseOffsetParameter.IsReadOnly)
                {
                    baseOffsetParameter.Set(-this.actualFloorThicknessFt);
                }
                boundIds.Add(room_wall.Id);
            }
            // unit walls are added to the list of walls so that doors and windows can find
            // their host walls among them
            this.walls.AddRange(walls);
            return boundIds;
        }

        /// <summary>
        /// Finds the units whose bounds lie at the elevation of the given level.
        /// </summary>
        /// <param name="revitLevel"></param>
        /// <returns></returns>
        private List<Unit> FindMatchingUnits(Level revitLevel)
        {
            List<Unit> matchingUnits = new List<Unit>();
            foreach (var key in units.Keys)
            {
                Unit unit = units[key];
                if (unit != null)
                { 
                    var elevation = RevitHelper.OffsetPointZ(
                        unit.BoundsPolygon.Polylines[0].points[0],
                        BIMImport.BaseLevelElevationOffsetMm)[2];
                    if (RevitTypeHelper.AlmostEqual(
                        revitLevel.ProjectElevation,
                        RevitHelper.MmToFeet(elevation),
                        0.001))
                    {
                        matchingUnits.Add(unit);
                    }
                }
            }
            return matchingUnits;
        }

        /// <summary>
        /// For each level, two area plans are created: one for the area scheme from
        /// FindAreaSchemeId(true), filled from each unit's bounds polygon and named after its
        /// program, and one for the scheme from FindAreaSchemeId(false), filled from the unit
        /// polygon and named after its plan template. GfaExclude drops a unit from the first plan,
        /// and NiaExclude drops it from the second.
        /// </summary>
        private void CreateAreas()
        {
            ElementId nlaSchemeId = RevitHelper.FindAreaSchemeId(document, false);
            var areaSchemeId = RevitHelper.FindAreaSchemeId(document, true);
            foreach (Level level in this.levels)
            {
                var nlaPlan = ViewPlan.CreateAreaPlan(document, nlaSchemeId, level.Id);
                var areaPlan = ViewPlan.CreateAreaPlan(document, areaSchemeId, level.Id);

                // Get units related to current level
                var levelUnits = FindMatchingUnits(level);

                // First create program areas
                foreach (var unit in levelUnits)
                {
                    // Units without a known program keep "Undefined" and are never excluded.
                    // Exclusion applies only when the program is found and its flag is true.
                    string programName = "Undefined"; 
                    if (unit.ProgramID != null && programs.ContainsKey(unit.ProgramID))
                    {
                        programName = programs[unit.ProgramID].DisplayName;
                        if (programs[unit.ProgramID].GfaExclude == true)
                        {
                            continue;
                        }
                    }
                    
                    // Boundary lines for this scheme
                    foreach (var curve in RevitHelper.FinchPolygonToRevitCurves(unit.BoundsPolygon))
                    {
                        document.Create.NewAreaBoundaryLine(
                            areaPlan.SketchPlane,
                            curve,
                            areaPlan);
                    }

                    // Create area at the unit's label position
                    Element area = document.Create.NewArea(
                        areaPlan,
                        RevitHelper.FinchToUV(unit.LabelPosition));

                    //retrieve floor ID for unit ID
                    string finchLevelId = GetLevelIdFromUnitId(unit.Id);
                    if (finchLevelId == "") {
                        finchLevelId = unit.StoryId;
                    }
                    
                    DataStorageHelper.WriteFinchLevelId(area, finchLevelId);

                    area.Name = programName;
                }

                foreach (var unit in levelUnits)
                {
                    if (unit.ProgramID != null && programs.ContainsKey(unit.ProgramID) && programs[unit.ProgramID].NiaExclude == true)
                    {
                        continue; //We don't want units in NLA  
                    }

                    var curves = RevitHelper.FinchPolygonToRevitCurves(unit.Polygon);

                    var labelPosition = RevitHelper.FinchToUV(unit.LabelPosition);
                    foreach (var curve in curves)
                    {
                        document.Create.NewAreaBoundaryLine(
                            nlaPlan.SketchPlane,
                            curve,
                            nlaPlan);
                    }

                    Autodesk.Revit.DB.Area area = document.Create.NewArea(nlaPlan, labelPosition);

                    // Use the plan template name (displayed in settings) for NLA areas
                    if (unit.PlanTemplateId != null && planTemplateNames.ContainsKey(unit.PlanTemplateId))
                    {
                        area.Name = planTemplateNames[unit.PlanTemplateId];
                    }
                    else if (unit.PlanTemplateId != null)
                    {
                        area.Name = unit.PlanTemplateId;
                    }
                    else
                    {
                        // Unit no longer has a plan template assigned
                        area.Name = "Undefined";
                    }
                }
            }
        }

        /// <summary>
        /// Worked example: "s1-2-u5" gives "s1-2". An id with no dash returns "", which callers
        /// treat as "no level id".
        /// </summary>
        private string GetLevelIdFromUnitId(string id)
        {
            string[] splittedLevelId = id.Split('-');
            if(splittedLevelId.Length < 2)
            {
                return "";
            }

            return splittedLevelId[0] + '-' + splittedLevelId[1];


        }

        /// <summary>
        /// Creates rooms for the spaces on each level that are not part of an imported unit.
        /// </summary>
        private void CreateRooms()
        {
            Dictionary<string, List<ElementId>> createdRooms = new Dictionary<string, List<ElementId>>();

            // Create a set of unit ids from our data for quick lookup
            var unitIdsSet = new HashSet<string>();
            foreach (var unitKey in units.Keys)
            {
                unitIdsSet.Add(unitKey);
            }

            // Get room tag type from global settings (persisted)
            FamilySymbol roomTagSymbol = GetConfiguredRoomTagSymbol();

            // Iterate through each level
            foreach (Level level in this.levels)
            {
                var levelId = DataStorageHelper.ReadFinchLevelId(level);

                // Filter spaces that belong to current level (a space without a unit by its own id)
                var filteredSpaces = this.spaces.Where(s =>
                    levelId == this.GetLevelIdFromUnitId(String.IsNullOrEmpty(s.UnitId) ? s.Id : s.UnitId));

                foreach (var space in filteredSpaces)
                {
                    // Skip spaces that are part of our units (they will be created as rooms with the unit)
                    if (!String.IsNullOrEmpty(space.UnitId) && unitIdsSet.Contains(space.UnitId))
                    {
                        continue; // Skip this space - it will be created as a room inside the unit
                    }

                    var (room, roomTag) = CreateRoomFromSpace(level, space, roomTagSymbol);

                    if (room != null)
                    {
                        if (space.DisplayName != null && space.DisplayName != "")
                        {
                            if (!createdRooms.ContainsKey(space.DisplayName))
                            {
                                createdRooms[space.DisplayName] = new List<ElementId>();
                            }
                            createdRooms[space.DisplayName].Add(room.Id);
                        }
                        // Track rooms for later set up
                        this.roomList.Add(room);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the configured room tag FamilySymbol from global settings.
        /// </summary>
        /// <returns>The configured FamilySymbol, or null if not configured or invalid.</returns>
        private FamilySymbol GetConfiguredRoomTagSymbol()
        {
            FamilySymbol roomTagSymbol = null;

            lock (BimImportOptionsConfig.SettingsLock)
            {
                if (BimImportOptionsConfig.roomTagSetting != null && BimImportOptionsConfig.roomTagSetting.IsValidObject)
                {
                    if (BimImportOptionsConfig.roomTagSetting is FamilySymbol familySymbol)
                    {
                        roomTagSymbol = familySymbol;
                    }
                }
            }

            return roomTagSymbol;
        }

        /// <summary>
        /// Creates a Revit Room from a Space (unsorted room) and creates a room tag for it.
        /// </summary>
        /// <param name="level">The level where the room should be placed</param>
        /// <param name="space">The space to create the room from</param>
        /// <param name="roomTagSymbol">Optional room tag type (from global settings)</param>
        /// <returns>A tuple of the created Room and RoomTag (null values on failure)</returns>
        private (Room room, RoomTag roomTag) CreateRoomFromSpace(Level level, Space space, FamilySymbol roomTagSymbol)
        {
            try
            {
                // Create the room at the specified location
                UV roomLocation = RevitHelper.FinchToUV(space.LabelPosition);
                // NewRoom places the room at the label point on the level, so its extent comes
                // from the walls and boundary lines around that point.
                Room room = document.Create.NewRoom(level, roomLocation);

                // Set the room name if provided
                if (space.DisplayName != null && space.DisplayName != "")
                {
                    room.Name = space.DisplayName;
                }
                else
                {
                    room.Name = space.Id;
                }

                // Get the floor plan view associated with the level
                ViewPlan floorPlan = document.GetElement(level.FindAssociatedPlanViewId()) as ViewPlan;

                // Create room tag at the space's label position
                RoomTag roomTag = document.Create.NewRoomTag(
                    new LinkElementId(room.Id),
                    roomLocation,
                    floorPlan?.Id ?? ElementId.InvalidElementId
                );

                // Set room tag type if available
                if (roomTagSymbol != null)
                {
                    try
                    {
                        roomTag.ChangeTypeId(roomTagSymbol.Id);
                    }
                    catch (Exception typeEx)
                    {
                        LogHelper.Debug($"Failed to set room tag type: {typeEx.Message}");
                        // Continue with default type
                    }
                }

                return (room, roomTag);
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                LogHelper.Debug($"Failed to create room for space {space.Id}: {ex.Message}");
                return (null, null);
            }
        }

        /// <summary>
        /// Creates Rooms for a specific unit.
        /// Finds all subrooms matching the unit and creates a Revit Room object for each.
        /// </summary>
        /// <param name="level">The level to create rooms on</param>
        /// <param name="unitId">The unit ID to create rooms for</param>
        /// <returns>List of created Room objects</returns>
        private (List<Room> rooms, List<RoomTag> tags) CreateRoomsForUnit(Level level, string unitId)
        {
            var createdRooms = new List<Room>();
            var createdTags = new List<RoomTag>();

            // Read the Finch level ID from the level
            var levelId = DataStorageHelper.ReadFinchLevelId(level);

            // Filter spaces - belong to current level AND match the unit ID
            var filteredSpaces = this.spaces.Where(s => 
                s.UnitId == unitId && 
                levelId == this.GetLevelIdFromUnitId(s.UnitId));

            // Get room tag type from global settings (persisted)
            FamilySymbol roomTagSymbol = GetConfiguredRoomTagSymbol();

            foreach (var space in filteredSpaces)
            {
                var (room, roomTag) = CreateRoomFromSpace(level, space, roomTagSymbol);
                
                if (room != null)
                {
                    createdRooms.Add(room);
                    if (roomTag != null)
                    {
                        createdTags.Add(roomTag);
                    }
                }
            }

            return (createdRooms, createdTags);
        }

        /// <summary>
        /// These scan every plan, sheet or section in the document on each call and compare names
        /// exactly. CreateViews uses them to avoid creating a second view with a name already in
        /// use.
        /// </summary>
        private bool ViewExists(string viewName)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Any(view => view.Name == viewName);
        }
        private bool ViewSheetExists(string viewSheetName)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Any(view => view.Name == viewSheetName);
        }

        private bool ViewSectionExists(string viewSectionName)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(ViewSection))
                .Cast<ViewSection>()
                .Any(view => view.Name == viewSectionName);
        }

        /// <summary>
        /// For each level with no plan view and no sheet of its name, a sheet, a cropped floor plan
        /// and a viewport are created. If at least one plan was created and a section type exists,
        /// a west and a south section through the middle of the first plan's crop box are added
        /// when their names are free. Throws when the document has no floor plan view type.
        /// </summary>
        private void CreateViews(List<Level> levels)
        {
            var viewFamilyType = RevitTypeHelper.FindFloorPlanViewType(document)
                ?? throw new Exception("No Floor Plan Family found");
            var titleBlockSymbol = RevitTypeHelper.GetFinchTitleBlockSymbol(document, "Standard");
            ViewPlan firstViewPlan = null;
            BoundingBoxXYZ propertyBoundingBox = null;
            foreach (var level in levels)
            {
                var levelName = level.Name;
                // Check if a ViewPlan with the same name already exists
                if (!ViewExists(levelName) && !ViewSheetExists(levelName))
                {
                    var sheet = ViewSheet.Create(document, titleBlockSymbol.Id);
                    viewSheets.Add(sheet);
                    sheet.Name = levelName;

                    // Create a new ViewPlan
                    var viewPlan = ViewPlan.Create(document, viewFamilyType.Id, level.Id);
                    viewPlan.Name = levelName;
                    // The crop box is taken from the first new level that has floors and then
                    // reused for every later plan, so all plans share one crop.
                    if (propertyBoundingBox == null)
                    {
                        propertyBoundingBox = GetBoundingBoxForLevel(level);
                    }
                    if (propertyBoundingBox != null)
                    {
                        viewPlan.CropBox = propertyBoundingBox;
                        viewPlan.CropBoxActive = true;
                    }

                    if (firstViewPlan == null)
                    {
                        firstViewPlan = viewPlan;
                    }
                    viewPlans.Add(viewPlan);
                    // The point is half the outline's width and height, measured from the
                    // outline's own size rather than its minimum corner.
                    UV sheetLocation = new UV(
                        (sheet.Outline.Max.U - sheet.Outline.Min.U) / 2,
                        (sheet.Outline.Max.V - sheet.Outline.Min.V) / 2);
                    Viewport viewport = Viewport.Create(document, sheet.Id, viewPlan.Id, new XYZ(sheetLocation.U, sheetLocation.V, 0));
                    ElementId viewportTypeId = viewport.GetTypeId();
                    if (viewportTypeId != null && viewportTypeId != ElementId.InvalidElementId)
                    {
                        Element viewportType = document.GetElement(viewportTypeId) as ElementType;
                        if (viewportType != null)
                        {
                            // The label setting belongs to the viewport type, so it changes every
                            // viewport of that type in the document, not just this one.
                            viewportType.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL)?.Set(0);
                        }
                    }
                }
            }

            // Sections are only made when this call created at least one plan, since their size
            // comes from that plan's crop box.
            if (firstViewPlan == null)
            {
                return;
            }

            var sectionViewFamily = FindViewSectionFamily();
            if (sectionViewFamily == null)
            {
                return;
            }
            // East and West uses X axis
            var cropBox = firstViewPlan.CropBox;
            double propertyWidth = cropBox.Max.X - cropBox.Min.X;
            var cropBoxHeight = cropBox.Max.Y - cropBox.Min.Y;
            var cropBoxDepth = cropBox.Max.Z - cropBox.Min.Z;
            // crossY is the midpoint of the crop box in X and crossX the midpoint in Y. Each
            // section cuts through the middle of the crop box.
            double crossY = (cropBox.Max.X + cropBox.Min.X) / 2;
            double crossX = (cropBox.Max.Y + cropBox.Min.Y) / 2;
            // West
            var boundingBoxWest = new BoundingBoxXYZ();

            // This particular view section has the y and z axis swapped as it looks better
            // when looking west
            var boundingBoxEastMaxPoint = new XYZ(BuildingHeight, cropBoxHeight, cropBoxDepth);
            var boundingBoxEastMinPoint = new XYZ(0, 0, 0);
            boundingBoxWest.Max = boundingBoxEastMaxPoint;
            boundingBoxWest.Min = boundingBoxEastMinPoint;
            Transform transformWest = Transform.Identity;
            transformWest.Origin = new XYZ(crossY, cropBox.Min.Y, cropBox.Max.Z);
            transformWest.set_Basis(0, Transform.Identity.BasisZ);
            transformWest.set_Basis(2, -Transform.Identity.BasisX);
            boundingBoxWest.Transform = transformWest;
            string westSectionName = this.BuildingName + " looking West";
            if (!ViewSectionExists(westSectionName))
            {
                var sectionWest = ViewSection.CreateSection(document, sectionViewFamily.Id, boundingBoxWest);
                sectionWest.Name = westSectionName;
                viewSections.Add(sectionWest);
            }

            // North and South is along X axis
            var boundingBoxSouthMaxPoint = new XYZ(propertyWidth, BuildingHeight, cropBoxDepth);
            var boundingBoxSouth = new BoundingBoxXYZ
            {
                Max = boundingBoxSouthMaxPoint,
                Min = boundingBoxEastMinPoint
            };
            Transform transformSouth = Transform.Identity;
            transformSouth.Origin = new XYZ(cropBox.Min.X, crossX, cropBox.Max.Z);
            transformSouth.set_Basis(1, Transform.Identity.BasisZ);
            transformSouth.set_Basis(2, -Transform.Identity.BasisY);
            boundingBoxSouth.Transform = transformSouth;
            string southSectionName = this.BuildingName + " looking South";
            if (!ViewSectionExists(southSectionName))
            {
                var sectionSouth = ViewSection.CreateSection(document, sectionViewFamily.Id, boundingBoxSouth);
                sectionSouth.Name = southSectionName;
                viewSections.Add(sectionSouth);
            }
            // When sheets are not wanted they are deleted after the plans are placed on them.
            // Deleting a sheet removes its viewports but keeps the floor plans.
            if (!BIMImport.CreateViewSheets)
            {
                // Delete the view sheets, keeping the floor plans
                var viewSheetIds = viewSheets.Select(vs => vs.Id).ToList();
                document.Delete(viewSheetIds);
            }
        }

        // Used to create bounding box in CreateView() and CreateElevation()
        // In order to be able to get bounding box of everything :)
        private static void AddToProjectBoundingBox(BoundingBoxXYZ bboxBottom)
        {
            if (boundingBoxProject == null)
            {
                boundingBoxProject = bboxBottom;
            }
            else
            {
                double maxX = bboxBottom.Max.X;
                double maxY = bboxBottom.Max.Y;
                double maxZ = bboxBottom.Max.Z;
                double minX = bboxBottom.Min.X;
                double minY = bboxBottom.Min.Y;
                double minZ = bboxBottom.Min.Z;
                if (boundingBoxProject.Max.X > maxX)
                {
                    maxX = boundingBoxProject.Max.X;
                }
                if (boundingBoxProject.Max.Y > maxY)
                {
                    maxY = boundingBoxProject.Max.Y;
                }
                if (boundingBoxProject.Max.Z > maxZ)
                {
                    maxZ = boundingBoxProject.Max.Z;
                }
                if (boundingBoxProject.Min.X < minX)
                {
                    minX = boundingBoxProject.Min.X;
                }
                if (boundingBoxProject.Min.Y < minY)
                {
                    minY = boundingBoxProject.Min.Y;
                }
                if (boundingBoxProject.Min.Z < minZ)
                {
                    minZ = boundingBoxProject.Min.Z;
                }

                boundingBoxProject.Max = new XYZ(maxX, maxY, maxZ);
                boundingBoxProject.Min = new XYZ(minX, minY, minZ);
            }
        }

        /// <summary>
        /// Returns the first view family type of the Section family in collector order, or null
        /// when the document has none, in which case CreateViews makes no sections.
        /// </summary>
        private ViewFamilyType FindViewSectionFamily()
        {
            FilteredElementCollector collector = new FilteredElementCollector(this.document)                
                .OfClass(typeof(ViewFamilyType));


            var sectionTypes = new List<ViewFamilyType>();
            foreach (var e in collector.ToElements())
            {
                if (e is ViewFamilyType viewFamilyType && viewFamilyType.ViewFamily == ViewFamily.Section)
                {
                    sectionTypes.Add(viewFamilyType);
                }
            }

            if (sectionTypes.Count > 0)
            {
                return sectionTypes[0]; // Return the first found ViewPlanType
            }
            else
            {
                return null; // No ViewPlanType found
            }
        }       

        /// <summary>
        /// Merges the geometry boxes of every floor on this level, or returns null when the level
        /// has none. The merged box is then widened by 10000 mm, about 32.81 ft, on each side in X
        /// and Y.
        /// </summary>
        private BoundingBoxXYZ GetBoundingBoxForLevel(Level level)
        {
            BoundingBoxXYZ bbox = null;
            foreach (var floor in this.floors)
            {
                if (floor.LevelId == level.Id)
                {
                    bbox = RevitHelper.MergeRevitBoundingBoxes(bbox, floor.get_Geometry(geometryOptions)?.GetBoundingBox());
                }
            }

            if (bbox == null) {
                return null;
            }

            double extrude = RevitHelper.MmToFeet(10000); // Offset from the boundaries (up to a limit set by autodesk (which seams to be 500))
            // To get rid of additional problems of LargeModel (Idk exactly what happens, but some elements seams to be
            // moved in the Z direction) we adjust the max of the z value based on the min value.
            bbox.Max = new XYZ(bbox.Max.X + extrude, bbox.Max.Y + extrude, bbox.Max.Z);
            bbox.Min = new XYZ(bbox.Min.X - extrude, bbox.Min.Y - extrude, bbox.Max.Z);
            return bbox;

        }

        /// <summary>
        /// Returns the floor type with this name when it exists. Otherwise it duplicates the
        /// document's default floor type and gives it one structural layer of the given thickness
        /// in feet, using a white "Finch Default Floor" material that is created if missing.
        /// </summary>
        private FloorType GetOrCreateFloorType(string name, double thickness)
        {
            FloorType floorType = RevitHelper.FindElement(document, typeof(FloorType), name, BuiltInCategory.OST_Floors) as FloorType;
            if (floorType != null)
            {
                return floorType;
            }

            // Duplicate the default floor type.
            ElementId baseElementId = Floor.GetDefaultFloorType(document, false);
            floorType = (document.GetElement(baseElementId) as FloorType).Duplicate(name) as FloorType;
            
            string materialName = "Finch Default Floor";
            Material mat = RevitHelper.FindElement(document, typeof(Material), materialName, BuiltInCategory.OST_Materials) as Material;
            if(mat == null){
                var newMatID = Material.Create(document, materialName);
                mat = document.GetElement(newMatID) as Material;
                mat.Color = new Color(255, 255, 255);
            }
            CompoundStructure structure = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, thickness, mat.Id);
            structure.EndCap = EndCapCondition.NoEndCap;
            floorType.SetCompoundStructure(structure);

            Parameter defaultThicknessParameter = floorType.get_Parameter(BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM);
            if (defaultThicknessParameter != null && !defaultThicknessParameter.IsReadOnly)
            {
                defaultThicknessParameter.Set(thickness);
            }
            return floorType;
        }

        /// <summary>
        /// Gets the total thickness of a floor type by reading its compound structure.
        /// </summary>
        /// <param name="floorType">The floor type to read thickness from</param>
        /// <returns>Total floor thickness in feet</returns>
        private double GetFloorTypeThickness(FloorType floorType)
        {
            try
            {
                var compoundStructure = floorType.GetCompoundStructure();
                if (compoundStructure != null)
                {
                    return compoundStructure.GetWidth();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"Could not get compound structure for floor type '{floorType.Name}': {ex.Message}");
            }

            // Fallback: try to get default thickness from type's built-in parameter
            var defaultThicknessParameter = floorType.get_Parameter(BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM);
            if (defaultThicknessParameter != null)
            {
                return defaultThicknessParameter.AsDouble();
            }

            // Last fallback: 500 mm
            return RevitHelper.MmToFeet(slabThickness);
        }

        /// <summary>
        /// Compares two level heights with a small tolerance.
        /// </summary>
        /// <param name="height1"></param>
        /// <param name="height2"></param>
        /// <returns></returns>
        private static bool LevelHeightIsEqual(double height1, double height2)
        {
            double epsilon = 0.00001;
            return Math.Abs(height1 - height2) < epsilon;
        }
        /// <summary>
        /// Returns null when the gap to levelAbove differs from the story's height. Example: a 3000
        /// mm story with the next level 3.2 m higher drops levelAbove, so walls get an explicit
        /// height. The level's story id must be a key in finchStories, or the lookup throws.
        /// </summary>
        private Level CheckAboveLevel(Level level, Level levelAbove)
        {
            // This is sometimes wrong in finch backend. We check if the levelAbove's difference in
            // elevation corresponds with the value in the storey's custom height. If they are not equal
            // we assume they are wrong in Finch.
            if (levelAbove != null)
            {
                string storyId = DataStorageHelper.ReadFinchLevelId(level);
                double storyHeight = RevitHelper.MmToFeet(this.finchStories[storyId].FindStoryHeight());
                double diffBetweenLevels = levelAbove.Elevation - level.Elevation;
                if(!LevelHeightIsEqual(storyHeight, diffBetweenLevels))
                {
                    levelAbove = null;
                }
            }
            return levelAbove;
        }

        /// <summary>
        /// Creates the outer walls from the floor polygons and the story-level inner walls for each level.
        /// </summary>
        private void CreateWalls(
            List<Level> levels,
            bool createOuterWalls = true)
        {
            // Outer walls
            double outerWallDefaultWidthFeet = outerWallDefaultWidthft;
            WallType outerwallType = RevitTypeHelper.GetOrCreateWallType(
                document,
                RevitTypeHelper.FinchOuterWallTypeName + " " + RevitHelper.GetMmValueInDocumentUnits(document, RevitHelper.FeetToMm(outerWallDefaultWidthFeet)),
                outerWallDefaultWidthFeet,
                WallFunction.Exterior);
            // levels[i] is paired with stories[i] by index, so the list passed in must follow the
            // order of stories, as CreateLevels returns it.
            for (var i = 0; i < levels.Count; i++)
            {
                var level = levels[i];
                Level levelAbove = null;
                if (i + 1 < levels.Count) 
                { 
                    levelAbove = levels[i + 1]; 
                }
                levelAbove = CheckAboveLevel(level, levelAbove);
                var storyId = this.stories[i].Id;
                bool structural = true;
                if (createOuterWalls)
                {
                    int meshId = 0;
                    // The key is built from the exact coordinates in point order, so repeated
                    // segments are skipped. Example: "0,0,0_1000,0,0". The same segment drawn in
                    // the opposite direction gives a different key and is not skipped.
                    HashSet<string> unique_walls = new HashSet<string>();
                    foreach (var polygon in this.floorPoints[storyId])
                    {
                        foreach (var polyline in polygon.Polylines)
                        {
                            var subId = this.floorPointsSubId[storyId][meshId];
                            for (var j = 0; j < polyline.points.Length - 1; j++)
                            {
                                var point1 = polyline.points[j];
                                var point2 = polyline.points[j + 1];
                                var uniqueness = String.Join(",", point1) + "_" + String.Join(",", point2);

                                if(unique_walls.Contains(uniqueness) == true)
                                {
                                    // Skip duplicate segments
                                    LogHelper.Debug($"Ignoring wall segment that is already added {uniqueness}");
                                    continue;
                                }

                                unique_walls.Add(uniqueness);
                                var curve = RevitHelper.FinchToRevitCurve(point1, point2);
                                var wall = Wall.Create(document, curve, level.Id, structural);

                                wall.WallType = outerwallType;

                                if (levelAbove != null)
                                {  wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(levelAbove.Id); }
                                else
                                { this.SetTopFloorWallHeight(wall, level); }

                                this.walls.Add(wall);
                            }
                        }
                        meshId++;
                    }
                }

                // Get all inner walls for level
                var innerWalls = wallSegments.Where(w => w.StoryId == stories[i].Id && w.Scope == "story");
                structural = false;
                var wallTypeCache = new Dictionary<double, WallType>();
                var levelInnerWalls = new List<Wall>();
                foreach (var wall in innerWalls)
                {
                    try
                    {

                        double width = RevitHelper.MmToFeet(wall.Geometry.Width);
                        var point1 = RevitHelper.OffsetPointZ(wall.Segment.Points[0], BIMImport.BaseLevelElevationOffsetMm);
                        var point2 = RevitHelper.OffsetPointZ(wall.Segment.Points[1], BIMImport.BaseLevelElevationOffsetMm);
                        var curve = RevitHelper.FinchToRevitCurve(point1, point2);
                        if (!wallTypeCache.ContainsKey(width))
                        {
                            wallTypeCache.Add(
                                width,
                                RevitTypeHelper.GetOrCreateWallType(
                                    document,
                                    RevitTypeHelper.FinchStoryWallTypeName + " " + RevitHelper.GetMmValueInDocumentUnits(document, wall.Geometry.Width),
                                    width,
                                    WallFunction.Interior));
                        }
                        WallType wallType = wallTypeCache[width];
                        Wall innerWall;
                        if (levelAbove != null)
                        {
                            // With a matching level above, the height is the gap minus the floor
                            // thickness. Example: a 9.84 ft (3000 mm) gap and a 500 mm slab (1.64
                            // ft) give about 8.20 ft. Otherwise the wall gets an explicit height
                            // from SetTopFloorWallHeight.
                            double height = levelAbove.Elevation - level.Elevation - actualFloorThicknessFt;
                            innerWall = Wall.Create(document, curve, wallType.Id, level.Id, height, 0, false, structural);
                        } else
                        {
                            innerWall = Wall.Create(document, curve, level.Id, structural);
                            SetTopFloorWallHeight(innerWall, level);
                        }
                        innerWall.WallType = wallType;

                        levelInnerWalls.Add(innerWall);
                    }
                    catch(Exception ex)
                    {
                        debug.Debug(ex.ToString());
                        if (wall.Type != null)
                        {
                            debug.Debug(wall.Type);
                        }
                        if (wall.UnitId != null)
                        {
                            debug.Debug(wall.UnitId);
                        }
                        if (wall.StoryId != null)
                        {
                            debug.Debug(wall.StoryId);
                        }
                        if(wall.Segment.Points.Count > 0 && wall.Segment.Points[0].Length > 2)
                        {
                            debug.Debug("start point x: " + wall.Segment.Points[0][0] + " y: " + wall.Segment.Points[0][1] + " z: " + wall.Segment.Points[0][2]);
                        }
                        if (wall.Segment.Points.Count > 1 && wall.Segment.Points[1].Length > 2)
                        {
                            debug.Debug("end point x: " + wall.Segment.Points[1][0] + " y: " + wall.Segment.Points[1][1] + " z: " + wall.Segment.Points[1][2]);
                        }
                    }
                }

                levelInnerWalls = WallJoiner.JoinColinearWalls(document, levelInnerWalls);
                this.walls.AddRange(levelInnerWalls);
            }
        }

        /// <summary>
        /// The height in feet starts as the bounding box top (mm plus base offset) minus the
        /// level's elevation. It is replaced by the story height when the level's story id is
        /// known. A negative result becomes 3000 mm, about 9.84 ft, and is logged. The value goes
        /// to the wall's unconnected height.
        /// </summary>
        private void SetTopFloorWallHeight(Wall wall, Level floorLevel)
        {
            double buildingHeightFeet = RevitHelper.MmToFeet(
                this.BoundingBox.Max[2] + BIMImport.BaseLevelElevationOffsetMm) - floorLevel.Elevation;

            // Use the storey's custom height when available, otherwise fall back to
            // the building bounding box (e.g. rebuild where stories aren't refreshed)
            string levelStoryId = DataStorageHelper.ReadFinchLevelId(floorLevel);
            if (this.finchStories.ContainsKey(levelStoryId))
            {
                buildingHeightFeet = RevitHelper.MmToFeet(this.finchStories[levelStoryId].FindStoryHeight());
            }

            if (buildingHeightFeet < 0)
            {
                buildingHeightFeet = RevitHelper.MmToFeet(3000); //Should work all the time for a intuitive good result
                LogHelper.Debug("Negative storyHeight for " + this.BuildingName + " " + floorLevel.Name);
            }
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(buildingHeightFeet);
        }

        /// <summary>
        /// Uses user-selected floor type from settings if available, otherwise creates default "Finch Floor".
        /// </summary>
        private void CreateFloors()
        {
            // Check for user-selected floor type from settings
            FloorType userSelectedFloorType = null;
            if (BimImportOptionsConfig.floorTypeSetting != null && BimImportOptionsConfig.floorTypeSetting.IsValidObject)
            {
                if (BimImportOptionsConfig.floorTypeSetting is FloorType floorType)
                {
                    userSelectedFloorType = floorType;
                }
            }

            FloorType finchFloorType;
            if (userSelectedFloorType != null)
            {
                finchFloorType = userSelectedFloorType;
                this.actualFloorThicknessFt = GetFloorTypeThickness(userSelectedFloorType);
                LogHelper.Debug($"Using selected floor type '{userSelectedFloorType.Name}' with thickness {RevitHelper.FeetToMm(this.actualFloorThicknessFt)}mm");
            }
            else
            {
                // Use default floor with 500mm thickness.
                finchFloorType = GetOrCreateFloorType("Finch Floor", RevitHelper.MmToFeet(slabThickness));
                this.actualFloorThicknessFt = RevitHelper.MmToFeet(slabThickness);
                LogHelper.Debug("Using default 'Finch Floor' with thickness 500mm");
            }
            ElementId type = finchFloorType.Id;

            bool firstFloor = true;
            foreach (var story in stories)
            {
                List<CurveLoop> curveLoopList = new List<CurveLoop>();
                // The loop list is cleared for each polygon, so each floor gets only that
                // polygon's loops. Each polyline must end on its starting point for
                // CurveLoop.Create to accept it.
                foreach (var polygon in floorPoints[story.Id])
                {
                    curveLoopList.Clear();
                    foreach (var polyline in polygon.Polylines)
                    {
                        List<Curve> curves = new List<Curve>();
                        double[] previousPoint = polyline.points[0];

                        for (var i = 1; i < polyline.points.Count(); i++)
                        {
                            double[] currentPoint = polyline.points[i];
                            var curve = RevitHelper.FinchToRevitCurve(previousPoint, currentPoint);
                            curves.Add(curve);
                            previousPoint = currentPoint;
                        }
                        CurveLoop simplePolyLoop = CurveLoop.Create(curves);
                        double offsetValue = 0;
                        // Loops are offset by half the outer wall width. The firstFloor flag is
                        // set false after the first polyline of the whole loop, across all
                        // stories, so only that one loop uses the negated value. When an offset
                        // fails, the loop is used unchanged and a warning is logged.
                        offsetValue = outerWallDefaultWidthft / 2.0;
                        CurveLoop offsetLoop = simplePolyLoop;
                        // Switch the direction of the positive offset
                        if (firstFloor)
                        {
                            offsetValue = -offsetValue;
                            try
                            {
                                offsetLoop = CurveLoop.CreateViaOffset(simplePolyLoop, offsetValue, new XYZ(0, 0, 1));
                            }
                            catch (Exception)
                            {
                                LogHelper.CaptureWarning("Building " + this.BuildingName + " firstfloor offset skip");
                                offsetLoop = simplePolyLoop; // Use original curve if offset fails
                            }
                            firstFloor = false;
                        }
                        else
                        {
                            try
                            {
                                offsetLoop = CurveLoop.CreateViaOffset(simplePolyLoop, offsetValue, new XYZ(0, 0, 1));
                            }
                            catch (Exception)
                            {
                                LogHelper.CaptureWarning("Building " + this.BuildingName + " floor offset skip");
                                offsetLoop = simplePolyLoop; // Use original curve if offset fails
                            }
                        }
                        curveLoopList.Add(offsetLoop);
                    }
                    try
                    {
                        // The story's level comes from StoryLevel, filled by CreateLevels. Each
                        // created floor also widens the static project bounding box used by
                        // MoveElevationMarkers.
                        Floor finchFloor = Floor.Create(document, curveLoopList, type, this.StoryLevel[story.Id].Id);
                        this.floors.Add(finchFloor);
                        AddToProjectBoundingBox(finchFloor.get_BoundingBox(null));
                    } catch (Exception e)
                    {
                        LogHelper.Debug(story.Id + e.ToString());                        
                    }
                }
            }
        }

        /// <summary>
        /// Empties only the local lists of rooms, doors, floors, walls, sheets and sections. The
        /// Revit elements themselves stay in the document.
        /// </summary>
        public void Clear()
        {
            this.roomList.Clear();
            this.doors.Clear();
            this.floors.Clear();
            this.walls.Clear();
            this.viewSheets.Clear();
            this.viewSections.Clear();
        }

        /// <summary>
        /// A numeric second dash part is shown one higher. Example: "st-0" gives the building name
        /// followed by " " and " 1". An id without a numeric second part is appended whole.
        /// </summary>
        private string GetLevelName(string storyId)
        {
            string[] storyIdParts = storyId.Split('-');

            string formattedStoryId = storyId;
            if (storyIdParts.Length > 1 && int.TryParse(storyIdParts[1], out int suffix))
            {
                formattedStoryId = " " + (suffix + 1).ToString();
            }

            return BuildingName + " " + formattedStoryId;
        }

        /// <summary>
        /// The name, or the name with the first free " (n)", among the document's group types.
        /// </summary>
        internal static string GetUniqueGroupTypeName(Document document, string baseName)
        {
            return GetUniqueName(baseName, new HashSet<string>(new FilteredElementCollector(document).OfClass(typeof(GroupType)).Select(gt => gt.Name)));
        }

        internal static string GetUniqueName(string baseName, HashSet<string> usedNames)
        {
            if (!usedNames.Contains(baseName))
            {
                return baseName;
            }

            int suffix = 2;
            // Duplicate names get suffixes starting at (2). For "L1" with "L1" and "L1 (2)"
            // already taken, the result is "L1 (3)". Names are compared as usedNames compares them
            // (level names case-insensitively).
            string candidate = $"{baseName} ({suffix})";
            while (usedNames.Contains(candidate))
            {
                suffix++;
                candidate = $"{baseName} ({suffix})";
            }

            return candidate;
        }

        /// <summary>
        /// The level already tied to this story id wins. Otherwise the first existing level not yet
        /// owned, whose elevation in millimetres matches the rounded story elevation, is reused.
        /// Ownership keeps one level from serving two stories.
        /// </summary>
        private Level FindOrReuseLevel(
            string storyId,
            double elevation,
            List<Level> existingLevels,
            Dictionary<string, Level> levelByFinchId,
            HashSet<Level> ownedLevels)
        {
            if (levelByFinchId.TryGetValue(storyId, out Level existingLevel))
            {
                return existingLevel;
            }

            return existingLevels.FirstOrDefault(level =>
                !ownedLevels.Contains(level) &&
                MathComparisonUtils.IsAlmostEqual(RevitHelper.FeetToMm(level.Elevation), Math.Round(elevation)));
        }

        /// <summary>
        /// For each story, a level is reused or created; the story id is written to it and it is
        /// stored in StoryLevel. Levels that already carry an id count as owned and are only reused
        /// for that id. Reused levels keep their name but get the story's elevation, while new ones
        /// get a unique name. A repeated story id makes StoryLevel.Add throw.
        /// </summary>
        internal List<Level> CreateLevels()
        {
            List<Level> levels = new List<Level>();
            this.StoryLevel.Clear();

            var existingLevels = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .ToList();
            var levelByFinchId = new Dictionary<string, Level>();
            var ownedLevels = new HashSet<Level>();
            // Names are compared case-insensitively, so "L1" and "l1" count as the same name when
            // GetUniqueName picks a free one.
            var usedLevelNames = new HashSet<string>(
                existingLevels.Select(level => level.Name),
                StringComparer.OrdinalIgnoreCase);

            foreach (Level level in existingLevels)
            {
                string finchLevelId = DataStorageHelper.ReadFinchLevelId(level);
                if (finchLevelId != "")
                {
                    ownedLevels.Add(level);
                    if (!levelByFinchId.ContainsKey(finchLevelId))
                    {
                        levelByFinchId.Add(finchLevelId, level);
                    }
                }
            }

            for (var i = 0; i < stories.Count; i++)
            {
                var levelName = GetLevelName(stories[i].Id);
                Level newLevel = FindOrReuseLevel(
                    stories[i].Id,
                    stories[i].Elevation,
                    existingLevels,
                    levelByFinchId,
                    ownedLevels);
                if (newLevel == null)
                {
                    newLevel = Level.Create(document, RevitHelper.MmToFeet(stories[i].Elevation));
                    string uniqueLevelName = GetUniqueName(levelName, usedLevelNames);
                    DataStorageHelper.WriteFinchLevelId(newLevel, stories[i].Id);
                    newLevel.Name = uniqueLevelName;
                    usedLevelNames.Add(uniqueLevelName);
                }
                else
                {
                    // A reused level is moved to the story's elevation and rewritten with the
                    // story id, so the next import finds it by id.
                    newLevel.Elevation = RevitHelper.MmToFeet(stories[i].Elevation);
                    DataStorageHelper.WriteFinchLevelId(newLevel, stories[i].Id);
                }

                ownedLevels.Add(newLevel);
                if (!levelByFinchId.ContainsKey(stories[i].Id))
                {
                    levelByFinchId.Add(stories[i].Id, newLevel);
                }
                StoryLevel.Add(stories[i].Id, newLevel);
                // https://forums.autodesk.com/t5/revit-api-forum/set-what-levels-to-display-and-the-extents-in-the-plan-view/td-p/3877685
                newLevel.Maximize3DExtents();

                // A level reused for two stories would be listed once, so the result can be
                // shorter than stories.
                if (!levels.Contains(newLevel))
                {
                    levels.Add(newLevel);
                }
            }
            return levels;
        }

        /// <summary>
        /// Default geometry options, shared by every GetBoundingBoxForLevel call.
        /// </summary>
        private static readonly Autodesk.Revit.DB.Options geometryOptions = new Autodesk.Revit.DB.Options();

        /// <summary>
        /// Each elevation marker whose "View Name" parameter is North, East, South or West is moved
        /// by a vector to the matching side of the project box, and its far clip offset is set to
        /// the box's extent across that direction. Returning before Commit leaves the transaction
        /// to be disposed uncommitted, so nothing changes when there are no markers or no box.
        /// </summary>
        internal static void MoveElevationMarkers(Document document)
        {
            using (Transaction t = new Transaction(document))
            {
                
                t.Start("Move Elevation Points");

                var elevationMarkers = RevitHelper.FindElements(document, typeof(ElevationMarker));
                if (elevationMarkers.Count == 0 || boundingBoxProject == null)
                {
                    return;
                }

                // Box edges in feet. A North marker is moved by (0, N, 0), and its far offset
                // becomes N - S.
                double N = boundingBoxProject.Max.Y;
                double E = boundingBoxProject.Max.X;
                double S = boundingBoxProject.Min.Y;
                double W = boundingBoxProject.Min.X;
                double widthXDir = E - W;
                double widthYDir = N - S;

                foreach (var element in elevationMarkers)
                {
                    var elevationMarker = (ElevationMarker)element;
                    foreach (var parameter in element.Parameters)
                    {
                        if (parameter is Parameter param)
                        {
                            if (param.Definition.Name == "View Name")
                            {
                                var valueString = param.AsValueString();
                                if (valueString == "North")
                                {
                                    MoveElevationMarker(document, elevationMarker, new XYZ(0.0, N, 0.0), widthYDir);
                                } else if (valueString == "East")
                                {
                                    MoveElevationMarker(document, elevationMarker, new XYZ(E, 0.0, 0.0), widthXDir);
                                } else if (valueString == "South")
                                {
                                    MoveElevationMarker(document, elevationMarker, new XYZ(0.0, S, 0.0), widthYDir);
                                } else if (valueString == "West")
                                {
                                    MoveElevationMarker(document, elevationMarker, new XYZ(W, 0.0, 0.0), widthXDir);
                                }

                            }
                        }
                    }
                }

                t.Commit();
            }
        }

        private static void MoveElevationMarker(Document document, ElevationMarker marker, XYZ point, double viewOffsetFar)
        {
            // Location.Move translates by the vector rather than placing at the point, so a marker
            // at (0,-50,0) moved by (0,200,0) ends at (0,150,0).
            marker.Location.Move(point);
            var viewId = GetViewId(marker);
            if (viewId == ElementId.InvalidElementId)
            {
                return;
            }

            ViewSection viewSection = document.GetElement(viewId) as ViewSection;
            // The far clip offset is set only when writable. A read-only parameter is logged as a
            // warning and the dependent elements are not moved.
            var param = viewSection.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
            if (!param.IsReadOnly)
            {
                viewSection.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR).Set(viewOffsetFar);
            }
            else
            {
                string err = $"Error moving Elevation Marker, VIEWER_BOUND_OFFSET_FAR is readonly";
                LogHelper.Debug(err);
                LogHelper.CaptureWarning(err);
                return;
            }

            // Elements that depend on the marker's first view and have a location are moved by the
            // same vector as the marker.
            var elementIds = viewSection.GetDependentElements(null);

            foreach (var elementId in elementIds)
            {
                var element = document.GetElement(elementId);
                var location = element.Location;

                if (location != null)
                {
                    // Translate the element's location
                    location.Move(point);
                }
            }
        }

        /// <summary>
        /// Returns the view of the first of the four marker slots that holds one. When the marker
        /// has no elevations, or slots 0 to 2 are empty, it returns whatever slot 3 holds, which
        /// may be InvalidElementId.
        /// </summary>
        private static ElementId GetViewId(ElevationMarker marker)
        {
            ElementId viewId = ElementId.InvalidElementId;
            if (!marker.HasElevations())
            {
                return viewId;
            }
            viewId = marker.GetViewId(0);
            if (viewId != ElementId.InvalidElementId)
            {
                return viewId;
            }
            viewId = marker.GetViewId(1);
            if (viewId != ElementId.InvalidElementId)
            {
                return viewId;
            }
            viewId = marker.GetViewId(2);
            if (viewId != ElementId.InvalidElementId)
            {
                return viewId;
            }
            viewId = marker.GetViewId(3);
            return viewId;
        }
    }
}
