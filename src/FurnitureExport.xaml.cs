using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Finch.Geometry;
using Finch.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ImportInstance = Autodesk.Revit.DB.ImportInstance;
using Line = Autodesk.Revit.DB.Line;
using Window = System.Windows.Window;

namespace Finch
{
    public partial class FurnitureExport : Window
    {
        private const string DefaultInnerBoundsName = "Inner Bounds";
        private const string DefaultOuterBoundsName = "Outer Bounds";
        private const string InnerBoundsFromGeometry = "(Default - from geometry)";
        private const string OuterBoundsNone = "(None)";

        private bool _activated;
        private bool _isSelectAllUpdating;
        private bool _suppressBoundsRefresh;

        public Document doc { get; set; }
        /// <summary>
        /// List of selected element IDs from Revit. Only these elements will be exported.
        /// </summary>
        public IList<ElementId> selectedElementIds { get; set; }

        /// <summary>
        /// Subcategory name to target for inner bounds geometry extraction. Reads from settings.
        /// Returns null if set to the default value — which forces fallback to computed geometry.
        /// </summary>
        private string InnerBoundsName
        {
            get
            {
                // The inner dropdown's sentinel means compute from geometry, so it maps to null. A
                // null SelectedItem falls back to the saved setting, which can itself be null when
                // the saved value is that sentinel.
                var innerName = cmbInnerBounds?.SelectedItem as string;
                if (innerName == InnerBoundsFromGeometry)
                    return null;
                return innerName ?? GetSavedInnerBoundsName();
            }
        }

        /// <summary>
        /// Subcategory name for outer bounds (accessibility) geometry extraction. Reads from settings.
        /// Returns null if set to (None).
        /// </summary>
        private string OuterBoundsName
        {
            get
            {
                // "(None)" maps to null, so no outer-bounds subcategory is extracted or excluded
                // from the outline pool. A null SelectedItem, before the combo is filled, falls
                // back to the saved setting.
                var outerName = cmbOuterBounds?.SelectedItem as string;
                if (outerName == OuterBoundsNone)
                    return null;
                return outerName ?? GetSavedOuterBoundsName();
            }
        }

        /// <summary>
        /// Reads the saved inner bounds subcategory name from settings. Returns null if set to default
        /// (meaning bounds should be computed from plan geometry rather than extracted from a subcategory).
        /// </summary>
        internal static string GetSavedInnerBoundsName()
        {
            // A null setting means the user never chose, so "Inner Bounds" is the default
            // subcategory. The sentinel string is stored as-is and only converted to null here.
            var innerName = Properties.Settings.Default.FurnitureInnerBoundsSubcategory ?? DefaultInnerBoundsName;
            return innerName == InnerBoundsFromGeometry ? null : innerName;
        }

        /// <summary>
        /// Reads the saved outer bounds subcategory name from settings. Returns null if set to (None).
        /// </summary>
        internal static string GetSavedOuterBoundsName()
        {
            // Same rule as the inner setting: a null setting defaults to "Outer Bounds", and the
            // stored "(None)" sentinel becomes null.
            var outerName = Properties.Settings.Default.FurnitureOuterBoundsSubcategory ?? DefaultOuterBoundsName;
            return outerName == OuterBoundsNone ? null : outerName;
        }

        public FurnitureExport()
        {
            InitializeComponent();

            Activated += OnActivated;

            // Set checkbox text and enabled state based on org Library Admin permission
            var selectedOrg = FinchWindow.Instance?.CbOrganization?.SelectedItem as Organization;
            // IsSelectedOrgLibraryAdmin is checked before selectedOrg is dereferenced, so
            // selectedOrg.Name below relies on that helper only returning true when an
            // organization is selected.
            if (AuthHelper.IsSelectedOrgLibraryAdmin())
            {
                CbUploadToOrg.Content = $"Upload to organization library ({selectedOrg.Name})";
            }
            else
            {
                // Non-admins are forced to the personal library. Unchecking matters as well as
                // hiding, because UploadFurnitureAsync reads IsChecked to choose the org id.
                CbUploadToOrg.IsChecked = false;
                CbUploadToOrg.IsEnabled = false;
                CbUploadToOrg.Visibility = Visibility.Collapsed;
            }
        }

        private void OnActivated(object sender, EventArgs e)
        {
            // Activated fires every time the window regains focus. Without this guard, each
            // refocus would re-read the Revit selection and rebuild the grid.
            if (_activated) return; // Only run once when window becomes active
            _activated = true;
            
            UpdateStatus("Loading furniture...");
            // The combos must be filled first, because CreateFurnitureList reads InnerBoundsName
            // and OuterBoundsName from their selections.
            PopulateBoundsComboBoxes();
            CreateFurnitureList();
            Activated -= OnActivated; // Unsubscribe to prevent reloading
        }

        protected override void OnClosed(EventArgs e)
        {
            // Item handlers point back at this window. Detaching them on close stops the item list
            // from keeping the closed window alive.
            UnsubscribeFromFurnitureItems();
            base.OnClosed(e);
        }

        /// <summary>
        /// Discover every subcategory name defined under the furniture categories and the detail
        /// items category in this project. The sorted union of these names populates the
        /// inner/outer bounds dropdowns.
        /// </summary>
        private static List<string> GetFurnitureSubcategoryNames(Document doc)
        {
            // Comparison ignores case, so subcategories named "Inner Bounds" and "inner bounds" in
            // different categories appear only once in the dropdown.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Detail items are scanned as well, so bounds drawn as detail components can be picked
            // as well as furniture subcategories.
            var categoriesToScan = RevitHelper.FurnitureCategories
                .Append(BuiltInCategory.OST_DetailComponents)
                .ToList();

            foreach (var category in categoriesToScan)
            {
                var revitCategory = Category.GetCategory(doc, category);
                // A category that isn't defined in this project returns null and is skipped.
                if (revitCategory?.SubCategories == null)
                {
                    continue;
                }
                foreach (Category subCategory in revitCategory.SubCategories)
                {
                    if (!string.IsNullOrWhiteSpace(subCategory.Name))
                    {
                        names.Add(subCategory.Name);
                    }
                }
            }

            var result = names.ToList();
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Populate both ComboBoxes — inner bounds and outer bounds (accessibility) — with the
        /// discovered subcategory names, each prefixed by its sentinel option. Currently-saved
        /// selections are preserved: if a saved name is missing from the discovered set, it is
        /// appended so the saved choice still resolves correctly.
        /// </summary>
        private void PopulateBoundsComboBoxes()
        {
            // Build the shared candidate set, then prepend a fixed sentinel to each list.
            // Inner gets the "default from geometry" sentinel; outer gets the "(None)" sentinel.
            var namesFromProject = GetFurnitureSubcategoryNames(doc);

            // These are the raw stored strings, sentinels included, which differ from what
            // GetSavedInnerBoundsName returns.
            var savedInner = Properties.Settings.Default.FurnitureInnerBoundsSubcategory ?? DefaultInnerBoundsName;
            var savedOuter = Properties.Settings.Default.FurnitureOuterBoundsSubcategory ?? DefaultOuterBoundsName;

            // If a saved name isn't a sentinel and isn't in the discovered list,
            // append it so the dropdown still shows it as the selection.
            if (savedInner != InnerBoundsFromGeometry &&
                !namesFromProject.Contains(savedInner, StringComparer.OrdinalIgnoreCase))
            {
                namesFromProject.Add(savedInner);
            }
            if (savedOuter != OuterBoundsNone &&
                !namesFromProject.Contains(savedOuter, StringComparer.OrdinalIgnoreCase))
            {
                namesFromProject.Add(savedOuter);
            }

            // The sentinel is always first. For example, names {"A","B"} give inner options
            // ["(Default - from geometry)","A","B"] and outer options ["(None)","A","B"].
            var innerOptions = new List<string>(namesFromProject.Count + 1) { InnerBoundsFromGeometry };
            innerOptions.AddRange(namesFromProject);

            var outerOptions = new List<string>(namesFromProject.Count + 1) { OuterBoundsNone };
            outerOptions.AddRange(namesFromProject);

            // Setting ItemsSource and SelectedItem raises SelectionChanged. Without suppression,
            // that would save settings and rebuild the list twice during setup, before
            // CreateFurnitureList runs.
            _suppressBoundsRefresh = true;
            try
            {
                cmbInnerBounds.ItemsSource = innerOptions;
                cmbOuterBounds.ItemsSource = outerOptions;
                // The option is looked up case-insensitively so its list casing is selected. A
                // "chair" setting then selects "Chair" from the list instead of a string that
                // isn't an item.
                cmbInnerBounds.SelectedItem = savedInner == InnerBoundsFromGeometry
                    ? InnerBoundsFromGeometry
                    : innerOptions.FirstOrDefault(n => string.Equals(n, savedInner, StringComparison.OrdinalIgnoreCase)) ?? savedInner;
                cmbOuterBounds.SelectedItem = savedOuter == OuterBoundsNone
                    ? OuterBoundsNone
                    : outerOptions.FirstOrDefault(n => string.Equals(n, savedOuter, StringComparison.OrdinalIgnoreCase)) ?? savedOuter;
            }
            finally
            {
                // Resetting happens in finally so a throw can't leave the flag set, which would
                // silently disable every later combo change.
                _suppressBoundsRefresh = false;
            }
        }

        private void CmbBoundsSubcategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both combos are saved together, so changing one also saves the current value of the
            // other. A null selection is stored as the named default, not as null.
            if (_suppressBoundsRefresh) return;
            // Save to settings and refresh when either combo changes.
            Properties.Settings.Default.FurnitureInnerBoundsSubcategory = (cmbInnerBounds?.SelectedItem as string) ?? DefaultInnerBoundsName;
            Properties.Settings.Default.FurnitureOuterBoundsSubcategory = (cmbOuterBounds?.SelectedItem as string) ?? DefaultOuterBoundsName;
            Properties.Settings.Default.Save();
            CreateFurnitureList();
        }

