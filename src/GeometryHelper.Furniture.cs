using Autodesk.Revit.DB;
using Finch.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Line = Autodesk.Revit.DB.Line;

namespace Finch
{
    /// <summary>
    /// Furniture extraction: the top-down outline of family geometry seen in a plan view, and the
    /// curves of the subcategories that mark its bounds. Revit lengths are in feet; the polygons
    /// handed to the server are in mm.
    /// </summary>
    public static partial class GeometryHelper
    {
        /// <summary>
        /// Faces whose normal is this close to ±Z count as horizontal.
        /// </summary>
        private const double HorizontalNormalZ = 0.999;
        /// <summary>
        /// Revit's short curve tolerance (about 1/32"); shorter lines can't be created.
        /// </summary>
        private const double ShortCurveLength = 0.0026;
        /// <summary>
        /// Tolerance of the occlusion tests and of joining curve ends into loops, in feet (about
        /// 3 mm); FurnitureDebugReport passes the same value to the diagnostics.
        /// </summary>
        internal const double OcclusionTolerance = 0.01;

        /// <summary>
        /// A horizontal, upward-facing planar face of a solid: it hides what lies below it.
        /// </summary>
        public class CandidateFace
        {
            public int SolidIndex;
            public double Z;
            public double MinX, MaxX, MinY, MaxY;
            public List<List<Curve>> EdgeLoops;
            /// <summary>
            /// EdgeLoops as point rings, the largest (outer) one first, the holes after it.
            /// </summary>
            internal List<List<XYZ>> Rings;
        }

        /// <summary>
        /// The outline of one solid's side faces projected to XY (Z = 0), with the solid's world
        /// bounding box.
        /// </summary>
        public class SolidOutlineGroup
        {
            public int SolidIndex;
            public bool HasBbox;
            public double SolidBboxMinX, SolidBboxMaxX, SolidBboxMinY, SolidBboxMaxY, SolidBboxMinZ, SolidBboxMaxZ;
            public List<Curve> Curves = new List<Curve>();
        }

        /// <summary>
        /// Numbers the solids of one extraction so faces and outlines can be matched to their solid.
        /// </summary>
        public class SolidIndexCounter
        {
            public int Next;
        }

        /// <summary>
        /// Calls action for every shared family nested in instance, at any depth. Shared nested
        /// families are elements of their own, so their geometry is not in the host's geometry.
        /// </summary>
        public static void ForEachSharedNestedInstance(FamilyInstance instance, Document doc, Action<FamilyInstance> action)
        {
            if (instance == null) return;
            foreach (var id in instance.GetSubComponentIds())
            {
                if (doc.GetElement(id) is FamilyInstance subInstance)
                {
                    action(subInstance);
                    ForEachSharedNestedInstance(subInstance, doc, action);
                }
            }
        }

        /// <summary>
        /// Sorts one geometry object (walking into instances) into loose curves, the top faces of
        /// its solids and, when outlineGroups is given, the projected outline of each solid.
        /// Objects in an excluded subcategory are skipped.
        /// </summary>
        public static void CollectGeometryWithCandidateFaces(
            GeometryObject geomObj,
            List<Curve> nonSolidCurves,
            List<CandidateFace> candidateFaces,
            Document doc,
            ISet<string> excludedSubcategories,
            List<SolidOutlineGroup> outlineGroups = null,
            SolidIndexCounter solidCounter = null)
        {
            solidCounter = solidCounter ?? new SolidIndexCounter();
            WalkGeometry(geomObj, obj =>
            {
                var subcategory = SubcategoryName(obj, doc);
                if (subcategory != null && excludedSubcategories != null && excludedSubcategories.Contains(subcategory)) return;
                if (obj is Solid solid)
                {
                    if (solid.Faces.Size > 0) CollectSolid(solid, candidateFaces, outlineGroups, solidCounter.Next++);
                }
                else
                {
                    AddCurves(obj, nonSolidCurves);
                }
            });
        }

        /// <summary>
        /// Adds the name of every subcategory used by the geometry object (walking into instances).
        /// </summary>
        public static void CollectSubcategoryNames(GeometryObject geomObj, Document doc, ISet<string> names)
        {
            WalkGeometry(geomObj, obj =>
            {
                var name = SubcategoryName(obj, doc);
                if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
            });
        }

