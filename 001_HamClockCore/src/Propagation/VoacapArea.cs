using System;
using System.Globalization;

namespace HamClock.Core.Propagation;

/// <summary>
/// Identifies a whole-globe VOACAP reliability map: point propagation at a fixed step across
/// the requested latitude band for one transmitter, month, sunspot number, frequency and UTC hour.
/// <see cref="GridKey"/> excludes the hour; <see cref="Key"/> adds it.
/// </summary>
public sealed record VoacapAreaRequest(
    double MyLat, double MyLon,
    int Year, int Month, double Ssn,
    double PowerW, double SnrDbHz, double FreqMHz, int HourUtc,
    double StepDeg = 10, double AntGainDbi = 0, int Noise = 153,
    double LatMin = -80, double LatMax = 80)
{
    /// <summary>
    /// Folds any hour into 0..23, negatives included: -1 gives 23 and 25 gives 1.
    /// </summary>
    public int Hour => ((HourUtc % 24) + 24) % 24;

    /// <summary>
    /// NaN or infinite steps fall back to 10°; others are held to 1..45°, which bounds the grid
    /// size asked of the server.
    /// </summary>
    public double Step => double.IsFinite(StepDeg) ? Math.Clamp(StepDeg, 1, 45) : 10;

    /// <summary>
    /// Lat1 is always the lower bound even if LatMin and LatMax are given reversed.
    /// </summary>
    double Lat1 => Math.Clamp(Math.Min(LatMin, LatMax), -90, 90);

    double Lat2 => Math.Clamp(Math.Max(LatMin, LatMax), -90, 90);

    /// <summary>Cache key for the map itself, without the hour.</summary>
    public string GridKey => string.Create(CultureInfo.InvariantCulture,
        $"{MyLat:0.00}|{MyLon:0.00}|{Year}-{Month}|{Math.Max(0, Ssn):0.#}|{PowerW:0.###}|{SnrDbHz:0.#}|"
        + $"{Math.Clamp(AntGainDbi, -20, 40):0.##}|{Noise}|{Math.Clamp(FreqMHz, 1, 30):0.###}|{Step:0.###}|"
        + $"{Lat1:0.###}|{Lat2:0.###}");

    /// <summary>Request/response key.</summary>
    public string Key => GridKey + "|" + Hour.ToString(CultureInfo.InvariantCulture);

    /// <summary>The server's AREA request line for this map.</summary>
    internal string ToLine(string id)
    {
        // The invariant culture keeps '.' as the decimal separator regardless of locale.
        string f(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        return string.Create(CultureInfo.InvariantCulture,
            $"{id} AREA {f(MyLat)} {f(MyLon)} {Year} {Month} {Math.Max(0, Ssn):0.#} {f(PowerW)} {SnrDbHz:0.#} "
            + $"{Math.Clamp(AntGainDbi, -20, 40):0.##} {Math.Clamp(Noise, 100, 200)} "
            + $"{f(Math.Clamp(FreqMHz, 1, 30))} {Hour} {f(Step)} {f(Lat1)} {f(Lat2)}");
    }
}

/// <summary>
/// One whole-globe reliability map, decoded from the server area response: rows x cols samples
/// row-major at <see cref="Step"/> degrees, south to north (the next row is the next <see cref="Step"/>
/// degrees north), west to east. Reliability is clamped to 0..1, SNR is in dB, MUF in MHz.
/// </summary>
public sealed class VoacapArea
{
    VoacapArea(VoacapAreaRequest request, int rows, int cols,
        double lat0, double lon0, double step, float[] rel, float[] snr, float[] muf)
    {
        Request = request; Rows = rows; Cols = cols;
        Lat0 = lat0; Lon0 = lon0; Step = step;
        Rel = rel; Snr = snr; Muf = muf;
        // Set when the response is decoded, not when the request was made.
        CreatedUtc = DateTime.UtcNow;
    }

    // The request this map answers; kept with the data.
    public VoacapAreaRequest Request { get; }

    public DateTime CreatedUtc { get; }

    // Round-trip time of the request.
    public TimeSpan Elapsed { get; internal set; }

    public int Rows { get; }

    public int Cols { get; }

    // Latitude/longitude of grid node [0,0] — the map's south-west corner.
    public double Lat0 { get; }

    public double Lon0 { get; }

    // Degrees between grid nodes.
    public double Step { get; }

    // Row-major grids, length Rows*Cols; row 0 is south, column 0 is west
    // (reliability 0..1 / SNR dB / MUF MHz).
    public float[] Rel { get; }

    public float[] Snr { get; }

    public float[] Muf { get; }

    public double LatOf(int row) => Lat0 + (row * Step);

    public double LonOf(int col) => Lon0 + (col * Step);

    /// <summary>
    /// Bilinear sample of <see cref="Rel"/> at an arbitrary coordinate; latitude is clamped to the map,
    /// longitude wraps 360°. NaN for a non-finite coordinate.
    /// </summary>
    public float RelAt(double lat, double lon) => Sample(Rel, lat, lon);

    /// <summary>Bilinear sample of <see cref="Snr"/> at an arbitrary coordinate; NaN for a non-finite coordinate.</summary>
    public float SnrAt(double lat, double lon) => Sample(Snr, lat, lon);

    /// <summary>Bilinear sample of <see cref="Muf"/> at an arbitrary coordinate; NaN for a non-finite coordinate.</summary>
    public float MufAt(double lat, double lon) => Sample(Muf, lat, lon);

    float Sample(float[] v, double lat, double lon)
    {
        if (!double.IsFinite(lat) || !double.IsFinite(lon))
            return float.NaN;

        // latitude: clamp to the box; longitude: fold into [0,360), and past the last column
        // interpolate across the wrap seam back to column 0
        double rf = Math.Clamp((lat - Lat0) / Step, 0, Rows - 1);
        // When rf sits on the last row (Rows-1), r1 stays on that row too, so r0+1 never indexes
        // past the grid.
        int r0 = Math.Min((int)rf, Rows - 1), r1 = Math.Min(r0 + 1, Rows - 1);
        double ft = rf - r0;

        // % keeps the dividend's sign, so -30 % 360 is -30; adding 360 turns it into 330.
        double ln = (lon - Lon0) % 360;
        if (ln < 0)
            ln += 360;
        int c0 = Math.Min((int)(ln / Step), Cols - 1);
        int c1;
        double fl;
        if (c0 < Cols - 1)
        {
            c1 = c0 + 1;
            // Fraction of the way from column c0 to c1, in 0..1.
            fl = (ln / Step) - c0;
        }
        else
        {
            c1 = 0;
            // Longitude gap between the last column and column 0 across the wrap. With 36 columns
            // at 10° it is 10°; a grid that already repeats its first meridian leaves 0, so the
            // last column is returned as is.
            double seam = 360 - ((Cols - 1) * Step);
            fl = seam > 1e-9 ? Math.Clamp((ln - ((Cols - 1) * Step)) / seam, 0, 1) : 0;
        }

        float v00 = v[r0 * Cols + c0], v01 = v[r0 * Cols + c1],
            v10 = v[r1 * Cols + c0], v11 = v[r1 * Cols + c1];
        // If any neighbour is NaN, return the nearest node instead, so one missing sample doesn't
        // blank the whole cell around it.
        if (float.IsNaN(v00) || float.IsNaN(v01) || float.IsNaN(v10) || float.IsNaN(v11))
            return v[(ft < 0.5 ? r0 : r1) * Cols + (fl < 0.5 ? c0 : c1)];

        double t = v00 + (v01 - v00) * fl, b = v10 + (v11 - v10) * fl;
        return (float)(t + (b - t) * ft);
    }

    // Grid response: `<rows> <cols> <lat0> <lon0> <step>` then rows*cols floats per grid
    // (reliability, SNR, MUF).
    internal static VoacapArea? Parse(string s, VoacapAreaRequest r)
    {
        var iv = CultureInfo.InvariantCulture;
        int pos = 0;
        if (!Next(s, ref pos, out var t) || !int.TryParse(t, NumberStyles.Integer, iv, out var rows)
            || !Next(s, ref pos, out t) || !int.TryParse(t, NumberStyles.Integer, iv, out var cols)
            || !Next(s, ref pos, out t) || !double.TryParse(t, NumberStyles.Float, iv, out var lat0)
            || !Next(s, ref pos, out t) || !double.TryParse(t, NumberStyles.Float, iv, out var lon0)
            || !Next(s, ref pos, out t) || !double.TryParse(t, NumberStyles.Float, iv, out var step))
        {
            return null;
        }

        // bound before the multiply, then allocate once and fill:
        if (rows <= 0 || cols <= 0 || (long)rows * cols > 1_000_000 || !(step > 0)
            || !double.IsFinite(lat0) || !double.IsFinite(lon0))
        {
            return null;
        }

        int n = rows * cols;
        var grids = new[] { new float[n], new float[n], new float[n] };
        // Grid order in the response is reliability, then SNR, then MUF.
        for (int g = 0; g < 3; g++)
        {
            for (int i = 0; i < n; i++)
            {
                if (!Next(s, ref pos, out t) || !float.TryParse(t, NumberStyles.Float, iv, out grids[g][i]))
                    return null;

                // reliability has no meaningful value outside 0..1, so clamp
                if (g == 0 && !float.IsNaN(grids[g][i]))
                    grids[g][i] = Math.Clamp(grids[g][i], 0f, 1f);
            }
        }

        // A token left over after three full grids means a size mismatch, so the whole response is
        // rejected.
        return Next(s, ref pos, out _) ? null : new VoacapArea(r, rows, cols, lat0, lon0, step, grids[0], grids[1], grids[2]);
    }

    // The next space-separated token of the response — a span over the response line, so
    // parsing a map does not allocate per sample:
    static bool Next(string s, ref int pos, out ReadOnlySpan<char> token)
    {
        while (pos < s.Length && s[pos] == ' ')
            pos++;
        int from = pos;
        while (pos < s.Length && s[pos] != ' ')
            pos++;
        // A span over the string, so reading a sample copies nothing.
        token = ((ReadOnlySpan<char>)s).Slice(from, pos - from);
        // False only when no characters remain, which marks the end of the response.
        return pos > from;
    }
}
