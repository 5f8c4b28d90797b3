// Stand-in for Revit's API (RevitAPI): rooms, areas, room tags and their boundaries, found from the walls and separation lines around them.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Rooms and areas here work out their own boundary: the bounding lines on the level are split
    /// where they cross, dead ends are dropped, the faces between them are traced, and the smallest
    /// face around the element's point becomes its single loop, which is then placed on the centre
    /// lines or moved inward by half the wall width. Area, perimeter, the point-in-room test, the
    /// closed shell and the fallback bounding box all come from that one loop.
    /// </summary>
    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }

    /// <summary>One piece of a boundary loop and the element that bounds it there.</summary>
    public class BoundarySegment
    {
        private readonly Curve curve;

        internal BoundarySegment(Curve curve, ElementId elementId)
        {
            this.curve = curve;
            ElementId = elementId;
        }

        public ElementId ElementId { get; }
        public Curve GetCurve() => curve;
    }

    /// <summary>A room or area: a point on a level whose boundary is the smallest loop of bounding lines around it.</summary>
    public class SpatialElement : Element
    {
        internal SpatialElement(Document document, Level level, UV point) : base(document)
        {
            LevelId = level.Id;
            Location = new LocationPoint(new XYZ(point.U, point.V, level.Elevation));
            AddParameter(BuiltInParameter.ROOM_NAME, "");
            AddParameter(BuiltInParameter.ROOM_NUMBER, "");
            AddParameter(BuiltInParameter.ROOM_AREA, null, true, () => Area);
            AddParameter(BuiltInParameter.ROOM_PERIMETER, null, true, () => Perimeter);
            AddParameter(BuiltInParameter.ROOM_LEVEL_ID, null, true, () => LevelId);
        }

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME).AsString();
            set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value)));
        }

        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString();
            set => get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(value);
        }

        public Level Level => Document.GetElement(LevelId) as Level;

        /// <summary>The area inside the boundary at the wall finish faces, in square feet; 0 when not enclosed.</summary>
        public double Area => Math.Abs(Boundaries.LoopArea(Loop(SpatialElementBoundaryLocation.Finish)));

        public double Perimeter => Loop(SpatialElementBoundaryLocation.Finish).Sum(s => s.GetCurve().Length);

        internal XYZ Point => (Location as LocationPoint).Point;

        internal virtual IEnumerable<(Curve curve, ElementId id, double halfWidth)> BoundingCurves() => Enumerable.Empty<(Curve, ElementId, double)>();

        internal virtual string BoundaryKey => "";

        internal List<BoundarySegment> Loop(SpatialElementBoundaryLocation location)
        {
            var level = Level;
            if (level == null) return new List<BoundarySegment>();
            var raw = Boundaries.EnclosingLoop(Document, BoundaryKey + "|" + LevelId, BoundingCurves, Point);
            return Boundaries.Place(raw, location, level.Elevation);
        }

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var loop = Loop((options ?? new SpatialElementBoundaryOptions()).SpatialElementBoundaryLocation);
            var result = new List<IList<BoundarySegment>>();
            // At most one loop is returned: the outer boundary and nothing else. Revit also
            // returns inner loops for islands, such as a free-standing column or wall inside the
            // room, after the outer loop.
            if (loop.Count > 0) result.Add(loop);
            return result;
        }

        internal bool IsInside(XYZ point) => Boundaries.Contains(Loop(SpatialElementBoundaryLocation.Finish), point);

        internal override IEnumerable<ElementId> Owners()
        {
            foreach (var o in base.Owners()) yield return o;
            yield return LevelId;
        }

        internal void Post(string description)
        {
            if (Document.openTransaction != null && Area <= 0)
                Document.postedFailures.Add(new FailureMessage(FailureSeverity.Warning, description).SetFailingElement(Id));
        }
    }

    public class AreaScheme : Element
    {
        internal AreaScheme(Document document, bool gross) : base(document)
        {
            IsGrossBuildingArea = gross;
            category = BuiltInCategory.OST_AreaSchemes;
        }

        public bool IsGrossBuildingArea { get; }
    }

    /// <summary>An area of an area scheme, bounded by the area boundary lines of its area plans.</summary>
    public class Area : SpatialElement
    {
        internal Area(Document document, ViewPlan areaView, UV point) : base(document, areaView.GenLevel, point)
        {
            category = BuiltInCategory.OST_Areas;
            AreaSchemeId = areaView.AreaSchemeId;
        }

        internal ElementId AreaSchemeId { get; }

        internal override string BoundaryKey => "area" + AreaSchemeId;

        internal override IEnumerable<(Curve curve, ElementId id, double halfWidth)> BoundingCurves() =>
            Document.All<ModelCurve>().Where(c => c.category == BuiltInCategory.OST_AreaSchemeLines && c.LevelId == LevelId && c.AreaSchemeId == AreaSchemeId)
                .Select(c => (c.GeometryCurve, c.Id, 0.0));
    }

    internal static class Boundaries
    {
        private const double Tol = 1e-4;

        /// <summary>Height above the level at which walls must stand to bound a room.</summary>
        internal const double ComputationHeight = 4.0;

        internal static double LoopArea(IList<BoundarySegment> loop)
        {
            double a = 0;
            foreach (var s in loop)
            {
                var p = s.GetCurve().GetEndPoint(0);
                var q = s.GetCurve().GetEndPoint(1);
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        internal static bool Contains(IList<BoundarySegment> loop, XYZ point)
        {
            bool inside = false;
            foreach (var s in loop)
            {
                var p = s.GetCurve().GetEndPoint(0);
                var q = s.GetCurve().GetEndPoint(1);
                if ((p.Y > point.Y) != (q.Y > point.Y) && point.X < (q.X - p.X) * (point.Y - p.Y) / (q.Y - p.Y) + p.X) inside = !inside;
            }
            return inside;
        }

        private struct Seg
        {
            public double X1, Y1, X2, Y2, Half;
            public ElementId Id;
        }

        private class Face
        {
            public List<Seg> Edges;
            public double Area;
        }

        /// <summary>
        /// The smallest counter-clockwise loop of the bounding lines (split where they cross, dead ends dropped) that encloses the point.
        /// Each edge keeps the element it came from and half that element's width.
        /// </summary>
        internal static List<(double x1, double y1, double x2, double y2, ElementId id, double half)> EnclosingLoop(
            Document document, string key, Func<IEnumerable<(Curve curve, ElementId id, double halfWidth)>> source, XYZ point)
        {
            var faces = document.Derived(key, () => FacesOf(source()));
            Face best = null;
            foreach (var f in faces)
                if (f.Area > 1e-9 && (best == null || f.Area < best.Area) && Inside(f.Edges, point.X, point.Y)) best = f;
            return best == null ? new List<(double, double, double, double, ElementId, double)>() : Merge(best.Edges);
        }

        private static bool Inside(List<Seg> edges, double x, double y)
        {
            bool inside = false;
            foreach (var s in edges)
                if ((s.Y1 > y) != (s.Y2 > y) && x < (s.X2 - s.X1) * (y - s.Y1) / (s.Y2 - s.Y1) + s.X1) inside = !inside;
            return inside;
        }

        private static List<Face> FacesOf(IEnumerable<(Curve curve, ElementId id, double halfWidth)> curves)
        {
            var segs = new List<Seg>();
            foreach (var (curve, id, half) in curves)
            {
                if (curve == null) continue;
                var pts = curve.Tessellate();
                for (int i = 0; i + 1 < pts.Count; i++)
                    if (Math.Abs(pts[i].X - pts[i + 1].X) > Tol || Math.Abs(pts[i].Y - pts[i + 1].Y) > Tol)
                        segs.Add(new Seg { X1 = pts[i].X, Y1 = pts[i].Y, X2 = pts[i + 1].X, Y2 = pts[i + 1].Y, Id = id, Half = half });
            }

            // split every segment where another one meets it
            var cuts = segs.Select(_ => new List<double> { 0, 1 }).ToList();
            for (int i = 0; i < segs.Count; i++)
                for (int j = i + 1; j < segs.Count; j++)
                    Cross(segs[i], segs[j], cuts[i], cuts[j]);

            var vertices = new List<(double x, double y)>();
            int VertexOf(double x, double y)
            {
                for (int k = 0; k < vertices.Count; k++)
                    if (Math.Abs(vertices[k].x - x) < 1e-3 && Math.Abs(vertices[k].y - y) < 1e-3) return k;
                vertices.Add((x, y));
                return vertices.Count - 1;
            }

            var edges = new Dictionary<(int, int), Seg>();
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                var ts = cuts[i].Distinct().OrderBy(t => t).ToList();
                for (int k = 0; k + 1 < ts.Count; k++)
                {
                    double ax = s.X1 + (s.X2 - s.X1) * ts[k], ay = s.Y1 + (s.Y2 - s.Y1) * ts[k];
                    double bx = s.X1 + (s.X2 - s.X1) * ts[k + 1], by = s.Y1 + (s.Y2 - s.Y1) * ts[k + 1];
                    int a = VertexOf(ax, ay), b = VertexOf(bx, by);
                    if (a == b || edges.ContainsKey((a, b))) continue;
                    edges[(a, b)] = new Seg { X1 = vertices[a].x, Y1 = vertices[a].y, X2 = vertices[b].x, Y2 = vertices[b].y, Id = s.Id, Half = s.Half };
                    edges[(b, a)] = new Seg { X1 = vertices[b].x, Y1 = vertices[b].y, X2 = vertices[a].x, Y2 = vertices[a].y, Id = s.Id, Half = s.Half };
                }
            }

            // drop dead ends
            bool pruned = true;
            while (pruned)
            {
                pruned = false;
                var degree = new Dictionary<int, int>();
                foreach (var e in edges.Keys) degree[e.Item1] = degree.TryGetValue(e.Item1, out var d) ? d + 1 : 1;
                foreach (var e in edges.Keys.ToList())
                    if (degree[e.Item1] == 1 || degree[e.Item2] == 1) { edges.Remove(e); pruned = true; }
            }

            var outgoing = edges.Keys.GroupBy(e => e.Item1).ToDictionary(g => g.Key, g => g.Select(e => e.Item2)
                .OrderBy(b => Math.Atan2(vertices[b].y - vertices[g.Key].y, vertices[b].x - vertices[g.Key].x)).ToList());

            var faces = new List<Face>();
            var used = new HashSet<(int, int)>();
            foreach (var start in edges.Keys)
            {
                if (used.Contains(start)) continue;
                var loop = new List<Seg>();
                var e = start;
                while (used.Add(e))
                {
                    loop.Add(edges[e]);
                    // at the end vertex, turn to the edge just clockwise of the way back: the face stays on the left
                    var around = outgoing[e.Item2];
                    int back = around.IndexOf(e.Item1);
                    var next = around[(back - 1 + around.Count) % around.Count];
                    e = (e.Item2, next);
                }
                double area = loop.Sum(s => s.X1 * s.Y2 - s.X2 * s.Y1) / 2;
                faces.Add(new Face { Edges = loop, Area = area });
            }
            return faces;
        }

        private static void Cross(Seg a, Seg b, List<double> ta, List<double> tb)
        {
            double rx = a.X2 - a.X1, ry = a.Y2 - a.Y1, sx = b.X2 - b.X1, sy = b.Y2 - b.Y1;
            double den = rx * sy - ry * sx;
            double qpx = b.X1 - a.X1, qpy = b.Y1 - a.Y1;
            double la = Math.Sqrt(rx * rx + ry * ry), lb = Math.Sqrt(sx * sx + sy * sy);
            if (Math.Abs(den) < 1e-12 * la * lb)
            {
                // collinear overlap: each segment is cut at the other's end points
                if (Math.Abs(qpx * ry - qpy * rx) > 1e-6 * la) return;
                foreach (var (x, y) in new[] { (b.X1, b.Y1), (b.X2, b.Y2) })
                {
                    double t = ((x - a.X1) * rx + (y - a.Y1) * ry) / (la * la);
                    if (t > 0 && t < 1) ta.Add(t);
                }
                foreach (var (x, y) in new[] { (a.X1, a.Y1), (a.X2, a.Y2) })
                {
                    double t = ((x - b.X1) * sx + (y - b.Y1) * sy) / (lb * lb);
                    if (t > 0 && t < 1) tb.Add(t);
                }
                return;
            }
            double t1 = (qpx * sy - qpy * sx) / den;
            double t2 = (qpx * ry - qpy * rx) / den;
            double ea = 1e-3 / la, eb = 1e-3 / lb;
            if (t1 < -ea || t1 > 1 + ea || t2 < -eb || t2 > 1 + eb) return;
            ta.Add(Math.Min(1, Math.Max(0, t1)));
            tb.Add(Math.Min(1, Math.Max(0, t2)));
        }

        /// <summary>Joins consecutive collinear edges that come from the same element.</summary>
        private static List<(double x1, double y1, double x2, double y2, ElementId id, double half)> Merge(List<Seg> edges)
        {
            // whether a piece of element id running along (dx, dy) goes on straight from a
            bool GoesOn((double x1, double y1, double x2, double y2, ElementId id, double half) a, ElementId id, double dx, double dy) =>
                a.id == id && Math.Abs((a.x2 - a.x1) * dy - (a.y2 - a.y1) * dx) < 1e-9 * (1 + Math.Abs(a.x2 - a.x1) + Math.Abs(a.y2 - a.y1));

            var result = new List<(double x1, double y1, double x2, double y2, ElementId id, double half)>();
            foreach (var s in edges)
            {
                if (result.Count > 0)
                {
                    var last = result[result.Count - 1];
                    if (GoesOn(last, s.Id, s.X2 - s.X1, s.Y2 - s.Y1))
                    {
                        result[result.Count - 1] = (last.x1, last.y1, s.X2, s.Y2, s.Id, s.Half);
                        continue;
                    }
                }
                result.Add((s.X1, s.Y1, s.X2, s.Y2, s.Id, s.Half));
            }
            if (result.Count > 2)
            {
                var first = result[0];
                var last = result[result.Count - 1];
                if (GoesOn(last, first.id, first.x2 - first.x1, first.y2 - first.y1))
                {
                    result[0] = (last.x1, last.y1, first.x2, first.y2, first.id, first.half);
                    result.RemoveAt(result.Count - 1);
                }
            }
            return result;
        }

        /// <summary>Turns a loop into boundary segments at the level: on the centre lines, or moved inward by half the bounding wall's width.</summary>
        internal static List<BoundarySegment> Place(List<(double x1, double y1, double x2, double y2, ElementId id, double half)> loop, SpatialElementBoundaryLocation location, double z)
        {
            var result = new List<BoundarySegment>();
            int n = loop.Count;
            if (n < 3) return result;
            // Only two placements are produced here: Finish and CoreBoundary both offset by half
            // the full wall width, while Center and CoreCenter both stay on the wall centre line.
            // Revit places CoreBoundary on the faces of the wall's core layers and CoreCenter on
            // the core's centre, so those differ from Finish and Center for walls with finish
            // layers.
            bool atFinish = location == SpatialElementBoundaryLocation.Finish || location == SpatialElementBoundaryLocation.CoreBoundary;
            var lines = loop.Select(s =>
            {
                double dx = s.x2 - s.x1, dy = s.y2 - s.y1, len = Math.Sqrt(dx * dx + dy * dy);
                double off = atFinish ? s.half : 0;
                double nx = -dy / len * off, ny = dx / len * off;
                return (x1: s.x1 + nx, y1: s.y1 + ny, x2: s.x2 + nx, y2: s.y2 + ny);
            }).ToList();
            var corners = new List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                var a = lines[(i - 1 + n) % n];
                var b = lines[i];
                double rx = a.x2 - a.x1, ry = a.y2 - a.y1, sx = b.x2 - b.x1, sy = b.y2 - b.y1;
                double den = rx * sy - ry * sx;
                if (Math.Abs(den) < 1e-12) corners.Add(new XYZ(b.x1, b.y1, z));
                else
                {
                    double t = ((b.x1 - a.x1) * sy - (b.y1 - a.y1) * sx) / den;
                    corners.Add(new XYZ(a.x1 + rx * t, a.y1 + ry * t, z));
                }
            }
            for (int i = 0; i < n; i++)
            {
                var p = corners[i];
                var q = corners[(i + 1) % n];
                if (p.DistanceTo(q) < Tol) continue;
                result.Add(new BoundarySegment(Line.CreateBound(p, q), loop[i].id));
            }
            return result;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room: bounded by the walls (standing through the level's computation height) and room separation lines on its level.</summary>
    public class Room : SpatialElement
    {
        internal Room(Document document, Level level, UV point) : base(document, level, point)
        {
            category = BuiltInCategory.OST_Rooms;
            AddParameter(BuiltInParameter.ROOM_UPPER_OFFSET, 8.0);
            AddParameter(BuiltInParameter.ROOM_HEIGHT, null, true, () => UnboundedHeight);
            AddParameter(BuiltInParameter.ROOM_VOLUME, null, true, () => Volume);
            UpperLimitId = level.Id;
        }

        internal ElementId UpperLimitId { get; set; }

        /// <summary>From the level up to the upper limit level plus the limit offset.</summary>
        public double UnboundedHeight =>
            ((Document.GetElement(UpperLimitId) as Level)?.Elevation ?? Level?.Elevation ?? 0) + ParamDouble(BuiltInParameter.ROOM_UPPER_OFFSET) - (Level?.Elevation ?? 0);

        /// <summary>
        /// The volume is always Area times UnboundedHeight here, whatever the document's area and
        /// volume settings. Revit reports room volumes only when volume computation is turned on
        /// and otherwise gives 0. Revit also shapes the volume by bounding floors, ceilings and
        /// roofs.
        /// </summary>
        public double Volume => Area * UnboundedHeight;

        /// <summary>
        /// Only the plan position is tested: Z is ignored, so a point far above or below the room
        /// still counts as inside. Revit's IsPointInRoom checks the point against the room's
        /// volume, so height matters there.
        /// </summary>
        public bool IsPointInRoom(XYZ point) => IsInside(point);

        /// <summary>The room's volume: its boundary at the finish faces extruded by its height.</summary>
        public GeometryElement ClosedShell
        {
            get
            {
                var loop = Loop(SpatialElementBoundaryLocation.Finish);
                if (loop.Count < 3 || UnboundedHeight <= 0) return StandInGeometry.Empty();
                var curveLoop = CurveLoop.Create(loop.Select(s => s.GetCurve()).ToList());
                var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { curveLoop }, XYZ.BasisZ, UnboundedHeight);
                return StandInGeometry.Of(this, solid, ElementId.InvalidElementId);
            }
        }

        internal override IEnumerable<(Curve curve, ElementId id, double halfWidth)> BoundingCurves()
        {
            var level = Level;
            // The computation height is a fixed 4 feet above the level here. In Revit, each level
            // carries its own computation height setting.
            double plane = level.Elevation + Boundaries.ComputationHeight;
            // Only walls and room separation lines bound rooms here. Every wall whose height range
            // crosses the computation plane counts, on any level, whatever its Room Bounding
            // setting. Revit honours that per-wall setting and also lets other room-bounding
            // elements, such as columns, take part.
            foreach (var wall in Document.All<Wall>())
            {
                double bottom = wall.BaseElevation, top = bottom + wall.Height;
                if (bottom <= plane + 1e-9 && top >= plane - 1e-9)
                    yield return ((wall.Location as LocationCurve).Curve, wall.Id, wall.Width / 2);
            }
            foreach (var line in Document.All<ModelCurve>())
                if (line.category == BuiltInCategory.OST_RoomSeparationLines && line.LevelId == LevelId)
                    yield return (line.GeometryCurve, line.Id, 0.0);
        }

        internal override BoundingBoxXYZ FallbackBoundingBox()
        {
            var loop = Loop(SpatialElementBoundaryLocation.Finish);
            if (loop.Count == 0) return null;
            var pts = loop.Select(s => s.GetCurve().GetEndPoint(0)).ToList();
            double z = Level?.Elevation ?? 0;
            return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), z), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), z + UnboundedHeight) };
        }

        internal override Element CopyInto(Document target, Transform transform)
        {
            var p = Point;
            var level = Level;
            if (transform != null)
            {
                // The copy stands on the level at or below its new height, as a room copied up a story.
                p = transform.OfPoint(p);
                level = target.All<Level>().Where(l => l.Elevation <= p.Z + 1e-6).OrderByDescending(l => l.Elevation).FirstOrDefault() ?? level;
            }
            var copy = new Room(target, level, new UV(p.X, p.Y)) { UpperLimitId = UpperLimitId == LevelId ? level.Id : UpperLimitId };
            CopyCommonTo(copy);
            copy.LevelId = level.Id;
            copy.Number = NextNumber(target);
            return copy;
        }

        internal static string NextNumber(Document document)
        {
            int max = 0;
            foreach (var r in document.All<Room>())
                if (int.TryParse(r.Number, out var n) && n > max) max = n;
            return (max + 1).ToString();
        }
    }

    /// <summary>A tag showing a room in a view.</summary>
    public class RoomTag : Element
    {
        private ElementId roomId;

        internal RoomTag(Document document, Room room, UV point, View view, ElementId typeId) : base(document)
        {
            category = BuiltInCategory.OST_RoomTags;
            roomId = room.Id;
            OwnerViewId = view.Id;
            LevelId = room.LevelId;
            Location = new LocationPoint(new XYZ(point.U, point.V, room.Level?.Elevation ?? 0));
            SetTypeId(typeId);
        }

        public Room Room => Document.GetElement(roomId) as Room;

        public XYZ TagHeadPosition => (Location as LocationPoint).Point;

        internal override IEnumerable<ElementId> Owners()
        {
            foreach (var o in base.Owners()) yield return o;
            yield return roomId;
        }

        internal override Element CopyInto(Document target, Transform transform)
        {
            var p = TagHeadPosition;
            if (transform != null) p = transform.OfPoint(p);
            var copy = new RoomTag(target, Room, new UV(p.X, p.Y), target.GetElement(OwnerViewId) as View, GetTypeId());
            CopyCommonTo(copy);
            return copy;
        }

        internal override void Remap(IDictionary<ElementId, ElementId> copied)
        {
            if (copied.TryGetValue(roomId, out var r)) roomId = r;
        }
    }
}
