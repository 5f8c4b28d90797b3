// Stand-in for the design server's plan generation engine (which is not rebuilt here).
// Plain work from the request and the plan templates the stand-in holds: each template whose
// bounds fit the requested bounds (the add-in's PlanFitCheck rule: same outline within 10 mm,
// from any start vertex, in either winding) is placed in those bounds by a quarter turn, an
// optional mirror and a translation, scored from how closely its corners meet the bounds, and
// drawn as a small PNG.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace FinchServer;

static class GeneratePlanEngine
{
    const double ToleranceMm = 10;

    /// <summary>
    /// The template placed in the bounds (world coordinates) and its score, or null when it does
    /// not fit.
    /// </summary>
    public static (JsonObject placed, double score)? Place(JsonObject template, JsonNode bounds)
    {
        var target = OpenRing(Ring(bounds));
        var source = OpenRing(Ring(template["bounds"]));
        if (target == null || source == null || target.Length != source.Length || target.Length == 0)
            return null;

        for (int quarter = 0; quarter < 4; quarter++)
        {
            foreach (var mirror in new[] { false, true })
            {
                // Row-major 4x4: rotation by quarter turns after an optional mirror in x.
                double c = Math.Round(Math.Cos(quarter * Math.PI / 2)), s = Math.Round(Math.Sin(quarter * Math.PI / 2));
                double mx = mirror ? -1 : 1;
                var m = new double[] { c * mx, -s, 0, 0, s * mx, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                var turned = source.Select(p => Apply(m, p, true)).ToArray();
                // Translation: the corner of least x and y of each outline meet.
                m[3] = target.Min(p => p[0]) - turned.Min(p => p[0]);
                m[7] = target.Min(p => p[1]) - turned.Min(p => p[1]);
                var placedRing = source.Select(p => Apply(m, p, true)).ToArray();
                var distance = MatchDistance(placedRing, target);
                if (distance == null) continue;

                var placed = (JsonObject)template.DeepClone();
                Transform(placed, m);
                return (placed, Math.Round(1 - distance.Value / ToleranceMm, 4));
            }
        }
        return null;
    }

    static double[][] Ring(JsonNode polygon)
    {
        var points = polygon?["polylines"]?[0]?["points"]?.AsArray();
        return points?.Select(p => new[] { (double)p[0], (double)p[1] }).ToArray();
    }

    static double[][] OpenRing(double[][] ring)
    {
        if (ring == null || ring.Length < 2 || !Close(ring[0], ring[^1])) return ring;
        return ring[..^1];
    }

    static bool Close(double[] p, double[] q) => Dist(p, q) <= ToleranceMm;

    static double Dist(double[] p, double[] q) => Math.Sqrt((p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]));

    /// <summary>
    /// Mean corner distance of the best alignment whose corners all meet within the tolerance;
    /// null when none does.
    /// </summary>
    static double? MatchDistance(double[][] a, double[][] b)
    {
        int n = a.Length;
        double? best = null;
        for (int offset = 0; offset < n; offset++)
        {
            foreach (var reversed in new[] { false, true })
            {
                double sum = 0;
                bool all = true;
                for (int i = 0; i < n && all; i++)
                {
                    int j = reversed ? ((offset - i) % n + n) % n : (offset + i) % n;
                    var d = Dist(a[i], b[j]);
                    all = d <= ToleranceMm;
                    sum += d;
                }
                if (all && (best == null || sum / n < best)) best = sum / n;
            }
        }
        return best;
    }

    static double[] Apply(double[] m, double[] p, bool translate)
    {
        double x = p[0], y = p[1], z = p.Length > 2 ? p[2] : 0, t = translate ? 1 : 0;
        return new[] { m[0] * x + m[1] * y + m[2] * z + m[3] * t, m[4] * x + m[5] * y + m[6] * z + m[7] * t, z };
    }

    /// <summary>A JSON point moved by m, as a new JSON point.</summary>
    static JsonArray Apply(double[] m, JsonArray p, bool translate) =>
        new(Apply(m, p.Select(v => (double)v).ToArray(), translate).Select(v => (JsonNode)v).ToArray());

    static void SetPoint(JsonNode holder, string key, double[] m, bool translate)
    {
        if (holder?[key] is JsonArray a && a.Count >= 2)
            holder[key] = Apply(m, a, translate);
    }

    static void SetPolygon(JsonNode polygon, double[] m)
    {
        foreach (var polyline in polygon?["polylines"]?.AsArray() ?? new JsonArray())
        {
            var points = polyline["points"].AsArray();
            for (int i = 0; i < points.Count; i++)
                points[i] = Apply(m, points[i].AsArray(), true);
        }
    }

