/*
 * Fetches and parses live maximum-usable-frequency contours, optional foF2 contours, ionosonde
 * readings and model-run metadata, and keeps the latest combined map in Current and on disk.
 * LoadCached rebuilds a map from the disk copies. RefreshAsync downloads all four feeds
 * concurrently; only the MUF feed is mandatory, and for the others the previous map's values are
 * kept if they fail. Both paths set NextRefreshUtc through NextAfter, which lines the next poll up
 * with the map's target time, while a failed refresh schedules a retry after RetryInterval. The
 * JSON helpers skip malformed features or stations rather than failing, and accept numbers written
 * either as JSON numbers or as strings.
 */
using System.Globalization;
using System.Text.Json;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>
/// Żywe dane maksymalnej używalnej częstotliwości (MUF) z serwisu KC2G
/// (<see href="https://prop.kc2g.com">prop.kc2g.com</see>).
/// Cztery strumienie:
/// <list type="bullet">
/// <item><description>
/// <c>api/stations.json</c> — ionosondy z ostatnimi pomiarami (kropki na mapie);
/// </description></item>
/// <item><description>
/// <c>renders/current/mufd-normal-now.geojson</c> — konturowa mapa MUF.
/// Właściwość <c>level-value</c> (lub <c>title</c>) to wartość linii (MHz),
/// <c>stroke</c> — kolor konturu;
/// </description></item>
/// <item><description>
/// <c>renders/current/fof2-normal-now.geojson</c> — konturowa mapa f₀F2 (opcjonalna);
/// </description></item>
/// <item><description>
/// <c>api/latest_run.json</c> — czas <c>target_time</c> mapy, start przebiegu oraz essn/esfi.
/// </description></item>
/// </list>
/// Geojsony parsuje się przez <see cref="System.Text.Json.JsonDocument"/>.
/// Pobieranie idzie przez wspólnego klienta z <see cref="PropagationNet"/>,
/// a kopie dyskowe leżą w <see cref="PropagationNet.CacheDir"/>.
/// </summary>
public sealed class MufMapService
{
    /// <summary>Odświeżenie nowym MUF co kwadrans.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

    /// <summary>Po niepowodzeniu ponowienie.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// RefreshAsync fetches only MufUrl through GetAsync, so its failure fails the whole refresh;
    /// the other three go through TryGetAsync and may simply be missing.
    /// </summary>
    public const string MufUrl = "https://prop.kc2g.com/renders/current/mufd-normal-now.geojson";
    public const string FoF2Url = "https://prop.kc2g.com/renders/current/fof2-normal-now.geojson";
    public const string StationsUrl = "https://prop.kc2g.com/api/stations.json";
    public const string RunUrl = "https://prop.kc2g.com/api/latest_run.json";

    /// <summary>
    /// Each file holds the raw bytes of the last download of that feed that parsed successfully,
    /// written by RefreshAsync through WriteAtomic.
    /// </summary>
    private const string MufCache = "kc2g_mufd.geojson";
    private const string FoF2Cache = "kc2g_fof2.geojson";
    private const string StationsCache = "kc2g_stations.json";
    private const string RunCache = "kc2g_run.json";

    private static string CachePath(string name) => Path.Combine(PropagationNet.CacheDir, name);

    /// <summary>Ostatnia mapa — pierwsza (z kopii dyskowej) i po każdym odświeżeniu.</summary>
    public MufMap? Current { get; private set; }

    /// <summary>Kiedy ostatnio udało się pobrać mapę (UTC).</summary>
    public DateTime? FetchedUtc { get; private set; }

    /// <summary>Ostatni błąd pobierania mapy MUF (null po udanym odświeżeniu).</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Czy pobierać też mapę <em>foF2</em>. Wyłączone — kontury foF2 są puste,
    /// a plik <c>fof2-normal-now.geojson</c> nie jest pobierany.
    /// </summary>
    public bool IncludeFoF2 { get; set; } = true;

    /// <summary>Kiedy należy się kolejne odświeżenie (UTC).</summary>
    public DateTime NextRefreshUtc { get; private set; } = DateTime.MinValue;

