// Stand-in for Revit's API (RevitAPI): solid making and solid utilities (GeometryCreationUtilities,
// BooleanOperationsUtils, SolidUtils, SolidCurveIntersection) and the
// TessellatedShapeBuilder that turns triangles into meshes or solids. Extrusions are exact for
// straight-sided profiles (arcs are tessellated); booleans give the simplest result computed from
// their inputs: the faces of both inputs, with the shared volume measured exactly for boxes and by
// point sampling otherwise.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Builds and combines Solid objects. An extrusion flattens each closed planar loop to a
    /// polygon, groups outer polygons with the holes inside them, and emits bottom, top and side
    /// PlanarFaces. Boolean operations work from the inputs' volumes, bounding boxes and Contains
    /// tests, and reuse the inputs' faces. The shape builder collects TessellatedFaces in face sets
    /// that are opened and then closed. On Build it turns each set into a Solid when its edges
    /// close up, and otherwise into a Mesh.
    /// </summary>
    public static class GeometryCreationUtilities
    {
        /// <summary>
        /// The region the loops bound (a loop inside another is a hole), swept along extrusionDir by
        /// extrusionDist: a bottom face, a top face and one side face per profile segment.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No profile loops.");
            if (extrusionDist <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(extrusionDist), "must be positive");
            var dir = extrusionDir.Normalize();
            if (dir.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion direction is zero.");
            var polygons = new List<List<XYZ>>();
            foreach (var loop in profileLoops)
            {
                if (loop.IsOpen()) throw new Autodesk.Revit.Exceptions.ArgumentException("A profile loop is open.");
                if (!loop.HasPlane() || Math.Abs(loop.GetPlane().Normal.DotProduct(dir)) < 1e-9)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("A profile loop is not planar or lies along the extrusion direction.");
                polygons.Add(loop.Polygon());
            }
            var offset = dir * extrusionDist;
            var faces = new List<Face>();
            foreach (var region in Regions(polygons, dir))
            {
                // Outer loops counterclockwise about dir, holes clockwise: side normals (edge x dir) then point outwards.
                var bottom = region.Select(p => Enumerable.Reverse(p).ToList()).ToList();
                faces.Add(new PlanarFace(bottom, -dir, null));
                faces.Add(new PlanarFace(region.Select(p => p.Select(q => q + offset).ToList()).ToList(), dir, null));
                foreach (var poly in region)
                    for (int i = 0; i < poly.Count; i++)
                    {
                        var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                        var side = new List<XYZ> { a, b, b + offset, a + offset };
                        faces.Add(new PlanarFace(new[] { side }, (b - a).CrossProduct(dir), null));
                    }
            }
            return new Solid(faces);
        }

        /// <summary>Groups polygons into regions: each outer polygon (counterclockwise about n) with the holes directly inside it (clockwise).</summary>
        internal static List<List<List<XYZ>>> Regions(List<List<XYZ>> polygons, XYZ n)
        {
            var frame = Plane.CreateByNormalAndOrigin(n, XYZ.Zero);
            List<UV> Flat(List<XYZ> p) => p.Select(q => { frame.Project(q, out var uv, out _); return uv; }).ToList();
            var flat = polygons.Select(Flat).ToList();
            bool Inside(int inner, int outer) => PointInPolygon(flat[inner][0], flat[outer]) && inner != outer;
            var depth = polygons.Select((_, i) => Enumerable.Range(0, polygons.Count).Count(j => Inside(i, j))).ToList();
            double Area(int i) => Math.Abs(CurveLoop.Newell(polygons[i]).DotProduct(n)) / 2;
            var regions = new Dictionary<int, List<List<XYZ>>>();
            for (int i = 0; i < polygons.Count; i++)
                if (depth[i] % 2 == 0)
                    regions[i] = new List<List<XYZ>> { Oriented(polygons[i], n, true) };
            for (int i = 0; i < polygons.Count; i++)
                if (depth[i] % 2 == 1)
                {
                    // The hole belongs to the smallest outer polygon around it.
                    var owner = regions.Keys.Where(o => Inside(i, o)).OrderBy(Area).FirstOrDefault();
                    if (regions.ContainsKey(owner) && Inside(i, owner)) regions[owner].Add(Oriented(polygons[i], n, false));
                }
            return regions.Values.ToList();
        }

        private static List<XYZ> Oriented(List<XYZ> p, XYZ n, bool counterclockwise) =>
            (CurveLoop.Newell(p).DotProduct(n) > 0) == counterclockwise ? p.ToList() : Enumerable.Reverse(p).ToList();

        private static bool PointInPolygon(UV p, List<UV> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].V > p.V) != (poly[j].V > p.V) && p.U < (poly[j].U - poly[i].U) * (p.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            return inside;
        }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (solid0 == null || solid1 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(solid0 == null ? nameof(solid0) : nameof(solid1));
            double v0 = solid0.Volume, v1 = solid1.Volume;
            var box = SharedBox(solid0, solid1);
            bool boxes = IsBox(solid0) && IsBox(solid1);
            double shared = box == null ? 0 : boxes ? BoxVolume(box) : SampledSharedVolume(solid0, solid1, box);
            var copy0 = solid0.FaceList.Select(f => f.TransformedFace(Transform.Identity));
            var copy1 = solid1.FaceList.Select(f => f.TransformedFace(Transform.Identity));
            switch (booleanType)
            {
                case BooleanOperationsType.Union:
                    return new Solid(copy0.Concat(copy1), v0 + v1 - shared) { membership = p => solid0.Contains(p) || solid1.Contains(p) };
                case BooleanOperationsType.Difference:
                    // The difference keeps only solid0's faces, so no face marks where solid1 cut
                    // it away, whereas Revit's result is bounded by the cut surface as well.
                    return new Solid(copy0, v0 - shared) { membership = p => solid0.Contains(p) && !solid1.Contains(p) };
                default:
                    if (box == null || shared <= 0) return new Solid(Enumerable.Empty<Face>(), 0);
                    // Two boxes share a box; otherwise the result keeps the faces of the shared box's extent.
                    if (boxes) return BoxSolid(box, null);
                    var common = BoxSolid(box, shared);
                    common.membership = p => solid0.Contains(p) && solid1.Contains(p);
                    return common;
            }
        }

        /// <summary>The overlap of the two bounding boxes, or null.</summary>
        private static BoundingBoxXYZ SharedBox(Solid a, Solid b)
        {
            var ba = a.GetBoundingBox(); var bb = b.GetBoundingBox();
            var min = new XYZ(Math.Max(ba.Min.X, bb.Min.X), Math.Max(ba.Min.Y, bb.Min.Y), Math.Max(ba.Min.Z, bb.Min.Z));
            var max = new XYZ(Math.Min(ba.Max.X, bb.Max.X), Math.Min(ba.Max.Y, bb.Max.Y), Math.Min(ba.Max.Z, bb.Max.Z));
            return min.X < max.X && min.Y < max.Y && min.Z < max.Z ? new BoundingBoxXYZ { Min = min, Max = max } : null;
        }

        private static double BoxVolume(BoundingBoxXYZ b) => (b.Max.X - b.Min.X) * (b.Max.Y - b.Min.Y) * (b.Max.Z - b.Min.Z);

        /// <summary>An axis-aligned box: it fills its bounding box.</summary>
        private static bool IsBox(Solid s)
        {
            var b = s.GetBoundingBox();
            double bv = BoxVolume(b);
            return bv > 0 && Math.Abs(s.Volume - bv) < 1e-9 * Math.Max(1, bv);
        }

        /// <summary>The volume inside both solids, counted on a 24^3 grid over the shared box.</summary>
        private static double SampledSharedVolume(Solid a, Solid b, BoundingBoxXYZ box)
        {
            const int n = 24;
            int hits = 0;
            var d = box.Max - box.Min;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    for (int k = 0; k < n; k++)
                    {
                        var p = box.Min + new XYZ(d.X * (i + 0.5) / n, d.Y * (j + 0.5) / n, d.Z * (k + 0.5) / n);
                        if (a.Contains(p) && b.Contains(p)) hits++;
                    }
            return BoxVolume(box) * hits / (n * n * n);
        }

        private static Solid BoxSolid(BoundingBoxXYZ box, double? volume)
        {
            var a = box.Min; var b = box.Max;
            var loop = CurveLoop.Create(new List<Curve>
            {
                Line.Between(new XYZ(a.X, a.Y, a.Z), new XYZ(b.X, a.Y, a.Z)),
                Line.Between(new XYZ(b.X, a.Y, a.Z), new XYZ(b.X, b.Y, a.Z)),
                Line.Between(new XYZ(b.X, b.Y, a.Z), new XYZ(a.X, b.Y, a.Z)),
                Line.Between(new XYZ(a.X, b.Y, a.Z), new XYZ(a.X, a.Y, a.Z)),
            });
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, b.Z - a.Z);
            return volume.HasValue ? new Solid(solid.FaceList.Select(f => f.TransformedFace(Transform.Identity)), volume) : solid;
        }
    }

    public static class SolidUtils
    {
        public static Solid Clone(Solid solid) => (Solid)solid.TransformedBy(Transform.Identity);

        public static Solid CreateTransformed(Solid solid, Transform transform) => (Solid)solid.TransformedBy(transform);
    }

    /// <summary>
    /// This class has no settings in the stub, whereas Revit's has a ResultType that chooses
    /// whether the segments inside or outside the solid are returned.
    /// </summary>
    public class SolidCurveIntersectionOptions
    {
    }

    /// <summary>The pieces of a curve inside a solid, by raw parameter range.</summary>
    public class SolidCurveIntersection
    {
        private readonly Curve curve;
        private readonly List<(double a, double b)> ranges;

        internal SolidCurveIntersection(Curve curve, List<(double a, double b)> ranges) { this.curve = curve; this.ranges = ranges; }

        public int SegmentCount => ranges.Count;

        public Curve GetCurveSegment(int index)
        {
            var (a, b) = ranges[index];
            if (curve is Line) return Line.Between(curve.Evaluate(a, false), curve.Evaluate(b, false));
            var piece = curve.Clone();
            piece.MakeBound(a, b);
            return piece;
        }
    }

    public enum TessellatedShapeBuilderTarget { Solid, Mesh }

    public enum TessellatedShapeBuilderFallback { Abort, Mesh }

    /// <summary>A planar polygon face given by its points (counterclockwise seen from outside) and material.</summary>
    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> vertices, ElementId materialId)
        {
            Vertices = vertices.ToList();
            MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        public IList<XYZ> Vertices { get; }
        public ElementId MaterialId { get; }
    }

    /// <summary>Collects faces in face sets and builds a Solid (closed sets when asked) or a Mesh from them.</summary>
    public class TessellatedShapeBuilder
    {
        private readonly List<(List<TessellatedFace> faces, bool isSolid)> sets = new List<(List<TessellatedFace>, bool)>();
        private List<TessellatedFace> open;
        private bool openIsSolid;
        private TessellatedShapeBuilderResult result;

        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;

        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (open != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A face set is already open.");
            open = new List<TessellatedFace>();
            openIsSolid = isSolid;
        }

        public void AddFace(TessellatedFace face)
        {
            if (open == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No face set is open.");
            open.Add(face);
        }

        public void CloseConnectedFaceSet()
        {
            if (open == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No face set is open.");
            sets.Add((open, openIsSolid));
            open = null;
        }

        public void Build()
        {
            var objects = new List<GeometryObject>();
            foreach (var (faces, isSolid) in sets)
            {
                var polys = faces.Where(f => f.Vertices.Count >= 3 && CurveLoop.Newell(f.Vertices).GetLength() > 1e-12).ToList();
                if (polys.Count == 0) continue;
                bool wantSolid = Target != TessellatedShapeBuilderTarget.Mesh && isSolid;
                if (wantSolid && IsClosed(polys))
                {
                    objects.Add(new Solid(polys.Select(f => (Face)new PlanarFace(new[] { f.Vertices.ToList() }, CurveLoop.Newell(f.Vertices), f.MaterialId))));
                    continue;
                }
                if (Target == TessellatedShapeBuilderTarget.Solid && Fallback == TessellatedShapeBuilderFallback.Abort) continue;
                objects.Add(MeshOf(polys));
            }
            result = new TessellatedShapeBuilderResult(objects);
        }

        public TessellatedShapeBuilderResult GetBuildResult()
        {
            if (result == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Build has not been called.");
            return result;
        }

        /// <summary>Every edge of the faces is used once in each direction.</summary>
        private static bool IsClosed(List<TessellatedFace> faces)
        {
            string K(XYZ p) => $"{Math.Round(p.X * 1e6)},{Math.Round(p.Y * 1e6)},{Math.Round(p.Z * 1e6)}";
            var half = new List<(string, string)>();
            foreach (var f in faces)
                for (int i = 0; i < f.Vertices.Count; i++) half.Add((K(f.Vertices[i]), K(f.Vertices[(i + 1) % f.Vertices.Count])));
            var set = new HashSet<(string, string)>(half);
            return set.Count == half.Count && half.All(h => set.Contains((h.Item2, h.Item1)));
        }

        /// <summary>All faces as one mesh over shared vertices, each face fanned into triangles by ear clipping.</summary>
        private Mesh MeshOf(List<TessellatedFace> faces)
        {
            var vertices = new List<XYZ>();
            var index = new Dictionary<string, int>();
            var indices = new List<int>();
            foreach (var f in faces)
            {
                var face = new PlanarFace(new[] { f.Vertices.ToList() }, CurveLoop.Newell(f.Vertices), f.MaterialId);
                var m = face.Triangulate();
                foreach (var i in m.indices)
                {
                    var p = m.Vertices[i];
                    string key = $"{Math.Round(p.X * 1e9)},{Math.Round(p.Y * 1e9)},{Math.Round(p.Z * 1e9)}";
                    if (!index.TryGetValue(key, out int k)) { k = vertices.Count; vertices.Add(p); index[key] = k; }
                    indices.Add(k);
                }
            }
            return new Mesh(vertices, indices) { MaterialElementId = faces[0].MaterialId };
        }
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly List<GeometryObject> objects;

        internal TessellatedShapeBuilderResult(List<GeometryObject> objects) { this.objects = objects; }

        public bool IsValidObject => true;
        public bool AreObjectsAvailable => objects.Count > 0;
        public IList<GeometryObject> GetGeometricalObjects() => objects.ToList();
    }
}