        /// <summary>
        /// Unsubscribe from all furniture items to prevent memory leaks
        /// </summary>
        private void UnsubscribeFromFurnitureItems()
        {
            // Only a grid bound to an ICollectionView is handled. CreateFurnitureList always binds
            // one, and when the source is null there is nothing to unhook.
            if (dgFurnitureElements?.ItemsSource is System.ComponentModel.ICollectionView collectionView)
            {
                foreach (var item in collectionView.SourceCollection.OfType<FurnitureItem>())
                {
                    item.PropertyChanged -= FurnitureItem_PropertyChanged;
                }
            }
        }

        private void CreateFurnitureList()
        {
            // Unsubscribe from previous items before creating new ones
            UnsubscribeFromFurnitureItems();
            
            try
            {
                List<FurnitureItemObject> furnitureItems;
                // With an empty selection nothing is extracted. Geometry comes only from the
                // elements the user selected in Revit.
                if (selectedElementIds != null && selectedElementIds.Count > 0)
                {
                    furnitureItems = GetFurnitureGeometryFromSelection(doc, selectedElementIds, InnerBoundsName, OuterBoundsName);
                }
                else
                {
                    // No selection
                    UpdateStatus("No elements selected. Select furniture or model groups in Revit first.");
                    dgFurnitureElements.ItemsSource = null;
                    return;
                }

                var itemsList = new List<FurnitureItem>();

                foreach (var furnitureItemObj in furnitureItems)
                {
                    var item = new FurnitureItem(furnitureItemObj);

                    // Determine what bounds info this item has
                    item.BoundsInfo = DetectBoundsInfo(furnitureItemObj);

                    // Subscribe to property changes to update header checkbox
                    item.PropertyChanged += FurnitureItem_PropertyChanged;
                    itemsList.Add(item);
                }

                // Create CollectionViewSource with grouping
                var collectionViewSource = new CollectionViewSource { Source = itemsList };
                // Grouping by Category drives the Expander headers in the XAML. Each header shows
                // the group name and its item count.
                collectionViewSource.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
                collectionViewSource.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));

                dgFurnitureElements.ItemsSource = collectionViewSource.View;
                UpdateStatus($"Found {furnitureItems.Count} items from selection");

