// Stand-in for Revit's API (RevitAPI): the element base class, element types, locations and references.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>Anything a document holds. Changes go through the document's undo log, so a rollback restores them.</summary>
    public class Element
    {
        private string name = "";
        private ElementId typeId = ElementId.InvalidElementId;
        private ElementId levelId = ElementId.InvalidElementId;
        private ElementId groupId = ElementId.InvalidElementId;
        private Location location;
        internal BuiltInCategory category = BuiltInCategory.INVALID;
        internal readonly List<Parameter> parameters = new List<Parameter>();
        internal readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();

        internal Element(Document document)
        {
            Document = document;
            Id = ElementId.InvalidElementId;
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            AddParameter(BuiltInParameter.ALL_MODEL_MARK, "");
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; }

        /// <summary>True while the element is held by its document (not deleted, not rolled back).</summary>
        public bool IsValidObject => Document != null && Document.Holds(this);

        public virtual string Name
        {
            get => name;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                if (value.Length == 0 || value.IndexOfAny(new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' }) >= 0)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or holds a character Revit does not allow.");
                if (value == name) return;
                if (Document != null && NameTaken(value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{value}\" is already in use.");
                SetField(ref name, value, v => name = v);
            }
        }

        /// <summary>Whether two elements of this kind may not share a name (views, levels, types of one family).</summary>
        internal virtual bool NameClashesWith(Element other) => false;

        /// <summary>Whether another element of the document that may not share a name with this one has the name.</summary>
        internal bool NameTaken(string value) => Document.ElementsOfDocument().Any(e => e != this && e.Name == value && NameClashesWith(e));

        /// <summary>Lets a subclass refuse a value before a parameter takes it.</summary>
        internal virtual void CheckParameterValue(Parameter parameter, object value) { }

        /// <summary>Lets a subclass react to a parameter it reads its state from.</summary>
        internal virtual void OnParameterChanged(Parameter parameter) { }

        internal void SetNameUnchecked(string value) => SetField(ref name, value, v => name = v);

        public Category Category => category == BuiltInCategory.INVALID || Document == null ? null : Document.Settings.Categories.get_Item(category);

        public ElementId LevelId
        {
            get => levelId;
            internal set => SetField(ref levelId, value, v => levelId = v);
        }

        public ElementId GroupId
        {
            get => groupId;
            internal set => SetField(ref groupId, value, v => groupId = v);
        }

        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

        /// <summary>The design option the element belongs to; projects here have none.</summary>
        public DesignOption DesignOption => null;

        public Location Location
        {
            get => location;
            internal set => location = value;
        }

        public ElementId GetTypeId() => typeId;

        /// <summary>Sets the type without checks; used by subclasses that hold a typed property.</summary>
        internal void SetTypeId(ElementId id) => SetField(ref typeId, id, v => typeId = v);

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            var type = Document?.GetElement(typeId) as ElementType;
            if (type == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an element type of this document.");
            if (this.typeId != ElementId.InvalidElementId && Document.GetElement(this.typeId) is ElementType current && (current.GetType() != type.GetType() || current.category != type.category))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not of the kind this element takes.");
            SetTypeId(typeId);
            // Always returns InvalidElementId and keeps this element, giving it the new type id.
            // Revit instead returns the id of a new element when changing the type makes it
            // replace the element, and gives InvalidElementId only when it does not.
            return ElementId.InvalidElementId;
        }

        // ---- parameters ----

        internal Parameter AddParameter(BuiltInParameter bip, object value, bool readOnly = false, Func<object> computed = null)
        {
            var p = new Parameter(this, new InternalDefinition(BuiltInParameters.NameOf(bip), bip, BuiltInParameters.KindOf(bip)), value, readOnly, computed);
            parameters.RemoveAll(x => x.Definition is InternalDefinition d && d.BuiltInParameter == bip);
            parameters.Add(p);
            return p;
        }

        internal double ParamDouble(BuiltInParameter bip) => get_Parameter(bip)?.AsDouble() ?? 0;
        internal ElementId ParamId(BuiltInParameter bip) => get_Parameter(bip)?.AsElementId() ?? ElementId.InvalidElementId;

        /// <summary>The built-in parameter, or null when this kind of element has none such.</summary>
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

        public ParameterSet Parameters => new ParameterSet(parameters);

        // ---- geometry ----

        /// <summary>The element's geometry, or null when it has none.</summary>
        public GeometryElement get_Geometry(Options options) => BuildGeometry(options ?? new Options());

        internal virtual GeometryElement BuildGeometry(Options options) => null;

        /// <summary>
        /// The view argument is ignored here, so the box always comes from the element's model
        /// geometry or from the subclass fallback. Revit uses a passed view to give the box as the
        /// element is shown in that view, and gives the model box only for a null view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var geometry = BuildGeometry(new Options());
            var box = geometry?.GetBoundingBox();
            return box ?? FallbackBoundingBox();
        }

        internal virtual BoundingBoxXYZ FallbackBoundingBox() => null;

        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            // This stub never tracks paint, so asking for paint materials always gives an empty
            // list. Revit returns the ids of the materials applied to the element's faces with the
            // Paint tool.
            if (returnPaintMaterials) return new List<ElementId>();
            var geometry = BuildGeometry(new Options());
            var ids = new HashSet<ElementId>();
            if (geometry != null)
                foreach (var id in StandInGeometry.MaterialIdsOf(geometry))
                    if (id != ElementId.InvalidElementId) ids.Add(id);
            return ids.ToList();
        }

        // ---- dependents ----

        /// <summary>Ids of the elements this one belongs to (its view, its group): deleting any of them deletes this one too.</summary>
        internal virtual IEnumerable<ElementId> Owners()
        {
            if (OwnerViewId != ElementId.InvalidElementId) yield return OwnerViewId;
            if (GroupId != ElementId.InvalidElementId) yield return GroupId;
        }

        public IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            var result = Document.DependentsOf(new[] { Id }).ToList();
            return filter == null ? result : result.Where(id => filter.Passes(Document.GetElement(id))).ToList();
        }

        // ---- extensible storage ----

        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));
            return entities.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            var guid = entity.Schema.GUID;
            bool had = entities.TryGetValue(guid, out var old);
            Changed(() => { if (had) entities[guid] = old; else entities.Remove(guid); });
            entities[guid] = new Entity(entity);
        }

        // ---- change tracking ----

        /// <summary>Sets a field inside the open transaction and records how to undo it.</summary>
        internal void SetField<T>(ref T field, T value, Action<T> restore)
        {
            T old = field;
            Changed(() => restore(old));
            field = value;
        }

        /// <summary>Records an undo step for a change made by the caller.</summary>
        internal void Changed(Action undo)
        {
            if (Document != null && Document.Holds(this))
            {
                Document.CheckModifiable();
                Document.Record(undo);
            }
        }

        /// <summary>Copies this element into a document (for CopyElements); subclasses copy their own state.</summary>
        internal virtual Element CopyInto(Document target, Transform transform)
        {
            throw new Autodesk.Revit.Exceptions.InvalidOperationException($"Elements of type {GetType().Name} cannot be copied.");
        }

        /// <summary>After a copy, points references to copied elements at their copies.</summary>
        internal virtual void Remap(IDictionary<ElementId, ElementId> copied) { }

        internal void CopyCommonTo(Element copy)
        {
            copy.name = name;
            copy.typeId = typeId;
            copy.levelId = levelId;
            copy.category = category;
            copy.OwnerViewId = OwnerViewId;
            foreach (var p in parameters)
            {
                var target = copy.parameters.FirstOrDefault(x => SameDefinition(x.Definition, p.Definition));
                if (target == null) copy.parameters.Add(new Parameter(copy, p.Definition, p.RawValue, p.IsReadOnly, null));
                else if (!p.IsComputed) target.RawValue = p.RawValue;
            }
            foreach (var kv in entities) copy.entities[kv.Key] = new Entity(kv.Value);
        }

        private static bool SameDefinition(Definition a, Definition b) =>
            a is InternalDefinition x && b is InternalDefinition y && x.BuiltInParameter != BuiltInParameter.INVALID
                ? x.BuiltInParameter == y.BuiltInParameter
                : a.Name == b.Name;

        public override string ToString() => $"{GetType().Name} {Id} \"{Name}\"";
    }

    /// <summary>A type (symbol) that instances refer to by their type id.</summary>
    public class ElementType : Element
    {
        internal ElementType(Document document) : base(document)
        {
            AddParameter(BuiltInParameter.ALL_MODEL_TYPE_NAME, null, true, () => Name);
            AddParameter(BuiltInParameter.ALL_MODEL_DESCRIPTION, "");
            AddParameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, "");
            AddParameter(BuiltInParameter.ALL_MODEL_MODEL, "");
            AddParameter(BuiltInParameter.ALL_MODEL_MANUFACTURER, "");
        }

        public virtual string FamilyName => "";

        internal override bool NameClashesWith(Element other) => other.GetType() == GetType() && ((ElementType)other).FamilyName == FamilyName;

        /// <summary>Copies this type under a new name; the name must be free among types of the same family.</summary>
        public ElementType Duplicate(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.");
            if (NameTaken(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
            var copy = (ElementType)CopyInto(Document, null);
            copy.SetNameUnchecked(name);
            Document.AddElement(copy);
            return copy;
        }

        internal override Element CopyInto(Document target, Transform transform)
        {
            var copy = CreateBlank(target);
            CopyCommonTo(copy);
            CopyTypeStateTo(copy);
            return copy;
        }

        /// <summary>Makes an empty element of the same class in the target document.</summary>
        internal virtual ElementType CreateBlank(Document target) => new ElementType(target);

        internal virtual void CopyTypeStateTo(ElementType copy) { }
    }

    internal enum ParameterKind { Text, Length, Area, Volume, Integer, YesNo, ElementId }

    public abstract class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
        internal ParameterKind Kind { get; set; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter bip, ParameterKind kind) : base(name)
        {
            BuiltInParameter = bip;
            Kind = kind;
        }

        public BuiltInParameter BuiltInParameter { get; }
    }

    /// <summary>A value held by an element. Set stores the value (inside a transaction); the As* methods return it.</summary>
    public class Parameter
    {
        private object value;
        private readonly Func<object> computed;

        internal Parameter(Element element, Definition definition, object value, bool readOnly, Func<object> computed)
        {
            Element = element;
            Definition = definition;
            this.value = value;
            IsReadOnly = readOnly || computed != null;
            this.computed = computed;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public bool IsReadOnly { get; internal set; }
        internal bool IsComputed => computed != null;
        internal object Value => computed != null ? computed() : value;
        internal object RawValue { get => value; set => this.value = value; }

        public StorageType StorageType
        {
            get
            {
                switch (Definition.Kind)
                {
                    case ParameterKind.Text: return StorageType.String;
                    case ParameterKind.Integer:
                    case ParameterKind.YesNo: return StorageType.Integer;
                    case ParameterKind.ElementId: return StorageType.ElementId;
                    default: return StorageType.Double;
                }
            }
        }

        public double AsDouble() => StorageType == StorageType.Double && Value is double d ? d : 0.0;
        public int AsInteger() => StorageType == StorageType.Integer && Value is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? Value as string : null;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (Value as ElementId ?? ElementId.InvalidElementId) : ElementId.InvalidElementId;

        /// <summary>The value as the user interface shows it, in the document's display units.</summary>
        public string AsValueString()
        {
            var v = Value;
            if (v == null) return null;
            // Formatting here is fixed. Metric lengths are rounded to whole millimetres with no
            // unit symbol, areas and volumes get two decimals, and imperial lengths are shown as
            // feet and inches. Revit instead formats by the document's unit settings, including
            // their rounding and symbols.
            var metric = Element.Document == null || Element.Document.DisplayUnitSystem == DisplayUnit.METRIC;
            switch (Definition.Kind)
            {
                case ParameterKind.Length:
                    return metric ? Math.Round((double)v * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture) : FormatFeet((double)v);
                case ParameterKind.Area:
                    return metric ? Math.Round((double)v * 0.09290304, 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m²" : Math.Round((double)v, 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + " SF";
                case ParameterKind.Volume:
                    return metric ? Math.Round((double)v * 0.028316846592, 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m³" : Math.Round((double)v, 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + " CF";
                case ParameterKind.YesNo:
                    return (int)v != 0 ? "Yes" : "No";
                case ParameterKind.ElementId:
                    var id = (ElementId)v;
                    return id == ElementId.InvalidElementId ? "None" : Element.Document?.GetElement(id)?.Name ?? id.ToString();
                case ParameterKind.Text:
                    return (string)v;
                default:
                    return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private static string FormatFeet(double feet)
        {
            var sign = feet < 0 ? "-" : "";
            feet = Math.Abs(feet);
            int whole = (int)Math.Floor(feet);
            double inches = Math.Round((feet - whole) * 12, 2);
            if (inches >= 12) { whole++; inches -= 12; }
            return $"{sign}{whole}' - {inches.ToString(System.Globalization.CultureInfo.InvariantCulture)}\"";
        }

        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        private bool Store(StorageType type, object newValue)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The parameter \"{Definition.Name}\" is read-only.");
            if (type != StorageType) return false;
            Element.CheckParameterValue(this, newValue);
            var old = value;
            Element.Changed(() => value = old);
            value = newValue;
            Element.OnParameterChanged(this);
            return true;
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> items) { this.items = items.ToList(); }
        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>Names and kinds of the built-in parameters.</summary>
    internal static class BuiltInParameters
    {
        private static readonly Dictionary<BuiltInParameter, (string name, ParameterKind kind)> Table = new Dictionary<BuiltInParameter, (string, ParameterKind)>
        {
            { BuiltInParameter.ALL_MODEL_TYPE_NAME, ("Type Name", ParameterKind.Text) },
            { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, ("Comments", ParameterKind.Text) },
            { BuiltInParameter.ALL_MODEL_MARK, ("Mark", ParameterKind.Text) },
            { BuiltInParameter.ALL_MODEL_DESCRIPTION, ("Description", ParameterKind.Text) },
            { BuiltInParameter.ALL_MODEL_MODEL, ("Model", ParameterKind.Text) },
            { BuiltInParameter.ALL_MODEL_MANUFACTURER, ("Manufacturer", ParameterKind.Text) },
            { BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, ("Type Comments", ParameterKind.Text) },
            { BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, ("Family Name", ParameterKind.Text) },
            { BuiltInParameter.DOOR_WIDTH, ("Width", ParameterKind.Length) },
            { BuiltInParameter.DOOR_HEIGHT, ("Height", ParameterKind.Length) },
            { BuiltInParameter.WINDOW_WIDTH, ("Width", ParameterKind.Length) },
            { BuiltInParameter.WINDOW_HEIGHT, ("Height", ParameterKind.Length) },
            { BuiltInParameter.FAMILY_WIDTH_PARAM, ("Width", ParameterKind.Length) },
            { BuiltInParameter.FAMILY_HEIGHT_PARAM, ("Height", ParameterKind.Length) },
            { BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, ("Sill Height", ParameterKind.Length) },
            { BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM, ("Head Height", ParameterKind.Length) },
            { BuiltInParameter.INSTANCE_ELEVATION_PARAM, ("Elevation from Level", ParameterKind.Length) },
            { BuiltInParameter.FAMILY_LEVEL_PARAM, ("Level", ParameterKind.ElementId) },
            { BuiltInParameter.WALL_USER_HEIGHT_PARAM, ("Unconnected Height", ParameterKind.Length) },
            { BuiltInParameter.WALL_HEIGHT_TYPE, ("Top Constraint", ParameterKind.ElementId) },
            { BuiltInParameter.WALL_BASE_CONSTRAINT, ("Base Constraint", ParameterKind.ElementId) },
            { BuiltInParameter.WALL_BASE_OFFSET, ("Base Offset", ParameterKind.Length) },
            { BuiltInParameter.WALL_TOP_OFFSET, ("Top Offset", ParameterKind.Length) },
            { BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM, ("Structural Usage", ParameterKind.Integer) },
            { BuiltInParameter.WALL_KEY_REF_PARAM, ("Location Line", ParameterKind.Integer) },
            { BuiltInParameter.WALL_ATTR_WIDTH_PARAM, ("Width", ParameterKind.Length) },
            { BuiltInParameter.FUNCTION_PARAM, ("Function", ParameterKind.Integer) },
            { BuiltInParameter.CURVE_ELEM_LENGTH, ("Length", ParameterKind.Length) },
            { BuiltInParameter.HOST_AREA_COMPUTED, ("Area", ParameterKind.Area) },
            { BuiltInParameter.HOST_VOLUME_COMPUTED, ("Volume", ParameterKind.Volume) },
            { BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, ("Default Thickness", ParameterKind.Length) },
            { BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, ("Thickness", ParameterKind.Length) },
            { BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM, ("Default Thickness", ParameterKind.Length) },
            { BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, ("Height Offset From Level", ParameterKind.Length) },
            { BuiltInParameter.LEVEL_ELEV, ("Elevation", ParameterKind.Length) },
            { BuiltInParameter.LEVEL_PARAM, ("Level", ParameterKind.ElementId) },
            { BuiltInParameter.ROOM_NAME, ("Name", ParameterKind.Text) },
            { BuiltInParameter.ROOM_NUMBER, ("Number", ParameterKind.Text) },
            { BuiltInParameter.ROOM_AREA, ("Area", ParameterKind.Area) },
            { BuiltInParameter.ROOM_LEVEL_ID, ("Level", ParameterKind.ElementId) },
            { BuiltInParameter.ROOM_UPPER_OFFSET, ("Limit Offset", ParameterKind.Length) },
            { BuiltInParameter.ROOM_HEIGHT, ("Unbounded Height", ParameterKind.Length) },
            { BuiltInParameter.ROOM_PERIMETER, ("Perimeter", ParameterKind.Length) },
            { BuiltInParameter.ROOM_VOLUME, ("Volume", ParameterKind.Volume) },
            { BuiltInParameter.VIEW_NAME, ("View Name", ParameterKind.Text) },
            { BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, ("Far Clip Offset", ParameterKind.Length) },
            { BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, ("Show Title", ParameterKind.Integer) },
            { BuiltInParameter.SHEET_NAME, ("Sheet Name", ParameterKind.Text) },
            { BuiltInParameter.SHEET_NUMBER, ("Sheet Number", ParameterKind.Text) },
            { BuiltInParameter.GROUP_LEVEL, ("Reference Level", ParameterKind.ElementId) },
            { BuiltInParameter.PHASE_CREATED, ("Phase Created", ParameterKind.ElementId) },
            { BuiltInParameter.IMPORT_SYMBOL_NAME, ("Name", ParameterKind.Text) },
            { BuiltInParameter.HOST_ID_PARAM, ("Host Id", ParameterKind.ElementId) },
        };

        public static string NameOf(BuiltInParameter bip) => Table.TryGetValue(bip, out var e) ? e.name : bip.ToString();
        public static ParameterKind KindOf(BuiltInParameter bip) => Table.TryGetValue(bip, out var e) ? e.kind : ParameterKind.Text;
    }

    // ---- locations ----

    public class Location
    {
        internal Element Owner { get; set; }

        /// <summary>Moves the element by a vector.</summary>
        public virtual bool Move(XYZ translation) => false;

        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public class LocationPoint : Location
    {
        private XYZ point;
        private double rotation;

        internal LocationPoint(XYZ point, double rotation = 0) { this.point = point; this.rotation = rotation; }

        public XYZ Point
        {
            get => point;
            set
            {
                var old = point;
                Owner?.Changed(() => point = old);
                point = value;
            }
        }

        /// <summary>Rotation about the vertical axis, in radians.</summary>
        public double Rotation
        {
            get => rotation;
            internal set
            {
                var old = rotation;
                Owner?.Changed(() => rotation = old);
                rotation = value;
            }
        }

        public override bool Move(XYZ translation)
        {
            Point = point + translation;
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Point = t.OfPoint(point);
            if (Math.Abs(Math.Abs(axis.Direction.Z) - 1) < 1e-9) Rotation = rotation + angle * Math.Sign(axis.Direction.Z);
            return true;
        }
    }

    public class LocationCurve : Location
    {
        private Curve curve;

        internal LocationCurve(Curve curve) { this.curve = curve; }

        public Curve Curve
        {
            get => curve;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                var old = curve;
                Owner?.Changed(() => curve = old);
                curve = value;
            }
        }

        public override bool Move(XYZ translation)
        {
            Curve = curve.CreateTransformed(Transform.CreateTranslation(translation));
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            Curve = curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }

    // ---- references ----

    /// <summary>A reference to an element (as picking returns it).</summary>
    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = (element ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(element))).Id;
        }

        public ElementId ElementId { get; }
    }
}