        /// <summary>
        /// Flattens curves to Z = 0. Horizontal curves keep their kind; others become lines
        /// through their tessellation. Pieces that collapse (vertical edges) are dropped.
        /// </summary>
        public static List<Curve> ProjectCurvesToXY(List<Curve> curves)
        {
            var projected = new List<Curve>();
            foreach (var curve in curves)
            {
                var points = curve is Line
                    ? new List<XYZ> { curve.GetEndPoint(0), curve.GetEndPoint(1) }
                    : curve.Tessellate().ToList();
                if (!(curve is Line) && points.All(p => Math.Abs(p.Z - points[0].Z) < 1e-9))
                {
                    projected.Add(curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -points[0].Z))));
                    continue;
                }
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    var a = new XYZ(points[i].X, points[i].Y, 0);
                    var b = new XYZ(points[i + 1].X, points[i + 1].Y, 0);
                    if (a.DistanceTo(b) >= ShortCurveLength) projected.Add(Line.CreateBound(a, b));
                }
            }
            return projected;
        }

        /// <summary>
        /// Joins curves (in feet, already in XY) end to end into closed rings and returns them as a
        /// polygon in mm, the largest ring first. Chains of fewer than three points are dropped.
        /// </summary>
        public static Polygon ConvertCurvesToPolygon(List<Curve> curves)
        {
            return new Polygon
            {
                Polylines = JoinCurvesIntoRings(curves)
                    .Select(r => new Polyline
                    {
                        points = r.Append(r[0])
                            .Select(p => new[] { RevitHelper.FeetToMm(p.X), RevitHelper.FeetToMm(p.Y), 0.0 })
                            .ToArray()
                    })
                    .ToArray()
            };
        }

        /// <summary>
        /// Joins curves end to end into rings (without repeating the first point), the largest
        /// first. Chains of fewer than three points are dropped.
        /// </summary>
        internal static List<List<XYZ>> JoinCurvesIntoRings(List<Curve> curves)
        {
            var pieces = curves
                .Select(c => c is Line ? new List<XYZ> { c.GetEndPoint(0), c.GetEndPoint(1) } : c.Tessellate().ToList())
                .Where(p => p.Count >= 2)
                .ToList();
            var rings = new List<List<XYZ>>();
            while (pieces.Count > 0)
            {
                var ring = pieces[0];
                pieces.RemoveAt(0);
                bool extended = true;
                while (extended && !Near2D(ring[0], ring[ring.Count - 1]))
                {
                    extended = false;
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var piece = pieces[i];
                        if (Near2D(ring[ring.Count - 1], piece[piece.Count - 1])) piece.Reverse();
                        else if (!Near2D(ring[ring.Count - 1], piece[0])) continue;
                        ring.AddRange(piece.Skip(1));
                        pieces.RemoveAt(i);
                        extended = true;
                        break;
                    }
                }
                // The closing point is written once, as a copy of the first.
                if (Near2D(ring[0], ring[ring.Count - 1])) ring.RemoveAt(ring.Count - 1);
                if (ring.Count >= 3) rings.Add(ring);
            }
            return rings.OrderByDescending(r => Math.Abs(PolygonSignedArea2D(r))).ToList();
        }

        /// <summary>
        /// The curves of each requested subcategory in the instance's geometry (world coordinates),
        /// keyed by the requested names (matched ignoring case). A nested shared family named like
        /// a requested subcategory gives all its curves to that name.
        /// </summary>
        public static Dictionary<string, List<Curve>> ExtractMultipleSubcategories(
            FamilySymbol symbol,
            Document doc,
            IEnumerable<string> subcategoryNames,
            FamilyInstance instance,
            Options geomOptions)
        {
            var result = new Dictionary<string, List<Curve>>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in subcategoryNames)
            {
                if (!string.IsNullOrEmpty(name) && !result.ContainsKey(name)) result[name] = new List<Curve>();
            }
            List<Curve> Target(string name) => name != null && result.TryGetValue(name, out var list) ? list : null;

            Element source = (Element)instance ?? symbol;
            using (var geomElem = source.get_Geometry(geomOptions))
            {
                if (geomElem != null)
                {
                    WalkGeometry(geomElem, obj => { var target = Target(SubcategoryName(obj, doc)); if (target != null) AddCurves(obj, target); });
                }
            }
            ForEachSharedNestedInstance(instance, doc, subInstance =>
            {
                var named = Target(subInstance.Name);
                using (var subGeomElem = subInstance.get_Geometry(geomOptions))
                {
                    if (subGeomElem != null)
                    {
                        WalkGeometry(subGeomElem, obj => { var target = named ?? Target(SubcategoryName(obj, doc)); if (target != null) AddCurves(obj, target); });
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// The edges of the top faces, without the parts that lie under a higher top face.
        /// </summary>
        public static List<Curve> FilterOccludedFacesAndExtractEdges(List<CandidateFace> candidateFaces)
        {
            var edges = new List<Curve>();
            foreach (var face in candidateFaces)
            {
                var above = candidateFaces.Where(f => f.Z > face.Z + OcclusionTolerance).ToList();
                foreach (var loop in face.EdgeLoops)
                {
                    edges.AddRange(ClipCurvesOutsideFaces(loop, above));
                }
            }
            return edges;
        }

        /// <summary>
        /// The solid outlines that stay visible: groups dropped by the no-top-face or cover test
        /// are left out, the rest lose the parts under top faces of other solids above them.
        /// </summary>
        public static List<Curve> FilterOccludedOutlines(List<SolidOutlineGroup> outlineGroups, List<CandidateFace> candidateFaces)
        {
            var outlines = new List<Curve>();
            foreach (var group in outlineGroups)
            {
                if (DiagnoseRecessedNoTopFace(group, candidateFaces, OcclusionTolerance, out _, out _)) continue;
                if (DiagnoseGroupCover(group, candidateFaces, OcclusionTolerance, out _, out _)) continue;
                var above = group.HasBbox
                    ? candidateFaces.Where(f => f.SolidIndex != group.SolidIndex && f.Z > group.SolidBboxMaxZ + OcclusionTolerance).ToList()
                    : new List<CandidateFace>();
                outlines.AddRange(ClipCurvesOutsideFaces(group.Curves, above));
            }
            return outlines;
        }

        /// <summary>
        /// Drops curves that repeat another one (same ends either way round and same midpoint).
        /// </summary>
        public static List<Curve> RemoveDuplicateCurves(List<Curve> curves)
        {
            var kept = new List<Curve>();
            foreach (var curve in curves)
            {
                var start = curve.GetEndPoint(0);
                var end = curve.GetEndPoint(1);
                var mid = curve.Evaluate(0.5, true);
                bool duplicate = kept.Any(k =>
                    k.Evaluate(0.5, true).DistanceTo(mid) < 1e-6 &&
                    ((k.GetEndPoint(0).DistanceTo(start) < 1e-6 && k.GetEndPoint(1).DistanceTo(end) < 1e-6) ||
                     (k.GetEndPoint(0).DistanceTo(end) < 1e-6 && k.GetEndPoint(1).DistanceTo(start) < 1e-6)));
                if (!duplicate) kept.Add(curve);
            }
            return kept;
        }

        /// <summary>
        /// The no-top-face test: a solid without a top face of its own whose centre lies under a
        /// top face of another solid (not over a hole in it) is recessed and hidden.
        /// faceIndex is the index of that face, or -1.
        /// </summary>
        public static bool DiagnoseRecessedNoTopFace(SolidOutlineGroup group, List<CandidateFace> candidateFaces, double tolerance, out int faceIndex, out string message)
        {
            faceIndex = -1;
            if (candidateFaces.Any(f => f.SolidIndex == group.SolidIndex))
            {
                message = "solid has a top face of its own";
                return false;
            }
            if (!group.HasBbox)
            {
                message = "no top face and no bbox; kept";
                return false;
            }
            var centre = new XYZ((group.SolidBboxMinX + group.SolidBboxMaxX) / 2, (group.SolidBboxMinY + group.SolidBboxMaxY) / 2, 0);
            for (int i = 0; i < candidateFaces.Count; i++)
            {
                var face = candidateFaces[i];
                if (face.Z >= group.SolidBboxMaxZ - tolerance && FaceContains(face, centre, -tolerance))
                {
                    faceIndex = i;
                    message = $"no top face; centre lies under face #{i} (SolidIndex={face.SolidIndex}, Z={RevitHelper.FeetToMm(face.Z)} mm)";
                    return true;
                }
            }
            message = "no top face, but nothing above its centre; kept";
            return false;
        }

        /// <summary>
        /// The cover test: the outline is hidden when one top face, of its own solid or of one
        /// reaching at least its height, holds every end and midpoint of its curves.
        /// faceIndex is the index of that face, or -1.
        /// </summary>
        public static bool DiagnoseGroupCover(SolidOutlineGroup group, List<CandidateFace> candidateFaces, double tolerance, out int faceIndex, out string message)
        {
            faceIndex = -1;
            var points = group.Curves
                .SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1), c.Evaluate(0.5, true) })
                .ToList();
            if (points.Count == 0)
            {
                message = "no outline curves";
                return false;
            }
            for (int i = 0; i < candidateFaces.Count; i++)
            {
                var face = candidateFaces[i];
                bool above = face.SolidIndex == group.SolidIndex || (group.HasBbox && face.Z >= group.SolidBboxMaxZ - tolerance);
                if (above && points.All(p => FaceContains(face, p, tolerance)))
                {
                    faceIndex = i;
                    message = $"covered by face #{i} (SolidIndex={face.SolidIndex}, Z={RevitHelper.FeetToMm(face.Z)} mm)";
                    return true;
                }
            }
            message = "no single top face covers the outline";
            return false;
        }

        private static void WalkGeometry(GeometryObject geomObj, Action<GeometryObject> visit)
        {
            if (geomObj is GeometryInstance geomInst)
            {
                var instGeom = geomInst.GetInstanceGeometry();
                if (instGeom != null)
                {
                    foreach (var nested in instGeom) WalkGeometry(nested, visit);
                }
            }
            else if (geomObj is GeometryElement geomElem)
            {
                foreach (var nested in geomElem) WalkGeometry(nested, visit);
            }
            else if (geomObj != null)
            {
                visit(geomObj);
            }
        }

        /// <summary>
        /// The subcategory the object is drawn in, or null when it is in the category itself.
        /// </summary>
        private static string SubcategoryName(GeometryObject geomObj, Document doc)
        {
            if (geomObj.GraphicsStyleId == null || geomObj.GraphicsStyleId == ElementId.InvalidElementId) return null;
            var category = (doc.GetElement(geomObj.GraphicsStyleId) as GraphicsStyle)?.GraphicsStyleCategory;
            return category?.Parent != null ? category.Name : null;
        }

        /// <summary>
        /// Curves as they are, polylines as lines, solids as the edges of their top faces.
        /// </summary>
        private static void AddCurves(GeometryObject geomObj, List<Curve> curves)
        {
            if (geomObj is Curve curve)
            {
                curves.Add(curve);
            }
            else if (geomObj is PolyLine polyLine)
            {
                var coords = polyLine.GetCoordinates();
                for (int i = 0; i + 1 < coords.Count; i++)
                {
                    if (coords[i].DistanceTo(coords[i + 1]) >= ShortCurveLength) curves.Add(Line.CreateBound(coords[i], coords[i + 1]));
                }
            }
            else if (geomObj is Solid solid)
            {
                foreach (Face face in solid.Faces)
                {
                    if (face is PlanarFace planar && planar.FaceNormal.Z > HorizontalNormalZ)
                    {
                        curves.AddRange(EdgeLoopsOf(face).SelectMany(loop => loop));
                    }
                }
            }
        }

        private static List<List<Curve>> EdgeLoopsOf(Face face)
        {
            var loops = new List<List<Curve>>();
            foreach (CurveLoop curveLoop in face.GetEdgesAsCurveLoops())
            {
                var loop = new List<Curve>();
                foreach (Curve curve in curveLoop) loop.Add(curve);
                loops.Add(loop);
            }
            return loops;
        }

        private static void CollectSolid(Solid solid, List<CandidateFace> candidateFaces, List<SolidOutlineGroup> outlineGroups, int solidIndex)
        {
            var outline = new List<Curve>();
            foreach (Face face in solid.Faces)
            {
                var loops = EdgeLoopsOf(face);
                if (face is PlanarFace planar && Math.Abs(planar.FaceNormal.Z) > HorizontalNormalZ)
                {
                    if (planar.FaceNormal.Z < 0) continue;
                    var rings = loops
                        .Select(loop => loop.SelectMany(c => c.Tessellate().Skip(1)).ToList())
                        .Where(r => r.Count >= 3)
                        .OrderByDescending(r => Math.Abs(PolygonSignedArea2D(r)))
                        .ToList();
                    if (rings.Count == 0) continue;
                    candidateFaces.Add(new CandidateFace
                    {
                        SolidIndex = solidIndex,
                        Z = planar.Origin.Z,
                        MinX = rings[0].Min(p => p.X),
                        MaxX = rings[0].Max(p => p.X),
                        MinY = rings[0].Min(p => p.Y),
                        MaxY = rings[0].Max(p => p.Y),
                        EdgeLoops = loops,
                        Rings = rings
                    });
                }
                else if (outlineGroups != null)
                {
                    foreach (var loop in loops) outline.AddRange(ProjectCurvesToXY(loop));
                }
            }
            if (outlineGroups == null || outline.Count == 0) return;

            var group = new SolidOutlineGroup { SolidIndex = solidIndex, Curves = outline };
            var bbox = solid.GetBoundingBox();
            if (bbox != null)
            {
                var corners = new[] { bbox.Min.X, bbox.Max.X }
                    .SelectMany(x => new[] { bbox.Min.Y, bbox.Max.Y }.SelectMany(y => new[] { bbox.Min.Z, bbox.Max.Z }
                        .Select(z => bbox.Transform.OfPoint(new XYZ(x, y, z)))))
                    .ToList();
                group.HasBbox = true;
                group.SolidBboxMinX = corners.Min(p => p.X);
                group.SolidBboxMaxX = corners.Max(p => p.X);
                group.SolidBboxMinY = corners.Min(p => p.Y);
                group.SolidBboxMaxY = corners.Max(p => p.Y);
                group.SolidBboxMinZ = corners.Min(p => p.Z);
                group.SolidBboxMaxZ = corners.Max(p => p.Z);
            }
            outlineGroups.Add(group);
        }

        /// <summary>
        /// Whether the face holds p in XY: inside its outer ring and not inside a hole. A positive
        /// tolerance also counts points that near the outer ring (or inside a hole but that near its
        /// edge); a negative one asks for points that far inside.
        /// </summary>
        private static bool FaceContains(CandidateFace face, XYZ p, double tolerance)
        {
            if (p.X < face.MinX - Math.Abs(tolerance) || p.X > face.MaxX + Math.Abs(tolerance) ||
                p.Y < face.MinY - Math.Abs(tolerance) || p.Y > face.MaxY + Math.Abs(tolerance)) return false;
            if (!InsideRing(face.Rings[0], p, tolerance)) return false;
            for (int i = 1; i < face.Rings.Count; i++)
            {
                if (InsideRing(face.Rings[i], p, -tolerance)) return false;
            }
            return true;
        }

        private static bool InsideRing(List<XYZ> ring, XYZ p, double tolerance)
        {
            double distance = double.MaxValue;
            for (int i = 0; i < ring.Count; i++)
            {
                distance = Math.Min(distance, DistanceToSegment2D(p, ring[i], ring[(i + 1) % ring.Count]));
            }
            if (distance <= Math.Abs(tolerance)) return tolerance > 0;
            return IsPointInPolygon2D(p, ring);
        }

        /// <summary>
        /// Removes from each curve the parts lying inside any of the faces (in XY). Curves that
        /// stay whole are kept as they are; cut ones become lines.
        /// </summary>
        private static List<Curve> ClipCurvesOutsideFaces(IEnumerable<Curve> curves, List<CandidateFace> faces)
        {
            var result = new List<Curve>();
            foreach (var curve in curves)
            {
                if (faces.Count == 0)
                {
                    result.Add(curve);
                    continue;
                }
                var visible = new List<(XYZ a, XYZ b)>();
                bool whole = true;
                foreach (var (a, b) in CurveToLineSegments(curve))
                {
                    var cuts = new List<double> { 0, 1 };
                    foreach (var face in faces)
                    {
                        foreach (var ring in face.Rings)
                        {
                            for (int i = 0; i < ring.Count; i++)
                            {
                                double? t = SegmentCrossing2D(a, b, ring[i], ring[(i + 1) % ring.Count]);
                                if (t.HasValue) cuts.Add(t.Value);
                            }
                        }
                    }
                    cuts.Sort();
                    for (int k = 0; k + 1 < cuts.Count; k++)
                    {
                        if (cuts[k + 1] - cuts[k] < 1e-9) continue;
                        var from = a + (b - a) * cuts[k];
                        var to = a + (b - a) * cuts[k + 1];
                        if (faces.Any(f => FaceContains(f, (from + to) / 2, -OcclusionTolerance)))
                        {
                            whole = false;
                        }
                        else if (visible.Count > 0 && visible[visible.Count - 1].b.IsAlmostEqualTo(from))
                        {
                            visible[visible.Count - 1] = (visible[visible.Count - 1].a, to);
                        }
                        else
                        {
                            visible.Add((from, to));
                        }
                    }
                }
                if (whole)
                {
                    result.Add(curve);
                    continue;
                }
                foreach (var (a, b) in visible)
                {
                    if (a.DistanceTo(b) >= ShortCurveLength) result.Add(Line.CreateBound(a, b));
                }
            }
            return result;
        }

        /// <summary>
        /// Where segment ab crosses segment cd in XY, as a parameter along ab; null when they
        /// don't cross or are parallel.
        /// </summary>
        private static double? SegmentCrossing2D(XYZ a, XYZ b, XYZ c, XYZ d)
        {
            double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
            double denominator = rx * sy - ry * sx;
            if (Math.Abs(denominator) < 1e-12) return null;
            double t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / denominator;
            double u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / denominator;
            return t > 0 && t < 1 && u >= 0 && u <= 1 ? t : (double?)null;
        }

        private static bool Near2D(XYZ a, XYZ b)
        {
            return Math.Sqrt(DistSq2D(a, b)) <= OcclusionTolerance;
        }
    }
}