    /// <summary>
    /// Moves every placed part of a plan template by m: bounds, wall guide vertices, plan
    /// objects, transitions, windows and sub-containers.
    /// </summary>
    static void Transform(JsonObject template, double[] m)
    {
        SetPolygon(template["bounds"], m);
        var vertices = template["wallGuides"]?["edgeGraph"]?["vertices"]?.AsArray();
        for (int i = 0; i < (vertices?.Count ?? 0); i++)
            vertices[i] = Apply(m, vertices[i].AsArray(), true);
        foreach (var key in new[] { "planObjects", "transitions", "windows" })
        {
            foreach (var item in template[key]?.AsArray() ?? new JsonArray())
            {
                SetPoint(item, "location", m, true);
                SetPoint(item, "direction", m, false);
            }
        }
        foreach (var sub in template["subContainers"]?.AsArray() ?? new JsonArray())
        {
            SetPolygon(sub["bounds"], m);
            SetPoint(sub, "referencePoint", m, true);
        }
    }

    /// <summary>
    /// Number of sub-containers whose space type has the given class.
    /// </summary>
    public static int CountRooms(JsonObject template, string spaceClass)
    {
        var ids = (template["spaceTypes"]?.AsArray() ?? new JsonArray())
            .Where(t => (string)t["class"] == spaceClass).Select(t => (string)t["id"]).ToHashSet();
        return (template["subContainers"]?.AsArray() ?? new JsonArray()).Count(s => ids.Contains((string)s["spaceTypeId"]));
    }

    /// <summary>
    /// A 128x128 grey PNG of the placed template: its bounds and wall guides in black.
    /// </summary>
    public static byte[] Image(JsonObject placed)
    {
        const int size = 128;
        var pixels = new byte[size, size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) pixels[y, x] = 255;

        var lines = new List<(double[] a, double[] b)>();
        var ring = Ring(placed["bounds"]) ?? Array.Empty<double[]>();
        for (int i = 0; i + 1 < ring.Length; i++) lines.Add((ring[i], ring[i + 1]));
        var graph = placed["wallGuides"]?["edgeGraph"];
        var vertices = graph?["vertices"]?.AsArray().Select(v => new[] { (double)v[0], (double)v[1] }).ToArray();
        foreach (var edge in graph?["edges"]?.AsArray() ?? new JsonArray())
            if (vertices != null && edge.AsArray().Count == 2)
                lines.Add((vertices[(int)edge[0]], vertices[(int)edge[1]]));

        var all = lines.SelectMany(l => new[] { l.a, l.b }).ToArray();
        if (all.Length > 0)
        {
            double minX = all.Min(p => p[0]), minY = all.Min(p => p[1]);
            double scale = (size - 9) / Math.Max(1, Math.Max(all.Max(p => p[0]) - minX, all.Max(p => p[1]) - minY));
            foreach (var (a, b) in lines)
            {
                int steps = size * 2;
                for (int k = 0; k <= steps; k++)
                {
                    double t = (double)k / steps;
                    int x = 4 + (int)((a[0] + (b[0] - a[0]) * t - minX) * scale);
                    int y = size - 5 - (int)((a[1] + (b[1] - a[1]) * t - minY) * scale);
                    pixels[y, x] = 0;
                }
            }
        }
        return Png(pixels);
    }

    static byte[] Png(byte[,] pixels)
    {
        int h = pixels.GetLength(0), w = pixels.GetLength(1);
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
        {
            for (int y = 0; y < h; y++)
            {
                z.WriteByte(0);
                for (int x = 0; x < w; x++) z.WriteByte(pixels[y, x]);
            }
        }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        BigEndian(header, 0, (uint)w);
        BigEndian(header, 4, (uint)h);
        header[8] = 8; // bit depth, colour type 0 (grey)
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BigEndian(head, 0, (uint)data.Length);
        System.Text.Encoding.ASCII.GetBytes(type).CopyTo(head, 4);
        s.Write(head);
        s.Write(data);
        uint crc = 0xFFFFFFFF;
        foreach (var b in head[4..].Concat(data))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        var tail = new byte[4];
        BigEndian(tail, 0, ~crc);
        s.Write(tail);
    }

    static void BigEndian(byte[] buffer, int at, uint value)
    {
        buffer[at] = (byte)(value >> 24);
        buffer[at + 1] = (byte)(value >> 16);
        buffer[at + 2] = (byte)(value >> 8);
        buffer[at + 3] = (byte)value;
    }
}
