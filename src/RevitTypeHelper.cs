/*
 * Resolves wall, door, window and title-block types in a Revit document while an imported layout
 * is built, and creates them when they are missing. Wall requests go through a preset settings
 * dictionary, then a lookup by name, then duplication of a basic wall type with a single-layer
 * structure. Door and window requests go through the import option dictionaries, then process-wide
 * caches keyed by definition id and size, then a search by type name, then duplication of any seed
 * symbol, and finally a family load from a folder beside the executing assembly. The duplicating,
 * renaming and parameter-setting paths modify the document, so callers must run them inside an
 * open Revit transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Finch
{
    /// <summary>
    /// Static helpers that resolve Revit types for imported layouts. Lookup order is configured
    /// settings first, then the static caches, then existing document types, then duplication or
    /// family loading. Cached symbols outlive documents, so every hit is checked with
    /// IsValidObject and against the document asked for.
    /// </summary>
    public static class RevitTypeHelper
    {
        // Cache for door and window symbols specifically
        private static readonly Dictionary<string, FamilySymbol> _doorSymbolCache = new Dictionary<string, FamilySymbol>();
        /// <summary>
        /// Keys are definitionId, width and height in mm joined with '|'. Entries can outlive their
        /// document, so reads check IsValidObject and the owning Document before use.
        /// </summary>
        private static readonly Dictionary<string, FamilySymbol> _windowSymbolCache = new Dictionary<string, FamilySymbol>();
        /// <summary>
        /// The three preset names are matched by substring in GetOrCreateWallType. They are public
        /// mutable statics, so changing one changes which requested names pick up the import
        /// settings.
        /// </summary>
        public static string FinchOuterWallTypeName = "Finch Outer Wall";
        public static string FinchStoryWallTypeName = "Finch Story Wall";
        public static string FinchUnitWallTypeName = "Finch Unit Wall";

        /// <summary>
        /// Clears the door symbol cache.
        /// </summary>
        public static void ClearDoorSymbolCache()
        {
            // Stale entries are otherwise kept and only skipped at read time, so clearing makes
            // the next request search or create in the document again.
            _doorSymbolCache.Clear();
        }

        /// <summary>
        /// Clears the window symbol cache.
        /// </summary>
        public static void ClearWindowSymbolCache()
        {
            _windowSymbolCache.Clear();
        }

        public static ViewFamilyType FindFloorPlanViewType(Document document)
        {
            // Returns the first floor-plan view family type in collector order, or null when the
            // document has none.
            foreach (Element elem in new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).ToElements())
            {
                if (elem is ViewFamilyType vft && vft.ViewFamily == ViewFamily.FloorPlan)
                {
                    return vft;
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves a list of wall types that match the specified width.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="wallWidth">The desired wall width.</param>
        /// <returns>A list of matching wall types.</returns>
        public static List<WallType> GetWallTypeByWidth(Document doc, double wallWidth)
        {
            // Matches use a tolerance of RevitHelper.MmToFeet(10) in the strict less-than test of
            // AlmostEqual. An empty list is returned when no type is close enough.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(wallType => AlmostEqual(wallType.Width, wallWidth, RevitHelper.MmToFeet(10)))
                .ToList();
        }

        public static bool AlmostEqual(double a, double b, double tolerance = 0.001)
        {
            // The comparison is strict, so a difference exactly equal to the tolerance counts as
            // not equal. The default tolerance is in whatever units the caller passes.
            return Math.Abs(a - b) < tolerance;
        }

        /// <summary>
        /// Gets a wall type by name or creates it if it doesn't exist.
        /// </summary>
        public static WallType GetOrCreateWallType(
            Document document,
            string name,
            double width,
            WallFunction wallFunction)
        {
            // Prefer settings-cached types for known Finch presets
            var settings = name.Contains(FinchOuterWallTypeName) ? BimImportOptionsConfig.outerWallSettings
                : name.Contains(FinchStoryWallTypeName) ? BimImportOptionsConfig.storyWallSettings
                : name.Contains(FinchUnitWallTypeName) ? BimImportOptionsConfig.unitWallSettings
                : null;
            // Names are checked against the outer, story and unit presets in that order, and the
            // first contained name wins. Any other name passes null, which skips the settings
            // lookup entirely.
            return GetOrCreateWallType(document, name, width, wallFunction, settings);
        }

        /// <summary>
        /// The settings hold the import options' wall types of the name's preset, keyed by the
        /// width in whole mm.
        /// </summary>
        internal static WallType GetOrCreateWallType(Document document, string name, double width, WallFunction wallFunction, Dictionary<double, Element> settings)
        {
            // The incoming width is in the unit FeetToMm converts from. It is converted and
            // snapped so that it can hit the whole-mm keys of the settings dictionary.
            double widthMm = FinchHelper.SnapWidth(RevitHelper.FeetToMm(width));
            // A cached element that was deleted or belongs to a closed document fails
            // IsValidObject. An entry that is not a WallType also falls through to the name
            // lookup.
            if (settings != null &&
                settings.ContainsKey(widthMm) &&
                settings[widthMm] is WallType cached &&
                cached.IsValidObject)
            {
                return cached;
            }

            // 0) Try to find existing by name
            var existingByName = RevitHelper.FindElement(document, typeof(WallType), name) as WallType;
            // An existing type is returned unchanged, even when its width or function differ from
            // the request.
            if (existingByName != null)
            {
                return existingByName;
            }

            // 1) Duplicate a basic wall type (Kind == Basic)
            var basicTemplate = new FilteredElementCollector(document)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(w => w.Kind == WallKind.Basic)
                .First();

            // First throws when the document has no Basic wall type, because stacked and curtain
            // kinds are filtered out. The duplicate takes the requested name and function.
            var newWallType = basicTemplate.Duplicate(name) as WallType;
            newWallType.Function = wallFunction;

            // 2) Create and assign a "Finch Default Wall" material
            string materialName = "Finch Default Wall";
            // Every wall type created here shares this one material, which is created white on the
            // first need in a document.
            var material = RevitHelper.FindElement(document, typeof(Material), materialName, BuiltInCategory.OST_Materials) as Material;
            if (material == null)
            {
                var matId = Material.Create(document, materialName);
                material = document.GetElement(matId) as Material;
                material.Color = new Color(255, 255, 255);
            }

            // A single structural layer of the full width replaces the template's layers, so the
            // new type's width equals the requested width.
            var compoundStructure = CompoundStructure.CreateSingleLayerCompoundStructure(
                MaterialFunctionAssignment.Structure,
                width,
                material.Id);
            newWallType.SetCompoundStructure(compoundStructure);

            // After duplication, the type name parameter is written again with the requested name
            // when it is writable.
            Parameter typeNameParam = newWallType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
            if (typeNameParam != null && !typeNameParam.IsReadOnly)
            {
                typeNameParam.Set(name);
            }
            return newWallType;
        }

        /// <summary>
        /// Gets the door instance based on the provided width.
        /// </summary>
        /// <param name="document">The active document.</param>
        /// <param name="doorWidth">The desired door width (in mm) defined in the JSON.</param>
        public static FamilySymbol GetFinchDoorSymbol(Document document, double doorWidth, string definitionId)
        {
            // Settings are looked up by definitionId and then by the raw doorWidth, so the width
            // must equal a key exactly. A stale or non-FamilySymbol entry falls through to the
            // cache and document search.
            if (BimImportOptionsConfig.doorSettings != null &&
                BimImportOptionsConfig.doorSettings.ContainsKey(definitionId) &&
                BimImportOptionsConfig.doorSettings[definitionId].ContainsKey(doorWidth))
            {
                var settingsDoor = BimImportOptionsConfig.doorSettings[definitionId][doorWidth] as FamilySymbol;
                if (settingsDoor != null && settingsDoor.IsValidObject)
                {
                    // A symbol must be active before Revit can place instances of it.
                    if (!settingsDoor.IsActive)
                    {
                        settingsDoor.Activate();
                    }
                    return settingsDoor;
                }
            }

            // For listed old definitions the requested width is replaced after the settings check.
            // The cache key, type name and DOOR_WIDTH then use the replaced width, while the
            // settings lookup used the original one.
            if (DoorHelper.OldDoorDefinitionWidths.ContainsKey(definitionId))
            {
                doorWidth = DoorHelper.OldDoorDefinitionWidths[definitionId];
            }

            // Fast path: check cache first for exact definitionId + width match
            string cacheKey = $"{definitionId}|{doorWidth}";
            // A hit that is invalid or belongs to another document falls through, and its entry is
            // overwritten once a symbol is found or created.
            if (_doorSymbolCache.TryGetValue(cacheKey, out FamilySymbol cachedSymbol))
            {
                if (cachedSymbol.IsValidObject && cachedSymbol.Document.Equals(document))
                {
                    return cachedSymbol;
                }
            }

            // The type name is the width formatted in the document's units. One definition and
            // width therefore map to one named symbol per document.
            string widthValueInDocumentUnits = RevitHelper.GetMmValueInDocumentUnits(document, doorWidth);
            FamilySymbol targetSymbol = RevitHelper.FindFamilySymbol(
                document,
                definitionId,
                widthValueInDocumentUnits,
                BuiltInCategory.OST_Doors);

            if (targetSymbol != null)
            {
                _doorSymbolCache[cacheKey] = targetSymbol;
                return targetSymbol;
            }

            string familyFileName = definitionId + ".rfa";
            string currentLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The path is cut at the last backslash of the assembly location. A family file named
            // after the definition makes that family the seed; otherwise the generic FinchDoor
            // family is used.
            bool definitionFamilyExists = System.IO.File.Exists(currentLocation.Substring(0, currentLocation.LastIndexOf('\\')) + RevitHelper.RevitFamilyDirectory + familyFileName);
            string duplicationSeedFamilyName = definitionFamilyExists ? definitionId : "FinchDoor";

            // Any loaded symbol of the seed family can serve as a template, because its size
            // parameters are overwritten below.
            var anySeedSymbol = RevitHelper.FindAnyFamilySymbol(document, duplicationSeedFamilyName, BuiltInCategory.OST_Doors);

            if (anySeedSymbol != null)
            {
                try
                {
                    // Revit throws ArgumentException when the name is already in use. The catch
                    // then fetches that type from the seed family, which covers the case where the
                    // earlier search looked under the definitionId family but the seed is
                    // FinchDoor.
                    targetSymbol = anySeedSymbol.Duplicate(widthValueInDocumentUnits) as FamilySymbol;
                }
                catch (global::Autodesk.Revit.Exceptions.ArgumentException)
                {
                    targetSymbol = RevitHelper.FindFamilySymbol(document, duplicationSeedFamilyName, widthValueInDocumentUnits, BuiltInCategory.OST_Doors);
                }

                if (targetSymbol == null)
                {
                    throw new InvalidOperationException(
                        $"Failed to duplicate door symbol '{anySeedSymbol.Name}' as '{widthValueInDocumentUnits}' for definitionId '{definitionId}'");
                }
                // The width is set in feet so the geometry matches the name. On the catch path
                // this rewrites the width of an existing type.
                targetSymbol.get_Parameter(BuiltInParameter.DOOR_WIDTH).Set(RevitHelper.MmToFeet(doorWidth));
            }
            else
            {
                // The family file is expected to contain a type named "810mm". The loaded type is
                // then renamed and resized to become the requested one.
                targetSymbol = definitionFamilyExists
                    ? LoadFamilySymbolFromFile(document, familyFileName, "810mm")
                    : LoadFamilySymbolFromFile(document, "FinchDoor.rfa", "810mm");

                if (targetSymbol == null)
                {
                    throw new InvalidOperationException(
                        $"Failed to load door family from file for definitionId '{definitionId}'");
                }
                targetSymbol.Name = widthValueInDocumentUnits;
                targetSymbol.get_Parameter(BuiltInParameter.DOOR_WIDTH).Set(RevitHelper.MmToFeet(doorWidth));
            }

            // The symbol is stored under the same key checked at the start of the method, so a
            // later call with the same definition and width returns it directly.
            _doorSymbolCache[cacheKey] = targetSymbol;

            return targetSymbol;
        }

        /// <summary>
        /// Gets the window instance based on the provided width.
        /// </summary>
        /// <param name="document">The active document.</param>
        /// <param name="windowWidth">The desired window width (in mm) defined in the JSON.</param>
        /// <param name="windowHeight">The desired window height (in mm) defined in the JSON.</param>
        public static FamilySymbol GetFinchWindowSymbol(Document document, double windowWidth, double windowHeight, string definitionId)
        {
            // The settings lookup ignores windowHeight. Two windows with the same definitionId and
            // width but different heights therefore get the same settings symbol.
            if (BimImportOptionsConfig.windowSettings != null &&
                BimImportOptionsConfig.windowSettings.ContainsKey(definitionId) &&
                BimImportOptionsConfig.windowSettings[definitionId].ContainsKey(windowWidth))
            {
                var settingsWindow = BimImportOptionsConfig.windowSettings[definitionId][windowWidth] as FamilySymbol;
                if (settingsWindow != null && settingsWindow.IsValidObject)
                {
                    if (!settingsWindow.IsActive)
                    {
                        settingsWindow.Activate();
                    }
                    return settingsWindow;
                }
            }

            // Fast path: check cache first for exact definitionId + width + height match
            string cacheKey = $"{definitionId}|{windowWidth}|{windowHeight}";
            // The height is part of this key, unlike in the settings lookup, so cached symbols are
            // distinct per size.
            if (_windowSymbolCache.TryGetValue(cacheKey, out FamilySymbol cachedSymbol))
            {
                if (cachedSymbol.IsValidObject && cachedSymbol.Document.Equals(document))
                {
                    return cachedSymbol;
                }
            }

            string widthValueInDocumentUnits = RevitHelper.GetMmValueInDocumentUnits(document, windowWidth);
            string heightValueInDocumentUnits = RevitHelper.GetMmValueInDocumentUnits(document, windowHeight);
            // For example, a width string "1200" and a height string "1500" give the type name
            // "1200 x 1500".
            string widthHeightValueInDocumentUnits = $"{widthValueInDocumentUnits} x {heightValueInDocumentUnits}";
            // The search always uses the FinchWindow family. Past the settings lookup,
            // definitionId only feeds the cache key and the error messages.
            FamilySymbol targetSymbol = RevitHelper.FindFamilySymbol(
                document,
                "FinchWindow",
                widthHeightValueInDocumentUnits,
                BuiltInCategory.OST_Windows);

            if (targetSymbol != null)
            {
                _windowSymbolCache[cacheKey] = targetSymbol;
                return targetSymbol;
            }

            var anySeedSymbol = RevitHelper.FindAnyFamilySymbol(document, "FinchWindow", BuiltInCategory.OST_Windows);

            if (anySeedSymbol != null)
            {
                try
                {
                    targetSymbol = anySeedSymbol.Duplicate(widthHeightValueInDocumentUnits) as FamilySymbol;
                }
                catch (global::Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // This is the same recovery as for doors: an existing type with the duplicate
                    // name is fetched instead.
                    targetSymbol = RevitHelper.FindFamilySymbol(document, "FinchWindow", widthHeightValueInDocumentUnits, BuiltInCategory.OST_Windows);
                }
                if (targetSymbol == null)
                {
                    throw new InvalidOperationException(
                        $"Failed to duplicate window symbol '{anySeedSymbol.Name}' as '{widthHeightValueInDocumentUnits}' for definitionId '{definitionId}'");
                }
                // The null-conditional calls skip the width or height parameter when the family
                // does not define it.
                targetSymbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.Set(RevitHelper.MmToFeet(windowWidth));
                targetSymbol.get_Parameter(BuiltInParameter.WINDOW_HEIGHT)?.Set(RevitHelper.MmToFeet(windowHeight));
            }
            else
            {
                // No type name is known for the window file, so its first symbol is taken and then
                // renamed and resized.
                targetSymbol = LoadFirstFamilySymbolFromFile(document, "FinchWindow.rfa");
                if (targetSymbol == null)
                {
                    throw new InvalidOperationException(
                        $"Failed to load window family from file for definitionId '{definitionId}'");
                }
                targetSymbol.Name = widthHeightValueInDocumentUnits;
                targetSymbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.Set(RevitHelper.MmToFeet(windowWidth));
                targetSymbol.get_Parameter(BuiltInParameter.WINDOW_HEIGHT)?.Set(RevitHelper.MmToFeet(windowHeight));
            }

            _windowSymbolCache[cacheKey] = targetSymbol;

            return targetSymbol;
        }

        /// <summary>
        /// Get the Title Block Symbol from the FinchTitleBlock family.
        /// </summary>
        /// <param name="document">The active document.</param>
        /// <param name="name">The name of the title block symbol.</param>
        public static FamilySymbol GetFinchTitleBlockSymbol(Document document, string name)
        {
            // Title blocks are not cached, so every call searches the document first and loads the
            // file only when nothing matches.
            FamilySymbol targetSymbol = RevitHelper.FindFamilySymbol(
                document,
                "FinchTitleBlock",
                name,
                BuiltInCategory.OST_TitleBlocks);

            if (targetSymbol == null)
            {
                targetSymbol = LoadFamilySymbolFromFile(document, "FinchTitleBlock.rfa", name);
            }

            return targetSymbol;
        }

        /// <summary>
        /// The path is the assembly's folder, then RevitFamilyDirectory, then fileName, with no
        /// separators added. RevitFamilyDirectory must therefore supply both separators, and
        /// typeName selects the symbol in the loaded family.
        /// </summary>
        public static FamilySymbol LoadFamilySymbolFromFile(Document document, string fileName, string typeName)
        {
            string currentLocation = Assembly.GetExecutingAssembly().Location;
            string extensionFolderPath = currentLocation.Substring(0, currentLocation.LastIndexOf('\\'));
            string fullFamilyPath = extensionFolderPath + RevitHelper.RevitFamilyDirectory + fileName;

            return RevitHelper.LoadFamilySymbolFromFullPath(document, fullFamilyPath, typeName);
        }

        /// <summary>
        /// This builds the same path as LoadFamilySymbolFromFile but returns the family's first
        /// symbol, for files whose type names are not known.
        /// </summary>
        public static FamilySymbol LoadFirstFamilySymbolFromFile(Document document, string fileName)
        {
            string currentLocation = Assembly.GetExecutingAssembly().Location;
            string extensionFolderPath = currentLocation.Substring(0, currentLocation.LastIndexOf('\\'));
            string fullFamilyPath = extensionFolderPath + RevitHelper.RevitFamilyDirectory + fileName;

            return RevitHelper.LoadFirstFamilySymbolFromFullPath(document, fullFamilyPath);
        }
    }
}
