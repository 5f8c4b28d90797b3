// Stand-in for Revit's API (RevitAPI): curve elements (model, detail, separation and boundary lines), sketch planes, filled regions, materials and imports.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class SketchPlane : Element
    {
        internal SketchPlane(Document document) : base(document) { }

        public static SketchPlane Create(Document document, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
            var sp = document.AddElement(new SketchPlane(document));
            sp.LevelId = levelId;
            return sp;
        }
    }

    /// <summary>An element that is a curve: a model or detail line, a room separation or area boundary line.</summary>
    public class CurveElement : Element
    {
        private Curve curve;

        internal CurveElement(Document document, Curve curve, BuiltInCategory curveCategory) : base(document)
        {
            this.curve = curve;
            category = curveCategory;
            Location = new LocationCurve(curve);
            AddParameter(BuiltInParameter.CURVE_ELEM_LENGTH, null, true, () => GeometryCurve?.Length ?? 0.0);
        }

        /// <summary>
        /// In this stub GeometryCurve can only be read. In Revit it can also be set, which moves
        /// the element. Here the curve is read from the element's LocationCurve and falls back to
        /// the curve it was made with.
        /// </summary>
        public Curve GeometryCurve => (Location as LocationCurve)?.Curve ?? curve;

        /// <summary>
        /// Outside this stub's own code the sketch plane can only be read. In Revit an add-in can
        /// assign a new sketch plane to a curve element.
        /// </summary>
        public SketchPlane SketchPlane { get; internal set; }

        /// <summary>The line's graphics style: the style of its own category.</summary>
        public Element LineStyle => Category?.GetGraphicsStyle(GraphicsStyleType.Projection);

        /// <summary>The area scheme an area boundary line belongs to.</summary>
        internal ElementId AreaSchemeId { get; set; } = ElementId.InvalidElementId;

        internal override GeometryElement BuildGeometry(Options options) => StandInGeometry.OfCurve(this, GeometryCurve, LineStyle?.Id);

        internal override Element CopyInto(Document target, Transform transform)
        {
            var c = transform == null ? GeometryCurve : GeometryCurve.CreateTransformed(transform);
            var copy = Make(target, c);
            CopyCommonTo(copy);
            copy.SketchPlane = SketchPlane;
            copy.AreaSchemeId = AreaSchemeId;
            return copy;
        }

        internal virtual CurveElement Make(Document target, Curve c) => new CurveElement(target, c, category);
    }

    public class ModelCurve : CurveElement
    {
        internal ModelCurve(Document document, Curve curve, BuiltInCategory curveCategory) : base(document, curve, curveCategory) { }

        internal static ModelCurve For(Document document, Curve curve, BuiltInCategory curveCategory) =>
            curve is Line ? new ModelLine(document, curve, curveCategory) : new ModelCurve(document, curve, curveCategory);

        internal override CurveElement Make(Document target, Curve c) => For(target, c, category);
    }

    public class ModelLine : ModelCurve
    {
        internal ModelLine(Document document, Curve curve, BuiltInCategory curveCategory) : base(document, curve, curveCategory) { }
    }

    public class DetailCurve : CurveElement
    {
        internal DetailCurve(Document document, Curve curve, View view) : base(document, curve, BuiltInCategory.OST_Lines)
        {
            OwnerViewId = view.Id;
        }

        internal static DetailCurve For(Document document, Curve curve, View view) =>
            curve is Line ? new DetailLine(document, curve, view) : new DetailCurve(document, curve, view);

        internal override CurveElement Make(Document target, Curve c) => For(target, c, target.GetElement(OwnerViewId) as View);
    }

    public class DetailLine : DetailCurve
    {
        internal DetailLine(Document document, Curve curve, View view) : base(document, curve, view) { }
    }

    public class ModelCurveArray : IEnumerable<ModelCurve>
    {
        private readonly List<ModelCurve> items = new List<ModelCurve>();
        public void Append(ModelCurve item) => items.Add(item);
        public IEnumerator<ModelCurve> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    // ---- regions and patterns ----

    public class FillPattern
    {
        internal FillPattern(bool solid) { IsSolidFill = solid; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly bool solid;

        internal FillPatternElement(Document document, bool solid) : base(document) { this.solid = solid; }

        public FillPattern GetFillPattern() => new FillPattern(solid);
    }

    public class FilledRegionType : ElementType
    {
        internal FilledRegionType(Document document) : base(document)
        {
            category = BuiltInCategory.OST_FilledRegion;
        }

        public override string FamilyName => "Filled region";
        internal override ElementType CreateBlank(Document target) => new FilledRegionType(target);
    }

    /// <summary>A region of a view filled with a pattern, bounded by closed loops.</summary>
    public class FilledRegion : Element
    {
        private readonly List<CurveLoop> boundaries;

        internal FilledRegion(Document document, ElementId typeId, View view, IList<CurveLoop> boundaries) : base(document)
        {
            category = BuiltInCategory.OST_FilledRegion;
            SetTypeId(typeId);
            OwnerViewId = view.Id;
            this.boundaries = boundaries.ToList();
        }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a filled region type.");
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(l => l.IsOpen())) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed loops.");
            return document.AddElement(new FilledRegion(document, typeId, view, boundaries));
        }
    }

    // ---- materials ----

    public class Material : Element
    {
        private Color color = new Color(127, 127, 127);

        internal Material(Document document) : base(document)
        {
            category = BuiltInCategory.OST_Materials;
        }

        /// <summary>Makes a material with a name no other material has.</summary>
        public static ElementId Create(Document document, string name)
        {
            if (document.All<Material>().Any(m => m.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException($"A material named \"{name}\" exists.");
            var material = new Material(document);
            material.SetNameUnchecked(name);
            return document.AddElement(material).Id;
        }

        internal override bool NameClashesWith(Element other) => other is Material;

        public Color Color
        {
            get => color;
            set => SetField(ref color, value, v => color = v);
        }

    }

    // ---- imports ----

    /// <summary>An imported drawing (such as a DWG block) placed in the model.</summary>
    public class ImportInstance : Instance
    {
        private readonly List<GeometryObject> geometry;
        private readonly Transform transform;

        internal ImportInstance(Document document, string name, IEnumerable<GeometryObject> geometry, Transform transform) : base(document)
        {
            this.geometry = geometry.ToList();
            this.transform = transform ?? Transform.Identity;
            category = BuiltInCategory.OST_ImportObjectStyles;
            SetNameUnchecked(name);
            AddParameter(BuiltInParameter.IMPORT_SYMBOL_NAME, null, true, () => Name);
        }

        public override Transform GetTransform() => transform;

        internal override GeometryElement BuildGeometry(Options options) => StandInGeometry.OfInstance(geometry, transform);
    }

    /// <summary>
    /// In this stub GetActiveDesignOptionId always returns InvalidElementId. In Revit it returns
    /// the id of the active design option, and returns InvalidElementId only when the main model is
    /// being edited.
    /// </summary>
    public class DesignOption : Element
    {
        internal DesignOption(Document document) : base(document) { }

        /// <summary>The active design option; projects here have none.</summary>
        public static ElementId GetActiveDesignOptionId(Document document) => ElementId.InvalidElementId;
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    /// <summary>A mass floor: the slice of a mass at a level.</summary>
    public class MassLevelData : Element
    {
        internal MassLevelData(Document document, ElementId owningMassId, ElementId levelId) : base(document)
        {
            category = BuiltInCategory.OST_MassFloor;
            OwningMassId = owningMassId;
            LevelId = levelId;
        }

        public ElementId OwningMassId { get; }

        internal override IEnumerable<ElementId> Owners()
        {
            yield return OwningMassId;
            yield return LevelId;
        }
    }
}