                // Update header checkbox state after loading
                UpdateSelectAllCheckboxState();
            }
            catch (ViewValidationException vex)
            {
                UpdateStatus($"Error: {vex.Message}");
                LogHelper.CaptureException(vex);
                dgFurnitureElements.ItemsSource = null;
            }
            catch (Exception ex)
            {
                UpdateStatus("Error loading furniture: " + ex.Message);
                LogHelper.CaptureException(ex);
                dgFurnitureElements.ItemsSource = null;
            }
        }

        private void UpdateStatus(string message)
        {
            lblStatus.Content = message;
        }

        internal static bool IsValidPolygon(Polygon polygon)
        {
            // A polygon counts as valid if any one polyline has at least 3 points. Other polylines
            // with fewer points may still be present.
            if (polygon == null || polygon.Polylines == null || polygon.Polylines.Length == 0)
                return false;

            // Check if at least one polyline has 3+ points
            foreach (var polyline in polygon.Polylines)
            {
                if (polyline != null && polyline.points != null && polyline.points.Length >= 3)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Remove duplicate Finch geometry by comparing 2D points within tolerance.
        /// Only deduplicates Polyline curves (from nested families).
        /// Model Curve lines (created from editing) are NEVER deduplicated to preserve
        /// user intent - if they draw two lines on top of each other, that's valid geometry.
        /// </summary>
        private static List<GeometryBase> DeduplicateFinchGeometry(List<GeometryBase> geometries)
        {
            var seenLines = new HashSet<string>();
            var result = new List<GeometryBase>();
            
            foreach (var geometry in geometries)
            {
                // Only deduplicate Polyline (from nested families in bounds blocks)
                // Never deduplicate Line (from Model Curves) - those are user-created
                if (geometry is Polyline polyline && polyline.points != null && polyline.points.Length >= 2)
                {
                    // Key on every point, so two different curves between the same end points
                    // (e.g. the two halves of a circle) keep distinct keys.
                    // Normalize key to direction-independent format
                    string lineKey1 = GetPolylineKey(polyline.points, 0.001);
                    string lineKey2 = GetPolylineKey(Enumerable.Reverse(polyline.points).ToArray(), 0.001);
                    // The smaller of the two orderings is used as the key. A→B and B→A then map to
                    // the same key.
                    string lineKey = string.CompareOrdinal(lineKey1, lineKey2) < 0 ? lineKey1 : lineKey2;
                    
                    if (!seenLines.Contains(lineKey))
                    {
                        seenLines.Add(lineKey);
                        result.Add(geometry);
                    }
                }
                else
                {
                    // Keep non-polyline geometry (model curves, etc.) - never deduplicate
                    result.Add(geometry);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Create a normalized string key for a polyline from its points.
        /// </summary>
        private static string GetPolylineKey(double[][] points, double tolerance)
        {
            if (points.Any(p => p == null || p.Length < 2))
                return Guid.NewGuid().ToString(); // Unique key if invalid
            
            // Round to nearest grid step to account for floating-point precision
            return string.Join("|", points.Select(p => $"{(int)Math.Round(p[0] / tolerance)},{(int)Math.Round(p[1] / tolerance)}"));
        }

        /// <summary>
        /// Helper method to safely compute inner bounds for a furniture item.
        /// Handles exceptions gracefully and ensures innerBounds is always set appropriately.
        /// </summary>
        /// <param name="item">The furniture item to compute inner bounds for (passed by reference).</param>
        private static void SetInnerBoundsSafely(ref FurnitureItemObject item)
        {
            try
            {
                // Runs on every item as the default. The callers overwrite innerBounds afterwards
                // when a custom subcategory polygon is found.
                item.innerBounds = ConcaveHullHelper.ComputeInnerBoundsFromShape2d(item.finchGeometry);
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                // If the hull computation fails, the item has no inner bounds instead of failing.
                // The upload path then sends null Bounds.
                item.innerBounds = null;
            }
        }

        /// <summary>
        /// Collect candidate faces and non-solid curves from nested shared families.
        /// Excluded (bounds) subcategories are skipped so they do not leak through as outlines.
        /// </summary>
        private static void CollectNestedFamilyCandidates(
            FamilyInstance instance,
            Options geomOptions,
            Document doc,
            HashSet<string> excludedSubcategories,
            List<Curve> nonSolidCurves,
            List<GeometryHelper.CandidateFace> candidateFaces,
            List<GeometryHelper.SolidOutlineGroup> outlineGroups = null,
            GeometryHelper.SolidIndexCounter solidCounter = null)
        {
            // Nested shared families have their own geometry element, so they are read separately
            // from the host. The same excluded set keeps their bounds subcategories out of the
            // outline.
            GeometryHelper.ForEachSharedNestedInstance(instance, doc, subInstance =>
            {
                using (var subGeomElem = subInstance.get_Geometry(geomOptions))
                {
                    if (subGeomElem != null)
                    {
                        foreach (var geomObj in subGeomElem)
                        {
                            GeometryHelper.CollectGeometryWithCandidateFaces(
                                geomObj, nonSolidCurves, candidateFaces, doc, excludedSubcategories, outlineGroups, solidCounter);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Collect candidate faces and non-solid curves from the main geometry (not bounds subcategories).
        /// </summary>
        private static void CollectMainGeometryCandidates(
            FamilyInstance instance,
            Options geomOptions,
            Document doc,
            HashSet<string> excludedSubcategories,
            HashSet<GeometryTypes> geometryTypes,
            List<Curve> nonSolidCurves,
            List<GeometryHelper.CandidateFace> candidateFaces,
            List<GeometryHelper.SolidOutlineGroup> outlineGroups = null,
            GeometryHelper.SolidIndexCounter solidCounter = null)
        {
            try
            {
                using (var geomElem = instance.get_Geometry(geomOptions))
                {
                    if (geomElem != null)
                    {
                        foreach (var geomObj in geomElem)
                        {
                            try
                            {
                                GeometryHelper.CollectGeometryWithCandidateFaces(
                                    geomObj, nonSolidCurves, candidateFaces, doc, excludedSubcategories, outlineGroups, solidCounter);
                                // Each geometry object is also classified into geometryTypes. A
                                // failure on one object is logged and the loop continues with the
                                // next.
                                GeometryTypeHelper.CheckGeometryForType(geomObj, geometryTypes);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.CaptureException(ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
            }
        }

        /// <summary>
        /// Transform curves from world coordinates to local coordinates using the inverse transform.
        /// </summary>
        internal static List<Curve> TransformCurvesToLocal(List<Curve> worldCurves, Transform inverseTransform)
        {
            var localCurves = new List<Curve>(worldCurves.Count);
            foreach (var curve in worldCurves)
            {
                try
                {
                    // A curve that fails to transform is dropped. A shorter result list is the
                    // only sign of the failure, which TransformToLocalCoordinates relies on.
                    localCurves.Add(curve.CreateTransformed(inverseTransform));
                }
                catch (Exception ex)
                {
                    LogHelper.CaptureException(ex);
                    // Skip curves that fail to transform
                }
            }
            return localCurves;
        }

        /// <summary>
        /// Build the set of subcategory names that should be excluded from the outline geometry
        /// pool because they're being consumed elsewhere — either as Inner Bounds or as Outer Bounds.
        /// </summary>
        private static HashSet<string> BuildExcludedSubcategories(
            IReadOnlyList<string> innerBoundsNames,
            IReadOnlyList<string> outerBoundsNames)
        {
            // Inner and outer names go into one set. A subcategory chosen as either bounds slot is
            // then removed from the visible outline.
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (innerBoundsNames != null)
            {
                foreach (var name in innerBoundsNames)
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        excluded.Add(name);
                    }
                }
            }
            if (outerBoundsNames != null)
            {
                foreach (var name in outerBoundsNames)
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        excluded.Add(name);
                    }
                }
            }
            return excluded;
        }

        /// <summary>
        /// Convenience overload that adapts a single chosen name (or null) into the
        /// IReadOnlyList<string> the multi-name logic uses.
        /// </summary>
        private static IReadOnlyList<string> NamesFromSingle(string name)
        {
            // A null or empty name becomes an empty list. That slot is skipped during exclusion
            // and merging.
            return string.IsNullOrEmpty(name) ? Array.Empty<string>() : new[] { name };
        }

        /// <summary>
        /// Concatenate curves from every subcategory whose name appears in <paramref name="names"/>.
        /// Names not present in the dictionary are skipped silently. Returns an empty list when
        /// no name resolves to any extracted geometry.
        /// </summary>
        private static List<Curve> MergeSubcategoryCurves(
            Dictionary<string, List<Curve>> subcategoryGeometry,
            IReadOnlyList<string> names)
        {
            var merged = new List<Curve>();
            if (names == null)
            {
                return merged;
            }
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                // Curves for every listed name are appended in order. Two names mapping to the
                // same curves would add them twice.
                if (subcategoryGeometry.TryGetValue(name, out var curves) && curves != null)
                {
                    merged.AddRange(curves);
                }
            }
            return merged;
        }

        /// <summary>
        /// Walk the given ungrouped instances and group members and collect the names of every
        /// subcategory present in their geometry, plus the names of their nested shared family
        /// instances.
        /// </summary>
        internal static SortedSet<string> CollectPresentSubcategoryNames(
            Document doc,
            IEnumerable<FamilyInstance> ungroupedInstances,
            IEnumerable<Group> groups,
            Options geomOptions)
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (geomOptions == null)
            {
                geomOptions = CreateFurnitureGeometryOptions(doc);
            }

            if (ungroupedInstances != null)
            {
                foreach (var fi in ungroupedInstances)
                {
                    // Nested instances are skipped because the scan of their parent reaches them
                    // through ForEachSharedNestedInstance.
                    if (fi.SuperComponent != null) continue;
                    ScanInstanceForSubcategories(fi);
                }
            }

            if (groups != null)
            {
                foreach (var group in groups)
                {
                    if (group == null) continue;
                    try
                    {
                        var memberIds = group.GetMemberIds();
                        foreach (var id in memberIds)
                        {
                            var member = doc.GetElement(id) as FamilyInstance;
                            if (member != null) ScanInstanceForSubcategories(member);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.CaptureException(ex);
                    }
                }
            }

            return names;

            void ScanInstanceForSubcategories(FamilyInstance fi)
            {
                if (fi?.Symbol == null) return;
                try
                {
                    var geomElem = fi.get_Geometry(geomOptions);
                    if (geomElem != null)
                    {
                        foreach (var geomObj in geomElem)
                        {
                            GeometryHelper.CollectSubcategoryNames(geomObj, doc, names);
                        }
                    }
                    // Also collect the names of nested shared family instances.
                    GeometryHelper.ForEachSharedNestedInstance(fi, doc, sub =>
                    {
                        // Nested shared instance names are added along with subcategory names. A
                        // nested family named after a bounds subcategory therefore appears in the
                        // result.
                        if (!string.IsNullOrWhiteSpace(sub?.Name)) names.Add(sub.Name);
                    });
                }
                catch (Exception ex)
                {
                    LogHelper.CaptureException(ex);
                }
            }
        }

        /// <summary>
        /// Try to extract a valid inner-bounds Polygon from the given world-space curves. Transforms
        /// the curves to local coordinates using the supplied element's transform, projects to XY,
        /// and converts to a Polygon. Returns null if the inputs are too sparse or the geometry
        /// can't form a valid polygon.
        /// </summary>
        private static Polygon TryExtractBoundsPolygon(
            List<Curve> worldCurves,
            FamilyInstance instance)
        {
            // With no curves from a subcategory, the slot is left unset, so the caller keeps its
            // default bounds.
            if (worldCurves == null || worldCurves.Count == 0) return null;

            var transformResult = TransformToLocalCoordinates(worldCurves, instance);
            if (!transformResult.success) return null;

            var localCurves = transformResult.curves;
            // TransformToLocalCoordinates reports failure separately. An empty-but-successful
            // result also yields no polygon.
            if (localCurves?.Count == 0) return null;

            var projected = GeometryHelper.ProjectCurvesToXY(localCurves);
            var polygon = GeometryHelper.ConvertCurvesToPolygon(projected);
            if (!IsValidPolygon(polygon)) return null;
            return polygon;
        }

        /// <summary>
        /// Overload taking a pre-computed inverse transform — used by the group extraction path,
        /// where the transform is derived from the group's location point.
        /// </summary>
        private static Polygon TryExtractBoundsPolygon(
            List<Curve> worldCurves,
            Transform inverseTransform)
        {
            if (worldCurves == null || worldCurves.Count == 0) return null;

            var localCurves = TransformCurvesToLocal(worldCurves, inverseTransform);
            if (localCurves.Count == 0) return null;

            var projected = GeometryHelper.ProjectCurvesToXY(localCurves);
            var polygon = GeometryHelper.ConvertCurvesToPolygon(projected);
            return IsValidPolygon(polygon) ? polygon : null;
        }

        /// <summary>
        /// Transform curves from world coordinates to local coordinates using the inverse transform of the instance.
        /// </summary>
        private static (bool success, List<Curve> curves) TransformToLocalCoordinates(List<Curve> worldCurves, FamilyInstance instance)
        {
            // An empty input counts as success with no curves. Only input that loses all its
            // curves during transforming is a failure.
            if (worldCurves == null || worldCurves.Count == 0)
                return (true, new List<Curve>());

            Transform inverseTransform;
            try
            {
                // Inverse throws for a singular transform, for example a type scaled to zero.
                // Returning failure lets the caller mark the family type as processed and failed.
                inverseTransform = instance.GetTransform().Inverse;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                LogHelper.CaptureException(ex);
                // This family type has a singular transform (scaled to zero) and cannot be transformed
                LogHelper.Debug($"Cannot invert transform for {instance.Name} - transform may be singular (scaled to zero)");
                return (false, null);
            }

            var localCurves = TransformCurvesToLocal(worldCurves, inverseTransform);

            // If we have input curves but no output curves, all transforms failed (singular transform for all curves)
            if (localCurves.Count == 0 && worldCurves.Count > 0)
            {
                LogHelper.Debug($"Failed to transform any curves for {instance.Name} ({worldCurves.Count} curves failed)");
                return (false, null);
            }

            return (true, localCurves);
        }

        /// <summary>
        /// Convert Revit curves to Finch GeometryBase objects.
        /// </summary>
        private static List<GeometryBase> ConvertToFinchGeometry(List<Curve> revitCurves)
        {
            var finchGeometry = new List<GeometryBase>();
            try
            {
                foreach (var revitCurve in revitCurves)
                {
                    try
                    {
                        if (revitCurve is Line line)
                        {
                            finchGeometry.Add(GeometryHelper.ToFinchGeometry(line));
                        }
                        else if (revitCurve is Arc arc)
                        {
                            // Safety check: ensure arc is valid before processing
                            bool isValidArc = true;
                            try
                            {
                                // Arcs shorter than 0.0001, or with a NaN or infinite length, are
                                // dropped before conversion. Reading Length can itself throw, so
                                // it is guarded.
                                if (arc.Length < 0.0001 || double.IsNaN(arc.Length) || double.IsInfinity(arc.Length))
                                    isValidArc = false;
                            }
                            catch { isValidArc = false; }
                            if (isValidArc)
                                finchGeometry.AddRange(GeometryHelper.ToFinchGeometry(arc));
                        }
                        else if (revitCurve is Ellipse ellipse)
                        {
                            finchGeometry.AddRange(GeometryHelper.ToFinchGeometry(ellipse));
                        }
                        else if (revitCurve is NurbSpline nurbSpline)
                        {
                            finchGeometry.AddRange(GeometryHelper.ToFinchGeometry(nurbSpline));
                        }
                        else if (revitCurve is HermiteSpline hermiteSpline)
                        {
                            // Hermite splines are converted to NURBS so a single conversion path
                            // handles both.
                            var nurbSplineFromHermite = NurbSpline.Create(hermiteSpline);
                            finchGeometry.AddRange(GeometryHelper.ToFinchGeometry(nurbSplineFromHermite));
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.CaptureException(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
            }
            // Duplicate removal runs after conversion, on the converted polylines.
            return DeduplicateFinchGeometry(finchGeometry);
        }
        /// <summary>
        /// Accumulate volume, surface area, solid count, and curve count from a GeometryObject,
        /// recursing into GeometryInstance and GeometryElement containers.
        /// </summary>
        private static void AccumulateFingerprintData(
            GeometryObject geomObj,
            ref double volume,
            ref double surfaceArea,
            ref int solidCount,
            ref int curveCount)
        {
            if (geomObj == null) return;

            // Only solids with positive volume count. Empty solids that Revit often returns add
            // nothing to the fingerprint.
            if (geomObj is Solid solid && solid.Volume > 0)
            {
                volume += solid.Volume;
                surfaceArea += solid.SurfaceArea;
                solidCount++;
            }
            else if (geomObj is Curve)
            {
                curveCount++;
            }
            else if (geomObj is GeometryInstance geomInst)
            {
                var instGeom = geomInst.GetInstanceGeometry();
                if (instGeom != null)
                {
                    foreach (var nested in instGeom)
                    {
                        AccumulateFingerprintData(nested, ref volume, ref surfaceArea, ref solidCount, ref curveCount);
                    }
                }
            }
            else if (geomObj is GeometryElement nestedGeomElem)
            {
                foreach (var nested in nestedGeomElem)
                {
                    AccumulateFingerprintData(nested, ref volume, ref surfaceArea, ref solidCount, ref curveCount);
                }
            }
        }

        /// <summary>
        /// Compute a geometry fingerprint string for a FamilyInstance based on solid volume,
        /// surface area, solid count, and curve count. Returns null if geometry is unavailable.
        /// </summary>
        private static string ComputeGeometryFingerprint(FamilyInstance instance, Options geomOptions)
        {
            try
            {
                using (var geomElem = instance.get_Geometry(geomOptions))
                {
                    if (geomElem == null) return null;

                    double volume = 0, surfaceArea = 0;
                    int solidCount = 0, curveCount = 0;

                    foreach (var geomObj in geomElem)
                    {
                        AccumulateFingerprintData(geomObj, ref volume, ref surfaceArea, ref solidCount, ref curveCount);
                    }

                    // Also include nested shared family instances so that differences in nested
                    // geometry are reflected in the fingerprint.
                    AccumulateSharedNestedFingerprint(instance, geomOptions, instance.Document,
                        ref volume, ref surfaceArea, ref solidCount, ref curveCount);

                    // F6 rounds volume and area to 6 decimals. For example, 1.2345678 and
                    // 1.2345681 both give "1.234568", so float noise isn't reported as a different
                    // instance.
                    return $"{volume:F6}|{surfaceArea:F6}|{solidCount}|{curveCount}";
                }
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                return null;
            }
        }

        /// <summary>
        /// Walk nested shared family instances under <paramref name="instance"/> and
        /// accumulate their geometry into the supplied fingerprint counters.
        /// </summary>
        private static void AccumulateSharedNestedFingerprint(
            FamilyInstance instance,
            Options geomOptions,
            Document doc,
            ref double volume,
            ref double surfaceArea,
            ref int solidCount,
            ref int curveCount)
        {
            // Lambdas can't capture ref parameters, so sums are collected in locals and added to
            // the caller's counters afterwards.
            double nestedVolume = 0, nestedSurfaceArea = 0;
            int nestedSolidCount = 0, nestedCurveCount = 0;

            GeometryHelper.ForEachSharedNestedInstance(instance, doc, subInstance =>
            {
                using (var subGeomElem = subInstance.get_Geometry(geomOptions))
                {
                    if (subGeomElem != null)
                    {
                        foreach (var geomObj in subGeomElem)
                        {
                            AccumulateFingerprintData(geomObj, ref nestedVolume, ref nestedSurfaceArea, ref nestedSolidCount, ref nestedCurveCount);
                        }
                    }
                }
            });

            volume += nestedVolume;
            surfaceArea += nestedSurfaceArea;
            solidCount += nestedSolidCount;
            curveCount += nestedCurveCount;
        }
        /// <summary>
        /// Get furniture geometry from currently selected Revit elements.
        /// Requires user to select furniture instances or model groups in Revit.
        /// </summary>
        private static List<FurnitureItemObject> GetFurnitureGeometryFromSelection(Document doc, IList<ElementId> selectedIds, string innerBoundsName = "Inner Bounds", string outerBoundsName = "Outer Bounds")
        {
            var geomOptions = CreateFurnitureGeometryOptions(doc);

            // Separate selected elements into individual instances and groups
            var instancesToExtract = new List<FamilyInstance>();
            var groupsToExtract = new List<Group>();

            foreach (var id in selectedIds)
            {
                var element = doc.GetElement(id);
                // Elements that are neither family instances nor groups, such as walls, are
                // ignored silently.
                if (element is FamilyInstance fi)
                {
                    instancesToExtract.Add(fi);
                }
                else if (element is Group grp)
                {
                    groupsToExtract.Add(grp);
                }
            }

            // Extract geometry for individual instances
            var furnitureItems = ExtractFurnitureGeometryFromInstances(doc, instancesToExtract, geomOptions, innerBoundsName, outerBoundsName);

            // Extract geometry for groups — one entry per unique GroupType
            var seenGroupTypes = new HashSet<ElementId>();
            foreach (var group in groupsToExtract)
            {
                try
                {
                    if (group.GroupType == null) continue;
                    var groupTypeId = group.GroupType.Id;
                    // Only the first instance of each group type is extracted. Later copies of the
                    // same type don't raise its instance count, unlike family instances.
                    if (!seenGroupTypes.Add(groupTypeId)) continue; // Already processed this group type

                    var groupItem = ExtractFurnitureGeometryFromGroup(doc, group, geomOptions, innerBoundsName, outerBoundsName);
                    if (groupItem.HasValue)
                    {
                        furnitureItems.Add(groupItem.Value);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.CaptureException(ex);
                }
            }

            // Sorting is alphanumeric, so "Chair 2" comes before "Chair 10".
            return furnitureItems.OrderBy(fo => fo.name, new AlphaNumericComparator<string>()).ToList();
        }

        /// <summary>
        /// Single-name convenience overload. Adapts the names to single-element sequences and
        /// delegates to the multi-name implementation.
        /// </summary>
        internal static FurnitureItemObject? ExtractFurnitureGeometryFromGroup(Document doc, Group group, Options geomOptions, string innerBoundsName = "Inner Bounds", string outerBoundsName = "Outer Bounds")
        {
            return ExtractFurnitureGeometryFromGroup(doc, group, geomOptions, NamesFromSingle(innerBoundsName), NamesFromSingle(outerBoundsName));
        }

        /// <summary>
        /// Extract furniture geometry from a Revit model group, supporting independent
        /// inner-bounds and outer-bounds selection. Either, both, or neither may be set.
        /// Null entries (or an empty list) mean "do not extract that bounds block from
        /// subcategories; rely on the geometry-fallback path for that slot."
        /// </summary>
        internal static FurnitureItemObject? ExtractFurnitureGeometryFromGroup(
            Document doc,
            Group group,
            Options geomOptions,
            IReadOnlyList<string> innerBoundsNames,
            IReadOnlyList<string> outerBoundsNames)
        {
            if (group.GroupType == null)
                return null;

            // Get all member element IDs
            var memberIds = group.GetMemberIds();
            if (memberIds == null || memberIds.Count == 0)
                return null;

            // Collect geometry from all members
            var nonSolidCurves = new List<Curve>();
            var candidateFaces = new List<GeometryHelper.CandidateFace>();
            var outlineGroups = new List<GeometryHelper.SolidOutlineGroup>();
            var solidCounter = new GeometryHelper.SolidIndexCounter();
            // One occlusion pool only — covering the union of bounds slots the user opted into.
            var excludedSubcategories = BuildExcludedSubcategories(innerBoundsNames, outerBoundsNames);
            var geometryTypes = new HashSet<GeometryTypes>();
            var familyInstances = new List<FamilyInstance>();

            foreach (var memberId in memberIds)
            {
                var member = doc.GetElement(memberId);
                if (member == null)
                    continue;

                try
                {
                    // If member is a FamilyInstance, collect nested family geometry for occlusion
                    var memberFi = member as FamilyInstance;
                    if (memberFi != null)
                    {
                        familyInstances.Add(memberFi);
                        // Nested geometry is collected before the member's own, into the same face
                        // and outline pools, so occlusion compares them together.
                        CollectNestedFamilyCandidates(memberFi, geomOptions, doc, excludedSubcategories, nonSolidCurves, candidateFaces, outlineGroups, solidCounter);
                    }

                    // Collect main geometry from this member (candidate faces or non-solid curves).
                    using (var geomElem = member.get_Geometry(geomOptions))
                    {
                        if (geomElem != null)
                        {
                            foreach (var geomObj in geomElem)
                            {
                                GeometryHelper.CollectGeometryWithCandidateFaces(
                                    geomObj, nonSolidCurves, candidateFaces, doc, excludedSubcategories, outlineGroups, solidCounter);
                                GeometryTypeHelper.CheckGeometryForType(geomObj, geometryTypes);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.CaptureException(ex);
                }
            }

            // Extract bounds-subcategory geometry from every family instance in the group.
            var boundsSubs = excludedSubcategories.ToArray();

            var mergedBoundsSubGeom = new Dictionary<string, List<Curve>>();
            foreach (var bsName in boundsSubs)
            {
                // Every requested name gets a list up front. Results for names not requested are
                // dropped.
                mergedBoundsSubGeom[bsName] = new List<Curve>();
            }

            if (boundsSubs.Length > 0)
            {
                foreach (var fi in familyInstances)
                {
                    // Bounds are read from every member instance and combined. The group's bounds
                    // polygon is the union across all its furniture.
                    if (fi.Symbol == null) continue;
                    try
                    {
                        var subGeom = GeometryHelper.ExtractMultipleSubcategories(fi.Symbol, doc, boundsSubs, fi, geomOptions);
                        foreach (var kvp in subGeom)
                        {
                            if (mergedBoundsSubGeom.ContainsKey(kvp.Key))
                            {
                                mergedBoundsSubGeom[kvp.Key].AddRange(kvp.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.CaptureException(ex);
                    }
                }
            }

            // Apply occlusion filtering: remove outlines shared with solid faces
            var solidFaceCurves = GeometryHelper.FilterOccludedFacesAndExtractEdges(candidateFaces);
            var occlusionFilteredOutlines = GeometryHelper.FilterOccludedOutlines(outlineGroups, candidateFaces);
            // Remove duplicate outlines
            var dedupedOutlines = GeometryHelper.RemoveDuplicateCurves(occlusionFilteredOutlines);

            // Combine non-solid curves and solid face edges
            var allCurves = new List<Curve>(dedupedOutlines);
            allCurves.AddRange(solidFaceCurves);
            allCurves.AddRange(nonSolidCurves);

            // A group with no outline curves produces no item, even if it has bounds curves.
            if (allCurves.Count == 0)
                return null;

            // Check if geometry is empty and ensure defaults
            if (geometryTypes.Count == 0)
                geometryTypes.Add(GeometryTypes.Unknown);

            // Transform curves from world coordinates to group-local coordinates using the
            // group's location point (spawn point) as origin.
            Transform inverseTransform;
            try
            {
                // Groups without a point location can't be made local and are left out.
                if (!(group.Location is LocationPoint lp))
                {
                    return null;
                }

                var spawnPoint = lp.Point;
                var rotation = 0.0;
                try
                {
                    // Reading Rotation can throw. In that case the group is treated as unrotated.
                    rotation = lp.Rotation;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // Group placed with 0 rotation - rotation property is unavailable
                }

                // Compute inverse: translate to origin, then rotate by -rotation
                var invTranslation = Transform.CreateTranslation(-spawnPoint);
                if (Math.Abs(rotation) > 1e-10)
                {
                    // Translation is applied first, then rotation. For example, spawn (10,0) at
                    // 90° maps world (10,1) to (0,1) and then to (1,0).
                    inverseTransform = Transform.CreateRotation(XYZ.BasisZ, -rotation).Multiply(invTranslation);
                }
                else
                {
                    inverseTransform = invTranslation;
                }
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                return null;
            }

            var localCurves = TransformCurvesToLocal(allCurves, inverseTransform);

            if (localCurves.Count == 0)
                return null;

            // Convert Revit curves to Finch geometry
            var finchGeometry = ConvertToFinchGeometry(localCurves);

            // Calculate byte count estimate
            int byteCount = EstimateGeometryByteCount(localCurves);

            // Create FurnitureObject
            var item = new FurnitureItemObject(doc, group.GroupType.Name, group.GroupType.Id);
            item.categoryName = "Model Groups";
            item.finchGeometry = finchGeometry;
            item.geometryTypes = geometryTypes;
            item.totalInstanceCount = 1;
            item.aproximateByteCount = byteCount;

            // Default inner-bounds computation; replaced below when a custom inner block is found.
            SetInnerBoundsSafely(ref item);

            // Extract bounds from subcategories (inner + outer independently).
            // Each polygon lands iff its slot was requested AND its block was present on the group.
            if (boundsSubs.Length > 0)
            {
                try
                {
                    // Inner: merged curves from every inner-bounds name the user selected.
                    var innerMerged = MergeSubcategoryCurves(mergedBoundsSubGeom, innerBoundsNames);
                    // Slots are independent, so one slot can get a custom polygon while the other
                    // stays at its default or null.
                    if (innerMerged.Count > 0)
                    {
                        var polygonInner = TryExtractBoundsPolygon(innerMerged, inverseTransform);
                        if (polygonInner != null)
                        {
                            item.innerBounds = polygonInner;
                            item.hasCustomInnerBounds = true;
                        }
                    }

                    // Outer: merged curves from every outer-bounds name the user selected.
                    var outerMerged = MergeSubcategoryCurves(mergedBoundsSubGeom, outerBoundsNames);
                    if (outerMerged.Count > 0)
                    {
                        var polygonOuter = TryExtractBoundsPolygon(outerMerged, inverseTransform);
                        if (polygonOuter != null)
                        {
                            item.outerBounds = polygonOuter;
                            item.hasCustomOuterBounds = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.CaptureException(ex);
                }
            }

            return item;
        }

        /// <summary>
        /// Extract furniture geometry from the given instances, using single bounds subcategory names.
        /// </summary>
        internal static List<FurnitureItemObject> ExtractFurnitureGeometryFromInstances(Document doc, IEnumerable<FamilyInstance> instances, Options geomOptions = null, string innerBoundsName = "Inner Bounds", string outerBoundsName = "Outer Bounds")
        {
            return ExtractFurnitureGeometryFromInstances(doc, instances, geomOptions, NamesFromSingle(innerBoundsName), NamesFromSingle(outerBoundsName));
        }

        /// <summary>
        /// Multi-alias variant of <see cref="ExtractFurnitureGeometryFromInstances(Document, IEnumerable{FamilyInstance}, Options, string, string)"/>.
        /// Each bounds slot accepts any number of subcategory names — the geometry from every name
        /// that's present on a host instance is unioned into a single polygon. Empty slots are
        /// skipped, so callers can populate either or both.
        /// </summary>
        internal static List<FurnitureItemObject> ExtractFurnitureGeometryFromInstances(
            Document doc,
            IEnumerable<FamilyInstance> instances,
            Options geomOptions,
            IReadOnlyList<string> innerBoundsNames,
            IReadOnlyList<string> outerBoundsNames)
        {
            if (geomOptions == null)
            {
                geomOptions = CreateFurnitureGeometryOptions(doc);
            }
            var furnitureItems = new List<FurnitureItemObject>();
            var processedFamilies = new Dictionary<ElementId, (string fingerprint, int index)>();
            var excludedSet = BuildExcludedSubcategories(innerBoundsNames, outerBoundsNames);
            var excludedSubcategories = excludedSet.ToArray();

            foreach (var instance in instances)
            {
                // Skip nested instances — they are collected as candidate faces when processing their parent instance
                if (instance.SuperComponent != null)
                    continue;

                if (instance.Symbol == null)
                {
                    LogHelper.Debug($"Skipping furniture instance with null symbol (ID: {instance.Id})");
                    continue;
                }

                // Check if we've already processed this family type
                if (processedFamilies.TryGetValue(instance.Symbol.Id, out var cached))
                {
                    // An index of -1 marks a type whose first extraction failed. Its later
                    // instances are skipped without being counted.
                    if (cached.index >= 0)
                    {
                        var existingItem = furnitureItems[cached.index];
                        existingItem.totalInstanceCount++;

                        // Track instances whose geometry differs from the first-processed instance of this family type
                        if (cached.fingerprint != null)
                        {
                            // Fingerprinting compares each later instance against the first. For
                            // example, a stretched instance of the same type raises
                            // inconsistentInstanceCount but doesn't change the item's geometry.
                            var instanceFingerprint = ComputeGeometryFingerprint(instance, geomOptions);
                            if (instanceFingerprint != null && instanceFingerprint != cached.fingerprint)
                            {
                                existingItem.inconsistentInstanceCount++;
                            }
                        }

                        // FurnitureItemObject is handled as a value type, so the changed copy must
                        // be written back.
                        furnitureItems[cached.index] = existingItem;
                    }
                    continue;
                }

                try
                {
                    var furnitureItem = new FurnitureItemObject(doc, instance);
                    furnitureItem.familyName = instance.Symbol.FamilyName;
                    furnitureItem.categoryName = instance.Category?.Name;

                    // Collect non-solid curves and candidate faces for proper occlusion.
                    var nonSolidCurves = new List<Curve>();
                    var candidateFaces = new List<GeometryHelper.CandidateFace>();
                    var outlineGroups = new List<GeometryHelper.SolidOutlineGroup>();
                    var solidCounter = new GeometryHelper.SolidIndexCounter();

                    // Collect geometry from nested family instances (candidate faces for clean curves)
                    CollectNestedFamilyCandidates(instance, geomOptions, doc, excludedSet, nonSolidCurves, candidateFaces, outlineGroups, solidCounter);

                    // Collect geometry from the main model element (candidate faces for clean curves)
                    var geometryTypes = new HashSet<GeometryTypes>();
                    CollectMainGeometryCandidates(instance, geomOptions, doc, excludedSet, geometryTypes, nonSolidCurves, candidateFaces, outlineGroups, solidCounter);

                    // Apply occlusion filtering: remove outlines shared with solid faces
                    var solidFaceCurves = GeometryHelper.FilterOccludedFacesAndExtractEdges(candidateFaces);
                    var occlusionFilteredOutlines = GeometryHelper.FilterOccludedOutlines(outlineGroups, candidateFaces);
                    // Remove duplicate outlines before combining
                    occlusionFilteredOutlines = GeometryHelper.RemoveDuplicateCurves(occlusionFilteredOutlines);

                    // Write a per-family extraction report when debug mode is enabled
                    if (Properties.Settings.Default.Debug)
                    {
                        try
                        {
                            var debugReport = new FurnitureDebugReport();
                            debugReport.Begin(instance.Symbol?.FamilyName, instance.Symbol?.Name, instance.Id);
                            debugReport.RecordExtraction(candidateFaces, outlineGroups, nonSolidCurves.Count, occlusionFilteredOutlines.Count, solidFaceCurves.Count);
                            var debugDir = ConfigHelper.GetDebugOutputDir();
                            var debugFileName = ConfigHelper.SanitizeFileName(furnitureItem.familyName ?? "furniture");
                            debugReport.Flush(Path.Combine(debugDir, debugFileName + ".debug.txt"));
                        }
                        catch (Exception ex)
                        {
                            LogHelper.CaptureException(ex);
                        }
                    }

                    // Combine non-solid curves and solid face edges
                    var allCurves = new List<Curve>(occlusionFilteredOutlines);
                    allCurves.AddRange(solidFaceCurves);
                    allCurves.AddRange(nonSolidCurves);

                    // Check if geometry is empty and ensure defaults
                    if (geometryTypes.Count == 0)
                        geometryTypes.Add(GeometryTypes.Unknown);

                    // Transform all curves from world coordinates to local coordinates using inverse transform
                    var transformResult = TransformToLocalCoordinates(allCurves, instance);
                    if (!transformResult.success)
                    {
                        // A failed transform marks the type as failed, so its remaining instances
                        // are skipped instead of retried.
                        processedFamilies[instance.Symbol.Id] = (null, -1);
                        continue;
                    }
                    var localCurves = transformResult.curves;

                    furnitureItem.curves = localCurves;
                    furnitureItem.geometryTypes = geometryTypes;

                    // Convert Revit curves to Finch geometry (these are already local coordinates after transformation)
                    var finchGeometry = ConvertToFinchGeometry(localCurves);
                    furnitureItem.finchGeometry = finchGeometry;

                    // The item is still added even when empty. The upload step skips items with no
                    // geometry.
                    if (finchGeometry.Count == 0)
                    {
                        LogHelper.Debug($"Furniture extraction: EMPTY geometry for '{furnitureItem.familyName}' / '{instance.Symbol?.Name}' (category {instance.Category?.Name}, id {instance.Id}) — will be dropped from upload");
                    }

                    // Default inner-bounds computation; replaced below when a custom inner block is found.
                    SetInnerBoundsSafely(ref furnitureItem);

                    // Extract bounds from subcategories (inner + outer independently).
                    if (excludedSubcategories.Length > 0)
                    {
                        try
                        {
                            var subcategoryGeometry = GeometryHelper.ExtractMultipleSubcategories(instance.Symbol, doc, excludedSubcategories, instance, geomOptions);

                            // Inner
                            var innerMerged = MergeSubcategoryCurves(subcategoryGeometry, innerBoundsNames);
                            // Bounds use the same instance transform as the outline, so both end
                            // up in the same local frame.
                            var innerPolygon = TryExtractBoundsPolygon(innerMerged, instance);
                            if (innerPolygon != null)
                            {
                                furnitureItem.innerBounds = innerPolygon;
                                furnitureItem.hasCustomInnerBounds = true;
                            }

                            // Outer
                            var outerMerged = MergeSubcategoryCurves(subcategoryGeometry, outerBoundsNames);
                            var outerPolygon = TryExtractBoundsPolygon(outerMerged, instance);
                            if (outerPolygon != null)
                            {
                                furnitureItem.outerBounds = outerPolygon;
                                furnitureItem.hasCustomOuterBounds = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.CaptureException(ex);
                        }
                    }

                    // Estimate byte count for validation after bounds extraction
                    furnitureItem.aproximateByteCount = EstimateGeometryByteCount(allCurves);

                    // Clear intermediate data to free memory
                    allCurves.Clear();
                    furnitureItem.curves = null;

                    furnitureItem.totalInstanceCount = 1;

                    // Compute fingerprint from instance geometry for consistency tracking
                    var instanceFingerprint = ComputeGeometryFingerprint(instance, geomOptions);

                    // Add item and track in dictionary
                    var itemIndex = furnitureItems.Count;
                    // The index is recorded before Add, so it equals the new item's position in
                    // the list.
                    processedFamilies[instance.Symbol.Id] = (instanceFingerprint, itemIndex);
                    furnitureItems.Add(furnitureItem);
                }
                catch (Exception ex)
                {
                    LogHelper.CaptureException(ex);
                    // Mark as failed (null fingerprint, index -1)
                    processedFamilies[instance.Symbol.Id] = (null, -1);
                }
            }

            return furnitureItems;
        }

        /// <summary>
        /// Get the block name of an ImportInstance (for AIA extensions, contains layer info).
        /// </summary>
        internal static string GetImportInstanceBlockName(ImportInstance import)
        {
            // Try to get the block name from the ImportInstance's element type
            var typeId = import.GetTypeId();
            // The type name is preferred, since it holds the DWG block name. The element name is
            // used when there is no type.
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                var typeElement = import.Document.GetElement(typeId);
                if (typeElement != null)
                {
                    return typeElement.Name ?? "";
                }
            }
            
            // Fallback to element name
            return import.Name ?? "";
        }

        /// <summary>
        /// Strip the file name prefix that precedes DWG block names. The prefix is
        /// <c>{fileName}.dwg</c> followed by a separator: either a dot (AIA layer names) or
        /// " : " (non-AIA blocks, e.g. <c>Example.dwg : BLOCK_NAME</c>). We strip exactly one
        /// separator after the extension and return the remainder trimmed. If the name doesn't
        /// contain the extension, or has nothing after the prefix, we return the original string unchanged.
        /// </summary>
        internal static string StripDwgPrefix(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;

            // Locate the ".dwg" file extension token (case-insensitive).
            int extStart = name.IndexOf(".dwg", StringComparison.OrdinalIgnoreCase);
            if (extStart < 0) return name;
            // For example, "Plan.dwg.A-FURN" gives "A-FURN", and "Plan.dwg : SOFA" gives "SOFA".
            // "x.dwg" alone is returned unchanged.
            int sepIdx = extStart + 4; // position of the char after ".dwg"
            if (sepIdx >= name.Length) return name;

            // AIA pattern: single dot separator, then the bare AIA layer name.
            if (name[sepIdx] == '.')
                return name.Substring(sepIdx + 1).Trim();

            // Non-AIA pattern: " : " separator before the block name.
            int colonSep = name.IndexOf(" : ", extStart, StringComparison.Ordinal);
            if (colonSep >= 0)
                return name.Substring(colonSep + 3).Trim();

            return name;
        }

        /// <summary>
        /// Extract furniture geometry from DWG ImportInstances (for 2D families).
        /// Creates one FurnitureObject per distinct block name from the import's curves.
        /// </summary>
        internal static List<FurnitureItemObject> ExtractFurnitureGeometryFromImportInstances(Document doc, List<ImportInstance> importInstances, Options geomOptions = null)
        {
            if (geomOptions == null)
            {
                geomOptions = CreateFurnitureGeometryOptions(doc);
            }
            var furnitureItems = new List<FurnitureItemObject>();
            var processedBlocks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var import in importInstances)
            {
                // Strip the "{fileName}." AIA prefix from the block name
                string blockName = StripDwgPrefix(GetImportInstanceBlockName(import));
                if (string.IsNullOrWhiteSpace(blockName))
                    continue;
                
                // Check if we've already processed this block name
                if (processedBlocks.TryGetValue(blockName, out var index))
                {
                    var existingItem = furnitureItems[index];
                    existingItem.totalInstanceCount++;
                    furnitureItems[index] = existingItem;
                    continue;
                }

                try
                {
                    // Collect simple curves from the import instance geometry
                    var curves = new List<Curve>();

                    using (var geomElem = import.get_Geometry(geomOptions))
                    {
                        if (geomElem != null)
                        {
                            CollectCurvesFromGeometry(geomElem, curves, doc);
                        }
                    }

                    // An import with no curves is skipped before being recorded. A later import
                    // with the same block name is then tried fresh.
                    if (curves.Count == 0)
                        continue;

                    // Transform all curves to local coordinates using inverse of import transform
                    var importTransform = import.GetTransform();
                    Transform inverseTransform;
                    try
                    {
                        inverseTransform = importTransform.Inverse;
                    }
                    catch (Exception ex)
                    {
                        // Singular transform - cannot invert
                        LogHelper.CaptureException(ex);
                        continue;
                    }
                    var localCurves = TransformCurvesToLocal(curves, inverseTransform);

                    if (localCurves.Count == 0)
                        continue;

                    // Convert Revit curves to Finch geometry (already in local coordinates after transformation)
                    var finchGeometry = ConvertToFinchGeometry(localCurves);

                    // Create FurnitureObject from ImportInstance
                    var item = new FurnitureItemObject(doc, blockName, null);
                    item.categoryName = "DWG Import";
                    item.finchGeometry = finchGeometry;
                    item.geometryTypes = new HashSet<GeometryTypes> { GeometryTypes.TwoD };
                    item.totalInstanceCount = 1;
                    item.aproximateByteCount = EstimateGeometryByteCount(localCurves);
                    
                    // Default inner-bounds computation.
                    SetInnerBoundsSafely(ref item);

                    // Track this block for deduplication
                    processedBlocks[blockName] = furnitureItems.Count;
                    furnitureItems.Add(item);
                }
                catch (Exception ex)
                {
                    LogHelper.CaptureException(ex);
                }
            }

            return furnitureItems;
        }

        /// <summary>
        /// Recursively collect curves from geometry element, including GeometryInstance nested geometry.
        /// </summary>
        private static void CollectCurvesFromGeometry(GeometryElement geometry, List<Curve> curves, Document doc, double shortCurveTolerance = -1)
        {
            // Use Revit's actual short curve tolerance if not specified
            if (shortCurveTolerance < 0)
            {
                shortCurveTolerance = doc.Application.ShortCurveTolerance;
            }

            foreach (var geomObj in geometry)
            {
                if (geomObj is Curve curve)
                {
                    curves.Add(curve);
                }
                else if (geomObj is PolyLine polyLine)
                {
                    // PolyLine is a multi-point line, convert to Line segments
                    var coords = polyLine.GetCoordinates();
                    for (int i = 0; i < coords.Count - 1; i++)
                    {
                        // Check minimum line length
                        double distance = coords[i].DistanceTo(coords[i + 1]);
                        if (distance > shortCurveTolerance)
                        {
                            curves.Add(Line.CreateBound(coords[i], coords[i + 1]));
                        }
                    }
                }
                else if (geomObj is GeometryInstance geomInst)
                {
                    // Recursively collect from nested geometry in symbol geometry
                    var symGeom = geomInst.GetInstanceGeometry();
                    if (symGeom != null)
                    {
                        CollectCurvesFromGeometry(symGeom, curves, doc, shortCurveTolerance);
                    }
                }
            }
        }

        private void BtnUploadFurniture_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AnalyticsHelper.Track("export_furniture_upload");
            
            // Use Dispatcher.InvokeAsync to properly handle async void
            Dispatcher.InvokeAsync(async () => await UploadFurnitureAsync());
        }

        /// <summary>
        /// Estimate the byte count of furniture geometry for filtering purposes.
        /// Uses a simple estimation: ~100 bytes per Line, ~120 bytes per Arc, ~200 bytes per nurb spline.
        /// </summary>
        internal static int EstimateGeometryByteCount(List<Curve> curves)
        {
            if (curves.Count == 0)
                return 0;

            int estimatedBytes = 0;
            foreach (var curve in curves)
            {
                // For example, 3 lines, 1 arc and 1 spline estimate to 3×100+120+200 = 620 bytes.
                if (curve is Line)
                    estimatedBytes += 100;
                else if (curve is Arc)
                    estimatedBytes += 120;
                else if (curve is NurbSpline)
                {
                    estimatedBytes += 200;
                }
                else
                    estimatedBytes += 100; // Default estimate
            }

            return estimatedBytes;
        }

        /// <summary>
        /// Upload selected furniture items to Finch.
        /// </summary>
        private async System.Threading.Tasks.Task UploadFurnitureAsync()
        {
            try
            {

                // Target organization id when uploading to the organization library
                string orgId = CbUploadToOrg.IsChecked == true ? FinchWindow.Instance?.CbOrganization?.SelectedValue?.ToString() : null;
                int uploadedCount = 0;
                string trailingStatus = "item uploaded";
                string orgLibraryDestination = CbUploadToOrg.IsChecked == true ? "to organization library" : "to personal library";
                // Iterating the grid's view includes items inside collapsed groups, in grouped and
                // sorted order.
                foreach (var item in dgFurnitureElements.Items)
                {
                    if (!(item is FurnitureItem furnitureItem) || !furnitureItem.Upload)
                        continue;
                    try
                    {
                        UpdateStatus($"Preparing {furnitureItem.Name}...");
                        
                        // Get furniture item object with pre-computed properties
                        var furnitureItemObj = furnitureItem.GetFurnitureItemObject();
                        
                        // Validate geometry is still valid
                        var geometry = furnitureItemObj.finchGeometry;
                        if (geometry == null || geometry.Count == 0)
                        {
                            UpdateStatus($"Skipped {furnitureItemObj.name} (no valid geometry)");
                            continue;
                        }
                        
                        // Sanitize name on upload
                        string uploadName;
                        // An empty name cell falls back to the extracted name, and then to
                        // "Unnamed".
                        if (string.IsNullOrWhiteSpace(furnitureItem.Name))
                        {
                            // Use the geometry's name if no override provided
                            uploadName = string.IsNullOrWhiteSpace(furnitureItemObj.name) ? "Unnamed" : furnitureItemObj.name;
                        }
                        else
                        {
                            uploadName = furnitureItem.Name.Trim();
                        }

                        // Clamp to 255 chars
                        if (uploadName.Length > 255)
                            uploadName = uploadName.Substring(0, 255);
                        
                        // Create FurnitureObject (assumes server connection already established)
                        UpdateStatus($"Creating {uploadName}...");
                        var finchFurnitureObject = await SyncHelper.CreateFurnitureObject(uploadName, orgId);
                        finchFurnitureObject.Shape2d = geometry;

                        // Only include bounds if the user checked Auto Bounds
                        if (chkAutoBounds.IsChecked == true)
                        {
                            finchFurnitureObject.Bounds = IsValidPolygon(furnitureItemObj.innerBounds)
                                ? furnitureItemObj.innerBounds : null;
                            finchFurnitureObject.AccessibilityBounds = IsValidPolygon(furnitureItemObj.outerBounds)
                                ? furnitureItemObj.outerBounds : null;
                        }
                        else
                        {
                            finchFurnitureObject.Bounds = null;
                            finchFurnitureObject.AccessibilityBounds = null;
                        }

                        // Add tags to furniture object, preserving any manually entered tags
                        var currentTags = PlanTemplateBuilder.BuildFurnitureTags(furnitureItemObj);

                        // Merge manually entered tags (from DataGrid textbox) into existing tags
                        if (!string.IsNullOrWhiteSpace(furnitureItem.Tags))
                        {
                            // Manual tags are split on commas and trimmed. Blank entries and tags
                            // already present are skipped, with exact-case comparison.
                            var manualTags = furnitureItem.Tags.Split(',')
                                .Select(t => t.Trim())
                                .Where(t => t.Length > 0);
                            foreach (var tag in manualTags)
                            {
                                if (!currentTags.Contains(tag))
                                    currentTags.Add(tag);
                            }
                        }

                        finchFurnitureObject.Tags = currentTags;

                        // Upload to server
                        UpdateStatus($"Uploading {uploadName}...");
                        await SyncHelper.UploadFurnitureObject(finchFurnitureObject);
                        // The label switches to the plural after the first upload, so it reads "1
                        // item uploaded" and then "2 items uploaded".
                        UpdateStatus($"{++uploadedCount} {trailingStatus} {orgLibraryDestination}");
                        trailingStatus = "items uploaded";
                        
                        // Explicitly clear large objects to help with GC
                        furnitureItemObj = default;
                        geometry = null;
                    }
                    catch (Exception itemEx)
                    {
                        var errorMsg = $"Failed to upload {furnitureItem.Name}: {itemEx.Message}";
                        LogHelper.CaptureException(itemEx);
                        UpdateStatus(errorMsg);
                        // Continue with next item instead of stopping entire upload
                    }
                }

            }
            catch (Exception ex)
            {
                UpdateStatus($"Upload failed {ex.ToString()}");
                LogHelper.CaptureException(ex);
            }
        }


        /// <summary>
        /// Handle select all checkbox click event.
        /// </summary>
        private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            if (checkbox != null)
            {
                // A click cycles the three-state box. Any state other than checked, indeterminate
                // included, deselects all.
                bool selectAllState = checkbox.IsChecked == true;
                SetAllItemsUploadState(selectAllState);
            }
        }

        /// <summary>
        /// Handle select all checkbox checked event (Indeterminate -> Checked).
        /// </summary>
        private void ChkSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isSelectAllUpdating)
            {
                // The flag blocks re-entry while items change. Without it, each item's
                // PropertyChanged would reset the header checkbox during the loop.
                _isSelectAllUpdating = true;
                SetAllItemsUploadState(true);
                _isSelectAllUpdating = false;
            }
        }

        /// <summary>
        /// Handle select all checkbox unchecked event.
        /// </summary>
        private void ChkSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_isSelectAllUpdating)
            {
                _isSelectAllUpdating = true;
                SetAllItemsUploadState(false);
                _isSelectAllUpdating = false;
            }
        }

        /// <summary>
        /// Set upload state for all items in the datagrid.
        /// </summary>
        private void SetAllItemsUploadState(bool state)
        {
            if (dgFurnitureElements.ItemsSource == null) return;

            if (dgFurnitureElements.ItemsSource is System.ComponentModel.ICollectionView collectionView)
            {
                foreach (var item in collectionView.SourceCollection)
                {
                    if (item is FurnitureItem furnitureItem)
                    {
                        furnitureItem.Upload = state;
                    }
                }
            }
        }

        /// <summary>
        /// Update header checkbox state based on all items' upload state.
        /// </summary>
        private void UpdateSelectAllCheckboxState()
        {
            if (dgFurnitureElements.ItemsSource == null) return;

            if (!(dgFurnitureElements.ItemsSource is System.ComponentModel.ICollectionView collectionView))
                return;

            // Cast assumes every source item is a FurnitureItem, which CreateFurnitureList
            // ensures.
            var allItems = collectionView.SourceCollection.Cast<FurnitureItem>().ToList();

            if (allItems.Count == 0)
            {
                _isSelectAllUpdating = true;
                chkSelectAll.IsChecked = false;
                _isSelectAllUpdating = false;
                return;
            }

            bool allChecked = allItems.All(item => item.Upload == true);
            bool allUnchecked = allItems.All(item => item.Upload == false);

            // The flag stops setting IsChecked from firing the Checked or Unchecked handlers,
            // which would overwrite every item's state.
            _isSelectAllUpdating = true;
            if (allChecked)
            {
                chkSelectAll.IsChecked = true;
            }
            else if (allUnchecked)
            {
                chkSelectAll.IsChecked = false;
            }
            else
            {
                chkSelectAll.IsChecked = null; // Indeterminate
            }
            _isSelectAllUpdating = false;
        }

        /// <summary>
        /// Handle property changes on FurnitureItem to update select all checkbox state.
        /// </summary>
        private void FurnitureItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FurnitureItem.Upload))
            {
                UpdateSelectAllCheckboxState();
            }
        }

        private void MenuItem_SelectAll_Click(object sender, RoutedEventArgs e)
        {
            SetAllItemsUploadState(true);
        }

        private void MenuItem_DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            SetAllItemsUploadState(false);
        }

        private void MenuItem_CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            SetAllGroupsExpandedState(false);
        }

        private void MenuItem_ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            SetAllGroupsExpandedState(true);
        }

        private void SetAllGroupsExpandedState(bool isExpanded)
        {
            if (dgFurnitureElements.ItemsSource == null) return;

            // Only Expanders that are currently generated are found. Groups scrolled out by
            // virtualization may not respond.
            var expanders = FindVisualChildren<Expander>(dgFurnitureElements);
            foreach (var expander in expanders)
            {
                expander.IsExpanded = isExpanded;
            }
        }

        private static IEnumerable<T> FindVisualChildren<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            if (parent == null) yield break;

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                
                if (child is T childType)
                {
                    yield return childType;
                }

                foreach (var innerChild in FindVisualChildren<T>(child))
                {
                    yield return innerChild;
                }
            }
        }

        /// <summary>
        /// Detects what bounds information a furniture item has, based on whether custom
        /// inner and outer bounds were extracted from subcategories.
        /// </summary>
        /// <param name="furniture">The furniture item to analyze</param>
        /// <returns>String describing bounds status: "Both", "Inner", "Outer", or "None"</returns>
        internal static string DetectBoundsInfo(FurnitureItemObject furniture)
        {
            bool hasCustomInnerBounds = furniture.hasCustomInnerBounds;
            bool hasCustomOuterBounds = furniture.hasCustomOuterBounds;

            // Determine bounds status based on custom extraction
            if (hasCustomInnerBounds && hasCustomOuterBounds)
                return "Both";
            else if (hasCustomInnerBounds)
                return "Inner";
            else if (hasCustomOuterBounds)
                return "Outer";
            else
                return "None";
        }

        /// <summary>
        /// Validates if a view is suitable for top-down extraction.
        /// Only Floor Plan and Area Plan views are accepted.
        /// </summary>
        internal static bool IsViewSuitableForTopDownExtraction(View view)
        {
            if (view == null) return false;
            
            try
            {
                // Must be a ViewPlan
                if (!(view is ViewPlan viewPlan)) return false;
                
                // Accept FloorPlan and AreaPlan view types
                if (viewPlan.ViewType != ViewType.FloorPlan && viewPlan.ViewType != ViewType.AreaPlan)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                return false;
            }
        }

        /// <summary>
        /// Gets a user-friendly error message for invalid view type.
        /// </summary>
        internal static string GetViewValidationErrorMessage(View view)
        {
            var viewTypeName = view.ViewType.ToString();
            return $"Please switch to a Floor Plan or Area Plan view to export furniture. (Current view: {viewTypeName})";
        }

        /// <summary>
        /// Create geometry options for furniture extraction using view-based extraction.
        /// Validates that the active view is suitable for extraction and sets View accordingly.
        /// </summary>
        internal static Options CreateFurnitureGeometryOptions(Document doc)
        {
            // Validate view is not null
            if (doc.ActiveView == null)
            {
                throw new ViewValidationException(
                    ViewValidationFailureReason.ViewIsNull,
                    "Active view is not valid. Please ensure a valid view is active and try again.",
                    null,
                    null);
            }

            // Validate view is valid
            if (!doc.ActiveView.IsValidObject)
            {
                string viewName = null;
                try
                {
                    viewName = doc.ActiveView.Name;
                }
                catch { }

                throw new ViewValidationException(
                    ViewValidationFailureReason.ViewIsInvalid,
                    "Active view is not valid. Please ensure a valid view is active and try again.",
                    viewName,
                    null);
            }

            // Validate view is suitable for top-down extraction
            if (!IsViewSuitableForTopDownExtraction(doc.ActiveView))
            {
                throw new ViewValidationException(
                    ViewValidationFailureReason.NotAFloorPlan,
                    GetViewValidationErrorMessage(doc.ActiveView),
                    doc.ActiveView.Name,
                    doc.ActiveView.ViewType.ToString());
            }

            var geomOptions = new Options();
            // Options throws when View is set while ComputeReferences is true, so this must stay
            // false.
            geomOptions.ComputeReferences = false; // MUST BE FALSE - Critical setting!
            geomOptions.View = doc.ActiveView; // MUST BE SET - Critical setting
            // Hidden geometry is left out, so the view's visibility settings control what outline
            // is extracted.
            geomOptions.IncludeNonVisibleObjects = false; // Only get visible geometry for top-down view
            LogHelper.Debug($"Using view-based extraction with '{doc.ActiveView.Name}'");
            return geomOptions;
        }
    }
}
