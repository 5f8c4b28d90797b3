// Stand-in for Revit's API (RevitAPI): the element collector and its filters, over what the document holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Collects the document's elements (or those a view shows, or a given set) that pass every filter applied.</summary>
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document document;
        private readonly Func<IEnumerable<Element>> source;
        private readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            source = () => document.ElementsOfDocument();
        }

        /// <summary>The elements the view shows.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view of this document.");
            source = () => document.ElementsOfDocument().Where(view.Shows);
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            var ids = elementIds.ToList();
            source = () => ids.Select(document.GetElement).Where(e => e != null);
        }

        private FilteredElementCollector Add(Func<Element, bool> filter)
        {
            filters.Add(filter);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Add(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Add(e => e.category == category);
        public FilteredElementCollector WhereElementIsElementType() => Add(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Add(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter.Passes);

        private IEnumerable<Element> Matches() => source().Where(e => filters.All(f => f(e)));

        public IList<Element> ToElements() => Matches().ToList();
        public ICollection<ElementId> ToElementIds() => Matches().Select(e => e.Id).ToList();
        public Element FirstElement() => Matches().FirstOrDefault();

        public IEnumerator<Element> GetEnumerator() => Matches().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public abstract class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted) { Inverted = inverted; }

        public bool Inverted { get; }

        internal bool Passes(Element e) => Test(e) != Inverted;

        internal abstract bool Test(Element e);

        public void Dispose() { }
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted) { this.type = type; }
        internal override bool Test(Element e) => type.IsInstanceOfType(e);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId categoryId;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : base(inverted) { categoryId = new ElementId(category); }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { this.categoryId = categoryId; }
        internal override bool Test(Element e) => e.Category?.Id == categoryId;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted) { this.categories = new HashSet<BuiltInCategory>(categories); }
        internal override bool Test(Element e) => categories.Contains(e.category);
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : base(false) { filters = new List<ElementFilter> { filter1, filter2 }; }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(false) { this.filters = filters.ToList(); }
        internal override bool Test(Element e) => filters.Any(f => f.Passes(e));
    }

    /// <summary>Elements whose bounding box meets the outline (grown by the tolerance).</summary>
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline;
        private readonly double tolerance;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { this.outline = outline; this.tolerance = tolerance; }

        internal override bool Test(Element e)
        {
            var b = e.get_BoundingBox(null);
            if (b == null) return false;
            return b.Min.X <= outline.MaximumPoint.X + tolerance && b.Max.X >= outline.MinimumPoint.X - tolerance
                && b.Min.Y <= outline.MaximumPoint.Y + tolerance && b.Max.Y >= outline.MinimumPoint.Y - tolerance
                && b.Min.Z <= outline.MaximumPoint.Z + tolerance && b.Max.Z >= outline.MinimumPoint.Z - tolerance;
        }
    }

    /// <summary>Elements whose solids meet the given solid.</summary>
    public class ElementIntersectsSolidFilter : ElementFilter
    {
        private readonly Solid solid;
        public ElementIntersectsSolidFilter(Solid solid) : this(solid, false) { }
        public ElementIntersectsSolidFilter(Solid solid, bool inverted) : base(inverted) { this.solid = solid; }
        internal override bool Test(Element e) => StandInGeometry.Intersects(e, solid);
    }
}
