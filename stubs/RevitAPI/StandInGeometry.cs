// Stand-in for Revit's API (RevitAPI): how the element stand-ins build their geometry (boxes along walls, slabs, placed family geometry).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Element geometry here is assembled from simple pieces instead of Revit's own model geometry:
    /// a solid whose faces all take one material and the owner category's projection style, a
    /// copied curve, or a type's geometry under an instance transform.
    /// </summary>
    internal static class StandInGeometry
    {
        internal static GeometryElement Empty() => new GeometryElement(null);

        /// <summary>An element's solid, its faces in the given material, drawn in the element's category style.</summary>
        internal static GeometryElement Of(Element owner, Solid solid, ElementId materialId)
        {
            var style = StyleOf(owner);
            solid.GraphicsStyleId = style;
            solid.IsElementGeometry = true;
            foreach (Face face in solid.Faces)
            {
                face.MaterialElementId = materialId;
                face.GraphicsStyleId = style;
            }
            return new GeometryElement(new GeometryObject[] { solid });
        }

        internal static GeometryElement OfCurve(Element owner, Curve curve, ElementId styleId)
        {
            var copy = curve.CreateTransformed(Transform.Identity);
            copy.GraphicsStyleId = styleId ?? StyleOf(owner);
            copy.IsElementGeometry = true;
            return new GeometryElement(new GeometryObject[] { copy });
        }

        /// <summary>A type's geometry placed by the instance's frame.</summary>
        internal static GeometryElement OfInstance(IEnumerable<GeometryObject> symbolGeometry, Transform transform) =>
            new GeometryElement(new GeometryObject[] { new GeometryInstance(new GeometryElement(symbolGeometry), transform) { IsElementGeometry = true } });

        internal static GeometryElement Join(IEnumerable<GeometryElement> parts) => new GeometryElement(parts.SelectMany(p => p));

        internal static IEnumerable<ElementId> MaterialIdsOf(GeometryElement geometry) =>
            SolidsOf(geometry).SelectMany(s => s.Faces.Cast<Face>()).Select(f => f.MaterialElementId).Distinct();

        private static IEnumerable<Solid> SolidsOf(GeometryElement geometry)
        {
            foreach (var o in geometry)
            {
                if (o is Solid s) yield return s;
                else if (o is GeometryInstance gi) foreach (var inner in SolidsOf(gi.GetInstanceGeometry())) yield return inner;
                else if (o is GeometryElement ge) foreach (var inner in SolidsOf(ge)) yield return inner;
            }
        }

        private static ElementId StyleOf(Element owner) => owner.Category?.GetGraphicsStyle(GraphicsStyleType.Projection).Id ?? ElementId.InvalidElementId;

        /// <summary>The signed area of a loop's polygon in plan (positive when counter-clockwise).</summary>
        internal static double SignedArea(CurveLoop loop)
        {
            var pts = loop.Polygon();
            double a = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                var q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        /// <summary>A closed band of the given width around a curve, flat at height z.</summary>
        internal static CurveLoop BandAround(Curve curve, double width, double z)
        {
            var pts = curve.Tessellate().Select(p => new XYZ(p.X, p.Y, z)).ToList();
            var left = new List<XYZ>();
            var right = new List<XYZ>();
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[Math.Max(0, i - 1)];
                var b = pts[Math.Min(pts.Count - 1, i + 1)];
                var d = (b - a).Normalize();
                var n = new XYZ(-d.Y, d.X, 0) * (width / 2);
                left.Add(pts[i] + n);
                right.Add(pts[i] - n);
            }
            var ring = right.Concat(Enumerable.Reverse(left)).ToList();
            var curves = new List<Curve>();
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                if (p.DistanceTo(q) > 1e-9) curves.Add(Line.CreateBound(p, q));
            }
            return CurveLoop.Create(curves);
        }

        /// <summary>The loop moved to height z.</summary>
        internal static CurveLoop AtHeight(CurveLoop loop, double z)
        {
            var first = loop.First().GetEndPoint(0);
            return CurveLoop.CreateViaTransform(loop, Transform.CreateTranslation(new XYZ(0, 0, z - first.Z)));
        }
    }
}
