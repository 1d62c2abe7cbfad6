/*
 * Keeps a satellite catalog built from two-line element text and adds names and transponder rows
 * from CSV files. Text comes from a local cache file (LoadCached), a file in DalvoBexSatDir
 * (LoadFromDalvoBex) or an HTTP download (RefreshAsync). Each path ends in Apply, which parses the
 * text, merges the metadata last loaded by LoadMeta and swaps in a new dictionary under _sync.
 * LoadMeta must therefore run before Apply for new names to appear. LoadedUtc and FromDalvoBex
 * record the source and age that NeedsRefresh checks. The static Positions and GroundTrack turn
 * entries into map points through SatGeo.
 */
using System.Text;
using HamClock.Core.Infrastructure;
using HamClock.Core.Propagation;

namespace HamClock.Core.Satellites;

/// <summary>
/// Katalog satelitów: TLE z katalogu Rig and Log albo z CelesTrak (z kopią
/// w cache) oraz metadane transponderów z plików CSV.
/// </summary>
public sealed class SatelliteService
{
    /// <summary>
    /// Guards _all, _meta and _tleText. Each of these is replaced by a newly built object rather
    /// than changed in place, so a reference taken under the lock can be read after leaving it.
    /// </summary>
    private readonly Lock _sync = new();
    private Dictionary<int, Satellite> _all = [];
    /// <summary>
    /// Keyed by NORAD number. Desc and Lotw hold empty strings when no file supplied them.
    /// </summary>
    private Dictionary<int, (string Desc, string Lotw, List<Transponder> Rows)> _meta = [];

    /// <summary>Katalog plików satelitarnych Rig and Log.</summary>
    public string? DalvoBexSatDir { get; set; }
    /// <summary>Numery NORAD satelitów z transponderami, wg nazwy.</summary>
    public IReadOnlyList<int> TransponderSatellites
    {
        get
        {
            // Returns a new list. It is empty when no loaded satellite has transponder rows.
            using (_sync.EnterScope())
                return _all.Values.Where(s => s.Transponders.Count > 0)
                          .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
                          .Select(s => s.Norad).ToList();
        }
    }

    /// <summary>
    /// Null when no directory is set, which makes LoadMeta skip both CSV files.
    /// </summary>
    private string? DalvoBexSat(string file)
        => string.IsNullOrEmpty(DalvoBexSatDir) ? null : Path.Combine(DalvoBexSatDir, file);

