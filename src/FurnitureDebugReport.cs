/*
 * Builds a plain-text diagnostic report in one StringBuilder and writes it out on demand. Begin
 * writes the header. RecordExtraction appends totals, each outline group's curves with the results
 * of GeometryHelper's drop tests, and then every candidate face's edge loops. Flush writes
 * everything buffered so far to a file. Nothing ever clears the buffer, so repeated calls keep
 * appending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace Finch
{
    /// <summary>
    /// Collects diagnostic snapshots of furniture/casework geometry extraction for offline analysis.
    ///
    /// The report captures the candidate top faces and every projected outline group with its
    /// curves and bbox, plus whether the "no top face" and "cover" tests would drop it.
    /// Output is written as plain text to the path chosen by the caller.
    /// </summary>
    internal class FurnitureDebugReport
    {
        /// <summary>
        /// One foot is exactly 304.8 mm; for example, 2.5 ft becomes 762.00 mm.
        /// </summary>
        private const double FEET_TO_MM = 304.8;
        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator whatever the machine's locale,
        /// so reports read the same everywhere.
        /// </summary>
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        private readonly StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// Begin sets this flag and RecordExtraction checks it. Calling Begin twice writes two
        /// headers.
        /// </summary>
        private bool _headerWritten;

        public void Begin(string familyName, string symbolName, ElementId instanceId)
        {
            _headerWritten = true;
            _sb.AppendLine("=== Furniture Debug Report ===");
            _sb.AppendLine("Family:     " + (familyName ?? "(null)"));
            _sb.AppendLine("Symbol:     " + (symbolName ?? "(null)"));
            _sb.AppendLine("InstanceId: " + (instanceId != null ? instanceId.ToString() : "(null)"));
            _sb.AppendLine("Generated:  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", INV));
            _sb.AppendLine("Units:      coordinates in millimetres (Revit-internal feet × 304.8) in world coords");
            _sb.AppendLine();
        }

        /// <summary>
        /// Records the complete extraction state: every candidate top face and every
        /// Solid outline group, plus which outlines the XY filters would drop and why.
        /// </summary>
        public void RecordExtraction(
            List<GeometryHelper.CandidateFace> candidateFaces,
            List<GeometryHelper.SolidOutlineGroup> outlineGroups,
            int nonSolidCurveCount,
            int finalOutlineCurveCount,
            int finalTopFaceEdgeCount)
        {
            // Without an earlier Begin call, a header with "(null)" placeholders is written first
            // so the report is never headerless.
            if (!_headerWritten) Begin(null, null, null);

            _sb.AppendLine("--- Totals ---");
            _sb.AppendLine("  Candidate top faces collected: " + candidateFaces.Count);
            _sb.AppendLine("  Outline groups collected:      " + outlineGroups.Count);
            _sb.AppendLine("  Non-solid loose curves:        " + nonSolidCurveCount);
            _sb.AppendLine("  Final top-face edge curves:    " + finalTopFaceEdgeCount);
            _sb.AppendLine("  Final outline curves:          " + finalOutlineCurveCount);
            _sb.AppendLine();

            _sb.AppendLine("--- Outline Groups (one per Solid that produced a projected outline) ---");
            for (int i = 0; i < outlineGroups.Count; i++)
            {
                var group = outlineGroups[i];
                // Lines written with AppendFormat end in "\n", while AppendLine uses
                // Environment.NewLine, so line endings can differ within one report.
                _sb.AppendFormat(INV, "Group #{0} (SolidIndex={1}, HasBbox={2})\n",
                    i, group.SolidIndex, group.HasBbox);
                if (group.HasBbox)
                {
                    _sb.AppendFormat(INV,
                        "  World bbox: X[{0:F2},{1:F2}] Y[{2:F2},{3:F2}] Z[{4:F2},{5:F2}] mm\n",
                        Mm(group.SolidBboxMinX), Mm(group.SolidBboxMaxX),
                        Mm(group.SolidBboxMinY), Mm(group.SolidBboxMaxY),
                        Mm(group.SolidBboxMinZ), Mm(group.SolidBboxMaxZ));
                    // The centre is the XY midpoint of the bounding box. For example, X from 1 ft
                    // to 3 ft gives 2 ft, written as 609.60 mm.
                    _sb.AppendFormat(INV,
                        "  Centre:    ({0:F2}, {1:F2}) mm\n",
                        Mm((group.SolidBboxMinX + group.SolidBboxMaxX) * 0.5),
                        Mm((group.SolidBboxMinY + group.SolidBboxMaxY) * 0.5));
                }
                else
                {
                    _sb.AppendLine("  World bbox: <Solid.GetBoundingBox returned null>");
                }

                _sb.AppendLine("  Projected outline curves: " + group.Curves.Count);

                // Line is tested before Arc, and every other curve class, such as ellipses or
                // splines, is counted as Other.
                int arcCount = 0, lineCount = 0, otherCount = 0;
                foreach (var c in group.Curves)
                {
                    if (c is Line) lineCount++;
                    else if (c is Arc) arcCount++;
                    else otherCount++;
                }
                _sb.AppendFormat(INV, "    by type: Line={0} Arc={1} Other={2}\n",
                    lineCount, arcCount, otherCount);

                int k = 0;
                foreach (var curve in group.Curves)
                {
                    _sb.AppendLine("    [" + k + "] " + DescribeCurve(curve));
                    k++;
                }

                // Re-run the drop tests so the report can say which filter would remove this outline.
                int faceIndex;
                // The no-top-face test runs first, and the cover test runs only when that one does
                // not drop the group, so each group reports at most one drop reason. The face
                // index returned by either test is not written to the report.
                bool noTopFaceDrop = GeometryHelper.DiagnoseRecessedNoTopFace(
                    group, candidateFaces, GeometryHelper.OcclusionTolerance, out faceIndex, out string noTopFaceMsg);
                if (noTopFaceDrop)
                {
                    _sb.AppendLine("  No-top-face drop: " + noTopFaceMsg);
                    _sb.AppendLine("  Outline DROPPED");
                }
                else
                {
                    bool covered = GeometryHelper.DiagnoseGroupCover(
                        group, candidateFaces, GeometryHelper.OcclusionTolerance, out faceIndex, out string coverMsg);
                    _sb.AppendLine("  Cover test: " + coverMsg);
                    // "kept" here means only that the whole-group tests passed; individual curves
                    // can still be clipped later.
                    _sb.AppendLine("  Outline " + (covered ? "DROPPED" : "kept (subject to per-curve clipping)"));
                }
                _sb.AppendLine();
            }

            _sb.AppendLine("--- Candidate Top Faces (every solid contributes its horizontal top-facing faces) ---");
            for (int i = 0; i < candidateFaces.Count; i++)
            {
                var face = candidateFaces[i];
                _sb.AppendFormat(INV, "Face #{0} (SolidIndex={1}): Z={2:F2} mm bbox X[{3:F2},{4:F2}] Y[{5:F2},{6:F2}]\n",
                    i, face.SolidIndex, Mm(face.Z), Mm(face.MinX), Mm(face.MaxX), Mm(face.MinY), Mm(face.MaxY));
                // When EdgeLoops is null, the face gets only its summary line.
                if (face.EdgeLoops != null)
                {
                    int li = 0;
                    foreach (var loop in face.EdgeLoops)
                    {
                        _sb.AppendLine("  Loop #" + (li++));
                        int ei = 0;
                        foreach (var c in loop)
                        {
                            _sb.AppendLine("    [" + (ei++) + "] " + DescribeCurve(c));
                        }
                    }
                }
            }
            _sb.AppendLine();
        }

        /// <summary>
        /// The whole buffer overwrites the target file. The buffer is kept, so a later Flush writes
        /// the earlier content again. Write failures are logged and swallowed, so the caller is not
        /// told.
        /// </summary>
        public void Flush(string filePath)
        {
            try
            {
                File.WriteAllText(filePath, _sb.ToString());
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
            }
        }

        private static double Mm(double feet) => feet * FEET_TO_MM;

        private static string DescribeCurve(Curve c)
        {
            if (c == null) return "<null>";
            XYZ start, end;
            // GetEndPoint can throw, for instance on an unbound curve. In that case the
            // description falls back to the class name alone.
            try
            {
                start = c.GetEndPoint(0);
                end = c.GetEndPoint(1);
            }
            catch
            {
                return c.GetType().Name + " <endpoints unavailable>";
            }
            string klass = c.GetType().Name;
            string geom = string.Format(INV,
                "{0} start=({1:F2},{2:F2},{3:F2}) end=({4:F2},{5:F2},{6:F2})",
                klass, Mm(start.X), Mm(start.Y), Mm(start.Z),
                    Mm(end.X), Mm(end.Y), Mm(end.Z));
            // Arcs also get their midpoint, centre and radius, since endpoints alone cannot tell
            // which way the arc bulges.
            if (c is Arc arc)
            {
                try
                {
                    // The normalized parameter 0.5 is the point halfway along the arc. If
                    // evaluation fails, the catch leaves the endpoint-only description unchanged.
                    XYZ mid = arc.Evaluate(0.5, normalized: true);
                    geom += string.Format(INV,
                        " mid=({0:F2},{1:F2},{2:F2}) center=({3:F2},{4:F2},{5:F2}) r={6:F2}",
                        Mm(mid.X), Mm(mid.Y), Mm(mid.Z),
                        Mm(arc.Center.X), Mm(arc.Center.Y), Mm(arc.Center.Z), Mm(arc.Radius));
                }
                catch { }
            }
            return geom;
        }
    }
}
