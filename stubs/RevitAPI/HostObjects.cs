// Stand-in for Revit's API (RevitAPI): walls, floors, their types and compound structures.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure structure;

        internal HostObjAttributes(Document document) : base(document) { }

        public CompoundStructure GetCompoundStructure() => structure?.Copy();

        public void SetCompoundStructure(CompoundStructure structure)
        {
            if (structure == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(structure));
            var copy = structure.Copy();
            SetField(ref this.structure, copy, v => this.structure = v);
        }

        internal void SetStructure(CompoundStructure s) => structure = s;

        internal double StructureWidth => structure?.GetWidth() ?? 0;

        internal ElementId StructureMaterialId => structure == null || structure.LayerCount == 0 ? ElementId.InvalidElementId : structure.GetMaterialId(structure.GetFirstCoreLayerIndex());

        internal override void CopyTypeStateTo(ElementType copy) => ((HostObjAttributes)copy).structure = structure?.Copy();
    }

    // ---- walls ----

    public class WallType : HostObjAttributes
    {
        private WallFunction function = WallFunction.Interior;

        internal WallType(Document document, WallKind kind) : base(document)
        {
            Kind = kind;
            category = BuiltInCategory.OST_Walls;
            AddParameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, null, true, () => Width);
            AddParameter(BuiltInParameter.FUNCTION_PARAM, null, true, () => (int)function);
        }

        public WallKind Kind { get; }
        public override string FamilyName => Kind == WallKind.Curtain ? "Curtain Wall" : Kind == WallKind.Stacked ? "Stacked Wall" : "Basic Wall";

        /// <summary>The width of the compound structure, in feet.</summary>
        public double Width => StructureWidth;

        public WallFunction Function
        {
            get => function;
            set => SetField(ref function, value, v => function = v);
        }

        internal override ElementType CreateBlank(Document target) => new WallType(target, Kind);

        internal override void CopyTypeStateTo(ElementType copy)
        {
            base.CopyTypeStateTo(copy);
            ((WallType)copy).function = function;
        }
    }

    public class Wall : Element
    {
        internal bool flipped;
        internal readonly bool[] joinAllowed = { true, true };

        internal Wall(Document document, Curve curve, ElementId typeId, ElementId levelId, double height, double offset, bool structural) : base(document)
        {
            category = BuiltInCategory.OST_Walls;
            Location = new LocationCurve(curve);
            SetTypeId(typeId);
            LevelId = levelId;
            AddParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, null, true, () => LevelId);
            AddParameter(BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            AddParameter(BuiltInParameter.WALL_BASE_OFFSET, offset);
            AddParameter(BuiltInParameter.WALL_TOP_OFFSET, 0.0, true);
            AddParameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM, structural ? (int)StructuralWallUsage.Bearing : (int)StructuralWallUsage.NonBearing);
            AddParameter(BuiltInParameter.WALL_KEY_REF_PARAM, (int)WallLocationLine.WallCenterline);
            AddParameter(BuiltInParameter.CURVE_ELEM_LENGTH, null, true, () => (Location as LocationCurve)?.Curve.Length ?? 0.0);
            AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, null, true, () => ((Location as LocationCurve)?.Curve.Length ?? 0.0) * Height);
            AddParameter(BuiltInParameter.HOST_VOLUME_COMPUTED, null, true, () => ((Location as LocationCurve)?.Curve.Length ?? 0.0) * Height * Width);
            AddParameter(BuiltInParameter.PHASE_CREATED, ElementId.InvalidElementId);
        }

        /// <summary>A wall on a level along a curve, of the document's first basic wall type, 10 ft high.</summary>
        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
        {
            // Revit's overload without a type id uses the document's default wall type. This stub
            // takes the first basic wall type it finds, with a fixed 10 ft unconnected height and
            // no base offset.
            var type = document.All<WallType>().FirstOrDefault(t => t.Kind == WallKind.Basic)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no basic wall type.");
            return Create(document, curve, type.Id, levelId, 10.0, 0.0, false, structural);
        }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(curve));
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("The level id is not a level of this document.");
            if (!(document.GetElement(wallTypeId) is WallType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a wall type of this document.");
            if (!curve.IsBound || curve.Length < document.Application.ShortCurveTolerance) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The curve is unbound or too short for a wall.");
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(height), "The height must be positive.");
            var wall = new Wall(document, curve, wallTypeId, levelId, height, offset, structural) { flipped = flip };
            return document.AddElement(wall);
        }

        public WallType WallType
        {
            get => Document.GetElement(GetTypeId()) as WallType;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                ChangeTypeId(value.Id);
            }
        }

        public override string Name
        {
            get => WallType?.Name ?? base.Name;
            set => base.Name = value;
        }

        public double Width => WallType?.Width ?? 0;

        public StructuralWallUsage StructuralUsage => (StructuralWallUsage)get_Parameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM).AsInteger();

        /// <summary>The side the exterior faces: left of the wall's direction, or right when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var c = (Location as LocationCurve).Curve;
                var d = (c.GetEndPoint(1) - c.GetEndPoint(0));
                var left = new XYZ(-d.Y, d.X, 0).Normalize();
                return flipped ? left.Negate() : left;
            }
        }

        internal Level BaseLevel => Document.GetElement(LevelId) as Level;

        internal double BaseElevation => (BaseLevel?.Elevation ?? 0) + ParamDouble(BuiltInParameter.WALL_BASE_OFFSET);

        /// <summary>The height: up to the top constraint level (plus top offset) when set, else the unconnected height.</summary>
        internal double Height
        {
            get
            {
                if (Document.GetElement(ParamId(BuiltInParameter.WALL_HEIGHT_TYPE)) is Level top)
                    return top.Elevation + ParamDouble(BuiltInParameter.WALL_TOP_OFFSET) - BaseElevation;
                return ParamDouble(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            }
        }

        internal override void CheckParameterValue(Parameter parameter, object value)
        {
            if (parameter.Definition is InternalDefinition d && d.BuiltInParameter == BuiltInParameter.WALL_HEIGHT_TYPE
                && value is ElementId id && id != ElementId.InvalidElementId && !(Document.GetElement(id) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The top constraint must be a level.");
        }

        /// <summary>A top constraint makes the unconnected height read-only and the top offset writable.</summary>
        internal override void OnParameterChanged(Parameter parameter)
        {
            if (parameter.Definition is InternalDefinition d && d.BuiltInParameter == BuiltInParameter.WALL_HEIGHT_TYPE)
            {
                var user = get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                var topOffset = get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                bool old = user.IsReadOnly;
                Changed(() => { user.IsReadOnly = old; topOffset.IsReadOnly = !old; });
                user.IsReadOnly = parameter.AsElementId() != ElementId.InvalidElementId;
                topOffset.IsReadOnly = !user.IsReadOnly;
            }
        }

        /// <summary>A box along the location line: the type's width, from the base up by the height.</summary>
        internal override GeometryElement BuildGeometry(Options options)
        {
            var curve = (Location as LocationCurve)?.Curve;
            double h = Height;
            if (curve == null || Width <= 0 || h <= 0) return StandInGeometry.Empty();
            var loop = StandInGeometry.BandAround(curve, Width, BaseElevation);
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, h);
            return StandInGeometry.Of(this, solid, WallType?.StructureMaterialId ?? ElementId.InvalidElementId);
        }

        internal override Element CopyInto(Document target, Transform transform)
        {
            var curve = (Location as LocationCurve).Curve;
            var copy = new Wall(target, transform == null ? curve : curve.CreateTransformed(transform), GetTypeId(), LevelId, 0, 0, false) { flipped = flipped };
            CopyCommonTo(copy);
            // A vertical move raises the copy's base (and its top, when bound to a level) by the move.
            if (transform != null)
            {
                copy.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).RawValue = ParamDouble(BuiltInParameter.WALL_BASE_OFFSET) + transform.Origin.Z;
                if (ParamId(BuiltInParameter.WALL_HEIGHT_TYPE) != ElementId.InvalidElementId)
                    copy.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).RawValue = ParamDouble(BuiltInParameter.WALL_TOP_OFFSET) + transform.Origin.Z;
            }
            copy.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).IsReadOnly = get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).IsReadOnly;
            copy.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).IsReadOnly = get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).IsReadOnly;
            joinAllowed.CopyTo(copy.joinAllowed, 0);
            return copy;
        }
    }

    /// <summary>
    /// Revit's WallUtils also has AllowWallJoinAtEnd and IsWallJoinAllowedAtEnd. Here only the
    /// disallow call is public.
    /// </summary>
    public static class WallUtils
    {
        public static void DisallowWallJoinAtEnd(Wall wall, int end) => SetJoin(wall, end, false);

        private static void SetJoin(Wall wall, int end, bool allowed)
        {
            CheckEnd(end);
            bool old = wall.joinAllowed[end];
            wall.Changed(() => wall.joinAllowed[end] = old);
            wall.joinAllowed[end] = allowed;
        }

        private static void CheckEnd(int end)
        {
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(end), "The end must be 0 or 1.");
        }
    }

    // ---- floors ----

    public class FloorType : HostObjAttributes
    {
        internal FloorType(Document document) : base(document)
        {
            category = BuiltInCategory.OST_Floors;
            AddParameter(BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM, null, true, () => StructureWidth);
            AddParameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, null, true, () => StructureWidth);
        }

        public override string FamilyName => "Floor";
        /// <summary>
        /// Always false in this stub, whereas Revit reports whether the type really is a foundation
        /// slab.
        /// </summary>
        public bool IsFoundationSlab => false;

        internal override ElementType CreateBlank(Document target) => new FloorType(target);
    }

    public class Floor : Element
    {
        private readonly List<CurveLoop> profile;

        internal Floor(Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId) : base(document)
        {
            this.profile = profile.ToList();
            category = BuiltInCategory.OST_Floors;
            SetTypeId(typeId);
            LevelId = levelId;
            AddParameter(BuiltInParameter.LEVEL_PARAM, null, true, () => LevelId);
            AddParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
            AddParameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, null, true, () => FloorType?.StructureWidth ?? 0.0);
            AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, null, true, () => ProfileArea);
            AddParameter(BuiltInParameter.HOST_VOLUME_COMPUTED, null, true, () => ProfileArea * (FloorType?.StructureWidth ?? 0.0));
        }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (profile == null || profile.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("The level id is not a level of this document.");
            if (!(document.GetElement(floorTypeId) is FloorType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a floor type of this document.");
            foreach (var loop in profile)
                if (loop.IsOpen()) throw new Autodesk.Revit.Exceptions.ArgumentException("A profile loop is open.");
            return document.AddElement(new Floor(document, profile, floorTypeId, levelId));
        }

        /// <summary>
        /// Revit returns the document's default floor type. This stub returns the first FloorType
        /// whose IsFoundationSlab matches, or InvalidElementId when none does. Since that flag is
        /// fixed at false, isFoundation true always gives InvalidElementId here.
        /// </summary>
        public static ElementId GetDefaultFloorType(Document document, bool isFoundation) =>
            document.All<FloorType>().FirstOrDefault(t => t.IsFoundationSlab == isFoundation)?.Id ?? ElementId.InvalidElementId;

        public FloorType FloorType => Document.GetElement(GetTypeId()) as FloorType;

        public override string Name
        {
            get => FloorType?.Name ?? base.Name;
            set => base.Name = value;
        }

        private double ProfileArea
        {
            get
            {
                double area = 0;
                foreach (var loop in profile) area += StandInGeometry.SignedArea(loop);
                return Math.Abs(area);
            }
        }

        /// <summary>The profile extruded down from the level (plus offset) by the type's thickness.</summary>
        internal override GeometryElement BuildGeometry(Options options)
        {
            var level = Document.GetElement(LevelId) as Level;
            double thickness = FloorType?.StructureWidth ?? 0;
            if (level == null || thickness <= 0) return StandInGeometry.Empty();
            double top = level.Elevation + ParamDouble(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            var loops = profile.Select(l => StandInGeometry.AtHeight(l, top - thickness)).ToList();
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, thickness);
            return StandInGeometry.Of(this, solid, FloorType?.StructureMaterialId ?? ElementId.InvalidElementId);
        }

        internal override Element CopyInto(Document target, Transform transform)
        {
            var copy = new Floor(target, transform == null ? profile : profile.Select(l => CurveLoop.CreateViaTransform(l, transform)).ToList(), GetTypeId(), LevelId);
            CopyCommonTo(copy);
            return copy;
        }
    }

    // ---- compound structures ----

    /// <summary>The layers of a wall, floor or roof type.</summary>
    public class CompoundStructure
    {
        private readonly List<(double width, MaterialFunctionAssignment function, ElementId materialId)> layers;

        private CompoundStructure(IEnumerable<(double, MaterialFunctionAssignment, ElementId)> layers)
        {
            this.layers = layers.ToList();
        }

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            if (width <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(width), "The width must be positive.");
            return new CompoundStructure(new[] { (width, layerFunction, materialId) });
        }

        internal CompoundStructure Copy() => new CompoundStructure(layers) { EndCap = EndCap };

        public EndCapCondition EndCap { get; set; } = EndCapCondition.NoEndCap;
        public int LayerCount => layers.Count;
        public double GetWidth() => layers.Sum(l => l.width);
        public ElementId GetMaterialId(int layerIdx) => layers[layerIdx].materialId;
        /// <summary>
        /// Revit places the core by the structure's core boundaries. This stub instead picks the
        /// first layer whose function is Structure, and gives 0 when there is none.
        /// </summary>
        public int GetFirstCoreLayerIndex() => Math.Max(0, layers.FindIndex(l => l.function == MaterialFunctionAssignment.Structure));
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Revit's StructuralType has further members, such as Beam, Column and Footing; this stub has
    /// only NonStructural.
    /// </summary>
    public enum StructuralType { NonStructural }

    /// <summary>
    /// Revit's StructuralWallUsage also has Shear and Combined; this stub has only these two.
    /// </summary>
    public enum StructuralWallUsage { NonBearing, Bearing }
}
