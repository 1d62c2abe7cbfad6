using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>
/// Pogoda kosmiczna z NOAA SWPC. Produkty są publiczne i nie wymagają klucza, więc
/// pobieramy je wprost z <c>services.swpc.noaa.gov</c>.
///
/// Parser nie zależy od jednej nazwy pola ani od jednego kształtu danych. NOAA podaje serie
/// jako tabele, w których pierwszy wiersz to nagłówki, albo jako listy obiektów. Liczby
/// przychodzą raz jako liczby JSON, raz jako tekst. Pola rozpoznajemy po kilku znanych
/// nazwach (np. <c>Kp</c>, <c>kp_index</c>).
/// </summary>
public sealed class SpaceWeatherService
{
    public const string KpUrl    = "https://services.swpc.noaa.gov/products/noaa-planetary-k-index.json";
    public const string FluxUrl  = "https://services.swpc.noaa.gov/products/10cm-flux-30-day.json";
    public const string WindUrl  = "https://services.swpc.noaa.gov/products/summary/solar-wind-speed.json";
    public const string MagUrl   = "https://services.swpc.noaa.gov/products/summary/solar-wind-mag-field.json";
    public const string XRayUrl  = "https://services.swpc.noaa.gov/json/goes/primary/xrays-6-hour.json";
    public const string ScalesUrl = "https://services.swpc.noaa.gov/products/noaa-scales.json";

    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

    /// <summary>Ostatnia pełna próbka; <c>null</c> przed pierwszym udanym odświeżeniem.</summary>
    public SpaceWeather? Current { get; private set; }
    public string? LastError { get; private set; }

    public async Task<SpaceWeather?> RefreshAsync(CancellationToken ct = default)
    {
        // All six requests start before any await, so they run concurrently and the refresh takes
        // about as long as the slowest one.
        var kp = GetAsync(KpUrl, ct);
        var flux = GetAsync(FluxUrl, ct);
        var wind = GetAsync(WindUrl, ct);
        var mag = GetAsync(MagUrl, ct);
        var xray = GetAsync(XRayUrl, ct);
        var scales = GetAsync(ScalesUrl, ct);
        await Task.WhenAll(kp, flux, wind, mag, xray, scales).ConfigureAwait(false);

        // Only when the K-index, flux, wind-speed and X-ray fetches all fail is the refresh
        // treated as an outage; the magnetic field and scales alone are not enough to keep it
        // going.
        if (kp.Result is null && flux.Result is null && wind.Result is null && xray.Result is null)
        {
            LastError = "NOAA SWPC niedostępne";
            // An outage keeps the previous sample, so Current stays whatever the last good refresh
            // produced, or null.
            return Current;
        }
        try
        {
            // Any single product that failed yields an empty series or null here instead of
            // failing the whole sample.
            SpaceWeather sw = new()
            {
                Kp = Series(kp.Result, "Kp", "kp_index"),
                Flux = Series(flux.Result, "flux"),
                XRay = XRaySeries(xray.Result),
                SolarWindSpeed = Last(wind.Result, "proton_speed", "speed"),
                Bz = Last(mag.Result, "bz_gsm", "bz"),
                Bt = Last(mag.Result, "bt"),
                Scales = ParseScales(scales.Result),
                FetchedUtc = DateTime.UtcNow,
            };
            Current = sw;
            LastError = null;
            return sw;
        }
        catch (Exception e)
        {
            LastError = e.Message;
            Log.AddException(e, "NOAA SWPC");
            // A malformed payload throws from JsonDocument.Parse inside Series or XRaySeries and
            // ends up here.
            return Current;  // błąd parsowania nie kasuje tego, co już mamy
        }
    }

