/*
 * Loads CQ and ITU zone outlines from a JSON document, which may be gzip-compressed, and answers
 * which zone holds a given point. Default runs LoadDefault once; it reads the embedded resource
 * through Load(Stream) into Load(byte[]). That method checks the header, runs Decode on each
 * delta-coded ring to get degree points with long edges split into shorter ones, and builds each
 * HamZone. The HamZone constructor works out the bounding box and orientation of every ring. Find
 * and Get scan one family of zones, which is sorted by number.
 */
using System.IO.Compression;
using System.Text.Json;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Geo;

/// <summary>
/// Jedna strefa CQ albo ITU. Kontury są współrzędnymi geograficznymi (w stopniach).
/// </summary>
public sealed class HamZone
{
    /// <summary>
    /// Each ring is a flat array [lon0, lat0, lon1, lat1, …] in degrees, holding at least three
    /// points.
    /// </summary>
    private readonly float[][] _rings;
    /// <summary>
    /// One entry per ring, either null or one flag per point. A flag marks the edge that starts at
    /// that point, and split points inherit the flag of their original edge.
    /// </summary>
    private readonly bool[][]? _seams;
    /// <summary>
    /// A ring is true when its shoelace area is positive, meaning counterclockwise with lon as x
    /// and lat as y.
    /// </summary>
    private readonly bool[] _ccw;

    internal HamZone(HamZoneKind kind, int number, string name, double labelLat, double labelLon,
        float[][] rings, bool[][]? seams)
    {
        Kind = kind;
        Number = number;
        Name = name;
        LabelLat = labelLat;
        LabelLon = labelLon;
        _rings = rings;
        _seams = seams;
        _ccw = new bool[rings.Length];
        // When there are no rings these start values remain, min is above max, and Contains
        // rejects every point.
        float minLon = float.MaxValue, minLat = float.MaxValue, maxLon = float.MinValue, maxLat = float.MinValue;
        for (int r = 0; r < rings.Length; r++)
        {
            float[] pts = rings[r];
            int m = pts.Length / 2;
            double area = 0;
            for (int i = 0; i < m; i++)
            {
                int j = i + 1 == m ? 0 : i + 1;
                // Shoelace term that sums to twice the signed area. For the square
                // (0,0),(1,0),(1,1),(0,1) the terms are 0+1+1+0=2, so the ring is
                // counterclockwise.
                area += (double)pts[2 * i] * pts[2 * j + 1] - (double)pts[2 * j] * pts[2 * i + 1];
                minLon = Math.Min(minLon, pts[2 * i]); maxLon = Math.Max(maxLon, pts[2 * i]);
                minLat = Math.Min(minLat, pts[2 * i + 1]); maxLat = Math.Max(maxLat, pts[2 * i + 1]);
            }
            _ccw[r] = area > 0;
        }
        MinLon = minLon; MinLat = minLat; MaxLon = maxLon; MaxLat = maxLat;
    }

    public HamZoneKind Kind { get; }
    public int Number { get; }
    public string Name { get; }
    public double LabelLat { get; }
    public double LabelLon { get; }

    /// <summary>Zasięg geograficzny konturów.</summary>
    public float MinLon { get; }
    public float MinLat { get; }
    public float MaxLon { get; }
    public float MaxLat { get; }

    public IReadOnlyList<float[]> Rings => _rings;
    public IReadOnlyList<bool[]>? Seams => _seams;
    public IReadOnlyList<bool> Ccw => _ccw;

    public string Title => (Kind == HamZoneKind.Cq ? "CQ " : "ITU ") + Number;

    /// <summary>Punkt w polu strefy (reguła parzystości).</summary>
    public bool Contains(double lat, double lon)
    {
        if (double.IsNaN(lat) || double.IsNaN(lon)) return false;
        // Sprowadzenie długości do przedziału [-180, 180).
        lon = (((lon + 180) % 360) + 360) % 360 - 180;
        // A cheap bounding-box test that skips the ring tests for far-away points.
        if (lat < MinLat || lat > MaxLat || lon < MinLon || lon > MaxLon) return false;
        bool inside = false;
        // Even-odd rule across rings: a point lying in two rings, such as an outer ring and a hole
        // inside it, is outside.
        foreach (float[] ring in _rings)
            if (RingContains(ring, lon, lat)) inside = !inside;
        return inside;
    }

    private static bool RingContains(float[] a, double x, double y)
    {
        bool c = false;
        int m = a.Length / 2;
        for (int i = 0, j = m - 1; i < m; j = i++)
        {
            double xi = a[2 * i], yi = a[2 * i + 1], xj = a[2 * j], yj = a[2 * j + 1];
            // Ray casting toward +x. The straddle test leaves out horizontal edges, which also
            // keeps yj-yi away from zero in the division.
            if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi) c = !c;
        }
        return c;
    }

    public override string ToString() => Title;
}

