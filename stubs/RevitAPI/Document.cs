// Stand-in for Revit's API (RevitAPI): the document, an in-memory store of elements by id with an undo log for transactions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private long nextId = 1;
        private bool seeding;
        private bool closed;
        private Units units;
        internal readonly List<Action> undoLog = new List<Action>();
        internal Transaction openTransaction;
        internal int openGroups;
        internal readonly List<FailureMessage> postedFailures = new List<FailureMessage>();
        internal readonly HashSet<ElementId> openViews = new HashSet<ElementId>();
        internal readonly List<ElementId> selection = new List<ElementId>();

        /// <summary>A new project document, as made from a basic template (one level with its floor plan, and the basic types); it becomes the active document.</summary>
        public Document() : this(Application.Session, null, false, UnitSystem.Metric)
        {
            // Revit's Document has no public constructor, and its documents come from the
            // Application's new and open methods. Here a parameterless new makes a seeded project
            // document and makes it the active one.
            Application.activeDocument = this;
        }

        internal Document(Application application, string pathName, bool isFamilyDocument, UnitSystem unitSystem)
        {
            Application = application;
            PathName = pathName ?? "";
            IsFamilyDocument = isFamilyDocument;
            units = new Units(unitSystem);
            Settings = new Settings(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            Seed();
            application.documents.Add(this);
            if (application.activeDocument == null || !application.activeDocument.IsValidObject) application.activeDocument = this;
        }

        public Application Application { get; }
        public string PathName { get; private set; }
        public bool IsFamilyDocument { get; }
        public bool IsValidObject => !closed;
        public bool IsModifiable => openTransaction != null;
        public bool IsModified { get; private set; }
        public Settings Settings { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public View ActiveView { get; internal set; }
        public DisplayUnit DisplayUnitSystem => units.System == UnitSystem.Metric ? DisplayUnit.METRIC : DisplayUnit.IMPERIAL;

        public Units GetUnits() => new Units(units.System);

        public void SetUnits(Units newUnits)
        {
            if (newUnits == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(newUnits));
            CheckModifiable();
            var old = units;
            Record(() => units = old);
            units = new Units(newUnits.System);
        }

        // ---- elements ----

        public Element GetElement(ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId) return null;
            return elements.TryGetValue(id.Value, out var e) ? e : null;
        }

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        internal bool Holds(Element e) => e != null && elements.TryGetValue(e.Id.Value, out var held) && ReferenceEquals(held, e);

        internal List<Element> ElementsOfDocument() => elements.Values.ToList();

        internal IEnumerable<T> All<T>() where T : Element => elements.Values.OfType<T>().ToList();

        /// <summary>Adds an element with a new id; inside a transaction, a rollback removes it again.</summary>
        internal T AddElement<T>(T element) where T : Element
        {
            if (!seeding) CheckModifiable();
            element.Id = new ElementId(nextId++);
            Put(element);
            Record(() => Remove(element));
            return element;
        }

        /// <summary>Adds an element that the document makes for itself while being read (not undone).</summary>
        internal T AddQuietly<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextId++);
            Put(element);
            return element;
        }

        private void Put(Element element)
        {
            Version++;
            elements[element.Id.Value] = element;
            if (element.Location != null) element.Location.Owner = element;
        }

        private void Remove(Element element)
        {
            Version++;
            elements.Remove(element.Id.Value);
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            if (GetElement(elementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {elementId} is not in this document.");
            return Delete(new List<ElementId> { elementId });
        }

        /// <summary>Deletes the elements and everything that depends on them (hosted, owned, grouped); returns every deleted id.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(elementIds));
            CheckModifiable();
            var roots = elementIds.Where(id => GetElement(id) != null).ToList();
            var all = roots.Concat(DependentsOf(roots)).Distinct().ToList();
            if (all.Any(id => GetElement(id) == ActiveView))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The active view cannot be deleted.");
            foreach (var id in all)
            {
                var e = GetElement(id);
                if (e == null) continue;
                Remove(e);
                Record(() => Put(e));
            }
            return all;
        }

        /// <summary>Elements that belong to any of the given ones, directly or through others.</summary>
        internal IEnumerable<ElementId> DependentsOf(IEnumerable<ElementId> ids)
        {
            var set = new HashSet<ElementId>(ids);
            var found = new List<ElementId>();
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var e in elements.Values)
                {
                    if (set.Contains(e.Id)) continue;
                    if (e.Owners().Any(set.Contains))
                    {
                        set.Add(e.Id);
                        found.Add(e.Id);
                        grew = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Only the transaction check is made and no model is rebuilt here, whereas Revit
        /// regenerates the model. Values derived from the model recompute through Version instead.
        /// </summary>
        public void Regenerate()
        {
            if (!IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Regenerate needs an open transaction.");
        }

        // ---- transactions ----

        internal void CheckModifiable()
        {
            if (closed) throw new Autodesk.Revit.Exceptions.InvalidObjectException("The document is closed.");
            if (!seeding && !IsModifiable)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of a transaction.");
        }

        /// <summary>Counts changes, so values derived from the model (room boundaries) know when to recompute.</summary>
        internal long Version { get; private set; }

        private readonly Dictionary<string, (long version, object value)> derived = new Dictionary<string, (long, object)>();

        /// <summary>A value computed from the model, kept until the model changes.</summary>
        internal T Derived<T>(string key, Func<T> compute)
        {
            if (derived.TryGetValue(key, out var d) && d.version == Version) return (T)d.value;
            var value = compute();
            derived[key] = (Version, value);
            return value;
        }

        internal void Record(Action undo)
        {
            Version++;
            if (seeding) return;
            IsModified = true;
            undoLog.Add(undo);
        }

        internal void UndoTo(int mark)
        {
            Version++;
            for (int i = undoLog.Count - 1; i >= mark; i--) undoLog[i]();
            undoLog.RemoveRange(mark, undoLog.Count - mark);
        }

        // ---- rooms ----

        public Room GetRoomAtPoint(XYZ point)
        {
            foreach (var room in All<Room>())
            {
                var loop = room.Loop(SpatialElementBoundaryLocation.Finish);
                if (Math.Abs(Boundaries.LoopArea(loop)) <= 0) continue;
                if (room.Level != null && (point.Z < room.Level.Elevation - 1e-6 || point.Z > room.Level.Elevation + room.UnboundedHeight + 1e-6)) continue;
                if (Boundaries.Contains(loop, point)) return room;
            }
            return null;
        }

        // ---- families ----

        public bool LoadFamily(string filename, out Family family) => LoadFamily(filename, null, out family);

        /// <summary>Loads a family file: a family named after the file, with one type named after the file.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = LoadFamilyFile(filename, familyLoadOptions, out var existed);
            if (family == null) return false;
            if (!existed) AddSymbol(family, family.Name);
            return true;
        }

        public bool LoadFamilySymbol(string filename, string name, out FamilySymbol symbol) => LoadFamilySymbol(filename, name, null, out symbol);

        /// <summary>Loads one type of a family file: the family named after the file, the type with the given name.</summary>
        public bool LoadFamilySymbol(string filename, string name, IFamilyLoadOptions familyLoadOptions, out FamilySymbol symbol)
        {
            symbol = null;
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name is empty.");
            var family = LoadFamilyFile(filename, familyLoadOptions, out _);
            if (family == null) return false;
            symbol = family.GetFamilySymbolIds().Select(GetElement).OfType<FamilySymbol>().FirstOrDefault(s => s.Name == name)
                ?? AddSymbol(family, name);
            return true;
        }

        /// <summary>
        /// A new type of the family. A blank file holds no sizes, so a door or window type named by its
        /// size in mm ("810", "810mm", "1200mm x 1500mm") takes its width (and height) from the name.
        /// </summary>
        private FamilySymbol AddSymbol(Family family, string name)
        {
            var symbol = new FamilySymbol(this, family);
            symbol.SetNameUnchecked(name);
            var size = System.Text.RegularExpressions.Regex.Match(name, @"^\s*(\d+(?:\.\d+)?)\s*(?:mm)?\s*(?:x\s*(\d+(?:\.\d+)?)\s*(?:mm)?)?\s*$");
            var (width, height) = family.category == BuiltInCategory.OST_Doors ? (BuiltInParameter.DOOR_WIDTH, BuiltInParameter.DOOR_HEIGHT) : (BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.WINDOW_HEIGHT);
            double Feet(System.Text.RegularExpressions.Group g) => double.Parse(g.Value, System.Globalization.CultureInfo.InvariantCulture) / 304.8;
            if (size.Success && symbol.get_Parameter(width) != null) symbol.get_Parameter(width).RawValue = Feet(size.Groups[1]);
            if (size.Success && size.Groups[2].Success && symbol.get_Parameter(height) != null) symbol.get_Parameter(height).RawValue = Feet(size.Groups[2]);
            return AddElement(symbol);
        }

        private Family LoadFamilyFile(string filename, IFamilyLoadOptions options, out bool existed)
        {
            existed = false;
            if (string.IsNullOrEmpty(filename)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file name is empty.");
            CheckModifiable();
            if (!File.Exists(filename)) return null;
            var familyName = Path.GetFileNameWithoutExtension(filename);
            var found = All<Family>().FirstOrDefault(f => f.Name == familyName);
            if (found != null)
            {
                existed = true;
                bool inUse = All<FamilyInstance>().Any(i => i.Symbol?.Family == found);
                // The answer written to overwrite is not used, and a found family is returned
                // unchanged. Revit would reload the family from the file when OnFamilyFound
                // returns true, and would overwrite its parameter values if overwrite is set.
                bool overwrite = false;
                if (options == null || !options.OnFamilyFound(inUse, out overwrite)) return null;
                return found;
            }
            var family = new Family(this, CategoryOfFamilyFile(filename, familyName));
            family.SetNameUnchecked(familyName);
            return AddElement(family);
        }

        /// <summary>
        /// The category of a family file: a first line naming a category (such as "OST_Doors") wins;
        /// a blank placeholder gets it from its name (door, window, title block, room tag), else generic model.
        /// </summary>
        private static BuiltInCategory CategoryOfFamilyFile(string filename, string familyName)
        {
            string first = File.ReadLines(filename).FirstOrDefault()?.Trim();
            if (!string.IsNullOrEmpty(first) && first.StartsWith("OST_") && Enum.TryParse(first, out BuiltInCategory fromFile)) return fromFile;
            var n = familyName.ToLowerInvariant().Replace(" ", "");
            if (n.Contains("door")) return BuiltInCategory.OST_Doors;
            if (n.Contains("window")) return BuiltInCategory.OST_Windows;
            if (n.Contains("titleblock")) return BuiltInCategory.OST_TitleBlocks;
            if (n.Contains("roomtag")) return BuiltInCategory.OST_RoomTags;
            return BuiltInCategory.OST_GenericModel;
        }

        // ---- file ----

        public bool Save()
        {
            // Only the modified flag is cleared and nothing is written to PathName, whereas Revit
            // saves the model to its file.
            if (string.IsNullOrEmpty(PathName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved.");
            if (IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open.");
            IsModified = false;
            return true;
        }

        public bool Close(bool saveModified)
        {
            if (closed) return false;
            if (saveModified && IsModified && !string.IsNullOrEmpty(PathName)) Save();
            closed = true;
            Application.documents.Remove(this);
            // Closing the active document makes another open document active. Revit instead
            // refuses to close the document that is active in the user interface and throws.
            if (Application.activeDocument == this) Application.activeDocument = Application.documents.FirstOrDefault();
            return true;
        }

        internal void OpenView(View view)
        {
            openViews.Add(view.Id);
            ActiveView = view;
        }

        // ---- the template ----

        private void Seed()
        {
            seeding = true;
            try
            {
                if (IsFamilyDocument) return;
                foreach (var vf in new[] { ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.AreaPlan, ViewFamily.Section, ViewFamily.Elevation, ViewFamily.ThreeDimensional, ViewFamily.Drafting, ViewFamily.Sheet })
                    AddElement(new ViewFamilyType(this, vf)).SetNameUnchecked(ViewFamilyType.DefaultName(vf));
                var generic = AddElement(new Material(this));
                generic.SetNameUnchecked("Default");
                var wallType = AddElement(new WallType(this, WallKind.Basic));
                wallType.SetNameUnchecked("Generic - 200mm");
                wallType.SetStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 200 / 304.8, generic.Id));
                var floorType = AddElement(new FloorType(this));
                floorType.SetNameUnchecked("Generic 300mm");
                floorType.SetStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 300 / 304.8, generic.Id));
                AddElement(new AreaScheme(this, true)).SetNameUnchecked("Gross Building");
                AddElement(new AreaScheme(this, false)).SetNameUnchecked("Rentable");
                var tagFamily = AddElement(new Family(this, BuiltInCategory.OST_RoomTags));
                tagFamily.SetNameUnchecked("Room Tag");
                var tagType = AddElement(new FamilySymbol(this, tagFamily));
                tagType.SetNameUnchecked("Room Tag");
                AddElement(new FillPatternElement(this, true)).SetNameUnchecked("<Solid fill>");
                AddElement(new FilledRegionType(this)).SetNameUnchecked("Solid Black");
                var viewportType = AddElement(new ElementType(this) { category = BuiltInCategory.OST_Viewports });
                viewportType.SetNameUnchecked("Title w Line");
                viewportType.AddParameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, 1);
                var level = AddElement(new Level(this, 0));
                level.SetNameUnchecked("Level 1");
                var plan = AddElement(new ViewPlan(this, ViewType.FloorPlan, level.Id, TypeOf(ViewFamily.FloorPlan)));
                plan.SetNameUnchecked("Level 1");
                for (int i = 0; i < 4; i++)
                {
                    var look = new[] { -XYZ.BasisX, XYZ.BasisY, XYZ.BasisX, -XYZ.BasisY }[i];
                    AddElement(new ElevationMarker(this, look * 30)).CreateElevation(this, plan.Id, i);
                }
                OpenView(plan);
            }
            finally
            {
                seeding = false;
            }
        }

        internal ElementId TypeOf(ViewFamily family) => All<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == family)?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>
    /// Revit's UnitSystem also has Imperial; with only Metric here, DisplayUnitSystem always gives
    /// METRIC.
    /// </summary>
    public enum UnitSystem { Metric }

    /// <summary>The document's unit settings; only the unit system is kept.</summary>
    public class Units
    {
        public Units(UnitSystem unitSystem) { System = unitSystem; }
        internal UnitSystem System { get; }
    }

    // ---- categories ----

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }

    public class Categories
    {
        private readonly Document document;
        private readonly Dictionary<BuiltInCategory, Category> made = new Dictionary<BuiltInCategory, Category>();

        internal Categories(Document document) { this.document = document; }

        public Category get_Item(BuiltInCategory categoryId)
        {
            if (categoryId == BuiltInCategory.INVALID) return null;
            if (!made.TryGetValue(categoryId, out var c))
            {
                c = new Category(document, categoryId, Category.NameOf(categoryId));
                made[categoryId] = c;
            }
            return c;
        }

    }

    public class Category
    {
        private readonly Document document;
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();

        internal Category(Document document, BuiltInCategory builtIn, string name)
        {
            this.document = document;
            BuiltInCategory = builtIn;
            Name = name;
            Id = new ElementId(builtIn);
            SubCategories = new CategoryNameMap();
        }

        public ElementId Id { get; }
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; }
        /// <summary>No subcategories are made here: no category has a parent, none has subcategories.</summary>
        public Category Parent { get; }
        public CategoryNameMap SubCategories { get; }

        public CategoryType CategoryType
        {
            get
            {
                switch (BuiltInCategory)
                {
                    case BuiltInCategory.OST_RoomTags:
                    case BuiltInCategory.OST_Viewports:
                    case BuiltInCategory.OST_Elevations:
                    case BuiltInCategory.OST_Grids:
                    case BuiltInCategory.OST_Levels:
                    case BuiltInCategory.OST_TitleBlocks:
                    case BuiltInCategory.OST_FilledRegion:
                    case BuiltInCategory.OST_DetailComponents:
                    case BuiltInCategory.OST_IOSDetailGroups:
                        return CategoryType.Annotation;
                    case BuiltInCategory.OST_Materials:
                    case BuiltInCategory.OST_Sheets:
                    case BuiltInCategory.OST_Views:
                    case BuiltInCategory.OST_AreaSchemes:
                        return CategoryType.Internal;
                    default:
                        return CategoryType.Model;
                }
            }
        }

        /// <summary>The style of this category's lines and faces; geometry refers to it by its id.</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            if (!styles.TryGetValue(graphicsStyleType, out var style) || !document.Holds(style))
            {
                style = document.AddQuietly(new GraphicsStyle(document, this));
                styles[graphicsStyleType] = style;
            }
            return style;
        }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);

        internal static string NameOf(BuiltInCategory category)
        {
            switch (category)
            {
                case BuiltInCategory.OST_IOSModelGroups: return "Model Groups";
                case BuiltInCategory.OST_IOSDetailGroups: return "Detail Groups";
                case BuiltInCategory.OST_MEPSpaces: return "Spaces";
                case BuiltInCategory.OST_MEPSpaceSeparationLines: return "Space Separation";
                case BuiltInCategory.OST_RoomSeparationLines: return "Room Separation";
                case BuiltInCategory.OST_SpecialityEquipment: return "Specialty Equipment";
                case BuiltInCategory.OST_GenericModel: return "Generic Models";
                case BuiltInCategory.OST_ImportObjectStyles: return "Imports in Families";
            }
            // Names come from the enum name with "OST_" cut off and a space put before each
            // capital that follows a lower-case letter, so "OST_StructuralColumns" gives
            // "Structural Columns". A run of capitals gets no space, so "MEPSpaces" would stay
            // joined, which is why the fixed cases above are needed. Revit instead names
            // categories from its own localized table.
            var raw = category.ToString().Substring(4);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0 && char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1])) sb.Append(' ');
                sb.Append(raw[i]);
            }
            return sb.ToString();
        }
    }

    public class CategoryNameMap : System.Collections.IEnumerable
    {
        private readonly SortedDictionary<string, Category> items = new SortedDictionary<string, Category>();
        public System.Collections.IEnumerator GetEnumerator() => items.Values.GetEnumerator();
    }

    public class GraphicsStyle : Element
    {
        internal GraphicsStyle(Document document, Category category) : base(document)
        {
            GraphicsStyleCategory = category;
            SetNameUnchecked(category.Name);
        }

        public Category GraphicsStyleCategory { get; }
    }
}