    private static async Task<byte[]?> GetAsync(string url, CancellationToken ct)
    {
        // A cancellation requested by the caller propagates; any other failure, including a
        // timeout-driven cancellation, becomes null so the other products can still be used.
        try { return await PropagationNet.Http.GetByteArrayAsync(url, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { Log.Add($"NOAA {url}: {PropagationNet.Describe(e)}"); return null; }
    }

    // --- parsowanie ---

    /// <summary>
    /// Seria czasowa z produktu NOAA. Oba formaty NOAA (tabela i lista obiektów)
    /// przechodzą przez tę samą ścieżkę: bierzemy pole o pierwszej znanej nazwie.
    /// </summary>
    internal static IReadOnlyList<TimedValue> Series(byte[]? json, params string[] fields)
    {
        List<TimedValue> list = [];
        if (json is null) return list;
        using JsonDocument doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;

        // W tabelowym formacie NOAA pierwszy wiersz to nagłówki kolumn; szukamy
        // indeksu pola w pierwszym wierszu, a w każdym kolejnym bierzemy wartość
        // z tej samej kolumny.
        int idx = -1;
        // Object rows and table rows are handled in the same loop, so a mixed array would still
        // yield values from both kinds.
        foreach (JsonElement row in doc.RootElement.EnumerateArray())
        {
            if (row.ValueKind == JsonValueKind.Object)
            {
                if (TryTime(row, out DateTime t))
                    foreach (string f in fields)
                        if (TryNum(row, f, out double v)) { list.Add(new TimedValue(t, v)); break; }
            }
            else if (row.ValueKind == JsonValueKind.Array && row.GetArrayLength() > 1)
            {
                // The first array row with more than one element is taken as the header row and
                // never yields a value itself.
                if (idx < 0)
                {
                    int i = 0;
                    foreach (JsonElement h in row.EnumerateArray())
                    {
                        if (h.ValueKind == JsonValueKind.String
                            && Array.Exists(fields, f => string.Equals(f, h.GetString(), StringComparison.OrdinalIgnoreCase)))
                            idx = i;
                        i++;
                    }
                    // Falling back to column 1 means a table with unknown headers still produces a
                    // series from the second column.
                    if (idx < 0) idx = 1;  // brak znanego nagłówka - bierzemy kolumnę [1]
                }
                else if (idx < row.GetArrayLength())
                {
                    JsonElement t = row[0];
                    // The time always comes from column 0, and ToString accepts a time given as
                    // either a string or a number.
                    if (ParseTime(t.ToString(), out DateTime dt) && ParseNum(row[idx], out double v))
                        list.Add(new TimedValue(dt, v));
                }
            }
        }
        // NOAA order is not relied on; sorting by time lets Last take the newest entry with s[^1].
        list.Sort((a, b) => a.TimeUtc.CompareTo(b.TimeUtc));
        return list;
    }

    /// <summary>
    /// Strumień GOES zawiera kilka kanałów energii; bierzemy tylko kanał
    /// 0.1-0.8 nm, żeby w jednej serii nie mieszać różnych kanałów.
    /// </summary>
    private static IReadOnlyList<TimedValue> XRaySeries(byte[]? json)
    {
        List<TimedValue> list = [];
        if (json is null) return list;
        using JsonDocument doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (JsonElement row in doc.RootElement.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            // GetString throws if "energy" is not a string or null, and that exception aborts the
            // whole refresh through the catch in RefreshAsync.
            if (!row.TryGetProperty("energy", out var en) || en.GetString() != "0.1-0.8nm") continue;
            // Zero or negative flux values are dropped, so the series holds only positive
            // readings.
            if (TryTime(row, out DateTime t) && TryNum(row, "flux", out double f) && f > 0)
                list.Add(new TimedValue(t, f));
        }
        list.Sort((a, b) => a.TimeUtc.CompareTo(b.TimeUtc));
        return list;
    }

    private static double? Last(byte[]? json, params string[] fields)
    {
        if (json is null) return null;
        IReadOnlyList<TimedValue> s = Series(json, fields);
        // An empty series gives null, not 0, so a missing wind or field reading stays
        // distinguishable from a real zero.
        return s.Count > 0 ? s[^1].Value : null;
    }

    /// <summary>
    /// Bieżące skale NOAA R, S i G z wpisu "0", każda z pola "Scale".
    /// </summary>
    private static NoaaScales? ParseScales(byte[]? json)
    {
        if (json is null) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Only entry "0" is read; the other entries in the scales product are ignored.
            if (!doc.RootElement.TryGetProperty("0", out JsonElement cur)) return null;
            static int Scale(JsonElement x, string k)
            {
                // A missing scale, or one that cannot be parsed, counts as 0, just like a quiet
                // level.
                if (!x.TryGetProperty(k, out var e) || !e.TryGetProperty("Scale", out var s)) return 0;
                return s.ValueKind == JsonValueKind.String && int.TryParse(s.GetString(), out int v)
                    ? v : (s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0);
            }
            return new NoaaScales(Scale(cur, "R"), Scale(cur, "S"), Scale(cur, "G"));
        }
        catch { return null; }
    }

    // --- pola JSON ---

    /// <summary>Czas próbki z pola <c>time_tag</c> obiektu.</summary>
    private static bool TryTime(JsonElement e, out DateTime t)
    {
        t = default;
        return e.TryGetProperty("time_tag", out var v) && ParseTime(v.GetString(), out t);
    }

    /// <summary>
    /// A time without a zone is read as UTC, and one with an offset is converted to UTC, so the
    /// Kind is always Utc.
    /// </summary>
    private static bool ParseTime(string? s, out DateTime t) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t);

    private static bool TryNum(JsonElement e, string name, out double v)
    {
        v = 0;
        // Property names are compared case-insensitively, so "Kp" and "kp" both match.
        foreach (JsonProperty p in e.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return ParseNum(p.Value, out v);
        return false;
    }

    private static bool ParseNum(JsonElement e, out double v)
    {
        v = 0;
        // Wartość może przyjść jako liczba JSON albo jako tekst. Akceptujemy oba.
        if (e.ValueKind == JsonValueKind.Number) return e.TryGetDouble(out v) && double.IsFinite(v);
        return e.ValueKind == JsonValueKind.String
               && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
               && double.IsFinite(v);
    }
}