/// <summary>Strefy CQ/ITU wczytane z pliku stref.</summary>
public sealed class Zones
{
    public const string ResourceName = "HamClock.Core.Geo.zones.json.gz";
    public const string Format = "HamClock-zones";
    public const double DefaultMaxSegmentDeg = 1.0;

    /// <summary>
    /// With ExecutionAndPublication LoadDefault runs at most once. A null result is cached too, so
    /// a failed load is never retried.
    /// </summary>
    private static readonly Lazy<Zones?> DefaultLazy = new(LoadDefault, LazyThreadSafetyMode.ExecutionAndPublication);
    private readonly HamZone[] _cq;
    private readonly HamZone[] _itu;

    private Zones(HamZone[] cq, HamZone[] itu, string source, string license)
    {
        _cq = cq;
        _itu = itu;
        Source = source;
        License = license;
        // CQ zones come first and ITU zones follow, each family in number order.
        All = cq.Concat(itu).ToArray();
    }

    public static Zones? Default => DefaultLazy.Value;
    public IReadOnlyList<HamZone> Cq => _cq;
    public IReadOnlyList<HamZone> Itu => _itu;
    public IReadOnlyList<HamZone> All { get; }
    public string Source { get; }
    public string License { get; }

    public IReadOnlyList<HamZone> Of(HamZoneKind kind) => kind == HamZoneKind.Cq ? _cq : _itu;

    /// <summary>
    /// Linear search that returns the first zone with that number, or null.
    /// </summary>
    public HamZone? Get(HamZoneKind kind, int number)
    {
        foreach (HamZone z in Of(kind))
            if (z.Number == number) return z;
        return null;
    }

    /// <summary>Strefa danej rodziny zawierająca punkt o podanych wsp. geograficznych.</summary>
    public HamZone? Find(HamZoneKind kind, double lat, double lon)
    {
        // When zones overlap, the one earlier in number order wins. Null means no zone of that
        // family contains the point.
        foreach (HamZone z in Of(kind))
            if (z.Contains(lat, lon)) return z;
        return null;
    }

    private static Zones? LoadDefault()
    {
        // Exceptions are logged and turned into null so that Default never throws.
        try { return LoadEmbedded(); }
        catch (Exception ex) { Log.AddException(ex, "Strefy CQ/ITU"); return null; }
    }

    public static Zones LoadEmbedded()
    {
        using Stream s = typeof(Zones).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new FileNotFoundException("Brak zasobu stref " + ResourceName);
        return Load(s);
    }

    public static Zones Load(Stream s, double maxSegmentDeg = DefaultMaxSegmentDeg)
    {
        using MemoryStream ms = new();
        // The stream is buffered so the byte overload can look at the first two bytes.
        s.CopyTo(ms);
        return Load(ms.ToArray(), maxSegmentDeg);
    }

    public static Zones Load(byte[] data, double maxSegmentDeg = DefaultMaxSegmentDeg)
    {
        // The gzip magic bytes decide whether to decompress. Anything else is parsed as plain
        // JSON.
        if (data.Length >= 2 && data[0] == 0x1F && data[1] == 0x8B)
        {
            using GZipStream gz = new(new MemoryStream(data), CompressionMode.Decompress);
            using MemoryStream gzOut = new();
            gz.CopyTo(gzOut);
            data = gzOut.ToArray();
        }
        using JsonDocument doc = JsonDocument.Parse(data);
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("format", out JsonElement fmt)
            || fmt.ValueKind != JsonValueKind.String
            || fmt.GetString() != Format)
            throw new InvalidDataException("To nie jest plik stref CQ/ITU (brak nagłówka " + Format + ").");
        if (!root.TryGetProperty("version", out JsonElement ver) || !ver.TryGetInt32(out int version) || version != 1)
            throw new InvalidDataException("Nieobsługiwana wersja pliku stref.");
        // Size of one integer step in degrees. With 0.01 a code of 12345 becomes 123.45°. A
        // missing or non-positive value falls back to 0.01.
        double unit = 0.01;
        if (root.TryGetProperty("unit", out JsonElement u) && u.TryGetDouble(out double uv) && uv > 0) unit = uv;

