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

        private FilteredElementCollector Add(Func<Element, bool> filter)
        {
            filters.Add(filter);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Add(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Add(e => e.category == category);
        public FilteredElementCollector WhereElementIsNotElementType() => Add(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter.Passes);

        /// <summary>
        /// With no filter applied, this yields every element of the source. Revit instead throws
        /// InvalidOperationException when a collector with no filter is read or iterated.
        /// </summary>
        private IEnumerable<Element> Matches() => source().Where(e => filters.All(f => f(e)));

        public IList<Element> ToElements() => Matches().ToList();
        public Element FirstElement() => Matches().FirstOrDefault();

        public IEnumerator<Element> GetEnumerator() => Matches().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// This does nothing here, while in Revit it releases the collector's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class ElementFilter
    {
        protected ElementFilter(bool inverted) { Inverted = inverted; }

        public bool Inverted { get; }

        internal bool Passes(Element e) => Test(e) != Inverted;

        internal abstract bool Test(Element e);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted) { this.categories = new HashSet<BuiltInCategory>(categories); }
        internal override bool Test(Element e) => categories.Contains(e.category);
    }
}