    /// <summary>Czyta kopię dyskową, jeśli została.</summary>
    public MufMap? LoadCached()
    {
        // An exception while reading or parsing the main MUF file makes the whole load return null
        // and leaves Current, FetchedUtc and NextRefreshUtc unchanged; the secondary files fail
        // one by one through TryParseCached.
        try
        {
            var mufPath = CachePath(MufCache);
            if (!File.Exists(mufPath)) return null;
            // The MUF file's write time stands in as the fetch time, so scheduling counts from
            // when the map was last saved, not from program start.
            var stamp = File.GetLastWriteTimeUtc(mufPath);
            var mufs = ParseContours(File.ReadAllBytes(mufPath));
            // With IncludeFoF2 off, the foF2 copy is ignored even if present, giving empty foF2
            // contours.
            var foF2s = IncludeFoF2 ? TryParseCached(FoF2Cache, ParseContours) : null;
            var stations = TryParseCached(StationsCache, ParseStations);
            var runPath = CachePath(RunCache);
            // The run file counts only if it was written within two minutes of the MUF file, i.e.
            // by the same refresh; e.g. MUF saved 12:00 and run saved 11:45 differ by 15 minutes,
            // so map time, ESSN and ESFI stay null.
            var run = File.Exists(runPath) && Math.Abs((File.GetLastWriteTimeUtc(runPath) - stamp).TotalMinutes) < 2
                ? TryParseCached(RunCache, ParseRun) : null;
            var map = new MufMap
            {
                MufContours = mufs,
                FoF2Contours = foF2s ?? Array.Empty<MufContour>(),
                Stations = stations ?? Array.Empty<Ionosonde>(),
                MapTimeUtc = run?.TargetUtc,
                Essn = run?.Essn,
                Esfi = run?.Esfi,
                FetchedUtc = stamp,
            };
            Current = map;
            FetchedUtc = stamp;
            // A stamp from long ago gives a NextRefreshUtc already in the past, so a refresh is
            // due straight away.
            NextRefreshUtc = NextAfter(map, stamp);
            return map;
        }
        catch (Exception ex)
        {
            // Only failures of the main MUF file land here; LastError is left alone, so a bad disk
            // copy is not reported as a fetch error.
            Log.Add($"KC2G - uszkodzona kopia: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns null both for an absent file and for one that fails to parse, and callers substitute
    /// empty lists.
    /// </summary>
    private static T? TryParseCached<T>(string name, Func<byte[], T> parse) where T : class
    {
        try
        {
            var path = CachePath(name);
            return File.Exists(path) ? parse(File.ReadAllBytes(path)) : null;
        }
        catch (Exception ex)
        {
            Log.Add($"KC2G - uszkodzona kopia {name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the new map, or null on failure; cancellation requested through ct propagates as
    /// OperationCanceledException instead of being logged.
    /// </summary>
    public async Task<MufMap?> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            // All four requests start before any is awaited, so they run concurrently; only
            // mufTask can make WhenAll throw a non-cancellation error, because TryGetAsync turns
            // such errors into null.
            var mufTask = GetAsync(MufUrl, ct);
            var foF2Task = IncludeFoF2 ? TryGetAsync(FoF2Url, ct) : Task.FromResult<Download?>(null);
            var stationsTask = TryGetAsync(StationsUrl, ct);
            var runTask = TryGetAsync(RunUrl, ct);
            await Task.WhenAll(mufTask, foF2Task, stationsTask, runTask).ConfigureAwait(false);
            var muf = mufTask.Result;
            // A parse failure of the MUF data goes to the outer catch, unlike the other feeds,
            // which TryParse turns into a logged null.
            var mufs = ParseContours(muf.Data);
            var foF2s = TryParse(foF2Task.Result, ParseContours, "foF2");
            var stations = TryParse(stationsTask.Result, ParseStations, "stacje");
            var run = TryParse(runTask.Result, ParseRun, "przebieg");

            var now = DateTime.UtcNow;
            // Null when the server sends no Last-Modified header, in which case behind is false.
            var serverTime = muf.LastModified?.UtcDateTime;
            // Mapa starsza niż start bieżącego przebiegu nie dostaje jego target_time,
            // tylko własny czas z serwera. Gdy przy tym jest jeszcze młoda (do 30 min),
            // odświeżenie ponawia się szybciej.
            var behind = run?.StartUtc is { } start
                && serverTime is { } st
                && st < start.AddMinutes(-1);
            // Example: run started 12:15, MUF Last-Modified 12:00, now 12:20; 12:00 is before
            // 12:14 so behind is true, and 20 minutes is under 30 so stale is true and the next
            // try is at 12:22.
            var stale = behind && now - serverTime!.Value < TimeSpan.FromMinutes(30);
            // The run's target time is used only when present and the map is not behind; otherwise
            // the server time, which may itself be null.
            var mapTime = run?.TargetUtc is { } target && !behind ? target : serverTime;

            // previous supplies fallbacks for feeds that failed this time, so a failed station or
            // foF2 download keeps the older data; ESSN and ESFI fall back only when the whole run
            // feed failed, since a parsed run with a missing field gives null.
            var previous = Current;
            var map = new MufMap
            {
                MufContours = mufs,
                FoF2Contours = IncludeFoF2 ? foF2s ?? previous?.FoF2Contours ?? Array.Empty<MufContour>() : Array.Empty<MufContour>(),
                Stations = stations ?? previous?.Stations ?? Array.Empty<Ionosonde>(),
                MapTimeUtc = mapTime,
                Essn = run is not null ? run.Essn : previous?.Essn,
                Esfi = run is not null ? run.Esfi : previous?.Esfi,
                FetchedUtc = now,
            };
            Current = map;
            FetchedUtc = now;
            // Przy nieaktualnej mapie kolejna próba już po dwóch minutach.
            NextRefreshUtc = stale ? now + TimeSpan.FromMinutes(2) : NextAfter(map, now);
            // A cache write failure below is caught by the outer handler, which sets LastError and
            // a five-minute retry although Current already holds the new map.
            LastError = null;

            // Only feeds that parsed are written, so the disk never receives bytes that failed to
            // parse; foF2Task.Result is non-null whenever foF2s is.
            PropagationNet.WriteAtomic(CachePath(MufCache), muf.Data);
            if (foF2s is not null && IncludeFoF2) PropagationNet.WriteAtomic(CachePath(FoF2Cache), foF2Task.Result!.Data);
            if (stations is not null) PropagationNet.WriteAtomic(CachePath(StationsCache), stationsTask.Result!.Data);
            if (run is not null) PropagationNet.WriteAtomic(CachePath(RunCache), runTask.Result!.Data);
            return map;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            LastError = PropagationNet.Describe(ex);
            // Current and FetchedUtc keep the last good map; only the schedule and error text
            // change.
            NextRefreshUtc = DateTime.UtcNow + RetryInterval;
            Log.Add($"KC2G - błąd pobierania: {LastError}");
            return null;
        }
    }

    /// <summary>
    /// Kolejne odpytanie: co kwadrans od pobrania, chyba że wcześniej wypada
    /// chwila na trzy minuty przed upływem kwadransa od czasu mapy (i to nie
    /// wcześniej niż minutę po pobraniu).
    /// </summary>
    private static DateTime NextAfter(MufMap map, DateTime fetchedUtc)
    {
        // Example: fetched 12:05, map time 12:00: next is 12:20, byRun is 12:12, which is after
        // 12:06 and before 12:20, so 12:12 wins; with map time 11:45, byRun 11:57 is not after
        // 12:06 and 12:20 stays.
        var next = fetchedUtc + RefreshInterval;
        if (map.MapTimeUtc is { } target)
        {
            var byRun = target + RefreshInterval - TimeSpan.FromMinutes(3);
            if (byRun > fetchedUtc + TimeSpan.FromMinutes(1) && byRun < next) next = byRun;
        }
        return next;
    }

    /// <summary>
    /// A non-success status throws from EnsureSuccessStatusCode; the body is read fully into memory
    /// before the response is disposed, and Last-Modified is kept for the freshness check.
    /// </summary>
    private static async Task<Download> GetAsync(string url, CancellationToken ct)
    {
        using var resp = await PropagationNet.Http.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return new Download(await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false), resp.Content.Headers.LastModified);
    }

    /// <summary>
    /// Any failure other than requested cancellation becomes a logged null, so optional feeds
    /// cannot fail the refresh.
    /// </summary>
    private static async Task<Download?> TryGetAsync(string url, CancellationToken ct)
    {
        try { return await GetAsync(url, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { Log.Add($"KC2G {url}: {PropagationNet.Describe(ex)}"); return null; }
    }

    /// <summary>
    /// A null download yields null without a second log entry, since TryGetAsync already logged it.
    /// </summary>
    private static T? TryParse<T>(Download? d, Func<byte[], T> parse, string what) where T : class
    {
        if (d is null) return null;
        try { return parse(d.Data); }
        catch (Exception ex) { Log.Add($"KC2G - błędne dane ({what}): {ex.Message}"); return null; }
    }

    /// <summary>
    /// The raw body is kept so it can be written to disk unchanged after parsing.
    /// </summary>
    private sealed record Download(byte[] Data, DateTimeOffset? LastModified);

    /// <summary>
    /// Poziomice geojsona: LineString / MultiLineString / Polygon / MultiPolygon;
    /// <c>level-value</c> (MHz) to wartość parametru. Grupuje się po
    /// (wartość + <c>stroke</c>), posortowane rosnąco po wartości.
    /// </summary>
    public static IReadOnlyList<MufContour> ParseContours(byte[] json)
    {
        // Invalid JSON or a missing features array throws, which both callers treat as failure of
        // the whole map.
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("features", out var features) || features.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("KC2G: brak „features” w GeoJSON.");
        // Key is the rounded value plus stroke; the entry holds the level-index of the first
        // feature seen for that key and all lines gathered for it.
        var groups = new Dictionary<(double, string), (int, List<(double Lat, double Lon)[]>)>();
        foreach (var f in features.EnumerateArray())
        {
            if (f.ValueKind != JsonValueKind.Object
                || !f.TryGetProperty("geometry", out var geom)
                || geom.ValueKind != JsonValueKind.Object) continue;
            // A feature without a finite number in level-value, or failing that in title, is
            // skipped; title is read only when level-value gave nothing usable.
            double v = double.NaN;
            int level = -1;
            string stroke = "";
            if (f.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
            {
                if (props.TryGetProperty("level-value", out var lv)) Num(lv, out v);
                if (double.IsNaN(v) && props.TryGetProperty("title", out var title)) Num(title, out v);
                if (props.TryGetProperty("level-index", out var li)
                    && li.ValueKind == JsonValueKind.Number && li.TryGetInt32(out var lix)) level = lix;
                if (props.TryGetProperty("stroke", out var st) && st.ValueKind == JsonValueKind.String)
                    stroke = st.GetString()?.Trim() ?? "";
            }
            if (double.IsNaN(v)) continue;
            if (!geom.TryGetProperty("coordinates", out var coords) || coords.ValueKind != JsonValueKind.Array) continue;
            var type = geom.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            // Rounding to three decimals merges e.g. 7.0001 and 7.0004 into one 7.0 contour, while
            // equal values with different strokes stay separate.
            var key = (Math.Round(v, 3), stroke);
            // The group is created before the geometry type is checked, so an unknown type leaves
            // an empty group, later dropped by the Count filter.
            if (!groups.TryGetValue(key, out var acc)) { acc = (level, new List<(double, double)[]>()); groups[key] = acc; }
            switch (type)
            {
                case "LineString": AddLine(acc.Item2, coords); break;
                // Each Polygon ring is stored as a separate line just like a MultiLineString part,
                // so no fill or hole information is kept.
                case "MultiLineString" or "Polygon":
                    foreach (var part in coords.EnumerateArray()) AddLine(acc.Item2, part);
                    break;
                case "MultiPolygon":
                    foreach (var poly in coords.EnumerateArray())
                        if (poly.ValueKind == JsonValueKind.Array)
                            foreach (var ring in poly.EnumerateArray()) AddLine(acc.Item2, ring);
                    break;
            }
        }
        return groups.Where(kv => kv.Value.Item2.Count > 0)
            .Select(kv => new MufContour(kv.Key.Item1, kv.Value.Item1, kv.Key.Item2,
                kv.Value.Item2))
            .OrderBy(c => c.Value).ToList();
    }

    private static void AddLine(List<(double Lat, double Lon)[]> lines, JsonElement coords)
    {
        // Points lacking two finite numbers are dropped one by one, and a line left with fewer
        // than two points is discarded.
        if (coords.ValueKind != JsonValueKind.Array) return;
        var list = new List<(double Lat, double Lon)>(coords.GetArrayLength());
        foreach (var p in coords.EnumerateArray())
        {
            // GeoJSON daje [lon, lat]; tu zawsze (lat, lon).
            if (p.ValueKind == JsonValueKind.Array && p.GetArrayLength() >= 2
                && p[0].TryGetDouble(out var lon) && p[1].TryGetDouble(out var lat)
                && double.IsFinite(lon) && double.IsFinite(lat))
                list.Add((lat, lon));
        }
        if (list.Count >= 2) lines.Add(list.ToArray());
    }

    /// <summary>
    /// <c>stations.json</c>: ionosondy z ostatnimi pomiarami. Pusta tablica
    /// to nie błąd — daje pustą listę. Długość sprowadza się do [-180, 180).
    /// </summary>
    public static IReadOnlyList<Ionosonde> ParseStations(byte[] json)
    {
        // Entries lacking a station object, usable coordinates or a parseable time are skipped
        // without logging.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("KC2G: stations.json nie jest tablicą.");
        var list = new List<Ionosonde>();
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("station", out var s) || s.ValueKind != JsonValueKind.Object)
                continue;
            if (!Field(s, "latitude", out var lat) || !Field(s, "longitude", out var lon)
                || double.Abs(lat) > 90) continue;
            if (!e.TryGetProperty("time", out var t) || !ParseTime(t, out var time)) continue;
            // The added 360 handles C#'s sign-keeping remainder: 190 gives -170, -200 gives 160,
            // and both 180 and -180 give -180.
            lon = ((lon + 180) % 360 + 360) % 360 - 180;
            list.Add(new Ionosonde(
                Text(s, "code"), Text(s, "name"), lat, lon, time,
                Opt(e, "mufd"), Opt(e, "fof2"), Opt(e, "md"), Opt(e, "hmf2"),
                Opt(e, "cs") ?? -1, Text(e, "source")));
        }
        return list;
    }

    /// <summary>Czas pomiaru: milisekundy epoki Unix lub napis daty (UTC).</summary>
    private static bool ParseTime(JsonElement e, out DateTime t)
    {
        t = default;
        // Only a positive number counts as milliseconds; zero or a negative number then fails the
        // string check, so the result is false.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var ms) && ms > 0)
        {
            t = DateTime.UnixEpoch.AddMilliseconds(ms);
            return true;
        }
        // A string without a zone is read as UTC, one with an offset is converted to UTC.
        return e.ValueKind == JsonValueKind.String
            && DateTime.TryParse(e.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t);
    }

    /// <summary>
    /// A missing or non-string property gives an empty string, never null.
    /// </summary>
    private static string Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()?.Trim() ?? "" : "";

    /// <summary>Pole liczbowe, o ile jest i jest liczbą; inaczej null.</summary>
    private static double? Opt(JsonElement o, string name) => Field(o, name, out var v) ? v : null;

    /// <summary>
    /// On false, v is 0 if the property is absent and NaN if it is present but unusable; callers
    /// read v only on true.
    /// </summary>
    private static bool Field(JsonElement o, string name, out double v)
    {
        v = 0;
        return o.TryGetProperty(name, out var e) && Num(e, out v);
    }

    /// <summary>Skończona liczba z JSON-a — zapisana jako liczba lub napis.</summary>
    private static bool Num(JsonElement e, out double v)
    {
        // Strings such as "NaN" or "Infinity" parse but fail the finiteness check, so they count
        // as missing.
        v = double.NaN;
        var ok = e.ValueKind switch
        {
            JsonValueKind.String => double.TryParse(e.GetString()?.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v),
            JsonValueKind.Number => e.TryGetDouble(out v),
            _ => false,
        };
        if (ok && double.IsFinite(v)) return true;
        v = double.NaN;
        return false;
    }

    /// <summary><c>latest_run.json</c> (czasy jako sekundy Unix; bywa napisem).</summary>
    private static RunInfo ParseRun(byte[] json)
    {
        // Missing fields give nulls; only a non-object root throws.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("KC2G: latest_run.json nie jest obiektem.");
        static DateTime? Epoch(double? s)
            => s is > 0 and < 4e9 ? DateTime.UnixEpoch.AddSeconds(s.Value) : null;
        return new RunInfo(Epoch(Opt(root, "target_time")), Epoch(Opt(root, "run_start_time")),
            Opt(root, "essn"), Opt(root, "esfi"));
    }

    /// <summary>
    /// TargetUtc supplies the map time, and StartUtc is used only to decide whether the MUF map
    /// lags behind the run.
    /// </summary>
    private sealed record RunInfo(DateTime? TargetUtc, DateTime? StartUtc, double? Essn, double? Esfi);
}
