/*
 * Parses a pipe-separated text grid of HF absorption into an ascending latitude axis, a strictly
 * increasing longitude axis and row-major float values. Parse checks the layout and the header
 * time, and the constructor finds the peak and copies the header fields. Sample interpolates
 * bilinearly through Locate, clamping latitude at the edges and wrapping longitude when the axis
 * spans the whole circle.
 */
using System.Globalization;
using System.IO;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>
/// D-RAP - mapa absorpcji HF w warstwie D od SWPC (drap_global_frequencies.txt).
///
/// Format: nagłówek z liniami `#` (klucz: wartość), separatory `---`, oś długości w pierwszym
/// wierszu bez `|` (rosnąco), potem wiersze „szerokość | wartości”.
/// </summary>
public sealed class DrapGrid
{
    /// <summary>
    /// Ascending and unique once built by Parse.
    /// </summary>
    private readonly double[] _lats;
    private readonly double[] _lons;
    /// <summary>
    /// Row-major, _lats.Length rows by _lons.Length columns.
    /// </summary>
    private readonly float[] _values;
    /// <summary>
    /// Example: lons -178..178 in steps of 4 give 356 + 4 = 360 ≥ 359.9, so the last column joins
    /// the first.
    /// </summary>
    private readonly bool _wrap;

    internal DrapGrid(double[] lats, double[] lons, float[] values,
        DateTime productTimeUtc, IReadOnlyDictionary<string, string> header)
    {
        _lats = lats;
        _lons = lons;
        _values = values;
        ProductTimeUtc = productTimeUtc;
        _wrap = lons.Length > 1 && lons[^1] - lons[0] + (lons[1] - lons[0]) >= 359.9;

        // The strict comparison keeps the first index among equal peaks.
        var maxIndex = 0;
        for (var i = 1; i < values.Length; i++)
            if (values[i] > values[maxIndex])
                maxIndex = i;
        Max = values.Length > 0 ? values[maxIndex] : 0;           // szczyt i jego położenie
        // Values are row-major, so maxIndex / W is the latitude row and maxIndex % W is the
        // longitude column.
        MaxLat = values.Length > 0 ? lats[maxIndex / lons.Length] : 0;
        // Example: with 90 longitudes, maxIndex 185 is row 2, column 5.
        MaxLon = values.Length > 0 ? lons[maxIndex % lons.Length] : 0;
        // A missing key gives an empty string; Parse's dictionary matches keys case-insensitively.
        RecoveryTime = H("Estimated Recovery Time");
        XRayMessage = H("X-RAY Message");
        XRayWarning = H("X-RAY Warning");
        ProtonMessage = H("Proton Message");
        ProtonWarning = H("Proton Warning");

        string H(string key) => header.TryGetValue(key, out var v) ? v : "";
    }

    public DateTime ProductTimeUtc { get; }

    public IReadOnlyList<double> Latitudes => _lats;
    public IReadOnlyList<double> Longitudes => _lons;

    public double Max { get; }

    public double MaxLat { get; }

    public double MaxLon { get; }
    public string RecoveryTime { get; }
    public string XRayMessage { get; }
    public string XRayWarning { get; }
    public string ProtonMessage { get; }
    public string ProtonWarning { get; }

    public double Sample(double lat, double lon)
    {
        if (_values.Length == 0 || double.IsNaN(lat) || double.IsNaN(lon))
            return 0;
        // Latitude never wraps: points beyond the axis take the edge row.
        int la0, la1; double tl; Locate(_lats, lat, false, out la0, out la1, out tl);
        int lo0, lo1; double to; Locate(_lons, lon, _wrap, out lo0, out lo1, out to);
        int W = _lons.Length;
        double v00 = _values[la0 * W + lo0], v01 = _values[la0 * W + lo1];
        double v10 = _values[la1 * W + lo0], v11 = _values[la1 * W + lo1];
        return (v00 + (v01 - v00) * to) * (1 - tl) + (v10 + (v11 - v10) * to) * tl;
    }

    public int LatCount => _lats.Length;
    public int LonCount => _lons.Length;

    /// <summary>
    /// Same row-major layout as Sample uses, without range checks.
    /// </summary>
    public float this[int latIndex, int lonIndex] => _values[latIndex * _lons.Length + lonIndex];

