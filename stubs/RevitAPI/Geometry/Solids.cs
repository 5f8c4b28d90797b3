// Stand-in for Revit's API (RevitAPI): geometry objects (GeometryObject, GeometryElement,
// GeometryInstance, Solid, Face, PlanarFace, Edge, Mesh) and the Options that ask for them.
// Solids are bounded by planar polygon faces (curved profiles are tessellated), so their volume,
// area, triangulation and edges are computed exactly from those faces.
//
// For the element stand-ins, which build their own geometry: `new GeometryElement(objects)`,
// `new GeometryInstance(symbolGeometry, transform)`, and the settable `GeometryObject.GraphicsStyleId`,
// `GeometryObject.IsElementGeometry`, `Face.MaterialElementId` and `Mesh.MaterialElementId` are public
// for them (solids come from GeometryCreationUtilities, meshes from TessellatedShapeBuilder).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>What get_Geometry returns, and for which view.</summary>
    public class Options
    {
        public View View { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public bool ComputeReferences { get; set; }
    }

    /// <summary>Any piece of geometry.</summary>
    public abstract class GeometryObject : IDisposable
    {
        /// <summary>The graphics style (subcategory) the geometry is drawn with. Settable for the element stand-ins.</summary>
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>True for geometry an element handed out. Settable for the element stand-ins.</summary>
        public bool IsElementGeometry { get; set; }

        internal abstract GeometryObject TransformedBy(Transform transform);

        /// <summary>Points that bound the object (for boxes).</summary>
        internal abstract IEnumerable<XYZ> Extent();

        internal T CopyStyleTo<T>(T target) where T : GeometryObject
        {
            target.GraphicsStyleId = GraphicsStyleId;
            target.IsElementGeometry = IsElementGeometry;
            return target;
        }

        public void Dispose() { }
    }

    /// <summary>A collection of geometry objects, as an element hands it out.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        /// <summary>Stand-in factory: the element stand-ins build their geometry with it.</summary>
        public GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects?.Where(o => o != null).ToList() ?? new List<GeometryObject>();
        }

        /// <summary>The axis-aligned box of everything inside, or null when empty.</summary>
        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Around(Extent());

        public GeometryElement GetTransformed(Transform transform) => (GeometryElement)TransformedBy(transform);

        internal override GeometryObject TransformedBy(Transform transform) =>
            CopyStyleTo(new GeometryElement(objects.Select(o => o.TransformedBy(transform))));

        internal override IEnumerable<XYZ> Extent() => objects.SelectMany(o => o.Extent());

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A type's geometry placed by a transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbolGeometry;
        private readonly Transform transform;

        /// <summary>Stand-in factory: the element stand-ins build family and import geometry with it.</summary>
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            this.symbolGeometry = symbolGeometry ?? new GeometryElement(null);
            this.transform = new Transform(transform ?? Transform.Identity);
        }

        public Transform Transform => new Transform(transform);

        public GeometryElement GetSymbolGeometry() => symbolGeometry;

        public GeometryElement GetInstanceGeometry() => symbolGeometry.GetTransformed(transform);

        internal override GeometryObject TransformedBy(Transform transform) =>
            CopyStyleTo(new GeometryInstance(symbolGeometry, transform.Multiply(this.transform)));

        internal override IEnumerable<XYZ> Extent() => GetInstanceGeometry().Extent();
    }

    /// <summary>A closed volume bounded by planar faces with outward normals.</summary>
    public class Solid : GeometryObject
    {
        private readonly List<Face> faces;
        private List<XYZ[]> triangles;
        private readonly double? volume;

        /// <summary>A solid of fresh faces; edges the faces share (run in opposite directions) become one edge.</summary>
        internal Solid(IEnumerable<Face> faces, double? volume = null)
        {
            this.faces = faces.ToList();
            this.volume = volume;
            string Key(XYZ a, XYZ b) => $"{Math.Round(a.X * 1e6)},{Math.Round(a.Y * 1e6)},{Math.Round(a.Z * 1e6)}>{Math.Round(b.X * 1e6)},{Math.Round(b.Y * 1e6)},{Math.Round(b.Z * 1e6)}";
            var open = new Dictionary<string, Edge>();
            foreach (var f in this.faces)
                foreach (var loop in f.loops)
                    for (int i = 0; i < loop.Count; i++)
                    {
                        var e = loop[i];
                        if (open.TryGetValue(Key(e.end, e.start), out var twin) && twin.face1 == null && twin.face0 != f)
                        {
                            twin.face1 = f;
                            loop[i] = twin;
                            open.Remove(Key(e.end, e.start));
                        }
                        else open[Key(e.start, e.end)] = e;
                    }
        }

        internal IList<Face> FaceList => faces;

        public FaceArray Faces
        {
            get
            {
                var array = new FaceArray();
                foreach (var f in faces) array.Append(f);
                return array;
            }
        }

        /// <summary>Exact for planar faces: the sum over faces of (normal . point) times area, over three.</summary>
        public double Volume => volume ?? faces.Sum(f => f.normal.DotProduct(f.origin) * f.Area) / 3;

        public double SurfaceArea => faces.Sum(f => f.Area);

        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Around(Extent()) ?? new BoundingBoxXYZ();

        /// <summary>The parts of the curve inside the solid, in order along the curve.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(curve));
            var pts = curve.Tessellate();
            double t0 = curve.GetEndParameter(0), t1 = curve.GetEndParameter(1);
            // Raw parameters where the curve crosses a face.
            var cuts = new List<double> { t0, t1 };
            for (int i = 0; i + 1 < pts.Count; i++)
                foreach (var tri in Triangles())
                {
                    var hit = SegmentHitsTriangle(pts[i], pts[i + 1], tri);
                    if (hit != null) cuts.Add(curve.Project(hit).Parameter);
                }
            cuts = cuts.Where(c => c >= t0 && c <= t1).OrderBy(c => c).ToList();
            var ranges = new List<(double a, double b)>();
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                double a = cuts[i], b = cuts[i + 1];
                if (b - a < 1e-9) continue;
                if (!Contains(curve.Evaluate((a + b) / 2, false))) continue;
                if (ranges.Count > 0 && Math.Abs(ranges[ranges.Count - 1].b - a) < 1e-9) ranges[ranges.Count - 1] = (ranges[ranges.Count - 1].a, b);
                else ranges.Add((a, b));
            }
            return new SolidCurveIntersection(curve, ranges);
        }

        /// <summary>For boolean results, whose faces overlap: the inside test of the operands.</summary>
        internal Func<XYZ, bool> membership;

        /// <summary>Whether the point lies inside, by the parity of face crossings of a ray.</summary>
        internal bool Contains(XYZ point)
        {
            if (membership != null) return membership(point);
            var dir = new XYZ(0.5773, 0.2113, 0.7887).Normalize();
            var far = point + dir * 1e7;
            int hits = 0;
            foreach (var tri in Triangles())
                if (SegmentHitsTriangle(point, far, tri) != null) hits++;
            return hits % 2 == 1;
        }

        internal List<XYZ[]> Triangles()
        {
            if (triangles == null)
            {
                triangles = new List<XYZ[]>();
                foreach (var f in faces) triangles.AddRange(f.Triangles());
            }
            return triangles;
        }

        /// <summary>Where segment p-q crosses triangle t, or null.</summary>
        internal static XYZ SegmentHitsTriangle(XYZ p, XYZ q, XYZ[] t)
        {
            var d = q - p;
            var e1 = t[1] - t[0]; var e2 = t[2] - t[0];
            var h = d.CrossProduct(e2);
            double a = e1.DotProduct(h);
            if (Math.Abs(a) < 1e-14) return null;
            double f = 1 / a;
            var s = p - t[0];
            double u = f * s.DotProduct(h);
            if (u < 0 || u > 1) return null;
            var qq = s.CrossProduct(e1);
            double v = f * d.DotProduct(qq);
            if (v < 0 || u + v > 1) return null;
            double k = f * e2.DotProduct(qq);
            return k >= 0 && k <= 1 ? p + d * k : null;
        }

        internal override GeometryObject TransformedBy(Transform transform) =>
            CopyStyleTo(new Solid(faces.Select(f => f.TransformedFace(transform)), volume.HasValue ? volume * Math.Abs(transform.Determinant) : null)
            {
                membership = membership == null ? null : (Func<XYZ, bool>)(p => membership(transform.Inverse.OfPoint(p))),
            });

        internal override IEnumerable<XYZ> Extent() => faces.SelectMany(f => f.loops.SelectMany(l => l.Select(e => e.start)));
    }

    /// <summary>A face of a solid: planar, bounded by loops of edges (the first outer, counterclockwise about the normal).</summary>
    public abstract class Face : GeometryObject
    {
        internal XYZ origin, normal, xVec, yVec;
        internal List<List<Edge>> loops = new List<List<Edge>>();

        /// <summary>The face's material. Settable for the element stand-ins.</summary>
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var result = new EdgeArrayArray();
                foreach (var loop in loops)
                {
                    var array = new EdgeArray();
                    foreach (var e in loop) array.Append(e);
                    result.Append(array);
                }
                return result;
            }
        }

        /// <summary>The loops as curve loops, in the face's orientation.</summary>
        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            loops.Select(l => CurveLoop.Create(l.Select(e => e.AsCurveFollowingFace(this)).ToList())).ToList();

        internal List<List<XYZ>> Polygons() => loops.Select(l => l.Select(e => e.StartFor(this)).ToList()).ToList();

        /// <summary>Outer area minus holes.</summary>
        public double Area => Polygons().Sum(p => CurveLoop.Newell(p).DotProduct(normal)) / 2;

        internal UV ToUV(XYZ p) => new UV((p - origin).DotProduct(xVec), (p - origin).DotProduct(yVec));

        internal IEnumerable<XYZ[]> Triangles()
        {
            var m = Triangulate();
            for (int i = 0; i < m.NumTriangles; i++)
                yield return new[] { m.Vertices[m.indices[3 * i]], m.Vertices[m.indices[3 * i + 1]], m.Vertices[m.indices[3 * i + 2]] };
        }

        /// <summary>Triangles covering the face (holes left open).</summary>
        public Mesh Triangulate() => Triangulate(0.5);

        public Mesh Triangulate(double levelOfDetail)
        {
            var polys = Polygons();
            var vertices = polys.SelectMany(p => p).ToList();
            var uv = vertices.Select(ToUV).ToList();
            var indices = Triangulation.EarClip(polys.Select(p => p.Count).ToList(), uv);
            return new Mesh(vertices, indices) { MaterialElementId = MaterialElementId, GraphicsStyleId = GraphicsStyleId };
        }

        internal abstract Face TransformedFace(Transform transform);

        internal override GeometryObject TransformedBy(Transform transform) => CopyStyleTo(TransformedFace(transform));

        internal override IEnumerable<XYZ> Extent() => Polygons().SelectMany(p => p);
    }

    /// <summary>A flat face: Origin and FaceNormal.</summary>
    public class PlanarFace : Face
    {
        /// <summary>A face from point loops (outer first, counterclockwise about the normal; holes clockwise).</summary>
        internal PlanarFace(IList<List<XYZ>> polygons, XYZ normal, ElementId materialId)
        {
            this.normal = normal.Normalize();
            origin = polygons[0][0];
            xVec = (polygons[0][1] - polygons[0][0]).Normalize();
            yVec = this.normal.CrossProduct(xVec);
            MaterialElementId = materialId ?? ElementId.InvalidElementId;
            foreach (var poly in polygons)
            {
                var loop = new List<Edge>();
                for (int i = 0; i < poly.Count; i++)
                    loop.Add(new Edge(poly[i], poly[(i + 1) % poly.Count], this));
                loops.Add(loop);
            }
        }

        public XYZ FaceNormal => normal;
        public XYZ Origin => origin;

        internal override Face TransformedFace(Transform transform)
        {
            var polys = Polygons().Select(p => p.Select(transform.OfPoint).ToList()).ToList();
            // A mirroring transform turns the loops around; reverse them to keep the normal outward.
            if (transform.HasReflection) polys = polys.Select(p => { p.Reverse(); return p; }).ToList();
            var n = CurveLoop.Newell(polys[0]);
            return new PlanarFace(polys, n.GetLength() > 1e-12 ? n : transform.OfVector(normal), MaterialElementId);
        }
    }

    /// <summary>A straight edge between two faces.</summary>
    public class Edge : GeometryObject
    {
        internal readonly XYZ start, end;
        internal Face face0, face1;

        internal Edge(XYZ start, XYZ end, Face face)
        {
            this.start = start; this.end = end; face0 = face;
        }

        internal XYZ StartFor(Face face) => face == face1 ? end : start;

        public Curve AsCurve() => Line.Between(start, end);

        public Curve AsCurveFollowingFace(Face faceForDir) => faceForDir == face1 ? Line.Between(end, start) : AsCurve();

        internal override GeometryObject TransformedBy(Transform transform) =>
            CopyStyleTo(new Edge(transform.OfPoint(start), transform.OfPoint(end), null));

        internal override IEnumerable<XYZ> Extent() { yield return start; yield return end; }
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> items = new List<Edge>();
        public void Append(Edge item) => items.Add(item);
        public IEnumerator<Edge> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> items = new List<EdgeArray>();
        public void Append(EdgeArray item) => items.Add(item);
        public IEnumerator<EdgeArray> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> items = new List<Face>();
        public int Size => items.Count;
        public void Append(Face item) => items.Add(item);
        public IEnumerator<Face> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Triangles over shared vertices.</summary>
    public class Mesh : GeometryObject
    {
        private readonly List<XYZ> vertices;
        internal readonly List<int> indices;

        internal Mesh(IEnumerable<XYZ> vertices, IEnumerable<int> indices)
        {
            this.vertices = vertices.ToList();
            this.indices = indices.ToList();
        }

        /// <summary>The mesh's material. Settable for the element stand-ins.</summary>
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

        public IList<XYZ> Vertices => vertices;

        public int NumTriangles => indices.Count / 3;

        public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, index);

        public Mesh get_Transformed(Transform transform) => (Mesh)TransformedBy(transform);

        internal override GeometryObject TransformedBy(Transform transform)
        {
            var idx = indices.ToList();
            if (transform.HasReflection)
                for (int i = 0; i < idx.Count; i += 3) { var x = idx[i + 1]; idx[i + 1] = idx[i + 2]; idx[i + 2] = x; }
            return CopyStyleTo(new Mesh(vertices.Select(transform.OfPoint), idx) { MaterialElementId = MaterialElementId });
        }

        internal override IEnumerable<XYZ> Extent() => vertices;
    }

    public class MeshTriangle
    {
        private readonly Mesh mesh;
        private readonly int index;

        internal MeshTriangle(Mesh mesh, int index)
        {
            if (index < 0 || index >= mesh.NumTriangles) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index), "no such triangle");
            this.mesh = mesh; this.index = index;
        }

        public uint get_Index(int idx) => (uint)mesh.indices[3 * index + idx];
    }

    /// <summary>Ear clipping of a polygon with holes in plane coordinates.</summary>
    internal static class Triangulation
    {
        /// <summary>
        /// loopSizes: the outer loop (counterclockwise) then the holes (clockwise), their points in
        /// order in uv. Returns vertex index triples.
        /// </summary>
        internal static List<int> EarClip(IList<int> loopSizes, IList<UV> uv)
        {
            var loops = new List<List<int>>();
            int at = 0;
            foreach (var n in loopSizes) { loops.Add(Enumerable.Range(at, n).ToList()); at += n; }
            var ring = loops[0];
            if (SignedArea(ring, uv) < 0) ring.Reverse();
            // Join each hole to the ring by a bridge to a vertex it can see, rightmost holes first.
            foreach (var hole in loops.Skip(1).OrderByDescending(h => h.Max(i => uv[i].U)))
            {
                if (SignedArea(hole, uv) > 0) hole.Reverse();
                int hm = hole.OrderByDescending(i => uv[i].U).First();
                int best = -1; double bestD = double.MaxValue;
                for (int r = 0; r < ring.Count; r++)
                {
                    double d = uv[ring[r]].DistanceTo(uv[hm]);
                    if (d >= bestD || !Sees(uv[hm], uv[ring[r]], ring, loops.Skip(1), uv)) continue;
                    best = r; bestD = d;
                }
                if (best < 0) best = ring.Select((v, r) => r).OrderBy(r => uv[ring[r]].DistanceTo(uv[hm])).First();
                int start = hole.IndexOf(hm);
                var merged = ring.Take(best + 1).ToList();
                for (int k = 0; k <= hole.Count; k++) merged.Add(hole[(start + k) % hole.Count]);
                merged.Add(ring[best]);
                merged.AddRange(ring.Skip(best + 1));
                ring = merged;
            }
            var result = new List<int>();
            var poly = ring.ToList();
            int guard = 0;
            while (poly.Count > 3 && guard++ < 100000)
            {
                bool clipped = false;
                for (int i = 0; i < poly.Count; i++)
                {
                    int a = poly[(i + poly.Count - 1) % poly.Count], b = poly[i], c = poly[(i + 1) % poly.Count];
                    if (Cross(uv[a], uv[b], uv[c]) <= 1e-14) continue;
                    bool blocked = false;
                    foreach (var p in poly)
                    {
                        if (p == a || p == b || p == c) continue;
                        if (uv[p].IsAlmostEqualTo(uv[a]) || uv[p].IsAlmostEqualTo(uv[b]) || uv[p].IsAlmostEqualTo(uv[c])) continue;
                        if (InTriangle(uv[p], uv[a], uv[b], uv[c])) { blocked = true; break; }
                    }
                    if (blocked) continue;
                    result.AddRange(new[] { a, b, c });
                    poly.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped)
                {
                    // Degenerate rest (collinear points): drop the flattest vertex.
                    int flat = Enumerable.Range(0, poly.Count).OrderBy(i => Math.Abs(Cross(uv[poly[(i + poly.Count - 1) % poly.Count]], uv[poly[i]], uv[poly[(i + 1) % poly.Count]]))).First();
                    poly.RemoveAt(flat);
                }
            }
            if (poly.Count == 3 && Cross(uv[poly[0]], uv[poly[1]], uv[poly[2]]) > 1e-14) result.AddRange(poly);
            return result;
        }

        private static double SignedArea(List<int> loop, IList<UV> uv)
        {
            double s = 0;
            for (int i = 0; i < loop.Count; i++) s += uv[loop[i]].CrossProduct(uv[loop[(i + 1) % loop.Count]]);
            return s / 2;
        }

        private static double Cross(UV a, UV b, UV c) => (b - a).CrossProduct(c - b);

        private static bool InTriangle(UV p, UV a, UV b, UV c) =>
            Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

        /// <summary>A bridge p-q is usable when it meets no edge or vertex on its way and runs inside the ring, outside the holes.</summary>
        private static bool Sees(UV p, UV q, List<int> ring, IEnumerable<List<int>> holes, IList<UV> uv)
        {
            var all = new[] { ring }.Concat(holes).ToList();
            double len = p.DistanceTo(q);
            foreach (var loop in all)
            {
                if (CrossesAny(p, q, loop, uv)) return false;
                foreach (var v in loop)
                {
                    var w = uv[v];
                    if (w.IsAlmostEqualTo(p) || w.IsAlmostEqualTo(q)) continue;
                    double t = (w - p).DotProduct(q - p) / (len * len);
                    if (t > 0 && t < 1 && Math.Abs((q - p).CrossProduct(w - p)) / len < 1e-9) return false;
                }
            }
            var mid = (p + q) / 2;
            return Inside(mid, ring, uv) && !all.Skip(1).Any(h => Inside(mid, h, uv));
        }

        private static bool Inside(UV p, List<int> loop, IList<UV> uv)
        {
            bool inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                UV a = uv[loop[i]], b = uv[loop[j]];
                if ((a.V > p.V) != (b.V > p.V) && p.U < (b.U - a.U) * (p.V - a.V) / (b.V - a.V) + a.U) inside = !inside;
            }
            return inside;
        }

        private static bool CrossesAny(UV p, UV q, List<int> loop, IList<UV> uv)
        {
            for (int i = 0; i < loop.Count; i++)
            {
                var a = uv[loop[i]]; var b = uv[loop[(i + 1) % loop.Count]];
                if (a.IsAlmostEqualTo(p) || a.IsAlmostEqualTo(q) || b.IsAlmostEqualTo(p) || b.IsAlmostEqualTo(q)) continue;
                double d1 = (q - p).CrossProduct(a - p), d2 = (q - p).CrossProduct(b - p);
                double d3 = (b - a).CrossProduct(p - a), d4 = (b - a).CrossProduct(q - a);
                if (d1 * d2 < 0 && d3 * d4 < 0) return true;
            }
            return false;
        }
    }
}
