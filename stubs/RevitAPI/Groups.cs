// Stand-in for Revit's API (RevitAPI): groups, group types, and copying elements.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class GroupType : ElementType
    {
        internal GroupType(Document document, BuiltInCategory groupCategory) : base(document)
        {
            category = groupCategory;
        }

        public override string FamilyName => category == BuiltInCategory.OST_IOSDetailGroups ? "Detail Group" : "Model Group";
        internal override ElementType CreateBlank(Document target) => new GroupType(target, category);
    }

    /// <summary>A group of elements; its members point back at it, and deleting it deletes them.</summary>
    public class Group : Element
    {
        internal Group(Document document, GroupType type, XYZ origin, ElementId levelId) : base(document)
        {
            category = type.category;
            SetTypeId(type.Id);
            Location = new LocationPoint(origin);
            LevelId = levelId;
            AddParameter(BuiltInParameter.GROUP_LEVEL, null, true, () => LevelId);
        }

        public GroupType GroupType => Document.GetElement(GetTypeId()) as GroupType;

        public override string Name
        {
            get => GroupType?.Name ?? base.Name;
            set => GroupType.Name = value;
        }

        public IList<ElementId> GetMemberIds() => Document.ElementsOfDocument().Where(e => e.GroupId == Id).Select(e => e.Id).ToList();

        internal override IEnumerable<ElementId> Owners()
        {
            foreach (var o in base.Owners()) yield return o;
            yield return GetTypeId();
        }

        internal override GeometryElement BuildGeometry(Options options) =>
            StandInGeometry.Join(GetMemberIds().Select(id => Document.GetElement(id).get_Geometry(options)).Where(g => g != null));

        internal override BoundingBoxXYZ FallbackBoundingBox() =>
            BoundingBoxXYZ.Around(GetMemberIds().Select(id => Document.GetElement(id).get_BoundingBox(null)).Where(b => b != null));

        internal override Element CopyInto(Document target, Transform transform)
        {
            var p = ((LocationPoint)Location).Point;
            var copy = new Group(target, GroupType, transform == null ? p : transform.OfPoint(p), LevelId);
            CopyCommonTo(copy);
            return copy;
        }
    }

    /// <summary>
    /// Empty in this stub, whereas Revit's CopyPasteOptions can carry a handler for duplicate type
    /// names. CopyElements below never reads its options argument.
    /// </summary>
    public class CopyPasteOptions
    {
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// Copies elements (with their group members and hosted instances) into a document through a transform;
        /// references between copied elements point at the copies. Returns the ids of the copies of the given elements.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            if (elementsToCopy == null || elementsToCopy.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("Nothing to copy.");
            destinationDocument.CheckModifiable();
            var order = new List<Element>();
            var seen = new HashSet<ElementId>();
            void Collect(Element e)
            {
                if (e == null || !seen.Add(e.Id)) return;
                order.Add(e);
                if (e is Group g) foreach (var m in g.GetMemberIds()) Collect(sourceDocument.GetElement(m));
                if (e is Wall) foreach (var i in sourceDocument.All<FamilyInstance>().Where(i => i.Host == e)) Collect(i);
            }
            foreach (var id in elementsToCopy)
                Collect(sourceDocument.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} is not in the source document."));

            var map = new Dictionary<ElementId, ElementId>();
            var copies = new List<Element>();
            foreach (var e in order)
            {
                var copy = e.CopyInto(destinationDocument, transform);
                destinationDocument.AddElement(copy);
                map[e.Id] = copy.Id;
                copies.Add(copy);
            }
            for (int i = 0; i < order.Count; i++)
            {
                copies[i].Remap(map);
                if (map.TryGetValue(order[i].GroupId, out var newGroup)) copies[i].GroupId = newGroup;
            }
            return elementsToCopy.Select(id => map[id]).ToList();
        }

    }
}