    public DateTime? LoadedUtc { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Wszystkie TLE - do konstelacji.</summary>
    public IReadOnlyList<Satellite> All
    {
        // Sorted by the TLE name, not DisplayName, ignoring case.
        get { using (_sync.EnterScope()) return _all.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList(); }
    }

    /// <summary>
    /// Null for a NORAD number not in the current catalog.
    /// </summary>
    public Satellite? Get(int norad) { using (_sync.EnterScope()) return _all.GetValueOrDefault(norad); }

    /// <summary>Ponowne wczytanie metadanych i zastosowanie ich do bieżącego katalogu.</summary>
    public void ReloadMeta()
    {
        // LoadMeta runs first so that Apply merges the new metadata. If no catalog text has been
        // applied yet, only the metadata is refreshed.
        LoadMeta();
        string? text;
        using (_sync.EnterScope()) text = _tleText;
        if (text is not null) Apply(text);
    }

    /// <summary>
    /// When the text holds the same NORAD number twice, the later entry replaces the earlier one.
    /// An entry whose Satellite constructor throws is skipped, and the rest are still built.
    /// </summary>
    private void Apply(string text)
    {
        var built = new Dictionary<int, Satellite>();
        Dictionary<int, (string Desc, string Lotw, List<Transponder> Rows)> meta;
        using (_sync.EnterScope()) meta = _meta;

        foreach (var t in Tle.ParseFile(text))
        {
            try
            {
                var s = new Satellite(t);
                if (meta.TryGetValue(t.Norad, out var m))
                {
                    if (m.Desc.Length > 0) s.DisplayName = m.Desc;
                    // The LotW name falls back to the upper-cased display name only for satellites
                    // that have a metadata entry.
                    s.LotwName = m.Lotw.Length > 0 ? m.Lotw : s.DisplayName.ToUpperInvariant();
                    s.Transponders = m.Rows;
                }
                built[t.Norad] = s;
            }
            catch { /* uszkodzony wpis nie blokuje katalogu */ }
        }
        // Catalog and source text are published together, so ReloadMeta reapplies exactly the text
        // behind the current catalog.
        using (_sync.EnterScope()) { _all = built; _tleText = text; }
    }

    private string? _tleText;

    /// <summary>
    /// transponders.csv + satellites_user.csv z katalogu Rig and Log.
    /// Plik użytkownika ma pierwszeństwo dla nazwy i nazwy LotW;
    /// transpondery z obu plików są sumowane.
    /// </summary>
    private void LoadMeta()
    {
        var map = new Dictionary<int, (string Desc, string Lotw, List<Transponder> Rows)>();

        // Order matters: transponders.csv is read first. The user file may then override a
        // non-empty name or LotW name, while the first file only fills empty ones. Rows from both
        // are appended.
        foreach (var (file, user) in new[] { ("transponders.csv", false), ("satellites_user.csv", true) })
        {
            var path = DalvoBexSat(file);
            if (path is null || !File.Exists(path)) continue;
            try
            {
                var lines = SharedFile.ReadAllLines(path);
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line.StartsWith("norad;", StringComparison.OrdinalIgnoreCase)) continue;
                    var f = line.Split(';');
                    // Needs at least norad;name;lotw and a numeric NORAD number. Shorter or
                    // malformed lines are skipped silently.
                    if (f.Length < 3 || !int.TryParse(f[0], out var norad)) continue;

                    // e is a tuple copy, but its Rows list is shared, so the rows added below and
                    // the Desc and Lotw written back at map[norad] = e all stay with the entry.
                    if (!map.TryGetValue(norad, out var e)) e = ("", "", []);
                    if (f[1].Trim().Length > 0 && (user || e.Desc.Length == 0)) e.Desc = f[1].Trim();
                    if (f[2].Trim().Length > 0 && (user || e.Lotw.Length == 0)) e.Lotw = f[2].Trim().ToUpperInvariant();

                    // A transponder row needs 12 fields and numeric uplink-low and downlink-low.
                    // An unparsable high edge becomes 0 and then, through Math.Max, equals the low
                    // edge. For example, "435000000;" gives UpHigh 435000000. CTCSS defaults to 0,
                    // and Invert holds only for an exact "1".
                    if (f.Length >= 12 && long.TryParse(f[4], out var upLow) && long.TryParse(f[6], out var downLow))
                    {
                        long.TryParse(f[5], out var upHigh);
                        long.TryParse(f[7], out var downHigh);
                        double.TryParse(f[11], System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out var ctcss);
                        e.Rows.Add(new Transponder
                        {
                            Norad = norad, Description = f[3].Trim(),
                            UpLow = upLow, UpHigh = Math.Max(upHigh, upLow),
                            DownLow = downLow, DownHigh = Math.Max(downHigh, downLow),
                            Mode = f[8].Trim(), UpMode = f[9].Trim(),
                            Invert = f[10].Trim() == "1", Ctcss = ctcss, User = user,
                        });
                    }
                    map[norad] = e;
                }
            }
            catch (Exception ex) { Log.AddException(ex, $"Satelity - {file}"); }
        }
        // An exception while reading one file is logged. Lines already merged from that file stay
        // in map, and the other file is still read.
        using (_sync.EnterScope()) _meta = map;
    }

    /// <summary>Pozycje satelitów dla czasu (i opcjonalnie stacji).</summary>
    public static IReadOnlyList<SatPosition> Positions(
        IEnumerable<Satellite> sats, Observer? obs, DateTime utc)
    {
        var list = new List<SatPosition>();
        foreach (var s in sats)
        {
            // With an observer, one propagation gives both look angles and the subpoint. Without
            // one, look stays default with Ok false, and SubPoint supplies the position.
            SatLook look = obs is not null ? SatGeo.Look(s.Model, obs, utc) : default;
            double lat, lon, alt;
            if (look.Ok) { lat = look.SubLatDeg; lon = look.SubLonDeg; alt = look.AltKm; }
            else if (!SatGeo.SubPoint(s.Model, utc, out lat, out lon, out alt)) continue;
            list.Add(new SatPosition(s, lat, lon, alt, SatGeo.FootprintRadiusDeg(alt), look));
        }
        return list;
    }

    /// <summary>Ślad naziemny od podanej chwili na podaną liczbę minut naprzód, domyślnie co 30 s.</summary>
    public static List<(double Lat, double Lon)> GroundTrack(Satellite s, DateTime utc, double minutes, double stepSeconds = 30)
    {
        var pts = new List<(double, double)>();
        // Samples include time 0 and the end when it falls on a step: 10 minutes at 30 s gives 21
        // points. Instants whose propagation fails are skipped.
        for (double t = 0; t <= minutes * 60; t += stepSeconds)
        {
            if (SatGeo.SubPoint(s.Model, utc.AddSeconds(t), out var lat, out var lon, out _))
                pts.Add((lat, lon));
        }
        return pts;
    }

    // --- CelesTrak TLE (amateur) - ręczne odświeżenie, cache + fallback -----

    public const string TleUrl = "https://celestrak.org/NORAD/elements/gp.php?GROUP=amateur&FORMAT=tle";

    private static string CacheFile => Path.Combine(PropagationNet.CacheDir, "amateur.tle");

    /// <summary>Odstęp odświeżania katalogu z CelesTrak.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(12);

    /// <summary>Domyślnie śledzone satelity (NORAD).</summary>
    public static readonly int[] DefaultTracked = [25544, 27607, 44909, 7530, 24278, 43700, 43017, 53106, 43678, 39444];

    public bool LoadCached()
    {
        try
        {
            // Metadata is loaded first so that the cached catalog gets names and transponders.
            // LoadedUtc takes the file's write time, so NeedsRefresh judges the cache by its age.
            LoadMeta();
            if (!File.Exists(CacheFile)) return false;
            Apply(File.ReadAllText(CacheFile));
            LoadedUtc = File.GetLastWriteTimeUtc(CacheFile);
            return true;
        }
        catch (Exception e)
        {
            Log.Add("TLE - uszkodzona kopia: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Czy katalog jest nieświeży: brak katalogu albo starszy niż 3 doby
    /// (Rig and Log) lub niż RefreshInterval (CelesTrak).
    /// </summary>
    public bool NeedsRefresh
        => LoadedUtc is null
           || DateTime.UtcNow - LoadedUtc.Value > (FromDalvoBex ? TimeSpan.FromDays(3) : RefreshInterval);

    /// <summary>Czy aktualny katalog pochodzi z Rig and Log.</summary>
    public bool FromDalvoBex { get; private set; }

    /// <summary>
    /// Wczytuje amateur.tle z katalogu Rig and Log, jeśli jest nowszy
    /// niż bieżący katalog.
    /// </summary>
    public bool LoadFromDalvoBex(DateTime? savedUtc)
    {
        try
        {
            var dir = DalvoBexSatDir;
            if (dir is null) return false;
            var path = Path.Combine(dir, "amateur.tle");
            if (!File.Exists(path)) return false;

            // A caller-supplied savedUtc takes precedence over the file's write time as the
            // catalog's age.
            var stamp = savedUtc ?? File.GetLastWriteTimeUtc(path);
            // Skips a file no newer than a catalog already taken from this directory. The next
            // check keeps a strictly newer downloaded catalog, so a file with an equal time still
            // replaces a downloaded one.
            if (LoadedUtc is { } cur && cur >= stamp && FromDalvoBex) return false;
            // Starszy plik nie zastępuje nowszego katalogu z CelesTrak.
            if (LoadedUtc is { } cu && cu > stamp && !FromDalvoBex) return false;

            var text = SharedFile.ReadAllText(path);
            // Text with fewer than five parsed entries is rejected before Apply, so the current
            // catalog stays in place.
            if (Tle.ParseFile(text).Count < 5) return false;
            Apply(text);
            // LoadedUtc records the file's time rather than the load time, so the three-day limit
            // in NeedsRefresh counts from that time.
            LoadedUtc = stamp;
            FromDalvoBex = true;
            LastError = null;
            Log.Add($"TLE z Rig and Log: {path} " +
                    $"(pobrane {stamp:yyyy-MM-dd HH:mm} UTC)");
            return true;
        }
        catch (Exception e)
        {
            Log.Add("TLE z Rig and Log: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Pobranie katalogu z CelesTrak i zapis kopii w cache.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var text = await PropagationNet.Http.GetStringAsync(TleUrl, ct).ConfigureAwait(false);
            // The parse check runs before Apply and before the cache write, so a short or broken
            // download replaces neither the catalog nor the cache.
            if (Tle.ParseFile(text).Count < 5)
                throw new InvalidDataException("za mało elementów TLE");
            Apply(text);
            // If this write throws, the new catalog is already in use, but LoadedUtc and
            // FromDalvoBex keep their old values and the method returns false.
            PropagationNet.WriteAtomic(CacheFile, Encoding.UTF8.GetBytes(text));
            LoadedUtc = DateTime.UtcNow;
            FromDalvoBex = false; // katalog zdalny, a nie z Rig and Log
            LastError = null;
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            LastError = PropagationNet.Describe(e);
            Log.Add("TLE CelesTrak: " + LastError);
            return false;
        }
    }
}
