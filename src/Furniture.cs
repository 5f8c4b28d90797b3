using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Finch
{
    /// <summary>
    /// The family symbol prepared for each plan-object template, by template id.
    /// </summary>
    public class FurniturePrepareResult
    {
        public Dictionary<string, FamilySymbol> Symbols { get; } = new Dictionary<string, FamilySymbol>();
    }

    /// <summary>
    /// The ids of the family instances Furniture.Create placed.
    /// </summary>
    public class FurnitureCreateResult
    {
        public List<ElementId> AllIds { get; } = new List<ElementId>();
    }

    /// <summary>
    /// Places plan-object instances (furniture) as family instances. The symbol of a template is
    /// the type chosen for its name in the import options, else the family and type its
    /// RevitFamily:/RevitTypeName: tags name, else its generated family file [id].rfa in the
    /// family directory ("Create Finch Furniture").
    /// </summary>
    public static class Furniture
    {
        /// <summary>
        /// The plan-object templates of the selected project.
        /// </summary>
        public static List<FurnitureObject> FurnitureObjects;

        /// <summary>
        /// Finds, loads and activates the symbols of the templates the instances use, in a
        /// transaction of its own.
        /// </summary>
        public static FurniturePrepareResult PrepareSymbols(Document document, List<PlanObjectInstance> instances, List<FurnitureObject> templates, ImportTimer timer)
        {
            Dictionary<string, Element> configured = null;
            lock (BimImportOptionsConfig.SettingsLock)
            {
                if (BimImportOptionsConfig.furnitureSettings != null)
                    configured = new Dictionary<string, Element>(BimImportOptionsConfig.furnitureSettings);
            }
            return PrepareSymbols(document, instances, templates, timer, configured);
        }

        /// <summary>
        /// As PrepareSymbols, with the import options' furniture types (by template name) given.
        /// </summary>
        internal static FurniturePrepareResult PrepareSymbols(Document document, List<PlanObjectInstance> instances, List<FurnitureObject> templates, ImportTimer timer, Dictionary<string, Element> configured)
        {
            var result = new FurniturePrepareResult();
            if (instances == null || templates == null)
                return result;

            var sw = Stopwatch.StartNew();
            var usedTemplateIds = new HashSet<string>(instances.Where(i => i.PlanObjectTemplateId != null).Select(i => i.PlanObjectTemplateId));
            using (Transaction t = new Transaction(document))
            {
                t.Start("Preparing Furniture Types");
                Revit.Building.SetTransactionFailureHandler(t);
                foreach (var template in templates)
                {
                    if (template?.Id == null || !usedTemplateIds.Contains(template.Id) || result.Symbols.ContainsKey(template.Id))
                        continue;

                    FamilySymbol symbol = FindSymbol(document, template, configured);
                    if (symbol == null)
                        continue;
                    if (!symbol.IsActive)
                        symbol.Activate();
                    result.Symbols[template.Id] = symbol;
                }
                t.Commit();
            }
            timer?.AddDuration("Furniture > PrepareSymbols", sw.ElapsedMilliseconds);
            return result;
        }

        /// <summary>
        /// Places the instances on the level in a transaction of its own; without prepared symbols
        /// they are prepared first. Locations are offset by the base level elevation offset.
        /// </summary>
        public static FurnitureCreateResult Create(Document document, List<PlanObjectInstance> instances, List<FurnitureObject> templates, Level level, ImportTimer timer, FurniturePrepareResult prepared)
        {
            prepared = prepared ?? PrepareSymbols(document, instances, templates, timer);
            return Create(document, instances, level, timer, prepared, BIMImport.BaseLevelElevationOffsetMm);
        }

        /// <summary>
        /// As Create, with the symbols prepared and the base level elevation offset (mm) given.
        /// Instances whose template has no symbol are left out.
        /// </summary>
        internal static FurnitureCreateResult Create(Document document, List<PlanObjectInstance> instances, Level level, ImportTimer timer, FurniturePrepareResult prepared, double baseLevelOffsetMm)
        {
            var result = new FurnitureCreateResult();
            if (instances == null || instances.Count == 0)
                return result;

            var sw = Stopwatch.StartNew();
            using (Transaction t = new Transaction(document))
            {
                t.Start("Creating Furniture");
                Revit.Building.SetTransactionFailureHandler(t);
                foreach (var instance in instances)
                {
                    if (instance.PlanObjectTemplateId == null || !prepared.Symbols.TryGetValue(instance.PlanObjectTemplateId, out FamilySymbol symbol) || !symbol.IsValidObject)
                        continue;

                    XYZ point = RevitHelper.FinchToXYZ(RevitHelper.OffsetPointZ(instance.Location, baseLevelOffsetMm));
                    FamilyInstance placed = document.Create.NewFamilyInstance(point, symbol, level, StructuralType.NonStructural);

                    // The family's x axis is turned to the instance direction, about the vertical
                    // through its point; a flipped instance is mirrored where the family allows it.
                    if (instance.Direction != null && instance.Direction.Length > 1)
                    {
                        double angle = Math.Atan2(instance.Direction[1], instance.Direction[0]);
                        if (angle != 0)
                            placed.Location.Rotate(Line.CreateBound(point, point + XYZ.BasisZ), angle);
                    }
                    if (instance.IsFlipped && placed.CanFlipHand)
                        placed.flipHand();

                    result.AllIds.Add(placed.Id);
                }
                t.Commit();
            }
            timer?.AddDuration("Furniture > Create", sw.ElapsedMilliseconds);
            return result;
        }

        private static FamilySymbol FindSymbol(Document document, FurnitureObject template, Dictionary<string, Element> configured)
        {
            // A stored null is the "Create Finch Furniture" choice, which falls through.
            if (configured != null && template.Name != null &&
                configured.TryGetValue(template.Name, out Element chosen) &&
                chosen is FamilySymbol chosenSymbol && chosenSymbol.IsValidObject)
            {
                return chosenSymbol;
            }

            string familyName = FinchHelper.ExtractFamilyNameFromTags(template.Tags);
            if (!string.IsNullOrEmpty(familyName))
            {
                string typeName = FinchHelper.ExtractTypeNameFromTags(template.Tags);
                foreach (BuiltInCategory category in RevitHelper.FurnitureCategories)
                {
                    FamilySymbol tagged = string.IsNullOrEmpty(typeName)
                        ? RevitHelper.FindAnyFamilySymbol(document, familyName, category)
                        : RevitHelper.FindFamilySymbol(document, familyName, typeName, category);
                    if (tagged != null)
                        return tagged;
                }
            }

            return LoadGeneratedFamily(document, template.Id);
        }

        private static FamilySymbol LoadGeneratedFamily(Document document, string templateId)
        {
            string currentLocation = Assembly.GetExecutingAssembly().Location;
            string fullPath = currentLocation.Substring(0, currentLocation.LastIndexOf('\\')) + RevitHelper.RevitFamilyDirectory + templateId + ".rfa";
            if (!File.Exists(fullPath))
            {
                LogHelper.Debug($"No Revit family for plan object template {templateId}: {fullPath} not found");
                return null;
            }
            return RevitHelper.LoadFirstFamilySymbolFromFullPath(document, fullPath);
        }
    }
}
