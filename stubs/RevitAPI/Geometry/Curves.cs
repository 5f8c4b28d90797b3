// Stand-in for Revit's API (RevitAPI): curves (Curve, Line, Arc, Ellipse, NurbSpline, HermiteSpline),
// PolyLine, curve loops and arrays, and projection/intersection results. Lines and arcs are
// evaluated, measured, projected and intersected exactly; other curves through fine sampling.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Models parametric curves in the Revit DB namespace. Each Curve subclass supplies At(t), and
    /// the base class builds end points, sampling, length, derivative frames, projection and
    /// curve-to-curve comparison on top of it; Line and Arc override the parts they can work out in
    /// closed form. CurveLoop chains bound curves end to start and flattens them to polygons
    /// through Tessellate. Its planarity test, plane, Newell normal and offset loop are all
    /// computed from those polygons.
    /// </summary>
    public enum SetComparisonResult { Disjoint = 4, Overlap = 8, Subset = 16, Superset = 32, Equal = 64 }

    /// <summary>A parametric curve: At(t) for raw parameters t from start to end.</summary>
    public abstract class Curve : GeometryObject
    {
        /// <summary>Distance under which two points count as one (the vertex tolerance).</summary>
        internal const double PointTolerance = 1.0 / 1024;
        /// <summary>Curves shorter than this are refused, as the host does.</summary>
        internal const double ShortCurveTolerance = 1.0 / 256;
        private const double OnCurveTolerance = 1e-6;

        internal double start, end;
        internal bool bound = true;

        internal abstract XYZ At(double t);

        /// <summary>The k-th derivative at t (central differences unless a curve knows better).</summary>
        internal virtual XYZ Derivative(double t, int k)
        {
            double h = 1e-4 * Math.Max(1e-3, Math.Abs(end - start));
            if (k == 1) return (At(t + h) - At(t - h)) / (2 * h);
            if (k == 2) return (At(t + h) - At(t) * 2 + At(t - h)) / (h * h);
            return (Derivative(t + h, k - 1) - Derivative(t - h, k - 1)) / (2 * h);
        }

        internal abstract Curve TransformCurve(Transform transform);

        internal override GeometryObject TransformedBy(Transform transform) => CopyStyleTo(TransformCurve(transform));

        internal override IEnumerable<XYZ> Extent() => bound ? Tessellate() : Enumerable.Empty<XYZ>();

        /// <summary>Parameters at which Tessellate samples the curve.</summary>
        internal virtual IEnumerable<double> SampleParameters()
        {
            const int n = 32;
            for (int i = 0; i <= n; i++) yield return start + (end - start) * i / n;
        }

        internal Curve Copy() => (Curve)MemberwiseClone();

        public bool IsBound => bound;

        public XYZ GetEndPoint(int startOrEnd) => At(GetEndParameter(startOrEnd));

        public double GetEndParameter(int startOrEnd)
        {
            if (!bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            if (startOrEnd != 0 && startOrEnd != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(startOrEnd), "must be 0 or 1");
            return startOrEnd == 0 ? start : end;
        }

        /// <summary>Length along the curve (unbound curves are infinite).</summary>
        public virtual double Length
        {
            get
            {
                if (!bound) return double.PositiveInfinity;
                // For a subclass without its own Length, the result is the sum of 1024 chords,
                // which is never longer than the curve and so comes out slightly short on curved
                // pieces, whereas Revit reports the curve's actual length.
                const int n = 1024;
                double sum = 0;
                XYZ prev = At(start);
                for (int i = 1; i <= n; i++)
                {
                    var p = At(start + (end - start) * i / n);
                    sum += p.DistanceTo(prev);
                    prev = p;
                }
                return sum;
            }
        }

        public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? ComputeRawParameter(parameter) : parameter);

        public double ComputeRawParameter(double normalizedParameter) => start + (end - start) * normalizedParameter;

        /// <summary>Origin = the point, BasisX = first derivative, BasisY = second, BasisZ = their cross product.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = normalized ? ComputeRawParameter(parameter) : parameter;
            var t1 = Derivative(t, 1);
            var t2 = Derivative(t, 2);
            var frame = Transform.Identity;
            frame.Origin = At(t);
            frame.BasisX = t1;
            frame.BasisY = t2;
            frame.BasisZ = t1.CrossProduct(t2);
            return frame;
        }

        /// <summary>Points along the curve, ends included.</summary>
        public IList<XYZ> Tessellate()
        {
            if (!bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("An unbound curve cannot be tessellated.");
            return SampleParameters().Select(At).ToList();
        }

        /// <summary>The nearest point of the curve, its raw parameter and its distance.</summary>
        public virtual IntersectionResult Project(XYZ point)
        {
            // Coarse search over samples, then a golden-section search around the best one.
            const int n = 256;
            int best = 0;
            double bestD = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                double d = At(start + (end - start) * i / n).DistanceTo(point);
                if (d < bestD) { bestD = d; best = i; }
            }
            double a = start + (end - start) * Math.Max(0, best - 1) / n, b = start + (end - start) * Math.Min(n, best + 1) / n;
            double g = (Math.Sqrt(5) - 1) / 2;
            for (int k = 0; k < 60; k++)
            {
                double c = b - g * (b - a), d = a + g * (b - a);
                if (At(c).DistanceTo(point) < At(d).DistanceTo(point)) b = d; else a = c;
            }
            double tp = (a + b) / 2;
            return ProjectionAt(tp, point);
        }

        internal IntersectionResult ProjectionAt(double t, XYZ point)
        {
            var p = At(t);
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }

        public Curve CreateTransformed(Transform transform) => (Curve)TransformedBy(transform);

        public Curve Clone() => Copy();

        public void MakeBound(double startParameter, double endParameter)
        {
            if (endParameter <= startParameter) throw new Autodesk.Revit.Exceptions.ArgumentException("The end parameter must be greater than the start parameter.");
            start = startParameter;
            end = endParameter;
            bound = true;
        }

        /// <summary>
        /// Equal, Subset (this lies on the other), Superset, Overlap (they meet at points or share a
        /// part) or Disjoint.
        /// </summary>
        public SetComparisonResult Intersect(Curve curve)
        {
            bool thisOnOther = LiesOn(this, curve), otherOnThis = LiesOn(curve, this);
            if (thisOnOther && otherOnThis) return SetComparisonResult.Equal;
            if (thisOnOther) return SetComparisonResult.Subset;
            if (otherOnThis) return SetComparisonResult.Superset;

            var a = BoundedSamples(this);
            var b = BoundedSamples(curve);
            var found = new List<XYZ>();
            for (int i = 0; i + 1 < a.Count; i++)
                for (int j = 0; j + 1 < b.Count; j++)
                    foreach (var p in SegmentMeet(a[i], a[i + 1], b[j], b[j + 1]))
                    {
                        var q = p;
                        // Sampled pieces of non-straight curves only approximate the meeting point: refine it.
                        if (!(this is Line && curve is Line))
                            for (int k = 0; k < 30; k++) q = Project(curve.Project(q).XYZPoint).XYZPoint;
                        if (curve.Project(q).Distance > 1e-4 || Project(q).Distance > 1e-4) continue;
                        if (!found.Any(f => f.DistanceTo(q) < PointTolerance)) found.Add(q);
                    }
            return found.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        private static List<XYZ> BoundedSamples(Curve c)
        {
            if (c.bound) return c.Tessellate().ToList();
            // An unbound line is taken as a long segment around its origin.
            const double far = 1e6;
            return new List<XYZ> { c.At(-far), c.At(far) };
        }

        /// <summary>Whether every sample of a (with midpoints) lies on b.</summary>
        private static bool LiesOn(Curve a, Curve b)
        {
            if (!a.bound) return !b.bound && a is Line la && b is Line lb && Math.Abs(Math.Abs(la.Direction.DotProduct(lb.Direction)) - 1) < 1e-9 && lb.Project(la.Origin).Distance < OnCurveTolerance;
            var ps = a.SampleParameters().ToList();
            var ts = ps.Concat(ps.Zip(ps.Skip(1), (x, y) => (x + y) / 2));
            return ts.All(t => b.Project(a.At(t)).Distance < OnCurveTolerance);
        }

        /// <summary>Where segments p1-q1 and p2-q2 meet: none, one point, or the ends of a shared part.</summary>
        internal static IEnumerable<XYZ> SegmentMeet(XYZ p1, XYZ q1, XYZ p2, XYZ q2)
        {
            var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), f = d2.DotProduct(r);
            double c = d1.DotProduct(r), bb = d1.DotProduct(d2);
            double denom = a * e - bb * bb;
            if (a < 1e-18 || e < 1e-18) yield break;
            if (denom <= 1e-12 * a * e)
            {
                // Parallel: only collinear segments meet, over the overlap of their ranges.
                var off = r - d1 * (r.DotProduct(d1) / a);
                if (off.GetLength() > OnCurveTolerance) yield break;
                double s0 = (p2 - p1).DotProduct(d1) / a, s1 = (q2 - p1).DotProduct(d1) / a;
                double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(1, Math.Max(s0, s1));
                if (hi < lo - OnCurveTolerance / Math.Sqrt(a)) yield break;
                yield return p1 + d1 * lo;
                if (hi - lo > PointTolerance / Math.Sqrt(a)) yield return p1 + d1 * hi;
                yield break;
            }
            double s = Clamp01((bb * f - c * e) / denom);
            double t = (bb * s + f) / e;
            if (t < 0) { t = 0; s = Clamp01(-c / a); }
            else if (t > 1) { t = 1; s = Clamp01((bb - c) / a); }
            var x1 = p1 + d1 * s; var x2 = p2 + d2 * t;
            if (x1.DistanceTo(x2) < OnCurveTolerance) yield return (x1 + x2) / 2;
        }

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }

    /// <summary>A straight line; its parameter is the distance from Origin along Direction.</summary>
    public class Line : Curve
    {
        private XYZ origin, direction;

        private Line(XYZ origin, XYZ direction) { this.origin = origin; this.direction = direction; }

        public XYZ Origin => origin;
        public XYZ Direction => direction;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            if (length < ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small.");
            return new Line(endpoint1, (endpoint2 - endpoint1) / length) { start = 0, end = length };
        }

        /// <summary>A bound line without the short-curve check, for edges and pieces of existing geometry.</summary>
        internal static Line Between(XYZ a, XYZ b)
        {
            double length = a.DistanceTo(b);
            return new Line(a, length > 0 ? (b - a) / length : XYZ.BasisX) { start = 0, end = length };
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) =>
            new Line(origin, direction.Normalize()) { start = 0, end = 0, bound = false };

        internal override XYZ At(double t) => origin + direction * t;

        internal override XYZ Derivative(double t, int k) => k == 1 ? direction : XYZ.Zero;

        internal override IEnumerable<double> SampleParameters() { yield return start; yield return end; }

        public override double Length => bound ? end - start : double.PositiveInfinity;

        public override IntersectionResult Project(XYZ point)
        {
            double t = (point - origin).DotProduct(direction);
            if (bound) t = Math.Max(start, Math.Min(end, t));
            return ProjectionAt(t, point);
        }

        internal override Curve TransformCurve(Transform transform)
        {
            if (!bound) return CreateUnbound(transform.OfPoint(origin), transform.OfVector(direction));
            var a = transform.OfPoint(GetEndPoint(0));
            var b = transform.OfPoint(GetEndPoint(1));
            double length = a.DistanceTo(b);
            if (length < 1e-12) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform collapses the line.");
            return new Line(a, (b - a) / length) { start = 0, end = length };
        }
    }

    /// <summary>A circular arc: Center + Radius (cos t XDirection + sin t YDirection), t in radians.</summary>
    public class Arc : Curve
    {
        private XYZ center, xDir, yDir;
        private double radius;

        private Arc(XYZ center, double radius, XYZ xDir, XYZ yDir, double startAngle, double endAngle)
        {
            if (radius <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The radius must be positive.");
            if (endAngle <= startAngle) throw new Autodesk.Revit.Exceptions.ArgumentException("The end angle must be greater than the start angle.");
            this.center = center; this.radius = radius; this.xDir = xDir; this.yDir = yDir;
            start = startAngle; end = endAngle;
        }

        public XYZ Center => center;
        public double Radius => radius;

        /// <summary>The arc from end0 through pointOnArc to end1.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = pointOnArc - end0; var b = end1 - end0;
            var n = a.CrossProduct(b);
            if (n.GetLength() < 1e-12) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are collinear.");
            // Circumcentre of the triangle end0, pointOnArc, end1.
            var c = end0 + (n.CrossProduct(a) * b.DotProduct(b) + b.CrossProduct(n) * a.DotProduct(a)) / (2 * n.DotProduct(n));
            double r = c.DistanceTo(end0);
            var normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
            var x = (end0 - c).Normalize();
            var y = normal.CrossProduct(x);
            var e = end1 - c;
            double angle = Math.Atan2(e.DotProduct(y), e.DotProduct(x));
            if (angle <= 0) angle += 2 * Math.PI;
            return new Arc(c, r, x, y, 0, angle);
        }

        internal override XYZ At(double t) => center + (xDir * Math.Cos(t) + yDir * Math.Sin(t)) * radius;

        internal override XYZ Derivative(double t, int k)
        {
            // Each derivative turns the point a quarter turn further.
            double s = t + k * Math.PI / 2;
            return (xDir * Math.Cos(s) + yDir * Math.Sin(s)) * radius;
        }

        internal override IEnumerable<double> SampleParameters()
        {
            int n = Math.Max(2, (int)Math.Ceiling((end - start) / (Math.PI / 18)));
            for (int i = 0; i <= n; i++) yield return start + (end - start) * i / n;
        }

        public override double Length => radius * (end - start);

        public override IntersectionResult Project(XYZ point)
        {
            var d = point - center;
            double t = Math.Atan2(d.DotProduct(yDir), d.DotProduct(xDir));
            while (t < start) t += 2 * Math.PI;
            while (t > start + 2 * Math.PI) t -= 2 * Math.PI;
            if (bound && t > end)
                t = At(start).DistanceTo(point) <= At(end).DistanceTo(point) ? start : end;
            return ProjectionAt(t, point);
        }

        internal override Curve TransformCurve(Transform transform)
        {
            var x = transform.OfVector(xDir);
            double scale = x.GetLength();
            var copy = (Arc)Copy();
            copy.center = transform.OfPoint(center);
            copy.xDir = x / scale;
            copy.yDir = transform.OfVector(yDir).Normalize();
            copy.radius = radius * scale;
            return copy;
        }
    }

    /// <summary>An elliptical arc. The add-in only tells it apart; none is made here.</summary>
    public abstract class Ellipse : Curve { }

    /// <summary>A rational B-spline over a clamped knot vector.</summary>
    public class NurbSpline : Curve
    {
        private List<XYZ> ctrlPoints;
        private List<double> weights;
        private List<double> knots;
        private int degree;

        /// <summary>A spline of degree 3 (less when there are fewer than four points) with uniform clamped knots.</summary>
        public static Curve CreateCurve(IList<XYZ> controlPoints, IList<double> weights)
        {
            if (controlPoints == null || controlPoints.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("At least two control points are needed.");
            if (weights == null || weights.Count != controlPoints.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("There must be one weight per control point.");
            int p = Math.Min(3, controlPoints.Count - 1);
            int n = controlPoints.Count;
            var k = new List<double>();
            for (int i = 0; i <= p; i++) k.Add(0);
            for (int i = 1; i < n - p; i++) k.Add((double)i / (n - p));
            for (int i = 0; i <= p; i++) k.Add(1);
            return CreateCurve(p, k, controlPoints, weights);
        }

        public static Curve CreateCurve(int degree, IList<double> knots, IList<XYZ> controlPoints, IList<double> weights)
        {
            if (degree < 1 || controlPoints.Count < degree + 1 || knots.Count != controlPoints.Count + degree + 1 || weights.Count != controlPoints.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The degree, knots, control points and weights do not fit together.");
            return new NurbSpline
            {
                degree = degree, knots = knots.ToList(), ctrlPoints = controlPoints.ToList(), weights = weights.ToList(),
                start = knots[degree], end = knots[controlPoints.Count],
            };
        }

        /// <summary>The same curve as a cubic spline: each Hermite piece becomes a Bezier piece.</summary>
        public static NurbSpline Create(HermiteSpline hermiteSpline)
        {
            var pts = hermiteSpline.ControlPoints; var tan = hermiteSpline.Tangents; var par = hermiteSpline.Parameters;
            var ctrl = new List<XYZ> { pts[0] };
            var k = new List<double> { par[0], par[0], par[0], par[0] };
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double h = par[i + 1] - par[i];
                ctrl.Add(pts[i] + tan[i] * (h / 3));
                ctrl.Add(pts[i + 1] - tan[i + 1] * (h / 3));
                ctrl.Add(pts[i + 1]);
                int mult = i + 2 < pts.Count ? 3 : 4;
                for (int m = 0; m < mult; m++) k.Add(par[i + 1]);
            }
            return (NurbSpline)CreateCurve(3, k, ctrl, ctrl.Select(_ => 1.0).ToList());
        }

        internal override XYZ At(double t)
        {
            int n = ctrlPoints.Count;
            t = Math.Max(knots[degree], Math.Min(knots[n], t));
            int span = degree;
            while (span < n - 1 && t >= knots[span + 1]) span++;
            // de Boor on homogeneous points.
            var d = new double[degree + 1][];
            for (int j = 0; j <= degree; j++)
            {
                var cp = ctrlPoints[span - degree + j]; double w = weights[span - degree + j];
                d[j] = new[] { cp.X * w, cp.Y * w, cp.Z * w, w };
            }
            for (int r = 1; r <= degree; r++)
                for (int j = degree; j >= r; j--)
                {
                    int i = span - degree + j;
                    double den = knots[i + degree - r + 1] - knots[i];
                    double alpha = den == 0 ? 0 : (t - knots[i]) / den;
                    for (int c = 0; c < 4; c++) d[j][c] = (1 - alpha) * d[j - 1][c] + alpha * d[j][c];
                }
            var h = d[degree];
            return new XYZ(h[0] / h[3], h[1] / h[3], h[2] / h[3]);
        }

        internal override IEnumerable<double> SampleParameters()
        {
            var distinct = knots.Skip(degree).Take(ctrlPoints.Count - degree + 1).Distinct().ToList();
            yield return distinct[0];
            for (int s = 0; s + 1 < distinct.Count; s++)
                for (int i = 1; i <= 8; i++) yield return distinct[s] + (distinct[s + 1] - distinct[s]) * i / 8;
        }

        internal override Curve TransformCurve(Transform transform)
        {
            var copy = (NurbSpline)Copy();
            copy.ctrlPoints = ctrlPoints.Select(transform.OfPoint).ToList();
            return copy;
        }
    }

    /// <summary>A cubic Hermite spline: points with tangents at parameters. The add-in only tells it apart and converts it; none is made here.</summary>
    public abstract class HermiteSpline : Curve
    {
        /// <summary>
        /// These get-only properties have no setter or initializer, so in this stub they are always
        /// null, unlike Revit, where they return the spline's points, tangents and parameters.
        /// </summary>
        public IList<XYZ> ControlPoints { get; }
        public IList<XYZ> Tangents { get; }
        public IList<double> Parameters { get; }
    }

    /// <summary>A chain of straight segments through points.</summary>
    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> coordinates;

        private PolyLine(IEnumerable<XYZ> coordinates) { this.coordinates = coordinates.ToList(); }

        public IList<XYZ> GetCoordinates() => coordinates.ToList();
        internal override GeometryObject TransformedBy(Transform transform) => CopyStyleTo(new PolyLine(coordinates.Select(transform.OfPoint)));
        internal override IEnumerable<XYZ> Extent() => coordinates;
    }

    /// <summary>A projection or intersection: the point, the curve parameter and the distance.</summary>
    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    /// <summary>Curves joined end to start; closed when the last ends where the first starts.</summary>
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) =>
            Create(loop.curves.Select(c => c.CreateTransformed(transform)).ToList());

        /// <summary>
        /// Each curve moved sideways by offsetDist towards its direction x normal (outwards for a loop
        /// counterclockwise about the normal); neighbouring straight pieces are joined at their crossing.
        /// </summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            var n = normal.Normalize();
            var pieces = new List<Curve>();
            foreach (var c in original.curves)
            {
                if (c is Line || c is Arc) pieces.Add(c);
                else
                {
                    var pts = c.Tessellate();
                    for (int i = 0; i + 1 < pts.Count; i++)
                        if (pts[i].DistanceTo(pts[i + 1]) >= Curve.ShortCurveTolerance) pieces.Add(Line.CreateBound(pts[i], pts[i + 1]));
                }
            }
            int count = pieces.Count;
            if (count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The loop is empty.");
            bool closed = !original.IsOpen();
            // Offset ends of each piece.
            var starts = new XYZ[count]; var ends = new XYZ[count];
            for (int i = 0; i < count; i++)
            {
                var c = pieces[i];
                XYZ Side(double t) => c.Derivative(t, 1).CrossProduct(n).Normalize() * offsetDist;
                starts[i] = c.GetEndPoint(0) + Side(c.GetEndParameter(0));
                ends[i] = c.GetEndPoint(1) + Side(c.GetEndParameter(1));
            }
            // Join straight neighbours where their offset lines cross.
            for (int i = 0; i < count; i++)
            {
                int j = i + 1;
                if (j == count) { if (!closed) break; j = 0; }
                if (pieces[i] is Line a && pieces[j] is Line b)
                {
                    var corner = CrossPoint(ends[i], a.Direction, starts[j], b.Direction, n);
                    if (corner != null) { ends[i] = corner; starts[j] = corner; }
                }
                else
                {
                    var mid = (ends[i] + starts[j]) / 2;
                    ends[i] = mid; starts[j] = mid;
                }
            }
            var result = new CurveLoop();
            for (int i = 0; i < count; i++)
            {
                if (pieces[i] is Arc arc)
                {
                    double r = arc.Center.DistanceTo(starts[i]);
                    var mid = arc.Center + (arc.Evaluate(0.5, true) - arc.Center).Normalize() * r;
                    result.Append(Arc.Create(starts[i], ends[i], mid));
                }
                else result.Append(Line.CreateBound(starts[i], ends[i]));
            }
            return result;
        }

        /// <summary>Where the lines p + s u and q + t v cross in the plane of normal n, or null when parallel.</summary>
        private static XYZ CrossPoint(XYZ p, XYZ u, XYZ q, XYZ v, XYZ n)
        {
            double den = u.CrossProduct(v).DotProduct(n);
            if (Math.Abs(den) < 1e-12) return null;
            double s = (q - p).CrossProduct(v).DotProduct(n) / den;
            return p + u * s;
        }

        public void Append(Curve curve)
        {
            if (curve == null || !curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("Only bound curves can join a curve loop.");
            if (curves.Count > 0 && curves[curves.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > Curve.PointTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not start where the loop ends.");
            curves.Add(curve);
        }

        public bool IsOpen() =>
            curves.Count == 0 || curves[curves.Count - 1].GetEndPoint(1).DistanceTo(curves[0].GetEndPoint(0)) > Curve.PointTolerance;

        /// <summary>The loop's points in order, without repeating the closing point.</summary>
        internal List<XYZ> Polygon()
        {
            var pts = new List<XYZ>();
            foreach (var c in curves)
            {
                var t = c.Tessellate();
                for (int i = 0; i < t.Count - 1; i++) pts.Add(t[i]);
            }
            if (IsOpen() && curves.Count > 0) pts.Add(curves[curves.Count - 1].GetEndPoint(1));
            return pts;
        }

        /// <summary>Newell's vector: its direction is the loop's normal (counterclockwise) and its length twice the area.</summary>
        internal static XYZ Newell(IList<XYZ> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        public bool HasPlane()
        {
            var pts = Polygon();
            var n = Newell(pts);
            if (n.GetLength() < 1e-12) return false;
            n = n.Normalize();
            return pts.All(p => Math.Abs((p - pts[0]).DotProduct(n)) < 1e-6);
        }

        public Plane GetPlane()
        {
            var pts = Polygon();
            var n = Newell(pts);
            if (n.GetLength() < 1e-12 || !HasPlane()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve loop is not planar.");
            return Plane.CreateByNormalAndOrigin(n, curves[0].GetEndPoint(0));
        }

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> items = new List<Curve>();
        public void Append(Curve item) => items.Add(item);
        public IEnumerator<Curve> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