    /// <summary>Dolna i górna komórka oraz ułamek — przy zawijaniu za ostatnią długością łączymy z pierwszą, żeby nie było szczeliny.</summary>
    private static void Locate(double[] axis, double v, bool wrap, out int i0, out int i1, out double t)
    {
        var n = axis.Length;
        i0 = i1 = 0;
        t = 0;
        // A one-point axis always maps to index 0 with no blending.
        if (n == 1)
            return;
        if (wrap)
        {
            var first = axis[0];
            // Brings v into [first, first + 360); rounding can still land on first + 360, which is
            // reset to first.
            v = first + (((v - first) % 360 + 360) % 360);
            if (v >= first + 360)
                v = first;
            if (v >= axis[n - 1])
            {
                var span = first + 360 - axis[n - 1];
                i0 = n - 1;
                i1 = 0;
                // Example: axis -178..178 step 4 and v 179 give span 4 and t 0.25; v -179 becomes
                // 181, so t is 0.75.
                t = span > 0 ? (v - axis[n - 1]) / span : 0;
                return;
            }
        }
        else
        {
            // Below the axis, the outs stay at 0, 0, 0, which clamps to the first entry.
            if (v <= axis[0]) return;
            if (v >= axis[n - 1]) { i0 = i1 = n - 1; return; }
        }
        var b = Array.BinarySearch(axis, v);
        if (b >= 0) { i0 = i1 = b; return; }
        // The complement is the insertion point: for axis 0, 2, 4 and v 3 it is 2, so i0 1, i1 2,
        // t 0.5.
        b = ~b;
        i0 = b - 1;
        i1 = b;
        t = (v - axis[i0]) / (axis[i1] - axis[i0]);
    }

    public static DrapGrid Parse(string text)
    {
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        double[]? lons = null;
        var rows = new List<(double Lat, float[] Vals)>();
        using var sr = new StringReader(text);
        for (string? line; (line = sr.ReadLine()) != null;)
        {
            var l = line.Trim();
            if (l.Length == 0)
                continue;
            if (l[0] == '#')
            {
                // Key lies between '#' and the first colon, so values may hold further colons, as
                // in times; c > 1 rejects an empty key.
                var c = l.IndexOf(':');
                if (c > 1)
                    header[l.Substring(1, c - 1).Trim()] = l[(c + 1)..].Trim();
                continue;
            }
            if (l.StartsWith("---", StringComparison.Ordinal))
                continue;
            var bar = l.IndexOf('|');
            if (bar < 0)
            {
                // Only the first line without a bar becomes the longitude axis; later ones are
                // ignored.
                if (lons is null)
                    lons = Numbers(l, "długości");
                continue;
            }
            if (lons is null)
                throw new InvalidDataException("D-RAP: wiersz danych przed osią długości.");
            if (!double.TryParse(l[..bar].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat))
                throw new InvalidDataException($"D-RAP: zła szerokość w wierszu „{Short(l)}”.");
            var vals = Numbers(l[(bar + 1)..], "wartości");
            if (vals.Length != lons.Length)
                throw new InvalidDataException($"D-RAP: wiersz {lat} ma {vals.Length} wartości zamiast {lons.Length}.");
            rows.Add((lat, Array.ConvertAll(vals, x => (float)x)));
        }
        // Interpolation needs at least two points on each axis.
        if (lons is null || lons.Length < 2 || rows.Count < 2)
            throw new InvalidDataException("D-RAP: brak siatki w pliku.");
        // Strictly increasing longitudes are what BinarySearch in Locate relies on.
        for (var i = 1; i < lons.Length; i++)
            if (lons[i] <= lons[i - 1])
                throw new InvalidDataException("D-RAP: długości nie rosną.");
        // Sorting lets the file list latitudes in any order and puts duplicates side by side for
        // the check below.
        rows.Sort((a, b) => a.Lat.CompareTo(b.Lat));
        var lats = new double[rows.Count];
        var values = new float[rows.Count * lons.Length];
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0 && rows[i].Lat == rows[i - 1].Lat)
                throw new InvalidDataException("D-RAP: powtórzona szerokość " + rows[i].Lat + ".");
            lats[i] = rows[i].Lat;
            Array.Copy(rows[i].Vals, 0, values, i * lons.Length, lons.Length);
        }
        if (!header.TryGetValue("Product Valid At", out var valid) || !ParseTime(valid, out var productTime))
            throw new InvalidDataException("D-RAP: brak czasu ważności mapy.");
        return new DrapGrid(lats, lons, values, productTime, header);
    }

    /// <summary>
    /// Splits on any whitespace; NaN and infinities are rejected as well as unparsable tokens.
    /// </summary>
    private static double[] Numbers(string s, string what)
    {
        var toks = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var o = new double[toks.Length];
        for (var i = 0; i < toks.Length; i++)
            if (!double.TryParse(toks[i], NumberStyles.Float, CultureInfo.InvariantCulture, out o[i]) || !double.IsFinite(o[i]))
                throw new InvalidDataException($"D-RAP: zły zapis liczby ({what}): „{Short(toks[i])}”.");
        return o;
    }

    private static bool ParseTime(string s, out DateTime t)
    {
        // „yyyy-MM-dd HH:mm[:ss]” albo „yyyy MM dd HHmm”, zawsze UTC
        s = s.Replace("UTC", "", StringComparison.OrdinalIgnoreCase).Trim();
        return DateTime.TryParseExact(s, ["yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy MM dd HHmm"],
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)
               || DateTime.TryParse(s, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t);
    }

    /// <summary>
    /// Limits quoted text in error messages to 40 characters.
    /// </summary>
    private static string Short(string s) => s.Length <= 40 ? s : s[..40] + "…";
}
