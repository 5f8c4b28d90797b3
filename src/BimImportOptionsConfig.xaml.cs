/*
 * Builds a WPF dialog that maps imported Finch items onto Revit types from the open document: wall
 * widths, door and window types per width, furniture names, one room tag type and one floor type.
 * The constructor fills each panel with rows. Each row is a combo box whose first entry means
 * "create a Finch element", followed by types found with FilteredElementCollector and sorted by
 * name. The default selection comes from the shared static settings. Saving reads every panel's
 * selections into fresh dictionaries, swaps them into the statics under SettingsLock and then
 * persists them. Clearing and importing reset or refill the statics and rebuild every panel from
 * them.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.IO;
using Finch;

namespace Finch
{
    /// <summary>
    /// Interaction logic for BimImportOptionsConfig.xaml
    /// </summary>
    public partial class BimImportOptionsConfig : Window
    {
        #region Private Fields

        /// <summary>
        /// Every collector query, GetElement lookup and unit-formatting call in the dialog runs
        /// against this document. It is also handed to the persistence and file export and import
        /// calls.
        /// </summary>
        private Document doc;
        /// <summary>
        /// Widths in millimetres, one row per value, and likewise for the two lists below. Each
        /// value is converted with MmToFeet before wall types are queried, and the raw value is the
        /// key looked up in the matching static settings.
        /// </summary>
        private List<double> outerWallWidths;
        private List<double> storyWallWidths;
        private List<double> unitWallWidths;
        /// <summary>
        /// Keyed by definition id. Each list holds millimetre widths, and each width gets its own
        /// row. For example, one id with widths 800 and 900 produces two rows.
        /// </summary>
        private Dictionary<string, List<double>> doorTypeWidths;
        /// <summary>
        /// Same shape as doorTypeWidths. For windows the key is also looked up in
        /// WindowHelper.WindowDefinitions to get a row label.
        /// </summary>
        private Dictionary<string, List<double>> windowTypeWidths;
        /// <summary>
        /// Items to map to furniture types. A null or empty list leaves the furniture panel empty.
        /// Each item's FurnitureName labels its row and becomes its key in furnitureSettings.
        /// </summary>
        private List<FurnitureItemOption> uniqueFurnitureNames;

        #endregion

        #region Public Static Fields

        /// <summary>
        /// Static, so shared by every instance of the dialog. Choices saved in one opening become
        /// the defaults of the next. Keys are widths and values are the chosen wall types. A width
        /// with no entry makes its row default to the create-wall entry.
        /// </summary>
        public static Dictionary<double, Element> outerWallSettings;
        public static Dictionary<double, Element> storyWallSettings;
        public static Dictionary<double, Element> unitWallSettings;
        /// <summary>
        /// Maps definitionId to width to the chosen door type. A null value records that the
        /// create-door entry was picked, while a missing key means no earlier choice. Both cases
        /// select index 0 on the next opening.
        /// </summary>
        public static Dictionary<string, Dictionary<double, Element>> doorSettings;
        // Nested dictionary: definitionId -> width -> mirror hand setting
        public static Dictionary<string, Dictionary<double, bool>> doorMirrorHandSettings;
        /// <summary>
        /// Same nesting and the same meaning of null as doorSettings, for windows.
        /// </summary>
        public static Dictionary<string, Dictionary<double, Element>> windowSettings;
        /// <summary>
        /// Maps FurnitureName to the chosen symbol. A null value is an explicit create-furniture
        /// choice, which also stops the name matching in UpdateFurnitureItems from picking a
        /// default.
        /// </summary>
        public static Dictionary<string, Element> furnitureSettings;
        /// <summary>
        /// The single chosen room tag type. Null selects the Use Default Room Tag entry.
        /// </summary>
        public static Element roomTagSetting;
        /// <summary>
        /// The single chosen floor type. Null selects the Create Finch Floor entry.
        /// </summary>
        public static Element floorTypeSetting;

        // Static lock for all settings operations
        internal static readonly object SettingsLock = new object();

        #endregion

        #region Private Static Fields

        // Static definition IDs for wall types
        private static readonly string outerWallTypeId = "outer";

        private static readonly string storyWallTypeId = "story";

        private static readonly string unitWallTypeId = "unit";

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the BimImportOptionsConfig class.
        /// </summary>
        public BimImportOptionsConfig(
            Document doc,
            List<double> outerWalls,
            List<double> storyWalls,
            List<double> unitWalls,
            Dictionary<string, List<double>> doorTypeWidths,
            Dictionary<string, List<double>> windowTypeWidths,
            List<FurnitureItemOption> furnitureNames)
        {
            // Creates the named panels and controls from the XAML. Every Initialize call below
            // clears and fills those panels, so this has to run first.
            InitializeComponent();

            this.doc = doc;
            this.outerWallWidths = outerWalls;
            this.storyWallWidths = storyWalls;
            this.unitWallWidths = unitWalls;
            this.doorTypeWidths = doorTypeWidths;
            this.windowTypeWidths = windowTypeWidths;
            // The lists and dictionaries are held by reference, and the rebuilds done by Clear and
            // Load read them again from these fields.
            this.uniqueFurnitureNames = furnitureNames;

            // Initialize static dictionaries with thread safety
            lock (SettingsLock)
            {
                // Only dictionaries that are still null are created, so values saved by an earlier
                // instance survive and drive the defaults below. roomTagSetting and
                // floorTypeSetting are left alone, because null is a meaningful value for them.
                if (outerWallSettings == null)
                {
                    outerWallSettings = new Dictionary<double, Element>();
                }

                if (storyWallSettings == null)
                {
                    storyWallSettings = new Dictionary<double, Element>();
                }

                if (unitWallSettings == null)
                {
                    unitWallSettings = new Dictionary<double, Element>();
                }

                if (doorSettings == null)
                {
                    doorSettings = new Dictionary<string, Dictionary<double, Element>>();
                }

                if (doorMirrorHandSettings == null)
                {
                    doorMirrorHandSettings = new Dictionary<string, Dictionary<double, bool>>();
                }

                if (windowSettings == null)
                {
                    windowSettings = new Dictionary<string, Dictionary<double, Element>>();
                }

                if (furnitureSettings == null)
                {
                    furnitureSettings = new Dictionary<string, Element>();
                }
            }

            // These run after the statics exist, because each builder reads them to choose a row's
            // default. Their order only decides which panel is filled first.
            InitializeWallWidths();
            InitializeDoorTypes();
            InitializeWindowTypes();
            InitializeFurniture();
            InitializeRoomTag();
            InitializeFloorType();
        }

        #endregion

        #region Private Initialization Methods

        private void InitializeWallWidths()
        {
            // The three wall groups each have their own panel, width list and settings dictionary,
            // and all go through the same row builder.
            UpdateWallItems(this.spOuterWallItems, outerWallWidths, outerWallSettings, outerWallTypeId);
            UpdateWallItems(this.spStoryWallItems, storyWallWidths, storyWallSettings, storyWallTypeId);
            UpdateWallItems(this.spUnitWallItems, unitWallWidths, unitWallSettings, unitWallTypeId);
        }

        private void InitializeDoorTypes()
        {
            UpdateDoorItems(this.spDoorTypeItems, doorTypeWidths, doorSettings);
        }

        private void InitializeWindowTypes()
        {
            UpdateWindowItems(this.spWindowTypeItems, windowTypeWidths, windowSettings);
        }

        private void InitializeFurniture()
        {
            // Hide furniture section if no furniture found
            if (uniqueFurnitureNames == null || uniqueFurnitureNames.Count == 0)
            {
                // Clearing instead of simply returning also removes rows left from an earlier
                // build when Clear or Load rebuilds the dialog.
                this.spFurnitureItems.Children.Clear();
                return;
            }
            UpdateFurnitureItems(this.spFurnitureItems, uniqueFurnitureNames, furnitureSettings);
        }

        private void InitializeRoomTag()
        {
            // Tag types are collected on every call, so a rebuild after Clear or Load sees the
            // document's current types.
            var roomTagSymbols = GetAvailableRoomTagTypes(doc);

            // Hide room tag section if no room tag types found
            if (roomTagSymbols.Count == 0)
            {
                // With no tag types the panel stays empty. GetRoomTagSetting then finds no row and
                // returns null, the same value as the default entry.
                this.spRoomTagItems.Children.Clear();
                return;
            }

            UpdateRoomTagItems(this.spRoomTagItems, roomTagSymbols, roomTagSetting);
        }

        private void InitializeFloorType()
        {
            // Collected again on each rebuild, like the room tag types.
            var floorTypes = GetAvailableFloorTypes(doc);

            if (floorTypes.Count == 0)
            {
                // An empty panel makes GetFloorTypeSetting return null, the same result as
                // choosing Create Finch Floor.
                this.spSlabItems.Children.Clear();
                return;
            }

            UpdateFloorTypeItems(this.spSlabItems, floorTypes, floorTypeSetting);
        }

        #endregion

        #region Update Helper Methods

        /// <summary>
        /// Retrieves all available room tag types from the document.
        /// </summary>
        private List<FamilySymbol> GetAvailableRoomTagTypes(Document doc)
        {
            var roomTagSymbols = new List<FamilySymbol>();
            using var collector = new FilteredElementCollector(doc);
            // OfClass(FamilySymbol) plus the room tag category returns tag types only, not placed
            // tags.
            foreach (var symbol in collector.OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_RoomTags).Cast<FamilySymbol>())
            {
                // Null or invalidated symbols are skipped, so later reads of FamilyName and Name
                // run on live objects.
                if (symbol != null && symbol.IsValidObject)
                    roomTagSymbols.Add(symbol);
            }

            // Ordered by family, then type name. UpdateRoomTagItems sorts again by its combined
            // display label.
            return roomTagSymbols
                .OrderBy(s => s.FamilyName)
                .ThenBy(s => s.Name)
                .ToList();
        }

        /// <summary>
        /// Retrieves all available floor types from the document,
        /// ordered by how close their thickness is to 500 mm.
        /// </summary>
        private List<FloorType> GetAvailableFloorTypes(Document doc)
        {
            List<FloorType> allFloorTypes = new List<FloorType>();

            using var collector = new FilteredElementCollector(doc);
            foreach (var ft in collector.OfClass(typeof(FloorType)).OfCategory(BuiltInCategory.OST_Floors).Cast<FloorType>())
            {
                if (ft != null && ft.IsValidObject)
                    allFloorTypes.Add(ft);
            }

            // 500 mm in Revit's internal feet, about 1.6404 ft. Each type is ranked by its
            // absolute distance from this value, with ties broken by name. For example, a 300 mm
            // type (0.9843 ft, distance 0.656) ranks ahead of a 1000 mm type (3.2808 ft, distance
            // 1.640).
            double targetThickness = RevitHelper.MmToFeet(500d);
            return allFloorTypes
                .OrderBy(ft => Math.Abs(GetFloorTypeThickness(ft) - targetThickness))
                .ThenBy(ft => ft.Name)
                .ToList();
        }

        /// <summary>
        /// Gets the thickness of a floor type from its compound structure.
        /// </summary>
        private double GetFloorTypeThickness(FloorType floorType)
        {
            // The result is in feet. The compound-structure width is tried first, and any
            // exception from it is swallowed so that one unusual type cannot stop the list from
            // being built.
            try
            {
                var compoundStructure = floorType.GetCompoundStructure();
                if (compoundStructure != null)
                {
                    return compoundStructure.GetWidth();
                }
            }
            catch
            {
                // Fall through to parameter-based approach
            }

            // Fallback used when the type has no compound structure or reading it threw. If the
            // parameter is also missing the result is 0, which is shown as a zero thickness.
            var param = floorType.get_Parameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM);
            if (param != null)
            {
                return param.AsDouble();
            }

            return 0;
        }

        /// <summary>
        /// Sorts a list of options starting from a given index, re-maps the selected
        /// index to the sorted position, and returns it.
        /// </summary>
        private static int SortAndReindex<T>(List<T> options, int startIndex, int selectedIndex,
            Func<T, string> nameSelector)
        {
            // Nothing lies at or after startIndex, so the list and the index are returned
            // unchanged.
            if (options.Count <= startIndex) return selectedIndex;
            // An out-of-range selection returns 0 before any sorting happens, so in that case the
            // tail keeps its insertion order.
            if (selectedIndex < 0 || selectedIndex >= options.Count) return 0;

            // The name is captured before reordering, because the old index will no longer point
            // at this entry afterwards.
            string selectedName = nameSelector(options[selectedIndex]);

            // Only the tail from startIndex on is sorted, case-insensitively. Entries before it,
            // such as the create entry at 0 and a pinned earlier choice at 1, keep their places.
            var sorted = options.GetRange(startIndex, options.Count - startIndex)
                .OrderBy(nameSelector, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // RemoveRange and AddRange rewrite the caller's list in place, so callers see the
            // sorted order through their own reference.
            options.RemoveRange(startIndex, options.Count - startIndex);
            options.AddRange(sorted);

            // Re-map the selected index to its new position after sorting
            if (selectedIndex >= startIndex)
            {
                // Searches from startIndex on using exact, case-sensitive equality, and the first
                // match wins when names repeat. For example, tail [b, A] with b selected at 1
                // becomes [A, b], and the search returns 2.
                int newIndex = options.FindIndex(startIndex, x => nameSelector(x) == selectedName);
                return newIndex >= 0 ? newIndex : 0;
            }

            // A selection before startIndex was not moved, so its index is still correct.
            return selectedIndex;
        }

        /// <summary>
        /// Builds the single room tag row. Entry 0 is Use Default Room Tag with an invalid id,
        /// followed by one "family : type" entry per symbol. The saved roomTagSetting is matched by
        /// id during the loop, and the matched index is carried through the name sort.
        /// </summary>
        private void UpdateRoomTagItems(StackPanel sp, List<FamilySymbol> roomTagSymbols, Element roomTagSetting)
        {
            sp.Children.Clear();

            BimImportOption option = new BimImportOption();
            option.FinchItemLabel.Text = "Room Tag Type";

            // Items is emptied before ItemsSource is set, because WPF throws if ItemsSource is
            // assigned while Items still holds entries.
            option.cbRevitType.Items.Clear();

            var options = new List<RoomTagItemOption>();
            int defaultIndex = 0;

            options.Add(new RoomTagItemOption("Use Default Room Tag", ElementId.InvalidElementId));

            int currentIndex = 1;
            foreach (var symbol in roomTagSymbols)
            {
                string name = $"{symbol.FamilyName} : {symbol.Name}";
                options.Add(new RoomTagItemOption(name, symbol.Id));

                // currentIndex tracks the position each entry takes in options, so a match records
                // the unsorted index of the saved tag.
                if (roomTagSetting != null && roomTagSetting.Id.Equals(symbol.Id))
                {
                    defaultIndex = currentIndex;
                }

                currentIndex++;
            }

            // Sorting starts at 1 so the default entry stays first. With no match, defaultIndex is
            // 0 and comes back unchanged.
            defaultIndex = SortAndReindex(options, 1, defaultIndex, t => t.Name);

            option.cbRevitType.ItemsSource = options;
            option.cbRevitType.DisplayMemberPath = "Name";
            option.cbRevitType.SelectedIndex = defaultIndex;

            // Receives the same boundary index that was given to SortAndReindex.
            option.SetupFiltering("Name", 1);

            sp.Children.Add(option);
        }

        /// <summary>
        /// Builds the single floor row. Each entry's label is the type name plus its thickness,
        /// converted from feet to millimetres and then formatted in document units. Each entry also
        /// keeps the thickness in feet, and the create entry carries 0.
        /// </summary>
        private void UpdateFloorTypeItems(StackPanel sp, List<FloorType> floorTypes, Element floorTypeSetting)
        {
            sp.Children.Clear();

            BimImportOption option = new BimImportOption();
            option.FinchItemLabel.Text = "Floor Type";

            option.cbRevitType.Items.Clear();

            var options = new List<FloorTypeItemOption>();
            int defaultIndex = 0;

            options.Add(new FloorTypeItemOption("Create Finch Floor (500mm)", ElementId.InvalidElementId, 0));

            int currentIndex = 1;
            foreach (var floorType in floorTypes)
            {
                double thicknessInFeet = GetFloorTypeThickness(floorType);
                // For example, 0.9843 ft becomes about 300 mm before being formatted in the
                // document's units.
                string thicknessInMmWithUnit = RevitHelper.GetMmValueInDocumentUnits(doc, RevitHelper.FeetToMm(thicknessInFeet));
                string name = $"{floorType.Name} ({thicknessInMmWithUnit})";
                options.Add(new FloorTypeItemOption(name, floorType.Id, thicknessInFeet));

                if (floorTypeSetting != null && floorTypeSetting.Id.Equals(floorType.Id))
                {
                    defaultIndex = currentIndex;
                }

                currentIndex++;
            }

            // Sorting by display label from index 1 replaces the thickness-based order that
            // GetAvailableFloorTypes produced.
            defaultIndex = SortAndReindex(options, 1, defaultIndex, f => f.Name);

            option.cbRevitType.ItemsSource = options;
            option.cbRevitType.DisplayMemberPath = "Name";
            option.cbRevitType.SelectedIndex = defaultIndex;

            option.SetupFiltering("Name", 1);

            sp.Children.Add(option);
        }

        /// <summary>
        /// Builds one row per furniture item. Each row lists the create entry, then the last saved
        /// symbol pinned at index 1 if there is one, then every document furniture symbol not
        /// already listed. With no earlier choice, a Levenshtein comparison between the item name
        /// and the candidate labels may pick a default. Otherwise the earlier choice is kept
        /// through the sort.
        /// </summary>
        private void UpdateFurnitureItems(StackPanel sp, List<FurnitureItemOption> furnitureNames, Dictionary<string, Element> settings)
        {
            sp.Children.Clear();

            // Get all family symbols from furniture categories
            var availableFurniture = GetAllFurnitureFamilies(doc);

            foreach (var furniture in furnitureNames)
            {
                BimImportOption option = new BimImportOption();
                option.FinchItemLabel.Text = furniture.FurnitureName;

                option.cbRevitType.Items.Clear();

                var options = new List<FurnitureItemOption>();
                int defaultIndex = 0;
                bool hasDefault = false;

                // FurnitureName and ObjectType are copied onto every entry, so
                // GetFurnitureSettings can key whichever entry is chosen by the row's item name.
                options.Add(new FurnitureItemOption("Create Finch Furniture", ElementId.InvalidElementId, furniture.FurnitureName, furniture.ObjectType, null));

                // Add default last mapping if it exists
                if (settings != null && settings.ContainsKey(furniture.FurnitureName))
                {
                    Element defaultElement = settings[furniture.FurnitureName];
                    // A stored null means Create Finch Furniture was picked last time. hasDefault
                    // records this so the name matching below does not override it.
                    if (defaultElement == null)
                    {
                        defaultIndex = 0;
                        hasDefault = true;
                    }
                    else if (defaultElement.IsValidObject)
                    {
                        // A saved element that is invalid or not a FamilySymbol adds nothing and
                        // leaves hasDefault false, so the name matching can still choose a
                        // default.
                        if (defaultElement is FamilySymbol defaultSymbol)
                        {
                            string name = $"{defaultSymbol.FamilyName} : {defaultSymbol.Name}";
                            // Inserted at index 1, right after the create entry. The id check in
                            // the loop below then keeps the same symbol from being listed twice.
                            options.Insert(1, new FurnitureItemOption(name, defaultElement.Id, furniture.FurnitureName, furniture.ObjectType, null));
                            defaultIndex = 1;
                            hasDefault = true;
                        }
                    }
                }

                foreach (var symbol in availableFurniture)
                {
                    if (!options.Any(f => f.Id.Equals(symbol.Id)))
                    {
                        string name = $"{symbol.FamilyName} : {symbol.Name}";
                        options.Add(new FurnitureItemOption(name, symbol.Id, furniture.FurnitureName, furniture.ObjectType, null));
                    }
                }

                // Sorting starts at 2 when a saved symbol sits at 1, which keeps it pinned under
                // the create entry. Otherwise sorting starts at 1.
                int sortStartIndex = (defaultIndex == 1 && options.Count > 1) ? 2 : 1;

                // Name matching runs only when there are candidates to sort and no earlier choice
                // exists, an explicit create choice included.
                if (options.Count > sortStartIndex && defaultIndex == 0 && !hasDefault)
                {
                    string furnitureName = furniture.FurnitureName;
                    // When the tags give a family name, the target becomes "family : item", the
                    // same shape as the candidate labels, and whole labels are compared.
                    string familyName = FinchHelper.ExtractFamilyNameFromTags(furniture.Tags);
                    if (!string.IsNullOrEmpty(familyName))
                    {
                        furnitureName = familyName + " : " + furniture.FurnitureName;
                    }

                    int bestDistance = int.MaxValue;
                    string bestMatchName = null;
                    string normalized = furnitureName.ToLower();

                    for (int i = sortStartIndex; i < options.Count; i++)
                    {
                        string itemName = options[i].Name ?? string.Empty;
                        // Without a family name, only the part of each label before " : " is
                        // compared. For example, item "Chair" against "Chair : Standard" compares
                        // "chair" with "chair", giving distance 0.
                        if (string.IsNullOrEmpty(familyName) && !string.IsNullOrEmpty(itemName))
                        {
                            int sepIdx = itemName.IndexOf(" : ");
                            itemName = sepIdx >= 0 ? itemName.Substring(0, sepIdx) : itemName;
                        }

                        // Lower-casing both sides makes the comparison case-insensitive. The
                        // strict less-than keeps the first candidate when distances tie.
                        int distance = EditDistanceComparator<FurnitureItemOption>.CalculateLevenshteinDistance(normalized, itemName.ToLower());
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            bestMatchName = options[i].Name;
                        }
                    }

                    // Sorts the tail by name. The selection index passed in only fills the
                    // parameter, and the lookup below replaces the result.
                    defaultIndex = SortAndReindex(options, sortStartIndex, sortStartIndex, f => f.Name);

                    // Allows edits up to 40% of the target length. For example, "Chair" (5
                    // letters) allows 2.0, so a candidate at distance 1 is picked, while a best
                    // distance of 3 falls back to index 0.
                    double maxDistance = furnitureName.Length * 0.4;

                    if (bestDistance <= maxDistance && bestMatchName != null)
                    {
                        // The best match is found again by label, because sorting moved it. With
                        // repeated labels, the first one after the boundary is taken.
                        int foundIndex = options.FindIndex(sortStartIndex, f => f.Name == bestMatchName);
                        defaultIndex = foundIndex >= 0 ? foundIndex : 0;
                    }
                    else
                    {
                        defaultIndex = 0;
                    }
                }
                else
                {
                    // Keeps the saved or explicit choice and remaps its index only if it lies in
                    // the sorted tail.
                    defaultIndex = SortAndReindex(options, sortStartIndex, defaultIndex, f => f.Name);
                }

                option.cbRevitType.ItemsSource = options;
                option.cbRevitType.DisplayMemberPath = "Name";
                option.cbRevitType.SelectedIndex = defaultIndex;

                // Filtering gets the same boundary as sorting, which varies by row depending on
                // whether a saved symbol is pinned.
                option.SetupFiltering("Name", sortStartIndex);

                sp.Children.Add(option);
            }
        }

        /// <summary>
        /// Builds one row per wall width. The label is the millimetre width formatted in document
        /// units, and the candidates are the wall types returned for that width in feet. The saved
        /// type for the width is matched by id. When nothing matches, including when nothing was
        /// saved, the create entry at index 0 stays selected.
        /// </summary>
        private void UpdateWallItems(StackPanel sp, List<double> wallWidths, Dictionary<double, Element> wallSettings, string wallTypeId)
        {
            sp.Children.Clear();

            foreach (var wallWidth in wallWidths)
            {
                BimImportOption option = new BimImportOption();
                option.FinchItemLabel.Text = RevitHelper.GetMmValueInDocumentUnits(doc, wallWidth);

                // Initialize ItemsSource with Revit wall types
                option.cbRevitType.Items.Clear();
                // Queried for each row, because each width has its own candidate set.
                var wallTypes = RevitTypeHelper.GetWallTypeByWidth(doc, RevitHelper.MmToFeet(wallWidth));

                var options = new List<WallItemOption>();
                int defaultIndex = 0;

                // Add "Create Finch Wall" option first
                options.Add(new WallItemOption("Create Finch Wall", ElementId.InvalidElementId, RevitHelper.MmToFeet(wallWidth)));
                // An explicit null for this width keeps index 0, the create entry.
                if (wallSettings != null && wallSettings.ContainsKey(wallWidth) && wallSettings[wallWidth] == null)
                {
                    defaultIndex = 0;
                }

                int currentIndex = 1;
                foreach (var wallType in wallTypes)
                {
                    // Every entry, the create entry included, stores the width in feet.
                    // GetWallSettings converts it back to snapped millimetres for its key.
                    options.Add(new WallItemOption(wallType.Name, wallType.Id, RevitHelper.MmToFeet(wallWidth)));
                    if (wallSettings != null && wallSettings.ContainsKey(wallWidth) && wallSettings[wallWidth] != null && wallSettings[wallWidth].Id.Equals(wallType.Id))
                    {
                        defaultIndex = currentIndex;
                    }
                    currentIndex++;
                }

                defaultIndex = SortAndReindex(options, 1, defaultIndex, w => w.Name);

                option.cbRevitType.ItemsSource = options;
                option.cbRevitType.DisplayMemberPath = "Name";
                option.cbRevitType.SelectedIndex = defaultIndex;

                option.SetupFiltering("Name", 1);

                sp.Children.Add(option);
            }
        }

        /// <summary>
        /// Builds one row per (definition id, width) pair, with ids in sorted order. Candidates are
        /// door symbols whose DOOR_WIDTH lies within 0.01 ft of the row width. The saved symbol is
        /// pinned at index 1 whatever its width. Each row also gets a mirror-hand checkbox.
        /// </summary>
        private void UpdateDoorItems(StackPanel sp, Dictionary<string, List<double>> doorTypeWidths, Dictionary<string, Dictionary<double, Element>> doorSettings)
        {
            sp.Children.Clear();

            if (doorTypeWidths == null || doorTypeWidths.Count == 0)
            {
                return;
            }

            // Collected once; only the width filter below differs between rows.
            var availableDoors = GetAvailableDoorFamilies(doc);

            var orderedDoorTypes = doorTypeWidths.OrderBy(kvp => kvp.Key);
            foreach (var doorTypeEntry in orderedDoorTypes)
            {
                string definitionId = doorTypeEntry.Key;
                var widths = doorTypeEntry.Value;
                string doorTypeName = definitionId;

                foreach (var width in widths)
                {
                    BimImportOption option = new BimImportOption();
                    option.FinchItemLabel.Text = $"{doorTypeName} - {RevitHelper.GetMmValueInDocumentUnits(doc, width)}";

                    option.cbRevitType.Items.Clear();

                    var options = new List<DoorItemOption>();
                    int defaultIndex = 0;

                    // The definition id and width on each entry are the keys GetDoorSettings and
                    // GetDoorMirrorHandSettings use when saving.
                    options.Add(new DoorItemOption("Create Finch Door", ElementId.InvalidElementId, definitionId, width));

                    // Check if a last mapping exists for this door type and width
                    if (doorSettings != null && doorSettings.ContainsKey(definitionId) && doorSettings[definitionId].ContainsKey(width))
                    {
                        // Reached only when both the id and the width are found. Any other case
                        // leaves defaultIndex at 0.
                        Element defaultElement = doorSettings[definitionId][width];
                        if (defaultElement == null)
                        {
                            defaultIndex = 0;
                        }
                        else if (defaultElement.IsValidObject)
                        {
                            if (defaultElement is FamilySymbol defaultDoorSymbol)
                            {
                                string name = $"{defaultDoorSymbol.FamilyName} : {defaultDoorSymbol.Name}";
                                options.Insert(1, new DoorItemOption(name, defaultElement.Id, definitionId, width)); // Insert right after "Create Finch Door"
                                defaultIndex = 1;
                            }
                        }
                    }

                    double widthInFeet = RevitHelper.MmToFeet(width);

                    foreach (var doorSymbol in availableDoors)
                    {
                        var widthParam = doorSymbol.get_Parameter(BuiltInParameter.DOOR_WIDTH);
                        // The tolerance is 0.01 ft, about 3 mm. For example, a 900 mm row is
                        // 2.9528 ft, so a symbol with width 2.96 ft (difference 0.0072) is listed
                        // and one with 2.97 ft is not. Symbols without the parameter are left out.
                        if (widthParam != null && Math.Abs(widthParam.AsDouble() - widthInFeet) < 0.01 && !options.Any(d => d.Id.Equals(doorSymbol.Id)))
                        {
                            string name = $"{doorSymbol.FamilyName} : {doorSymbol.Name}";
                            options.Add(new DoorItemOption(name, doorSymbol.Id, definitionId, width));
                        }
                    }

                    // With the saved symbol at 1, sorting from 2 keeps it pinned. Count > 2 means
                    // at least one more symbol follows it. Otherwise sorting from 1 changes
                    // nothing for two entries.
                    int sortStartIndex = (defaultIndex == 1 && options.Count > 2) ? 2 : 1;
                    defaultIndex = SortAndReindex(options, sortStartIndex, defaultIndex, d => d.Name);

                    option.cbRevitType.ItemsSource = options;
                    option.cbRevitType.DisplayMemberPath = "Name";
                    option.cbRevitType.SelectedIndex = defaultIndex;

                    option.SetupFiltering("Name", sortStartIndex);

                    // Runs after SelectedIndex is set, because the checkbox records the initially
                    // selected door's id.
                    ConfigureMirrorHandCheckbox(option, definitionId, width);

                    sp.Children.Add(option);
                }
            }
        }

        /// <summary>
        /// Shows the row's mirror-hand checkbox and sets it from the saved value for this
        /// definition and width. The box stays enabled only while a real door type is selected. Its
        /// Tag holds the last selected door id, and switching to a different door type unchecks it.
        /// </summary>
        private void ConfigureMirrorHandCheckbox(BimImportOption option, string definitionId, double width)
        {
            // Show the checkbox
            option.cbMirrorHand.Visibility = System.Windows.Visibility.Visible;

            // Set initial checked state from settings
            bool isChecked = false;
            // A missing id, a missing width or a null inner dictionary all leave the box
            // unchecked.
            if (doorMirrorHandSettings != null && 
                doorMirrorHandSettings.TryGetValue(definitionId, out var widthSettings) && 
                widthSettings != null && 
                widthSettings.TryGetValue(width, out var mirroredHand))
            {
                isChecked = mirroredHand;
            }
            option.cbMirrorHand.IsChecked = isChecked;

            // Remember the initially selected element
            option.cbMirrorHand.Tag = option.cbRevitType.SelectedItem is DoorItemOption initialDoor
                ? initialDoor.Id
                : ElementId.InvalidElementId;

            // Enable/disable based on selection and auto-reset unchecks
            void UpdateMirrorHandState()
            {
                // The create entry has an invalid id, so choosing it disables the box but leaves
                // its checked state and Tag untouched. GetDoorMirrorHandSettings skips such rows.
                bool hasValidSelection = option.cbRevitType.SelectedItem is DoorItemOption doorOption 
                    && doorOption.Id != ElementId.InvalidElementId;
                
                option.cbMirrorHand.IsEnabled = hasValidSelection;
                
                // Reset unchecked when selection changes
                if (hasValidSelection && option.cbRevitType.SelectedItem is DoorItemOption selectedDoor)
                {
                    // If the new selection has a different element, reset the checkbox
                    ElementId previousElementId = option.cbMirrorHand.Tag as ElementId;
                    // For example, saved door A is checked and the user picks B. Tag A differs
                    // from B, so the box is unchecked and Tag becomes B. Picking A again also
                    // unchecks it, because Tag is now B.
                    if (previousElementId != null && !previousElementId.Equals(selectedDoor.Id))
                    {
                        option.cbMirrorHand.IsChecked = false;
                    }
                    option.cbMirrorHand.Tag = selectedDoor.Id;
                }
            }

            // The first call only sets IsEnabled. It cannot uncheck anything, because Tag already
            // holds the selected id.
            UpdateMirrorHandState();

            // Update state when selection changes
            option.cbRevitType.SelectionChanged += (s, e) => UpdateMirrorHandState();
        }

        /// <summary>
        /// Same layout and default rules as UpdateDoorItems, without the mirror-hand checkbox. The
        /// row label uses the WindowHelper.WindowDefinitions name when the id is known and that
        /// name is not null, and falls back to the id itself. Candidates are matched on the
        /// DOOR_WIDTH built-in parameter with the same 0.01 ft tolerance.
        /// </summary>
        private void UpdateWindowItems(StackPanel sp, Dictionary<string, List<double>> windowTypeWidths, Dictionary<string, Dictionary<double, Element>> windowSettings)
        {
            sp.Children.Clear();

            if (windowTypeWidths == null || windowTypeWidths.Count == 0)
            {
                return;
            }

            var availableWindows = GetAvailableWindowFamilies(doc);

            var orderedWindowTypes = windowTypeWidths.OrderBy(kvp => kvp.Key);
            foreach (var windowTypeEntry in orderedWindowTypes)
            {
                string definitionId = windowTypeEntry.Key;
                var widths = windowTypeEntry.Value;
                string windowTypeName = definitionId;
                if (WindowHelper.WindowDefinitions.ContainsKey(definitionId))
                {
                    windowTypeName = WindowHelper.WindowDefinitions[definitionId].Name ?? definitionId;
                }

                foreach (var width in widths)
                {
                    BimImportOption option = new BimImportOption();
                    option.FinchItemLabel.Text = $"{windowTypeName} - {RevitHelper.GetMmValueInDocumentUnits(doc, width)}";

                    option.cbRevitType.Items.Clear();

                    var options = new List<WindowItemOption>();
                    int defaultIndex = 0;

                    options.Add(new WindowItemOption("Create Finch Window", ElementId.InvalidElementId, definitionId, width));

                    if (windowSettings != null && windowSettings.ContainsKey(definitionId) && windowSettings[definitionId].ContainsKey(width))
                    {
                        Element defaultElement = windowSettings[definitionId][width];
                        if (defaultElement == null)
                        {
                            defaultIndex = 0;
                        }
                        else if (defaultElement.IsValidObject)
                        {
                            if (defaultElement is FamilySymbol defaultWindowSymbol)
                            {
                                string name = $"{defaultWindowSymbol.FamilyName} : {defaultWindowSymbol.Name}";
                                options.Insert(1, new WindowItemOption(name, defaultElement.Id, definitionId, width));
                                defaultIndex = 1;
                            }
                        }
                    }

                    double widthInFeet = RevitHelper.MmToFeet(width);

                    foreach (var windowSymbol in availableWindows)
                    {
                        var widthParam = windowSymbol.get_Parameter(BuiltInParameter.DOOR_WIDTH);
                        if (widthParam != null && Math.Abs(widthParam.AsDouble() - widthInFeet) < 0.01 && !options.Any(w => w.Id.Equals(windowSymbol.Id)))
                        {
                            string name = $"{windowSymbol.FamilyName} : {windowSymbol.Name}";
                            options.Add(new WindowItemOption(name, windowSymbol.Id, definitionId, width));
                        }
                    }

                    int sortStartIndex = (defaultIndex == 1 && options.Count > 2) ? 2 : 1;
                    defaultIndex = SortAndReindex(options, sortStartIndex, defaultIndex, w => w.Name);

                    option.cbRevitType.ItemsSource = options;
                    option.cbRevitType.DisplayMemberPath = "Name";
                    option.cbRevitType.SelectedIndex = defaultIndex;

                    option.SetupFiltering("Name", sortStartIndex);

                    sp.Children.Add(option);
                }
            }
        }

        /// <summary>
        /// Retrieves all available window families from the document.
        /// </summary>
        private List<FamilySymbol> GetAvailableWindowFamilies(Document doc)
        {
            // Window types from the window category, with null and invalid symbols skipped,
            // ordered by family then type name.
            var windows = new List<FamilySymbol>();
            using (var collector = new FilteredElementCollector(doc))
            {
                foreach (var windowSymbol in collector.OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_Windows).Cast<FamilySymbol>())
                {
                    if (windowSymbol != null && windowSymbol.IsValidObject)
                        windows.Add(windowSymbol);
                }
            }

            return windows.OrderBy(w => w.FamilyName).ThenBy(w => w.Name).ToList();
        }

        /// <summary>
        /// Retrieves window settings from the UI with definition ID + width keys.
        /// </summary>
        private Dictionary<string, Dictionary<double, Element>> GetWindowSettings(StackPanel sp)
        {
            // Builds a fresh definitionId to width to element map from each row's selected entry.
            // The create entry stores null so that choice is remembered. An id that no longer
            // resolves to a valid element stores nothing, although its definition's inner
            // dictionary is still created.
            var settings = new Dictionary<string, Dictionary<double, Element>>();

            foreach (BimImportOption option in sp.Children.OfType<BimImportOption>())
            {
                if (option.cbRevitType.SelectedItem is WindowItemOption selectedOption)
                {
                    if (!settings.ContainsKey(selectedOption.DefinitionId))
                    {
                        settings[selectedOption.DefinitionId] = new Dictionary<double, Element>();
                    }

                    if (selectedOption.Id == ElementId.InvalidElementId)
                    {
                        // The key is the entry's WindowWidth, which is the row's millimetre width
                        // that UpdateWindowItems looks up on the next opening.
                        settings[selectedOption.DefinitionId][selectedOption.WindowWidth] = null;
                    }
                    else
                    {
                        Element element = doc.GetElement(selectedOption.Id);
                        if (element != null && element.IsValidObject)
                        {
                            settings[selectedOption.DefinitionId][selectedOption.WindowWidth] = element;
                        }
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Retrieves all available door families from the document.
        /// </summary>
        private List<FamilySymbol> GetAvailableDoorFamilies(Document doc)
        {
            // Door types collected the same way as windows, ordered by family then type name.
            var doors = new List<FamilySymbol>();
            using (var collector = new FilteredElementCollector(doc))
            {
                foreach (var doorSymbol in collector.OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_Doors).Cast<FamilySymbol>())
                {
                    if (doorSymbol != null && doorSymbol.IsValidObject)
                        doors.Add(doorSymbol);
                }
            }

            return doors.OrderBy(d => d.FamilyName).ThenBy(d => d.Name).ToList();
        }

        /// <summary>
        /// Retrieves all available furniture families from the document using category filtering.
        /// </summary>
        private List<FamilySymbol> GetAllFurnitureFamilies(Document doc)
        {
            // Runs one collector per category in RevitHelper.FurnitureCategories and merges the
            // results. A fresh collector is needed for each category, because filters applied to a
            // FilteredElementCollector stay on it.
            var furniture = new List<FamilySymbol>();

            foreach (var category in RevitHelper.FurnitureCategories)
            {
                using (var collector = new FilteredElementCollector(doc))
                {
                    foreach (var furnitureSymbol in collector.OfClass(typeof(FamilySymbol)).OfCategory(category).Cast<FamilySymbol>())
                    {
                        if (furnitureSymbol != null && furnitureSymbol.IsValidObject)
                            furniture.Add(furnitureSymbol);
                    }
                }
            }

            return furniture.OrderBy(f => f.FamilyName).ThenBy(f => f.Name).ToList();
        }

        /// <summary>
        /// Retrieves wall settings (wall width to Revit wall type mappings) from the UI.
        /// </summary>
        private Dictionary<double, Element> GetWallSettings(StackPanel sp)
        {
            // Records only real wall types. The create entry and ids that no longer resolve add
            // nothing, which the row builder treats the same as no saved choice. The key is the
            // entry's width in feet converted back to millimetres and passed through
            // FinchHelper.SnapWidth, for example 0.65617 ft to 200 mm before snapping.
            Dictionary<double, Element> settings = new Dictionary<double, Element>();

            foreach (BimImportOption option in sp.Children.OfType<BimImportOption>())
            {
                if (option.cbRevitType.SelectedItem is WallItemOption selectedOption)
                {
                    if (selectedOption.Id != ElementId.InvalidElementId)
                    {
                        var element = doc.GetElement(selectedOption.Id);
                        if (element != null && element.IsValidObject)
                        {
                            settings.Add(FinchHelper.SnapWidth(RevitHelper.FeetToMm(selectedOption.RevitWidth)), element);
                        }
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Retrieves door mirror hand settings from the UI with definition ID + width keys.
        /// </summary>
        private Dictionary<string, Dictionary<double, bool>> GetDoorMirrorHandSettings(StackPanel sp)
        {
            // Stores the checkbox state only for rows with a real door type selected. An
            // indeterminate (null) IsChecked counts as false.
            var mirrorHandSettings = new Dictionary<string, Dictionary<double, bool>>();

            foreach (BimImportOption option in sp.Children.OfType<BimImportOption>())
            {
                if (option.cbRevitType.SelectedItem is DoorItemOption selectedOption)
                {
                    if (selectedOption.Id != ElementId.InvalidElementId)
                    {
                        bool mirroredHand = option.cbMirrorHand.IsChecked ?? false;

                        if (!mirrorHandSettings.TryGetValue(selectedOption.DefinitionId, out var widthSettings))
                        {
                            widthSettings = new Dictionary<double, bool>();
                            mirrorHandSettings[selectedOption.DefinitionId] = widthSettings;
                        }

                        widthSettings[selectedOption.DoorWidth] = mirroredHand;
                    }
                }
            }

            return mirrorHandSettings;
        }

        /// <summary>
        /// Retrieves door settings with definition ID + width keys.
        /// </summary>
        private Dictionary<string, Dictionary<double, Element>> GetDoorSettings(StackPanel sp)
        {
            // Same shape and null rules as GetWindowSettings, keyed by each entry's DefinitionId
            // and DoorWidth.
            var settings = new Dictionary<string, Dictionary<double, Element>>();

            foreach (BimImportOption option in sp.Children.OfType<BimImportOption>())
            {
                if (option.cbRevitType.SelectedItem is DoorItemOption selectedOption)
                {
                    if (!settings.ContainsKey(selectedOption.DefinitionId))
                    {
                        settings[selectedOption.DefinitionId] = new Dictionary<double, Element>();
                    }

                    if (selectedOption.Id == ElementId.InvalidElementId)
                    {
                        settings[selectedOption.DefinitionId][selectedOption.DoorWidth] = null;
                    }
                    else
                    {
                        Element element = doc.GetElement(selectedOption.Id);
                        if (element != null && element.IsValidObject)
                        {
                            settings[selectedOption.DefinitionId][selectedOption.DoorWidth] = element;
                        }
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Retrieves furniture settings from the UI.
        /// </summary>
        private Dictionary<string, Element> GetFurnitureSettings(StackPanel sp)
        {
            // Keyed by FurnitureName alone, so if two rows share a name, the later row's choice
            // overwrites the earlier one. The create entry stores null, and ids that no longer
            // resolve store nothing.
            var settings = new Dictionary<string, Element>();

            foreach (BimImportOption option in sp.Children.OfType<BimImportOption>())
            {
                if (option.cbRevitType.SelectedItem is FurnitureItemOption selectedOption)
                {
                    if (selectedOption.Id == ElementId.InvalidElementId)
                    {
                        settings[selectedOption.FurnitureName] = null;
                    }
                    else
                    {
                        Element element = doc.GetElement(selectedOption.Id);
                        if (element != null && element.IsValidObject)
                        {
                            settings[selectedOption.FurnitureName] = element;
                        }
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Retrieves room tag setting from the UI.
        /// </summary>
        private Element GetRoomTagSetting(StackPanel sp)
        {
            // Returns the first row whose selection resolves to a valid element. The panel holds
            // at most one row, and null covers the default entry, an empty panel and an id that no
            // longer resolves.
            foreach (BimImportOption option in sp.Children.OfType<BimImportOption>())
            {
                if (option.cbRevitType.SelectedItem is RoomTagItemOption selectedOption)
                {
                    if (selectedOption.Id != ElementId.InvalidElementId)
                    {
                        Element element = doc.GetElement(selectedOption.Id);
                        if (element != null && element.IsValidObject)
                        {
                            return element;
                        }
                    }
                }
            }

            return null;
        }

        private Element GetFloorTypeSetting(StackPanel sp)
        {
            // Same lookup as GetRoomTagSetting, for the floor row. Null means Create Finch Floor
            // or an empty panel.
            foreach (BimImportOption option in sp.Children.OfType<BimImportOption>())
            {
                if (option.cbRevitType.SelectedItem is FloorTypeItemOption selectedOption)
                {
                    if (selectedOption.Id != ElementId.InvalidElementId)
                    {
                        Element element = doc.GetElement(selectedOption.Id);
                        if (element != null && element.IsValidObject)
                        {
                            return element;
                        }
                    }
                }
            }

            return null;
        }

        #endregion

        #region Private Event Handlers

        /// <summary>
        /// Saves all settings from the UI to the static dictionaries.
        /// </summary>
        private void SaveSettings()
        {
            // Save with thread safety
            lock (SettingsLock)
            {
                // Each getter builds a new dictionary that replaces the static one. Entries for
                // items that had no row in this dialog are therefore dropped. The lock keeps other
                // holders of SettingsLock from seeing a half-replaced set, and persisting runs
                // after the lock has been released.
                outerWallSettings = this.GetWallSettings(this.spOuterWallItems);
                storyWallSettings = this.GetWallSettings(this.spStoryWallItems);
                unitWallSettings = this.GetWallSettings(this.spUnitWallItems);
                doorSettings = this.GetDoorSettings(this.spDoorTypeItems);
                doorMirrorHandSettings = this.GetDoorMirrorHandSettings(this.spDoorTypeItems);
                windowSettings = this.GetWindowSettings(this.spWindowTypeItems);
                furnitureSettings = this.GetFurnitureSettings(this.spFurnitureItems);
                roomTagSetting = this.GetRoomTagSetting(this.spRoomTagItems);
                floorTypeSetting = this.GetFloorTypeSetting(this.spSlabItems);
            }

            // Persist to file
            BimImportConfigPersistence.SaveConfig(doc);
        }

        /// <summary>
        /// Handles Use Settings button click - saves settings and closes dialog.
        /// </summary>
        private void BtnUseSettings_Click(object sender, RoutedEventArgs e)
        {
            // Save all settings using SaveSettings method
            SaveSettings();

            // Closes only after SaveSettings returns. An exception from it leaves the dialog open.
            Close();
        }

        /// <summary>
        /// Handles Cancel button click - closes dialog without saving.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without calling SaveSettings, so row choices are not copied into the statics.
            // Earlier Clear or Load actions are not undone here.
            Close();
        }

        /// <summary>
        /// Handles Clear Settings button click - clears all saved settings and reinitializes UI with defaults.
        /// </summary>
        private void BtnClearSettings_Click(object sender, RoutedEventArgs e)
        {
            // Confirm with user before clearing
            MessageBoxResult result = MessageBox.Show(
                "Are you sure you want to clear all saved BIM import settings?\n\n" +
                "This will reset all wall, door, furniture, and room tag mappings to their defaults. " +
                "This action cannot be undone.",
                "Clear Settings",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No
            );

            // Any result other than Yes, including closing the box, aborts before the persisted
            // config or the statics are touched.
            if (result != MessageBoxResult.Yes)
                return;

            // Clear persisted config
            BimImportConfigPersistence.ClearConfig();

            // The statics are replaced with empty dictionaries and nulls, and every panel is
            // rebuilt from them. Rows fall back to their create or default entries, except
            // furniture rows, where name matching can still pick a default.
            lock (SettingsLock)
            {
                // Reset all settings dictionaries
                outerWallSettings = new Dictionary<double, Element>();
                storyWallSettings = new Dictionary<double, Element>();
                unitWallSettings = new Dictionary<double, Element>();
                doorSettings = new Dictionary<string, Dictionary<double, Element>>();
                doorMirrorHandSettings = new Dictionary<string, Dictionary<double, bool>>();
                windowSettings = new Dictionary<string, Dictionary<double, Element>>();
                furnitureSettings = new Dictionary<string, Element>();
                roomTagSetting = null;
                floorTypeSetting = null;

                // Reinitialize UI with default values
                InitializeWallWidths();
                InitializeDoorTypes();
                InitializeWindowTypes();
                InitializeFurniture();
                InitializeRoomTag();
                InitializeFloorType();
            }
        }

        /// <summary>
        /// Handles Export Settings button click - exports settings to a file.
        /// </summary>
        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // The outer catch logs, reports and tracks any exception. The inner finally restores
            // the cursor before that catch runs.
            try
            {
                // Show save file dialog
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Finch BIM Settings (*.finchbim)|*.finchbim|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                    DefaultExt = ".finchbim",
                    FileName = "BimImportSettings",
                    Title = "Export BIM Import Settings"
                };

                // ShowDialog returns bool?. Only true continues, so closing the file dialog counts
                // as cancelling.
                if (saveDialog.ShowDialog() != true)
                {
                    // User cancelled
                    return;
                }

                // Show wait cursor
                this.Cursor = Cursors.Wait;

                // SaveSettings runs first so the exported file matches the current rows. It also
                // updates the statics and persists them, even if the export then fails.
                try
                {
                    // First save current state to settings
                    SaveSettings();

                    // Now export to file
                    bool success = BimImportConfigFileIO.ExportConfigToFile(doc, saveDialog.FileName);

                    if (success)
                    {
                        MessageBox.Show(
                            $"Settings exported successfully to:\n{saveDialog.FileName}",
                            "Export Success",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );

                        AnalyticsHelper.Track("bim_import_settings_exported");
                    }
                    else
                    {
                        MessageBox.Show(
                            "Failed to export settings. Check log for details.",
                            "Export Failed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );

                        AnalyticsHelper.Track("bim_export_settings_failed");
                    }
                }
                finally
                {
                    // Restore cursor
                    this.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                MessageBox.Show(
                    $"Error exporting settings: {ex.Message}",
                    "Export Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                AnalyticsHelper.Track("bim_export_settings_error");
            }
        }

        /// <summary>
        /// Handles Load Settings button click - imports settings from a file.
        /// </summary>
        private void BtnLoadSettings_Click(object sender, RoutedEventArgs e)
        {
            // Same error handling as export: the outer catch logs and shows any exception, and the
            // inner finally has already restored the cursor by then.
            try
            {
                // Show file open dialog
                var openDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Finch BIM Settings (*.finchbim)|*.finchbim|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                    DefaultExt = ".finchbim",
                    Title = "Import BIM Import Settings",
                    CheckFileExists = true
                };

                // Only true from ShowDialog continues; closing the dialog counts as cancelling.
                if (openDialog.ShowDialog() != true)
                {
                    // User cancelled
                    return;
                }

                // Validate file
                if (!BimImportConfigFileIO.ValidateConfigFile(openDialog.FileName, out string errorMessage))
                {
                    MessageBox.Show(
                        $"Invalid settings file:\n{errorMessage}",
                        "Import Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                // Show warning about wrong extension if applicable
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    // ValidateConfigFile can pass and still return a message. That message is
                    // shown as a warning the user must accept before the import continues.
                    MessageBoxResult extResult = MessageBox.Show(
                        $"{errorMessage}\n\nDo you want to continue with the import?",
                        "File Extension Warning",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No
                    );

                    if (extResult != MessageBoxResult.Yes)
                        return;
                }

                // Confirm with user before overwriting current UI settings
                MessageBoxResult result = MessageBox.Show(
                    "Import settings from file?\n\n" +
                    "This will replace your current settings in the dialog. " +
                    "Make sure to click 'Save' afterward to persist the changes.\n\n" +
                    "Note: Some mappings may not import if the referenced Revit elements are not available in this document.",
                    "Import Settings",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No
                );

                // Declining here returns before any file content is read into the settings.
                if (result != MessageBoxResult.Yes)
                    return;

                // Show wait cursor
                this.Cursor = Cursors.Wait;

                try
                {
                    // Import from file
                    bool success = BimImportConfigFileIO.ImportConfigFromFile(
                        doc,
                        openDialog.FileName,
                        out int importedCount,
                        out int notFoundCount);

                    // A failed import with both counts at zero is reported as an empty file, and
                    // any other failure as a general error. In either case the panels are not
                    // rebuilt.
                    if (!success)
                    {
                        // Check if it's an empty settings file
                        if (importedCount == 0 && notFoundCount == 0)
                        {
                            MessageBox.Show(
                                "The selected settings file contains no mappings.\n\n" +
                                "This may be because the settings were exported before any configurations were made.",
                                "Empty Settings File",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning
                            );

                            AnalyticsHelper.Track("bim_import_settings_empty_file");
                        }
                        else
                        {
                            MessageBox.Show(
                                "Failed to import settings. Check log for details.",
                                "Import Failed",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error
                            );

                            AnalyticsHelper.Track("bim_import_settings_failed");
                        }

                        return;
                    }

                    // Reinitialize UI with imported settings
                    lock (SettingsLock)
                    {
                        // The Initialize methods read the static settings, so this rebuild shows
                        // whatever the import left in them.
                        InitializeWallWidths();
                        InitializeDoorTypes();
                        InitializeWindowTypes();
                        InitializeFurniture();
                        InitializeRoomTag();
                        InitializeFloorType();
                    }

                    // Show result message
                    string message = $"Import completed:\n\n" +
                        $"Successfully imported: {importedCount} mappings\n";

                    // For example, 12 imported and 3 not found gives a warning icon with both
                    // counts. 0 not found gives an information icon and only the imported line.
                    if (notFoundCount > 0)
                    {
                        message += $"Not found in document: {notFoundCount} mappings\n\n" +
                            "Some Revit elements from the imported settings were not found " +
                            "in this document and will use default values.";
                    }

                    MessageBox.Show(
                        message,
                        "Import Complete",
                        MessageBoxButton.OK,
                        notFoundCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information
                    );

                    AnalyticsHelper.Track("bim_import_settings_imported");
                }
                finally
                {
                    // Restore cursor
                    this.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception ex)
            {
                // The exception text is shown to the user as well as logged.
                LogHelper.CaptureException(ex);
                MessageBox.Show(
                    $"Error importing settings: {ex.Message}",
                    "Import Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        #endregion
    }
}
