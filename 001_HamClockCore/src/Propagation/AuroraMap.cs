/*
 * Turns an aurora forecast JSON feed into a fixed 360 by 181 byte grid and keeps the latest copy
 * fetched over HTTP. AuroraService.LoadCached and RefreshAsync both pass raw bytes to
 * AuroraMap.Parse, which fills the grid and builds the map. The constructor then works out each
 * hemisphere's peak once, and Value and Sample only read the grid afterwards. Current, FetchedUtc,
 * NextRefreshUtc and LastError hold the service's state. A failed load or fetch leaves the
 * previous Current in place.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>
/// Zorza - NOAA/SWPC OVATION (ovation_aurora_latest.json): siatka 1° - 360 długości
/// na 181 szerokości (od -90 do 90), jeden bajt na komórkę. Próbkowanie dwuliniowe,
/// żeby tło nie było schodkowe.
/// </summary>
public sealed class AuroraMap
{
    /// <summary>
    /// Grid columns are east longitudes 0..359, rows are latitudes -90..90, so there are 65160
    /// cells in all.
    /// </summary>
    public const int LonCount = 360;
    public const int LatCount = 181;

    /// <summary>
    /// Row-major, index (lat + 90) * LonCount + lon, so it must hold at least LonCount * LatCount
    /// bytes; Parse keeps each value within 0..100.
    /// </summary>
    private readonly byte[] _p;

    internal AuroraMap(byte[] p, DateTime observationTimeUtc, DateTime forecastTimeUtc)
    {
        _p = p;
        ObservationTimeUtc = observationTimeUtc;
        ForecastTimeUtc = forecastTimeUtc;
        // A hemisphere peak stays 0 when every cell in it is 0.
        int north = 0, south = 0;
        for (var lat = -90; lat <= 90; lat++)
        {
            if (lat == 0) continue;                     // równik nie należy do żadnej półkuli
            // For example, lat -90 starts at index 0 and lat 90 at 180 * 360 = 64800.
            int row = (lat + 90) * LonCount, m = 0;
            for (var lon = 0; lon < LonCount; lon++)
                if (p[row + lon] > m) m = p[row + lon];
            if (lat > 0) north = Math.Max(north, m);
            else south = Math.Max(south, m);
        }
        MaxNorth = north;
        MaxSouth = south;
    }

    /// <summary>Czas obserwacji.</summary>
    public DateTime ObservationTimeUtc { get; }

    /// <summary>Czas prognozy.</summary>
    public DateTime ForecastTimeUtc { get; }

    /// <summary>
    /// Largest cell in rows for latitudes 1..90; MaxSouth does the same for -90..-1.
    /// </summary>
    public int MaxNorth { get; }

    public int MaxSouth { get; }

    /// <summary>Wartość komórki siatki, lon znormalizowany, lat obcięty.</summary>
    public int Value(int lonEast, int lat)
    {
        // A double modulo also wraps negative input: -10 gives (-10 + 360) % 360 = 350, and 725
        // gives 5.
        int lon = ((lonEast % LonCount) + LonCount) % LonCount;
        // Out-of-range latitudes take the edge row, so 95 reads the 90° row.
        int row = Math.Clamp(lat, -90, 90) + 90;
        return _p[row * LonCount + lon];
    }

    /// <summary>Próbkowanie dwuliniowe, z zawijaniem długości.</summary>
    public double Sample(double lat, double lon)
    {
        // A NaN coordinate reads as no aurora instead of reaching the array index.
        if (double.IsNaN(lat) || double.IsNaN(lon))
            return 0;
        double pos = Math.Clamp(lat, -90, 90) + 90;     // 0..180
        double elon = lon % 360;
        if (elon < 0) elon += 360;
        // A tiny negative longitude plus 360 can round to exactly 360, which would index one
        // column past the end.
        if (elon >= 360) elon = 0;

        // At lat 90, pos is 180, so la is 179 and dl is 1, and the result comes from row 180
        // alone.
        int la = Math.Min((int)pos, 179);               // dolna kratka (górna jest zawsze + 1)
        int lo = (int)elon;
        double dl = pos - la, dn = elon - lo;
        // lon 359.5 gives lo 359, lo2 0 and dn 0.5, blending the last column with the first.
        int lo2 = lo + 1 == LonCount ? 0 : lo + 1;      // zawijanie długości jest ciągłe
        int row = la * LonCount, row2 = row + LonCount;
        double sw = _p[row + lo];
        double se = _p[row + lo2];
        double nw = _p[row2 + lo];
        double ne = _p[row2 + lo2];
        // Example: sw 10, se 20, nw 30, ne 40, dn 0.5, dl 0.25 gives 15 along the lower row and 35
        // along the upper row, so 15 * 0.75 + 35 * 0.25 = 20.
        return (sw + (se - sw) * dn) * (1 - dl) + (nw + (ne - nw) * dn) * dl;
    }

    /// <summary>'coordinates' to tablice [lon_wsch, lat, moc]; kolejności nie ufamy - każdy punkt
    /// trafia do siatki po swoich współrzędnych.</summary>
    public static AuroraMap Parse(ReadOnlySpan<byte> json)
    {
        // Cells that no point reaches stay 0.
        var p = new byte[LonCount * LatCount];
        DateTime? obs = null, fc = null;
        int pts = 0;

        var r = new Utf8JsonReader(json, new JsonReaderOptions
        {
            AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip
        });

        while (r.Read())
        {
            // Only properties of the root object count, so nested keys with the same names are
            // ignored.
            if (r.TokenType != JsonTokenType.PropertyName || r.CurrentDepth != 1)
                continue;
            if (r.ValueTextEquals("Observation Time"u8))
            {
                // Steps onto the value; Time returns null for anything but a parsable string.
                r.Read();
                obs = Time(ref r);
            }
            else if (r.ValueTextEquals("Forecast Time"u8))
            {
                r.Read();
                fc = Time(ref r);
            }
            else if (r.ValueTextEquals("coordinates"u8))
            {
                r.Read();
                if (r.TokenType != JsonTokenType.StartArray)
                    throw new InvalidDataException("OVATION: „coordinates” nie jest tablicą.");
                while (r.Read() && r.TokenType != JsonTokenType.EndArray)
                {
                    if (r.TokenType != JsonTokenType.StartArray)
                    {
                        // Non-array entries are skipped whole, so an odd element doesn't end the
                        // outer loop.
                        r.Skip();
                        continue;
                    }
                    double lon = 0, lat = 0, aurora = 0;
                    // i counts every token, so a non-number keeps its slot and leaves that
                    // coordinate 0, and elements past the third are ignored.
                    int i = 0;
                    while (r.Read() && r.TokenType != JsonTokenType.EndArray)
                    {
                        if (r.TokenType == JsonTokenType.Number && r.TryGetDouble(out var v))
                        {
                            if (i == 0) lon = v;
                            else if (i == 1) lat = v;
                            else if (i == 2) aurora = v;
                        }
                        i++;
                    }
                    if (i < 3 || !double.IsFinite(lon) || !double.IsFinite(lat) || !double.IsFinite(aurora))
                        continue;                       // punkt z niepełnej trójki/NaN nie psuje całej mapy
                    // Rounding picks the nearest cell: lon 359.6 becomes 360, which wraps to 0,
                    // and lat 90.6 becomes 91, which is dropped.
                    var lo = (int)Math.Round(lon);
                    var la = (int)Math.Round(lat);
                    if (la is < -90 or > 90)
                        continue;
                    lo = ((lo % LonCount) + LonCount) % LonCount;
                    // A later point for the same cell overwrites an earlier one; aurora 120 is
                    // stored as 100 and -3 as 0.
                    p[(la + 90) * LonCount + lo] = (byte)Math.Clamp((int)Math.Round(aurora), 0, 100);
                    // Counts accepted points, duplicates included, not distinct cells.
                    pts++;
                }
            }
        }
        // The threshold is 65160 / 2 = 32580 points.
        if (pts < LonCount * LatCount / 2)              // za mało punktów nie starczy na mapę
            throw new InvalidDataException($"OVATION: za mało punktów siatki ({pts}).");
        if (obs is null && fc is null)
            throw new InvalidDataException("OVATION: brak czasu prognozy.");
        // When one time is missing, the other stands in for both.
        return new AuroraMap(p, obs ?? fc!.Value, fc ?? obs!.Value);
    }

    /// <summary>
    /// A string without an offset is read as UTC.
    /// </summary>
    private static DateTime? Time(ref Utf8JsonReader r)
    {
        if (r.TokenType != JsonTokenType.String ||
            !DateTime.TryParse(r.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
            return null;
        return t;
    }
}

/// <summary>
/// Sets NextRefreshUtc to RefreshInterval after a success and to RetryInterval after a failure, but
/// starts no timer of its own, so something outside must call RefreshAsync.
/// </summary>
public sealed class AuroraService
{
    /// <summary>Aktualna prognoza zorzy OVATION.</summary>
    public const string Url = "https://services.swpc.noaa.gov/json/ovation_aurora_latest.json";

    /// <summary>Normalny odstęp między pobraniami.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);

    /// <summary>Odstęp do ponownej próby po porażce.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(3);

    private static string CacheFile => Path.Combine(PropagationNet.CacheDir, "ovation_aurora_latest.json");

    /// <summary>Aktualna mapa, z ostatniego udanego pobrania.</summary>
    public AuroraMap? Current { get; private set; }

    /// <summary>
    /// MinValue means a refresh is due at once until a load or fetch sets it.
    /// </summary>
    public DateTime NextRefreshUtc { get; private set; } = DateTime.MinValue;
    public DateTime? FetchedUtc { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Ostatnia mapa z dysku, do pierwszego pobrania.</summary>
    public AuroraMap? LoadCached()
    {
        try
        {
            var f = CacheFile;
            if (!File.Exists(f))
                return null;
            var m = AuroraMap.Parse(File.ReadAllBytes(f));
            Current = m;
            // Uses the file's write time, so a copy older than RefreshInterval leaves
            // NextRefreshUtc in the past and the next check fetches.
            FetchedUtc = File.GetLastWriteTimeUtc(f);
            NextRefreshUtc = FetchedUtc.Value + RefreshInterval;
            return m;
        }
        catch (Exception ex)
        {
            Log.Add("OVATION - uszkodzona kopia: " + ex.Message);
            return null;
        }
    }

    public async Task<AuroraMap?> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            // The cache is written only after Parse succeeds, so a body that fails to parse never
            // replaces it.
            var body = await PropagationNet.Http.GetByteArrayAsync(Url, ct).ConfigureAwait(false);
            var m = AuroraMap.Parse(body);
            Current = m;
            FetchedUtc = DateTime.UtcNow;
            NextRefreshUtc = FetchedUtc.Value + RefreshInterval;
            LastError = null;
            PropagationNet.WriteAtomic(CacheFile, body);
            return m;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Current keeps the last good map; only the error and a sooner retry are recorded.
            LastError = PropagationNet.Describe(ex);
            NextRefreshUtc = DateTime.UtcNow + RetryInterval;
            Log.Add("OVATION - błąd pobierania: " + LastError);
            return null;
        }
    }
}
