// Stand-in for Revit's API (RevitAPI): levels, grids, views, sheets, viewports and elevation markers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        internal Level(Document document, double elevation) : base(document)
        {
            category = BuiltInCategory.OST_Levels;
            AddParameter(BuiltInParameter.LEVEL_ELEV, elevation);
        }

        public static Level Create(Document document, double elevation) => document.AddElement(new Level(document, elevation));

        /// <summary>Elevation in feet above the project origin.</summary>
        public double Elevation
        {
            get => get_Parameter(BuiltInParameter.LEVEL_ELEV).AsDouble();
            set => get_Parameter(BuiltInParameter.LEVEL_ELEV).Set(value);
        }

        /// <summary>The project base point sits at the origin here, so this equals the elevation.</summary>
        public double ProjectElevation => Elevation;

        internal override bool NameClashesWith(Element other) => other is Level;

        /// <summary>The first floor plan of this level, or the invalid id when it has none.</summary>
        public ElementId FindAssociatedPlanViewId() =>
            Document.All<ViewPlan>().FirstOrDefault(v => v.ViewType == ViewType.FloorPlan && v.GenLevel == this)?.Id ?? ElementId.InvalidElementId;

        /// <summary>Extends the level in every 3D view to cover the model; levels have no extents here.</summary>
        public void Maximize3DExtents() => Document.CheckModifiable();
    }

    public class Grid : Element
    {
        private Curve curve;

        internal Grid(Document document, Curve curve) : base(document)
        {
            category = BuiltInCategory.OST_Grids;
            this.curve = curve;
        }

        public Curve Curve => curve;

        internal override bool NameClashesWith(Element other) => other is Grid;
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, ViewFamily viewFamily) : base(document)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
        public override string FamilyName => DefaultName(ViewFamily);

        internal static string DefaultName(ViewFamily family)
        {
            switch (family)
            {
                case ViewFamily.FloorPlan: return "Floor Plan";
                case ViewFamily.CeilingPlan: return "Ceiling Plan";
                case ViewFamily.AreaPlan: return "Area Plan";
                case ViewFamily.ThreeDimensional: return "3D View";
                default: return family.ToString();
            }
        }

        internal override ElementType CreateBlank(Document target) => new ViewFamilyType(target, ViewFamily);
    }

    /// <summary>How a view draws an element. Nothing is drawn here, so the settings are not kept; only their ranges are checked.</summary>
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings SetProjectionLineColor(Color color) => this;
        /// <summary>
        /// Any weight is accepted in this stub, unlike Revit, which throws outside 1 to 16 (or the
        /// invalid pen number).
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId patternId) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) => this;

        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(transparency), "Transparency is 0 to 100.");
            return this;
        }
    }

    public class View : Element
    {
        private BoundingBoxXYZ cropBox;
        private bool cropBoxActive;
        private readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private ElementId sketchPlaneId = ElementId.InvalidElementId;

        internal View(Document document, ViewType viewType, ElementId typeId) : base(document)
        {
            ViewType = viewType;
            category = BuiltInCategory.OST_Views;
            SetTypeId(typeId);
            AddParameter(BuiltInParameter.VIEW_NAME, null, true, () => Name);
        }

        public ViewType ViewType { get; }
        public virtual Level GenLevel => null;

        internal override bool NameClashesWith(Element other) => other is View v && (v is ViewSheet) == (this is ViewSheet);

        /// <summary>The crop box; when never set, the extents of what the view shows.</summary>
        public BoundingBoxXYZ CropBox
        {
            get => cropBox ?? ExtentsBox();
            set => SetField(ref cropBox, value, v => cropBox = v);
        }

        public bool CropBoxActive
        {
            get => cropBoxActive;
            set => SetField(ref cropBoxActive, value, v => cropBoxActive = v);
        }

        private BoundingBoxXYZ ExtentsBox() =>
            BoundingBoxXYZ.Around(new FilteredElementCollector(Document, Id).Select(e => e.get_BoundingBox(this)).Where(b => b != null)) ?? new BoundingBoxXYZ();

        /// <summary>The plane new lines of this view are drawn on, made when first asked for.</summary>
        public SketchPlane SketchPlane
        {
            get
            {
                if (Document.GetElement(sketchPlaneId) is SketchPlane existing) return existing;
                var plane = Document.AddQuietly(new SketchPlane(Document));
                sketchPlaneId = plane.Id;
                return plane;
            }
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (Document.GetElement(elementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in this document.");
            bool had = overrides.TryGetValue(elementId, out var old);
            Changed(() => { if (had) overrides[elementId] = old; else overrides.Remove(elementId); });
            overrides[elementId] = overrideGraphicSettings;
        }

        /// <summary>Whether the view shows an element: a placed element of a visible category, owned by this view if view-specific.</summary>
        internal virtual bool Shows(Element e)
        {
            if (e is ElementType || e is View || e is Family) return false;
            if (e.Category == null || e.Category.CategoryType == CategoryType.Internal) return false;
            if (e.OwnerViewId != ElementId.InvalidElementId) return e.OwnerViewId == Id;
            return true;
        }
    }

    public class ViewPlan : View
    {
        private readonly ElementId levelId;

        internal ViewPlan(Document document, ViewType viewType, ElementId levelId, ElementId typeId) : base(document, viewType, typeId)
        {
            this.levelId = levelId;
        }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || (type.ViewFamily != ViewFamily.FloorPlan && type.ViewFamily != ViewFamily.CeilingPlan && type.ViewFamily != ViewFamily.StructuralPlan))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a plan view type.");
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
            var viewType = type.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : type.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan : ViewType.FloorPlan;
            var view = new ViewPlan(document, viewType, levelId, viewFamilyTypeId);
            view.SetNameUnchecked(UniqueViewName(document, level.Name));
            return document.AddElement(view);
        }

        public static ViewPlan CreateAreaPlan(Document document, ElementId areaSchemeId, ElementId levelId)
        {
            var scheme = document.GetElement(areaSchemeId) as AreaScheme ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an area scheme.");
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
            var view = new ViewPlan(document, ViewType.AreaPlan, levelId, document.TypeOf(ViewFamily.AreaPlan)) { AreaSchemeId = areaSchemeId };
            view.SetNameUnchecked(UniqueViewName(document, $"{level.Name} ({scheme.Name})"));
            return document.AddElement(view);
        }

        internal static string UniqueViewName(Document document, string name)
        {
            var taken = new HashSet<string>(document.All<View>().Where(v => !(v is ViewSheet)).Select(v => v.Name));
            if (!taken.Contains(name)) return name;
            int i = 1;
            while (taken.Contains($"{name} ({i})")) i++;
            return $"{name} ({i})";
        }

        public override Level GenLevel => Document.GetElement(levelId) as Level;
        internal ElementId AreaSchemeId { get; private set; } = ElementId.InvalidElementId;

        internal override IEnumerable<ElementId> Owners()
        {
            yield return levelId;
        }

        /// <summary>A plan shows what is on its level or spans its cut plane 4 ft above it, and level-free elements.</summary>
        internal override bool Shows(Element e)
        {
            if (!base.Shows(e)) return false;
            if (e.OwnerViewId == Id) return true;
            var level = GenLevel;
            if (level == null) return true;
            if (e is Level) return false;
            if (ViewType == ViewType.AreaPlan && e is Area area) return area.AreaSchemeId == AreaSchemeId && area.LevelId == levelId;
            if (e is Area) return false;
            if (e is SpatialElement || e is FamilyInstance || e is Floor || e is Group) return e.LevelId == levelId || (e.LevelId == ElementId.InvalidElementId && SpansCut(e, level));
            if (e.LevelId == levelId) return true;
            if (e.LevelId != ElementId.InvalidElementId && !(e is Wall)) return false;
            return SpansCut(e, level);
        }

        private static bool SpansCut(Element e, Level level)
        {
            var box = e.get_BoundingBox(null);
            if (box == null) return true;
            double cut = level.Elevation + 4.0;
            return box.Min.Z <= cut + 1e-9 && box.Max.Z >= level.Elevation - 1e-9;
        }
    }

    public class ViewSection : View
    {
        internal ViewSection(Document document, ViewType viewType, ElementId typeId, BoundingBoxXYZ sectionBox) : base(document, viewType, typeId)
        {
            AddParameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, sectionBox.Max.Z - sectionBox.Min.Z);
        }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily != ViewFamily.Section) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a section view type.");
            if (sectionBox == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(sectionBox));
            var view = new ViewSection(document, ViewType.Section, viewFamilyTypeId, sectionBox);
            view.SetNameUnchecked(ViewPlan.UniqueViewName(document, "Section 1"));
            view.CropBox = sectionBox;
            return document.AddElement(view);
        }

        internal ElevationMarker Marker { get; set; }

        internal override IEnumerable<ElementId> Owners()
        {
            if (Marker != null) yield return Marker.Id;
        }
    }

    public class View3D : View
    {
        internal View3D(Document document, ElementId typeId) : base(document, ViewType.ThreeD, typeId) { }
    }

    public class ViewSheet : View
    {
        private readonly ElementId titleBlockTypeId;

        internal ViewSheet(Document document, ElementId titleBlockTypeId) : base(document, ViewType.DrawingSheet, document.TypeOf(ViewFamily.Sheet))
        {
            this.titleBlockTypeId = titleBlockTypeId;
            category = BuiltInCategory.OST_Sheets;
            AddParameter(BuiltInParameter.SHEET_NUMBER, "");
            AddParameter(BuiltInParameter.SHEET_NAME, null, true, () => Name);
        }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            if (titleBlockTypeId != ElementId.InvalidElementId && !(document.GetElement(titleBlockTypeId) is FamilySymbol s && s.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a title block type.");
            var sheet = new ViewSheet(document, titleBlockTypeId);
            var numbers = document.All<ViewSheet>().Select(v => v.get_Parameter(BuiltInParameter.SHEET_NUMBER).AsString()).ToList();
            int number = numbers.Count + 1;
            while (numbers.Contains($"A{number:000}")) number++;
            sheet.get_Parameter(BuiltInParameter.SHEET_NUMBER).RawValue = $"A{number:000}";
            sheet.SetNameUnchecked("Unnamed");
            return document.AddElement(sheet);
        }

        internal override bool NameClashesWith(Element other) => false;

        /// <summary>The sheet's outline in sheet feet: the title block's width and height when it has them, else A1.</summary>
        public BoundingBoxUV Outline
        {
            get
            {
                var tb = Document.GetElement(titleBlockTypeId);
                double w = tb?.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsDouble() ?? 0;
                double h = tb?.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)?.AsDouble() ?? 0;
                if (w <= 0 || h <= 0) { w = 841 / 304.8; h = 594 / 304.8; }
                return new BoundingBoxUV(0, 0, w, h);
            }
        }

        internal override bool Shows(Element e) => e.OwnerViewId == Id;
    }

    public class Viewport : Element
    {
        internal Viewport(Document document, ElementId sheetId, ElementId viewId, XYZ point, ElementId typeId) : base(document)
        {
            category = BuiltInCategory.OST_Viewports;
            SheetId = sheetId;
            ViewId = viewId;
            Location = new LocationPoint(point);
            OwnerViewId = sheetId;
            SetTypeId(typeId);
        }

        /// <summary>Places a view on a sheet; a view may be on one sheet only.</summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be placed on this sheet.");
            var type = document.All<ElementType>().FirstOrDefault(t => t.category == BuiltInCategory.OST_Viewports);
            return document.AddElement(new Viewport(document, viewSheetId, viewId, point, type?.Id ?? ElementId.InvalidElementId));
        }

        /// <summary>
        /// Any view that already has a viewport is refused here, legends included, whereas Revit
        /// lets a legend be placed on several sheets.
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View v && !(v is ViewSheet)
            && !document.All<Viewport>().Any(p => p.ViewId == viewId);

        public ElementId SheetId { get; }
        public ElementId ViewId { get; }
        internal override IEnumerable<ElementId> Owners()
        {
            yield return SheetId;
            yield return ViewId;
        }
    }

    public class ElevationMarker : Element
    {
        private readonly ElementId[] views = { ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId };

        internal ElevationMarker(Document document, XYZ point) : base(document)
        {
            category = BuiltInCategory.OST_Elevations;
            Location = new LocationPoint(point);
            AddParameter(BuiltInParameter.VIEW_NAME, null, true, () => Document.GetElement(views.FirstOrDefault(v => Document.GetElement(v) != null) ?? ElementId.InvalidElementId)?.Name);
        }

        /// <summary>Makes the elevation view at one of the four slots, looking away from the marker (0 west, 1 north, 2 east, 3 south).</summary>
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (index < 0 || index > 3) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index), "The index is 0 to 3.");
            if (!IsAvailableIndex(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("The slot already holds a view.");
            var look = new[] { -XYZ.BasisX, XYZ.BasisY, XYZ.BasisX, -XYZ.BasisY }[index];
            var origin = (Location as LocationPoint).Point;
            var t = Transform.Identity;
            t.Origin = origin;
            t.BasisZ = look.Negate();
            t.BasisY = XYZ.BasisZ;
            t.BasisX = t.BasisY.CrossProduct(t.BasisZ);
            var box = new BoundingBoxXYZ { Min = new XYZ(-50, 0, 0), Max = new XYZ(50, 30, 30), Transform = t };
            var view = new ViewSection(document, ViewType.Elevation, document.TypeOf(ViewFamily.Elevation), box) { Marker = this };
            view.SetNameUnchecked(ViewPlan.UniqueViewName(document, new[] { "West", "North", "East", "South" }[index]));
            document.AddElement(view);
            var old = views[index];
            Changed(() => views[index] = old);
            views[index] = view.Id;
            return view;
        }

        public bool HasElevations() => views.Any(v => Document.GetElement(v) != null);
        public bool IsAvailableIndex(int index) => Document.GetElement(views[index]) == null;
        public ElementId GetViewId(int index) => Document.GetElement(views[index]) != null ? views[index] : ElementId.InvalidElementId;
    }
}
