using Autodesk.Revit.DB;
using Finch.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finch
{
    /// <summary>
    /// Writes the plan-template upload (PlanTemplateUpload) and the tags of uploaded library
    /// objects. Coordinates are plan millimetres with z = 0; GeneratePlanEventHandler places them
    /// on the chosen level.
    /// </summary>
    public static class PlanTemplateBuilder
    {
        /// <summary>
        /// Doors of a width with no shipped definition are written against this one, scaled to
        /// their width (the inverse of DoorHelper.GetEffectiveWidth).
        /// </summary>
        private const string DoorDefinitionId = "door";
        private const string WindowDefinitionId = "standard";

        private static readonly double[] IdentityTransform = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>
        /// Builds the template JSON: the bounds, one "simple" wall guide (with the wall's width)
        /// per wall piece inside the bounds and one "none" guide per separator piece, the doors as
        /// transitions, the windows, one sub-container per room or space with its space type
        /// (a remote one of the same class when there is one), and the furniture as plan-object
        /// templates with their placed plan objects.
        /// </summary>
        public static string BuildUploadJson(List<XYZ> bounds, List<Autodesk.Revit.DB.Wall> walls, List<FamilyInstance> doors, List<FamilyInstance> windows,
            List<SpatialElement> spaces, List<CurveElement> separators, string templateName, Document doc,
            Dictionary<ElementId, XYZ> doorBoundsOffsets, Dictionary<ElementId, XYZ> windowBoundsOffsets,
            Dictionary<string, SpaceTypeUpload> remoteSpaceTypes, List<FurnitureItemObject> furnitureItems,
            List<FamilyInstance> furnitureInstances, List<Group> furnitureGroups, List<string> tags, List<Program> programs,
            string continent, List<ImportInstance> importsInBounds, bool autoGenerateBounds)
        {
            PlanTemplateUpload upload = new PlanTemplateUpload
            {
                Type = "plan_template",
                PlanType = "unit",
                Name = templateName,
                Visibility = "private",
                MeasurementSystem = doc.DisplayUnitSystem == DisplayUnit.METRIC ? "metric" : "imperial",
                Bounds = ToPolygon(bounds),
                WallGuides = BuildWallGuides(bounds, walls, separators),
                Walls = new List<WallTemplate>(),
                Transitions = doors.Select(door => new TransitionUpload
                {
                    Type = "door",
                    DefinitionId = DoorDefinitionFor(door),
                    // DoorHelper flips the hand once more when it flips the facing.
                    IsFlipped = door.HandFlipped != door.FacingFlipped,
                    Id = Guid.NewGuid().ToString(),
                    Location = ToMm(OpeningPoint(door, doorBoundsOffsets)),
                    Direction = Direction2D(door.FacingOrientation),
                    Scale = WidthMm(door, BuiltInParameter.DOOR_WIDTH) / DoorHelper.DoorDefinitions[DoorDefinitionFor(door)].Width
                }).ToList(),
                Windows = windows.Select(window => new WindowUpload
                {
                    Type = "window",
                    DefinitionId = WindowDefinitionId,
                    Id = Guid.NewGuid().ToString(),
                    Location = ToMm(OpeningPoint(window, windowBoundsOffsets)),
                    Direction = Direction2D(window.FacingOrientation),
                    Scale = CalculateWindowScale(window)
                }).ToList(),
                SubContainers = new List<SubContainer>(),
                Tags = tags ?? new List<string>(),
                Programs = programs ?? new List<Program>(),
                Continent = continent,
                PlanObjectTemplates = new List<FurnitureObject>(),
                PlanObjects = new List<PlanObjectInstance>()
            };

            // One space type per class: the remote one when the library has it, else a new one
            // named after the first room of that class.
            Dictionary<string, SpaceTypeUpload> spaceTypes = new Dictionary<string, SpaceTypeUpload>();
            foreach (SpatialElement space in spaces)
            {
                string spaceName = space.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? space.Name;
                string spaceClass = SpaceClass(spaceName);
                if (!spaceTypes.TryGetValue(spaceClass, out SpaceTypeUpload spaceType))
                {
                    if (remoteSpaceTypes == null || !remoteSpaceTypes.TryGetValue(spaceClass, out spaceType))
                        spaceType = new SpaceTypeUpload { Id = Guid.NewGuid().ToString(), DisplayName = spaceName, Class = spaceClass };
                    spaceTypes[spaceClass] = spaceType;
                }
                IList<BoundarySegment> outerLoop = space.GetBoundarySegments(new SpatialElementBoundaryOptions()).FirstOrDefault();
                upload.SubContainers.Add(new SubContainer
                {
                    Type = "sub_container",
                    ContainedPlanType = "space",
                    Id = Guid.NewGuid().ToString(),
                    Bounds = outerLoop == null ? null : ToPolygon(outerLoop.SelectMany(s => GeometryHelper.CurveToLineSegments(s.GetCurve())).Select(s => s.a).ToList()),
                    ReferencePoint = ToMm(((LocationPoint)space.Location).Point),
                    SpaceTypeId = spaceType.Id,
                    Transform = (double[])IdentityTransform.Clone(),
                    TagIds = new List<string>()
                });
            }
            upload.SpaceTypes = spaceTypes.Values.ToList();

            // One template per extracted item; instances, groups and imports refer to the item
            // they were extracted as.
            foreach (FurnitureItemObject item in furnitureItems)
            {
                upload.PlanObjectTemplates.Add(new FurnitureObject(FurnitureItemObject.BuildDisplayName(item.familyName, item.name), Guid.NewGuid().ToString())
                {
                    Shape2d = item.finchGeometry,
                    Bounds = autoGenerateBounds && IsPolygon(item.innerBounds) ? item.innerBounds : null,
                    AccessibilityBounds = autoGenerateBounds && IsPolygon(item.outerBounds) ? item.outerBounds : null,
                    Tags = BuildFurnitureTags(item)
                });
            }
            foreach (FamilyInstance instance in furnitureInstances)
            {
                int index = furnitureItems.FindIndex(f => f.revitElement != null && f.revitElement.Symbol.Id.Equals(instance.Symbol.Id));
                if (index < 0) continue;
                Transform transform = instance.GetTransform();
                upload.PlanObjects.Add(NewPlanObject(upload.PlanObjectTemplates[index], transform.Origin, transform.BasisX, instance.Mirrored));
            }
            foreach (Group group in furnitureGroups)
            {
                int index = furnitureItems.FindIndex(f => f.groupTypeId != null && f.groupTypeId.Equals(group.GroupType.Id));
                if (index < 0 || !(group.Location is LocationPoint groupLocation)) continue;
                double rotation = 0.0;
                try { rotation = groupLocation.Rotation; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                upload.PlanObjects.Add(NewPlanObject(upload.PlanObjectTemplates[index], groupLocation.Point, new XYZ(Math.Cos(rotation), Math.Sin(rotation), 0), false));
            }
            // Block names are read through FurnitureExport (a WPF window), so that step stays in
            // its own method, run only when imports are present.
            if (importsInBounds != null && importsInBounds.Count > 0)
                AddImportPlanObjects(upload, furnitureItems, importsInBounds);

            return JsonConvert.SerializeObject(upload);
        }

        private static void AddImportPlanObjects(PlanTemplateUpload upload, List<FurnitureItemObject> furnitureItems, List<ImportInstance> imports)
        {
            foreach (ImportInstance import in imports)
            {
                string block = FurnitureExport.StripDwgPrefix(FurnitureExport.GetImportInstanceBlockName(import));
                int index = furnitureItems.FindIndex(f => f.revitElement == null && f.groupTypeId == null && string.Equals(f.name, block, StringComparison.OrdinalIgnoreCase));
                if (index < 0) continue;
                Transform transform = import.GetTransform();
                upload.PlanObjects.Add(NewPlanObject(upload.PlanObjectTemplates[index], transform.Origin, transform.BasisX, false));
            }
        }

        /// <summary>
        /// Tags that let an import find the Revit family again: family, type, category, and
        /// whether the item is a model group.
        /// </summary>
        public static List<string> BuildFurnitureTags(FurnitureItemObject item)
        {
            List<string> tags = new List<string>();
            if (!string.IsNullOrWhiteSpace(item.familyName)) tags.Add("RevitFamily:" + item.familyName);
            if (item.revitElement != null && !string.IsNullOrWhiteSpace(item.name)) tags.Add("RevitTypeName:" + item.name);
            if (!string.IsNullOrWhiteSpace(item.categoryName)) tags.Add("RevitCategory:" + item.categoryName);
            if (item.groupTypeId != null) tags.Add("FromModelGroup");
            return tags;
        }

        /// <summary>
        /// The window's width over the standard window definition's width, so that
        /// WindowHelper.GetEffectiveWidth gives the width back. 0 (read as 1) when the width
        /// can't be read.
        /// </summary>
        public static double CalculateWindowScale(FamilyInstance window)
        {
            return WidthMm(window, BuiltInParameter.WINDOW_WIDTH) / WindowHelper.WindowDefinitions[WindowDefinitionId].Width;
        }

        private static WallGuides BuildWallGuides(List<XYZ> bounds, List<Autodesk.Revit.DB.Wall> walls, List<CurveElement> separators)
        {
            List<double[]> vertices = new List<double[]>();
            Dictionary<string, int> vertexIndex = new Dictionary<string, int>();
            List<int[]> edges = new List<int[]>();
            Dictionary<int, WallGuideGeometry> guides = new Dictionary<int, WallGuideGeometry>();

            // Ends that meet share one vertex (compared in whole millimetres).
            int Vertex(XYZ point)
            {
                double[] mm = ToMm(point);
                string key = mm[0] + "," + mm[1];
                if (!vertexIndex.TryGetValue(key, out int index))
                {
                    index = vertices.Count;
                    vertexIndex[key] = index;
                    vertices.Add(mm);
                }
                return index;
            }

            // Curves are cut into straight pieces and clipped to the bounds, as the preview shows them.
            void AddGuides(Curve curve, string type, double widthMm)
            {
                foreach ((XYZ a, XYZ b) in GeometryHelper.CurveToLineSegments(curve))
                {
                    foreach ((XYZ a, XYZ b) part in GeometryHelper.ClipSegmentToPolygon(a, b, bounds))
                    {
                        int start = Vertex(part.a);
                        int end = Vertex(part.b);
                        if (start == end) continue;
                        guides[edges.Count] = new WallGuideGeometry { Type = new GeometryType { Type = type, Width = widthMm } };
                        edges.Add(new[] { start, end });
                    }
                }
            }

            foreach (Autodesk.Revit.DB.Wall wall in walls)
            {
                if (wall.Location is LocationCurve location)
                    AddGuides(location.Curve, "simple", RevitHelper.FeetToMm(wall.Width));
            }
            foreach (CurveElement separator in separators)
            {
                if (separator.GeometryCurve != null)
                    AddGuides(separator.GeometryCurve, "none", 0);
            }

            return new WallGuides
            {
                EdgeGraph = new EdgeGraph { Edges = edges.ToArray(), Vertices = vertices.ToArray() },
                Guides = guides
            };
        }

        private static PlanObjectInstance NewPlanObject(FurnitureObject template, XYZ location, XYZ direction, bool isFlipped)
        {
            return new PlanObjectInstance
            {
                Type = "plan_object",
                ObjectType = template.ObjectType,
                Id = Guid.NewGuid().ToString(),
                PlanObjectTemplateId = template.Id,
                Location = ToMm(location),
                Direction = Direction2D(direction),
                IsFlipped = isFlipped
            };
        }

        /// <summary>
        /// Boundary openings are moved onto the inset outline (see ComputeBoundaryOpeningOffsets).
        /// </summary>
        private static XYZ OpeningPoint(FamilyInstance opening, Dictionary<ElementId, XYZ> boundsOffsets)
        {
            if (boundsOffsets != null && boundsOffsets.TryGetValue(opening.Id, out XYZ shifted)) return shifted;
            return ((LocationPoint)opening.Location).Point;
        }

        /// <summary>
        /// The shipped definition of the door's width (door600 … door1000), the one the reader
        /// gives that width; the scaled "door" when none matches.
        /// </summary>
        private static string DoorDefinitionFor(FamilyInstance door) =>
            DoorHelper.DoorDefinitions.FirstOrDefault(d => d.Key != DoorDefinitionId && d.Value.Width == FinchHelper.SnapWidth(WidthMm(door, BuiltInParameter.DOOR_WIDTH))).Key ?? DoorDefinitionId;

        private static double WidthMm(FamilyInstance opening, BuiltInParameter widthParameter)
        {
            Parameter width = opening.get_Parameter(widthParameter) ?? opening.Symbol?.get_Parameter(widthParameter);
            return RevitHelper.FeetToMm(width?.AsDouble() ?? 0.0);
        }

        /// <summary>
        /// A space type class from a room name: "Living Room 2" gives "living_room".
        /// </summary>
        private static string SpaceClass(string spaceName)
        {
            string words = System.Text.RegularExpressions.Regex.Replace((spaceName ?? "").ToLowerInvariant(), "[^a-z]+", " ").Trim();
            return words.Length == 0 ? "room" : words.Replace(' ', '_');
        }

        private static bool IsPolygon(Polygon polygon)
        {
            return polygon?.Polylines != null && polygon.Polylines.Length > 0 && polygon.Polylines[0]?.points?.Length >= 3;
        }

        private static double[] ToMm(XYZ point)
        {
            return new[] { RevitHelper.FeetToMm(point.X), RevitHelper.FeetToMm(point.Y), 0.0 };
        }

        private static double[] Direction2D(XYZ direction)
        {
            double length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
            return length > 1e-10 ? new[] { direction.X / length, direction.Y / length, 0.0 } : new[] { 1.0, 0.0, 0.0 };
        }

        /// <summary>
        /// A closed ring (first point repeated at the end) in millimetres.
        /// </summary>
        private static Polygon ToPolygon(List<XYZ> points)
        {
            List<double[]> ring = points.Select(ToMm).ToList();
            ring.Add(ring[0]);
            return new Polygon { Polylines = new[] { new Polyline { points = ring.ToArray() } } };
        }
    }
}
