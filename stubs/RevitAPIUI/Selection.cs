// Stand-in for Revit's API (RevitAPIUI): the selection and interactive picking. There is no user here: picking takes what is selected.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    [System.Flags]
    public enum ObjectSnapTypes { None = 0 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>The document's selection, shared by every UIDocument of it.</summary>
    public class Selection
    {
        private readonly Document document;

        internal Selection(Document document) { this.document = document; }

        public ICollection<ElementId> GetElementIds() => document.selection.Where(id => document.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            document.selection.Clear();
            document.selection.AddRange(elementIds.Where(id => document.GetElement(id) != null).Distinct());
        }

        /// <summary>The selected elements the filter allows, as if the user had picked them; cancelled when there are none.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            var picked = Allowed(selectionFilter);
            if (picked.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("Nothing was picked.");
            return picked;
        }

        private List<Reference> Allowed(ISelectionFilter filter) =>
            GetElementIds().Select(document.GetElement).Where(e => filter == null || filter.AllowElement(e)).Select(e => new Reference(e)).ToList();

        /// <summary>The location point of the selected element (a room or an instance), as if the user had clicked there; cancelled when there is none.</summary>
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) =>
            GetElementIds().Select(id => (document.GetElement(id).Location as LocationPoint)?.Point).FirstOrDefault(p => p != null)
                ?? throw new Autodesk.Revit.Exceptions.OperationCanceledException("No point was picked.");
    }
}
