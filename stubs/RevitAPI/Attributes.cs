// Stand-in for Revit's API (RevitAPI): the attribute an external command declares, the element set commands receive, and two types the add-in only names.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> items = new List<Element>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Insert(Element element) { if (items.Contains(element)) return false; items.Add(element); return true; }
        public bool Contains(Element element) => items.Contains(element);
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Named by an alias in the add-in; it holds nothing here.</summary>
    public class Module
    {
        private Module() { }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>A pipe; the add-in names only its namespace.</summary>
    public class Pipe : Element
    {
        private Pipe(Document document) : base(document) { category = BuiltInCategory.OST_PipeCurves; }
    }
}
