// Stand-in for Revit's API (RevitAPI): the document's creation methods (Document.Create).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>Makes elements in a document; each method adds the element and returns it.</summary>
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document document;

        internal Document(Autodesk.Revit.DB.Document document) { this.document = document; }

        // ---- family instances ----

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(location, symbol, null, level, structuralType);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            Place(location, symbol, host, level, structuralType);

        private FamilyInstance Place(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (location == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(location));
            if (symbol == null || !symbol.IsValidObject) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not valid.");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active; call Activate first.");
            if (symbol.Family?.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted && !(host is Wall))
                throw new Autodesk.Revit.Exceptions.ArgumentException("This family needs a wall host.");
            if (level == null && host == null)
                level = document.All<Level>().Where(l => l.Elevation <= location.Z + 1e-9).OrderByDescending(l => l.Elevation).FirstOrDefault()
                    ?? document.All<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
            return document.AddElement(new FamilyInstance(document, symbol, location, host, level, structuralType));
        }

        // ---- groups ----

        /// <summary>Groups elements that are in no other group; the group sits at the centre of their extents.</summary>
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to group.");
            var members = elementIds.Select(id => document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} is not in the document.")).ToList();
            if (members.Any(m => m.GroupId != ElementId.InvalidElementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element is already in a group.");
            bool detail = members.All(m => m.OwnerViewId != ElementId.InvalidElementId);
            // a model group holds model elements only; view-specific ones (tags) stay outside it
            if (!detail) members = members.Where(m => m.OwnerViewId == ElementId.InvalidElementId).ToList();
            var category = detail ? BuiltInCategory.OST_IOSDetailGroups : BuiltInCategory.OST_IOSModelGroups;
            var names = document.All<GroupType>().Select(t => t.Name).ToList();
            int n = names.Count + 1;
            while (names.Contains($"Group {n}")) n++;
            var type = document.AddElement(new GroupType(document, category));
            type.SetNameUnchecked($"Group {n}");
            var box = BoundingBoxXYZ.Around(members.Select(m => m.get_BoundingBox(null)).Where(b => b != null));
            var origin = box == null ? XYZ.Zero : new XYZ((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, box.Min.Z);
            var level = members.Select(m => document.GetElement(m.LevelId) as Level).FirstOrDefault(l => l != null);
            if (level != null) origin = new XYZ(origin.X, origin.Y, level.Elevation);
            var group = document.AddElement(new Group(document, type, origin, level?.Id ?? ElementId.InvalidElementId));
            foreach (var m in members) m.GroupId = group.Id;
            return group;
        }

        // ---- rooms and areas ----

        /// <summary>A room at a point of a level; it is bounded by what encloses the point (a warning is posted when nothing does).</summary>
        public Room NewRoom(Level level, UV point)
        {
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(level));
            if (point == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(point));
            var room = new Room(document, level, point);
            room.get_Parameter(BuiltInParameter.ROOM_NAME).RawValue = "Room";
            room.get_Parameter(BuiltInParameter.ROOM_NUMBER).RawValue = Room.NextNumber(document);
            document.AddElement(room);
            room.Post("Room is not in a properly enclosed region.");
            return room;
        }

        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            var room = document.GetElement(roomId?.HostElementId) as Room ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a room.");
            var view = document.GetElement(viewId) as View ?? document.GetElement(room.Level?.FindAssociatedPlanViewId()) as View
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No view to place the tag in.");
            if (!(view is ViewPlan || view is ViewSection)) throw new Autodesk.Revit.Exceptions.ArgumentException("Room tags go in plans and sections.");
            var type = document.All<FamilySymbol>().FirstOrDefault(s => s.category == BuiltInCategory.OST_RoomTags);
            return document.AddElement(new RoomTag(document, room, point, view, type?.Id ?? ElementId.InvalidElementId));
        }

        /// <summary>Room separation lines drawn in a plan; they bound rooms of the plan's level.</summary>
        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
        {
            if (sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(sketchPlane));
            if (!(view is ViewPlan plan) || plan.GenLevel == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Room separation lines are drawn in a plan view.");
            var result = new ModelCurveArray();
            foreach (Curve curve in curves)
            {
                var line = ModelCurve.For(document, curve, BuiltInCategory.OST_RoomSeparationLines);
                line.SketchPlane = sketchPlane;
                line.LevelId = plan.GenLevel.Id;
                result.Append(document.AddElement(line));
            }
            return result;
        }

        public ModelCurve NewAreaBoundaryLine(SketchPlane sketchPlane, Curve geometryCurve, ViewPlan areaView)
        {
            if (areaView == null || areaView.ViewType != ViewType.AreaPlan) throw new Autodesk.Revit.Exceptions.ArgumentException("Area boundary lines are drawn in an area plan.");
            var line = ModelCurve.For(document, geometryCurve, BuiltInCategory.OST_AreaSchemeLines);
            line.SketchPlane = sketchPlane;
            line.LevelId = areaView.GenLevel.Id;
            line.AreaSchemeId = areaView.AreaSchemeId;
            return document.AddElement(line);
        }

        public Area NewArea(ViewPlan areaView, UV point)
        {
            if (areaView == null || areaView.ViewType != ViewType.AreaPlan) throw new Autodesk.Revit.Exceptions.ArgumentException("Areas are placed in an area plan.");
            var area = new Area(document, areaView, point);
            area.get_Parameter(BuiltInParameter.ROOM_NAME).RawValue = "Area";
            area.get_Parameter(BuiltInParameter.ROOM_NUMBER).RawValue = (document.All<Area>().Count() + 1).ToString();
            return document.AddElement(area);
        }

        // ---- curves ----

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(view));
            if (view is View3D) throw new Autodesk.Revit.Exceptions.ArgumentException("Detail lines are drawn in 2D views.");
            return document.AddElement(DetailCurve.For(document, geometryCurve, view));
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            var line = ModelCurve.For(document, geometryCurve, BuiltInCategory.OST_Lines);
            line.SketchPlane = sketchPlane;
            // A null sketch plane fails here with a NullReferenceException, whereas Revit throws
            // its ArgumentNullException.
            line.LevelId = sketchPlane.LevelId;
            return document.AddElement(line);
        }
    }
}
