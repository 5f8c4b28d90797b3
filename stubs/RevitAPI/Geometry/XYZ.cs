// Stand-in for Revit's API (RevitAPI): points, vectors and frames (XYZ, UV, Transform), boxes
// (BoundingBoxXYZ, BoundingBoxUV, Outline), Plane and the DB Color, with exact arithmetic.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in feet. Immutable; equality is by reference, as callers test for null.</summary>
    public class XYZ
    {
        internal const double Tolerance = 1e-9;

        public XYZ() { }

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double this[int index] => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(index));

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

        public XYZ Add(XYZ source) => this + source;
        public XYZ Subtract(XYZ source) => this - source;
        public XYZ Negate() => -this;
        public XYZ Multiply(double value) => this * value;
        public XYZ Divide(double value) => this / value;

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

        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < Tolerance;

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, Tolerance);

        public bool IsAlmostEqualTo(XYZ source, double tolerance) =>
            Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;

        /// <summary>The angle between the two vectors, 0 to pi.</summary>
        public double AngleTo(XYZ source)
        {
            double d = Normalize().DotProduct(source.Normalize());
            return Math.Acos(Math.Max(-1, Math.Min(1, d)));
        }

        /// <summary>The angle from this vector to the other one, counterclockwise about the normal, 0 to 2 pi.</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            var n = normal.Normalize();
            var a = (this - n * DotProduct(n)).Normalize();
            var b = (right - n * right.DotProduct(n)).Normalize();
            double angle = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    /// <summary>A 2D point or vector (face or sheet parameters).</summary>
    public class UV
    {
        public UV() { }

        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }

        public double this[int index] => index == 0 ? U : index == 1 ? V : throw new ArgumentOutOfRangeException(nameof(index));

        public static UV Zero => new UV(0, 0);
        public static UV BasisU => new UV(1, 0);
        public static UV BasisV => new UV(0, 1);

        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator -(UV a) => new UV(-a.U, -a.V);
        public static UV operator *(UV a, double s) => new UV(a.U * s, a.V * s);
        public static UV operator *(double s, UV a) => a * s;
        public static UV operator /(UV a, double s) => new UV(a.U / s, a.V / s);

        public double DotProduct(UV source) => U * source.U + V * source.V;
        public double CrossProduct(UV source) => U * source.V - V * source.U;
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV source) => (this - source).GetLength();

        public UV Normalize()
        {
            double l = GetLength();
            return l < 1e-300 ? new UV(0, 0) : this / l;
        }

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

        public XYZ get_Basis(int dimension) => basis[dimension];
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

        /// <summary>A mirror in the plane.</summary>
        public static Transform CreateReflection(Plane plane)
        {
            var n = plane.Normal.Normalize();
            XYZ Reflect(XYZ v) => v - n * (2 * v.DotProduct(n));
            var t = new Transform(XYZ.Zero, Reflect(XYZ.BasisX), Reflect(XYZ.BasisY), Reflect(XYZ.BasisZ));
            t.Origin = n * (2 * plane.Origin.DotProduct(n));
            return t;
        }

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;

        public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);

        public bool HasReflection => Determinant < 0;

        public double Scale => Math.Pow(Math.Abs(Determinant), 1.0 / 3);

        public bool IsIdentity => AlmostEqual(Identity);

        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public bool IsConformal
        {
            get
            {
                double s = BasisX.GetLength();
                return Math.Abs(BasisY.GetLength() - s) < 1e-9 && Math.Abs(BasisZ.GetLength() - s) < 1e-9
                    && Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9 && Math.Abs(BasisX.DotProduct(BasisZ)) < 1e-9;
            }
        }

        public bool AlmostEqual(Transform right) =>
            Origin.IsAlmostEqualTo(right.Origin) && BasisX.IsAlmostEqualTo(right.BasisX) && BasisY.IsAlmostEqualTo(right.BasisY) && BasisZ.IsAlmostEqualTo(right.BasisZ);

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

        /// <summary>This transform after the right one: (this * right).OfPoint(p) == this.OfPoint(right.OfPoint(p)).</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform ScaleBasis(double scale) => new Transform(Origin, BasisX * scale, BasisY * scale, BasisZ * scale);
    }

    /// <summary>A box from Min to Max in the frame of its Transform.</summary>
    public class BoundingBoxXYZ
    {
        private Transform transform = Transform.Identity;

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public bool Enabled { get; set; } = true;

        public Transform Transform
        {
            get => new Transform(transform);
            set => transform = new Transform(value);
        }

        public bool get_MinEnabled(int dimension) => Enabled;
        public bool get_MaxEnabled(int dimension) => Enabled;
        public void set_MinEnabled(int dimension, bool enabled) => Enabled = enabled;
        public void set_MaxEnabled(int dimension, bool enabled) => Enabled = enabled;

        /// <summary>The eight corners in model coordinates (through Transform).</summary>
        internal IEnumerable<XYZ> Corners()
        {
            for (int i = 0; i < 8; i++)
                yield return transform.OfPoint(new XYZ((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z));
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
    }

    /// <summary>A 2D box (for example a sheet's outline).</summary>
    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }

        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    /// <summary>An axis-aligned box in model coordinates.</summary>
    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public Outline(Outline other) : this(other.MinimumPoint, other.MaximumPoint) { }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }

        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }

        public bool Contains(XYZ point, double tolerance) =>
            point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance &&
            point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance &&
            point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;

        public bool Intersects(Outline outline, double tolerance) =>
            MinimumPoint.X <= outline.MaximumPoint.X + tolerance && outline.MinimumPoint.X <= MaximumPoint.X + tolerance &&
            MinimumPoint.Y <= outline.MaximumPoint.Y + tolerance && outline.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
            MinimumPoint.Z <= outline.MaximumPoint.Z + tolerance && outline.MinimumPoint.Z <= MaximumPoint.Z + tolerance;

        public double GetDiagonalLength() => MaximumPoint.DistanceTo(MinimumPoint);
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

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            var x = basisX.Normalize();
            var y = basisY.Normalize();
            return new Plane(origin, x, y, x.CrossProduct(y).Normalize());
        }

        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            var x = (point2 - point1).Normalize();
            var n = x.CrossProduct(point3 - point1).Normalize();
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are collinear.");
            return new Plane(point1, x, n.CrossProduct(x), n);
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
        public bool IsValid => true;
    }
}
