// Stand-in for Revit's API (RevitAPI): the attribute an external command declares, the element set commands receive, and two types the add-in only names.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Named by the command's signature; it holds nothing here.</summary>
    public class ElementSet
    {
        private ElementSet() { }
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
    public class Pipe
    {
        private Pipe() { }
    }
}
