// Stand-in for Revit's API (RevitAPI): points, vectors and frames (XYZ, UV, Transform), boxes
// (BoundingBoxXYZ, BoundingBoxUV, Outline), Plane and the DB Color, with exact arithmetic.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in feet. Immutable; equality is by reference, as callers test for null.</summary>
    public class XYZ
    {
        internal const double Tolerance = 1e-9;

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

        public XYZ Negate() => -this;

        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;

        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);

        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public double DistanceTo(XYZ source) => (this - source).GetLength();

        /// <summary>The unit vector along this one; the zero vector stays zero.</summary>
        public XYZ Normalize()
        {
            double l = GetLength();
            return l < 1e-300 ? new XYZ(0, 0, 0) : this / l;
        }

        public bool IsZeroLength() => GetLength() < Tolerance;

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, Tolerance);

        public bool IsAlmostEqualTo(XYZ source, double tolerance) =>
            Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    /// <summary>A 2D point or vector (face or sheet parameters).</summary>
    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }

        public static UV Zero => new UV(0, 0);

        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator /(UV a, double s) => new UV(a.U / s, a.V / s);

        public double DotProduct(UV source) => U * source.U + V * source.V;
        public double CrossProduct(UV source) => U * source.V - V * source.U;
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV source) => (this - source).GetLength();

        public bool IsAlmostEqualTo(UV source) => IsAlmostEqualTo(source, XYZ.Tolerance);

        public bool IsAlmostEqualTo(UV source, double tolerance) =>
            Math.Abs(U - source.U) <= tolerance && Math.Abs(V - source.V) <= tolerance;

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
    }

    /// <summary>An affine frame: point = Origin + x BasisX + y BasisY + z BasisZ. Mutable, as callers set its parts.</summary>
    public class Transform
    {
        private XYZ[] basis = { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ };

        public Transform(Transform source)
        {
            Origin = source.Origin;
            basis = (XYZ[])source.basis.Clone();
        }

        private Transform() { Origin = XYZ.Zero; }

        private Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; basis = new[] { bx, by, bz }; }

        /// <summary>A new identity transform each time, since callers change what they get.</summary>
        public static Transform Identity => new Transform();

        public XYZ Origin { get; set; }
        public XYZ BasisX { get => basis[0]; set => basis[0] = value; }
        public XYZ BasisY { get => basis[1]; set => basis[1] = value; }
        public XYZ BasisZ { get => basis[2]; set => basis[2] = value; }

        public void set_Basis(int dimension, XYZ basis) => this.basis[dimension] = basis;

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        /// <summary>A rotation by angle (radians, right-handed) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform(XYZ.Zero, Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ));
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;

        public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);

        public bool HasReflection => Determinant < 0;

        /// <summary>The inverse frame; a singular one (for example scaled to zero) throws.</summary>
        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-12)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is singular and has no inverse.");
                // Rows of the inverse linear part are the cross products of the columns over the determinant.
                var r0 = BasisY.CrossProduct(BasisZ) / det;
                var r1 = BasisZ.CrossProduct(BasisX) / det;
                var r2 = BasisX.CrossProduct(BasisY) / det;
                var inv = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }

        /// <summary>This transform after the right one: Multiply(right).OfPoint(p) == OfPoint(right.OfPoint(p)).</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
    }

    /// <summary>A box from Min to Max in the frame of its Transform.</summary>
    public class BoundingBoxXYZ
    {
        private Transform transform = Transform.Identity;

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;

        public Transform Transform
        {
            get => new Transform(transform);
            set => transform = new Transform(value);
        }

        /// <summary>The axis-aligned box around the points, or null when there are none.</summary>
        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (var p in points)
            {
                any = true;
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }
            return any ? new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) } : null;
        }

        /// <summary>The box from the least Min to the greatest Max of the boxes, or null when there are none.</summary>
        internal static BoundingBoxXYZ Around(IEnumerable<BoundingBoxXYZ> boxes)
        {
            var list = boxes.ToList();
            return list.Count == 0 ? null : new BoundingBoxXYZ { Min = Around(list.Select(b => b.Min)).Min, Max = Around(list.Select(b => b.Max)).Max };
        }
    }

    /// <summary>A 2D box (for example a sheet's outline).</summary>
    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    /// <summary>An axis-aligned box in model coordinates, as a drawing server reports its extent; nothing here reads it.</summary>
    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { }
    }

    /// <summary>A plane through Origin spanned by XVec and YVec, with Normal = XVec x YVec.</summary>
    public class Plane
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec, XYZ normal)
        {
            Origin = origin; XVec = xVec; YVec = yVec; Normal = normal;
        }

        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal is zero length.");
            // A level plane keeps the model X axis; any other takes the horizontal direction in it.
            var x = Math.Abs(n.Z) > 1 - 1e-9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
            return new Plane(origin, x, n.CrossProduct(x), n);
        }

        /// <summary>The point's plane coordinates and its signed distance along the normal.</summary>
        public void Project(XYZ point, out UV uv, out double distance)
        {
            var d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = d.DotProduct(Normal);
        }
    }

    /// <summary>An RGB colour.</summary>
    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }

        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
    }
}