        List<HamZone> cq = new(), itu = new();
        if (!root.TryGetProperty("zones", out JsonElement zones) || zones.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Plik stref bez listy stref.");
        foreach (JsonElement z in zones.EnumerateArray())
        {
            string kindTxt = Str(z, "kind");
            HamZoneKind kind = kindTxt.Equals("CQ", StringComparison.OrdinalIgnoreCase) ? HamZoneKind.Cq
                : kindTxt.Equals("ITU", StringComparison.OrdinalIgnoreCase) ? HamZoneKind.Itu
                : throw new InvalidDataException($"Nieznany rodzaj strefy „{kindTxt}”.");
            if (!z.TryGetProperty("number", out JsonElement numE) || !numE.TryGetInt32(out int number))
                throw new InvalidDataException("Strefa bez numeru.");
            string name = Str(z, "name");
            List<float[]> rings = new();
            List<bool[]> seams = new();
            JsonElement qr = z.GetProperty("rings");
            // Seams are optional. When absent, qs stays Undefined and the array test below fails.
            z.TryGetProperty("seams", out JsonElement qs);
            // si follows the ring index even for rings dropped later, so seams[si] stays paired
            // with its ring.
            int si = 0;
            foreach (JsonElement r in qr.EnumerateArray())
            {
                int[] q = new int[r.GetArrayLength()];
                int k = 0;
                foreach (JsonElement v in r.EnumerateArray()) q[k++] = v.GetInt32();
                HashSet<int>? edges = null;
                if (qs.ValueKind == JsonValueKind.Array && si < qs.GetArrayLength()
                    && qs[si].ValueKind == JsonValueKind.Array)
                    foreach (JsonElement e in qs[si].EnumerateArray()) (edges ?? (edges = new())).Add(e.GetInt32());
                var (pts, seam) = Decode(q, unit, edges, maxSegmentDeg);
                // Rings with fewer than three points are skipped. Rings and seams are added
                // together so their indexes match.
                if (pts.Length >= 6) { rings.Add(pts); seams.Add(seam); }
                si++;
            }
            // Without a label the position stays at (0, 0). The file stores it as lon, lat in
            // units.
            double labelLat = 0, labelLon = 0;
            if (z.TryGetProperty("label", out JsonElement lb) && lb.ValueKind == JsonValueKind.Array
                && lb.GetArrayLength() >= 2)
            {
                labelLon = lb[0].GetDouble() * unit;
                labelLat = lb[1].GetDouble() * unit;
            }
            HamZone hz = new(kind, number, name, labelLat, labelLon, rings.ToArray(), seams.ToArray());
            (kind == HamZoneKind.Cq ? cq : itu).Add(hz);
        }
        cq.Sort((a, b) => a.Number.CompareTo(b.Number));
        itu.Sort((a, b) => a.Number.CompareTo(b.Number));
        return new Zones(cq.ToArray(), itu.ToArray(), Str(root, "source"), Str(root, "license"));
    }

    internal static string Str(JsonElement o, string name)
    {
        // A missing or non-string property gives "".
        return o.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? "" : "";
    }

    /// <summary>Kody różnicowe → punkty w stopniach, z zagęszczeniem długich odcinków
    /// (poza krawędziami biegunowymi).</summary>
    private static (float[] pts, bool[]? seam) Decode(int[] q, double unit, HashSet<int>? seamEdges, double maxSeg)
    {
        // Values come in lon/lat pairs, and an odd trailing value is ignored.
        int n = q.Length / 2;
        double[] lon = new double[n], lat = new double[n];
        int cx = 0, cy = 0;
        for (int i = 0; i < n; i++)
        {
            // Running sums turn deltas into absolute positions. With unit 0.01,
            // (1000,500),(200,-100) gives (10,5)° then (12,4)°.
            cx += q[2 * i]; cy += q[2 * i + 1];
            lon[i] = cx * unit; lat[i] = cy * unit;
        }
        List<float> outPts = new(n * 2);
        List<bool>? seams = seamEdges != null ? new(n) : null;
        for (int i = 0; i < n; i++)
        {
            // The last point joins back to the first, which closes the ring.
            int j = i + 1 == n ? 0 : i + 1;
            bool seam = seamEdges != null && seamEdges.Contains(i);
            double dx = lon[j] - lon[i], dy = lat[j] - lat[i];
            // Edges that run along a pole, with both ends at |lat| ≥ 89.999, are left as one
            // segment.
            bool polar = Math.Abs(lat[i]) >= 89.999 && Math.Abs(lat[j]) >= 89.999;
            // Number of pieces for the longer of dx or dy. When dx=2.5 and maxSeg=1 it is
            // ceil(2.5)=3. The -1e-9 stops an exact 2.0 from becoming 3 through rounding. A maxSeg
            // of 0 or less turns splitting off.
            int steps = maxSeg > 0 && !polar
                ? Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy)) / maxSeg - 1e-9))
                : 1;
            // Adds points at t=0, 1/3, 2/3 and so on. The edge's end point is added by the next
            // edge.
            for (int s = 0; s < steps; s++)
            {
                double t = (double)s / steps;
                outPts.Add((float)(lon[i] + dx * t));
                outPts.Add((float)(lat[i] + dy * t));
                seams?.Add(seam);
            }
        }
        // The seam array is kept only when at least one edge is flagged, otherwise it becomes
        // null.
        bool[]? arr = seams != null && seams.Contains(true) ? seams.ToArray() : null;
        return (outPts.ToArray(), arr);
    }
}
