/*
 * Builds a lookup from amateur callsigns to DXCC entities by merging three text sources: a
 * semicolon-separated entity list, optional local names, and a comma-separated cty.csv whose
 * trailing columns give continent, zones, coordinates, time offset and prefix tokens. Parse fills
 * the entity, exact-call and prefix dictionaries once, and the instance is not changed afterwards.
 * A lazily built shared instance prefers files under DATA and otherwise falls back to embedded
 * resources. LookupNumber normalizes a callsign, checks exact exceptions, drops portable and area
 * suffixes, picks the country part of a slashed call and resolves it by longest prefix match.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Dxcc;

/// <summary>Element bazy DXCC: entity code → kraj, strefy, współrzędne.</summary>
public sealed record DxccEntity(
    int Number, string Name, string FlagCode,
    string Continent, int CqZone, int ItuZone,
    double Lat, double Lon)
{
    /// <summary>Podmiot usunięty z listy (Y) - wciąż używany przez starsze logi.</summary>
    public bool IsDeleted { get; init; }
    /// <summary>
    /// Dbl returns NaN for a missing or unparsable column, so this is true only when both
    /// coordinates were read.
    /// </summary>
    public bool HasLocation => double.IsFinite(Lat) && double.IsFinite(Lon);

    /// <summary>Polska nazwa (dxcc-pl.csv); pusta dla języków bez tłumaczenia.</summary>
    public string LocalName { get; init; } = "";

    /// <summary>
    /// Falls back to the standard name when no local name was merged in for this entity.
    /// </summary>
    public string DisplayName => LocalName.Length > 0 ? LocalName : Name;

    /// <summary>Strefa czasowa w godzinach od UTC (ujemna na zachód, dodatnia na wschód), z cty.csv.</summary>
    public double UtcOffsetHours { get; init; } = double.NaN;
}

/// <summary>
/// Baza DXCC: nazwy, kody flag, kontynenty, strefy CQ/ITU i przydział
/// znak wywoławczy → podmiot (prefiksy z cty.csv oraz pojedyncze wyjątki „=”).
/// </summary>
public sealed class DxccDatabase
{
    /// <summary>
    /// The first access runs LoadDefault once, and later accesses return that same instance.
    /// </summary>
    public static DxccDatabase Shared => SharedInstance.Value;

    private static readonly Lazy<DxccDatabase> SharedInstance = new(LoadDefault);

    private const string ResourcePrefix = "HamClock.Core.Dxcc.";
    public const string DxccFileName = "dxcc.csv";
    public const string CtyFileName = "cty.csv";
    private const string LocalNamesFileName = "dxcc-pl.csv";

    /// <summary>
    /// Entities are keyed by entity number, and _exact maps the full callsigns taken from "="
    /// tokens to entity numbers.
    /// </summary>
    private readonly Dictionary<int, DxccEntity> _entities;
    private readonly Dictionary<string, int> _exact;
    /// <summary>
    /// Lets LookupPrefix probe the prefix dictionary with slices of the callsign without allocating
    /// substrings.
    /// </summary>
    private readonly Dictionary<string, int>.AlternateLookup<ReadOnlySpan<char>> _prefixSpan;
    /// <summary>
    /// The longest stored prefix; it caps how many lengths LookupPrefix tries.
    /// </summary>
    private readonly int _maxPrefixLength;

    /// <summary>Wymagana atrybucja cty.csv; pełny tekst licencji w <see cref="CtyLicense"/>.</summary>
    public const string CtyAttribution = "Country files (cty.csv) © 1994- Jim Reisert AD1C, http://www.country-files.com (MIT)";

    /// <summary>Pełny tekst licencji cty.csv (zasób cty_LICENSE.txt).</summary>
    public static string CtyLicense => LicenseText.Value;

    /// <summary>
    /// Yields an empty string when the resource is absent.
    /// </summary>
    private static readonly Lazy<string> LicenseText = new(() => ReadResource("cty_LICENSE.txt") ?? "");

    private DxccDatabase(Dictionary<int, DxccEntity> entities, Dictionary<string, int> exact,
        Dictionary<string, int> prefixes, int maxPrefixLength, string source, TimeSpan loadTime)
    {
        _entities = entities;
        _exact = exact;
        // The prefix dictionary is built with an ordinal string comparer, which supports this
        // span-keyed alternate lookup.
        _prefixSpan = prefixes.GetAlternateLookup<ReadOnlySpan<char>>();
        _maxPrefixLength = maxPrefixLength;
        Source = source;
        LoadTime = loadTime;
        PrefixCount = prefixes.Count;
    }

    public string Source { get; }
    public TimeSpan LoadTime { get; }
    public int PrefixCount { get; }
    public int ExactCallCount => _exact.Count;
    public IReadOnlyCollection<DxccEntity> Entities => _entities.Values;

    /// <summary>
    /// Zero and negative numbers, which LookupNumber returns for maritime or aeronautical and
    /// unknown calls, give null.
    /// </summary>
    public DxccEntity? Get(int number) =>
        number > 0 && _entities.TryGetValue(number, out var entity) ? entity : null;

    /// <summary>Callsign → podmiot, redukcja „/P”, „/MM”, kod kraju itd.</summary>
    public DxccEntity? Lookup(string callsign) => Get(LookupNumber(callsign));

    /// <summary>Numer podmiotu DXCC (Entity code); -1, gdy prefiks nieznany, 0 dla „/MM” i „/AM”.</summary>
    public int LookupNumber(string callsign)
    {
        if (string.IsNullOrWhiteSpace(callsign)) return -1;
        // Upper-casing matches the keys, which Parse stores in upper case. A backslash is treated
        // as a slash.
        var call = callsign.Trim().ToUpperInvariant().Replace('\\', '/');

        // Wyjątki „=” z cty.csv mają pierwszeństwo przed wszystkim.
        if (_exact.TryGetValue(call, out var exact))
            return exact;

        if (!call.Contains('/')) return LookupPrefix(call);

        // Empty pieces are dropped, so "SP1ABC//P" yields two parts.
        var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return -1;

        // Praca morska i lotnicza nie należy do żadnego podmiotu.
        for (int i = 1; i < parts.Length; i++)
        {
            // Any /MM or /AM after the first part returns 0 before other suffixes are considered,
            // e.g. "SP1ABC/P/MM".
            if (NoEntitySuffixes.Contains(parts[i])) return 0;
        }
        var baseCall = parts[0];
        string? dist = null;
        // Takes the first suffix that is neither ignorable nor all digits. "SP1ABC/P/3" leaves
        // dist null and resolves SP1ABC, while "DL/SP1ABC/P" gives dist "SP1ABC".
        for (int i = 1; i < parts.Length && dist is null; i++)
        {
            if (IgnoredSuffixes.Contains(parts[i]) || IsDigits(parts[i])) continue;
            dist = parts[i];
        }
        if (dist is null) return LookupBase(baseCall);
        // Krótsza część to prefiks kraju (przed albo za ukośnikiem).
        bool distIsHeader = baseCall.Length <= dist.Length;
        int distCountry = LookupPrefix(distIsHeader ? baseCall : dist);
        if (distCountry >= 0) return distCountry;
        return LookupBase(distIsHeader ? dist : baseCall);
    }

    /// <summary>Same cyfry („/3”, „/9”) — zmiana obszaru, nie kraju.</summary>
    private static bool IsDigits(string s)
    {
        foreach (var c in s)
            if (!char.IsAsciiDigit(c)) return false;
        // An empty string does not count as digits.
        return s.Length > 0;
    }

    private int LookupBase(string call)
    {
        // Wyjątek „=” dla znaku bazowego, inaczej jego prefiks.
        if (call.Length == 0) return -1;
        // A "=" exception for the bare call outranks its prefix.
        return _exact.TryGetValue(call, out var exact) ? exact : LookupPrefix(call);
    }

    private int LookupPrefix(string call)
    {
        // Najdłuższy pasujący prefiks wygrywa; wyszukiwanie po spanie bez alokacji.
        ReadOnlySpan<char> span = call.AsSpan();
        // Tries lengths from min(call length, _maxPrefixLength) down to 1. For "SP1ABC" it checks
        // "SP1ABC", "SP1AB" and so on, and the first hit wins. An empty call or an empty prefix
        // table falls through to -1.
        for (int length = Math.Min(span.Length, _maxPrefixLength); length > 0; length--)
        {
            if (_prefixSpan.TryGetValue(span[..length], out var number))
                return number;
        }
        return -1;
    }

    private static DxccDatabase LoadDefault()
    {
        // Pliki w DATA/ mają pierwszeństwo, o ile wyglądają na poprawne;
        // w przeciwnym razie dane wbudowane.
        try
        {
            var dataDir = Path.Combine(AppPaths.Root, "DATA");
            var ctyPath = Path.Combine(dataDir, CtyFileName);
            var dxccPath = Path.Combine(dataDir, DxccFileName);
            // Either file is enough to take this path. The missing one is read from the embedded
            // resource.
            if (File.Exists(ctyPath) || File.Exists(dxccPath))
            {
                var sw = Stopwatch.StartNew();
                var dxccText = File.Exists(dxccPath)
                    ? File.ReadAllText(dxccPath, Encoding.UTF8)
                    : ReadResource(DxccFileName) ?? "";
                var ctyText = File.Exists(ctyPath)
                    ? File.ReadAllText(ctyPath, Encoding.UTF8)
                    : ReadResource(CtyFileName) ?? "";
                var fromFile = Parse(dxccText, ctyText, LocalNames(), "pliki: " + dataDir, sw);
                // If the parsed data has fewer than 100 prefixes or 100 entities, it is discarded
                // and the embedded data is parsed instead.
                if (fromFile.PrefixCount >= 100 && fromFile._entities.Count >= 100) return fromFile;
                Log.Add($"DXCC: pliki w {dataDir} niepoprawne - używam danych wbudowanych");
            }
        }
        catch (Exception ex)
        {
            // Exceptions while reading or parsing the files are logged, and loading falls through
            // to the embedded data.
            Log.AddException(ex, "DXCC - pliki DATA");
        }
        try
        {
            var sw = Stopwatch.StartNew();
            return Parse(ReadResource(DxccFileName) ?? "", ReadResource(CtyFileName) ?? "",
                LocalNames(), "osadzone", sw);
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "DXCC - dane osadzone");
            // Last resort: an empty database, in which LookupNumber returns -1 for every non-blank
            // call.
            return Parse("", "", "", "brak danych", Stopwatch.StartNew());
        }
    }

    /// <summary>Wczytanie z podanych plików.</summary>
    public static DxccDatabase LoadFiles(string dxccCsvPath, string ctyCsvPath)
    {
        var sw = Stopwatch.StartNew();
        // No validation or fallback here. Read errors propagate to the caller.
        return Parse(File.ReadAllText(dxccCsvPath, Encoding.UTF8), File.ReadAllText(ctyCsvPath, Encoding.UTF8),
            LocalNames(), dxccCsvPath + " + " + ctyCsvPath, sw);
    }

    /// <summary>Lokalne nazwy podmiotów: plik wskazany przez §Lang.CountryNamesFile,
    /// w razie braku — mała osadzona wersja dla języka <c>pl-PL</c>.</summary>
    private static string LocalNames()
    {
        try
        {
            // A failure to read this file is logged and falls back to the embedded names below.
            var path = Lang.CountryNamesFile();
            if (path is not null) return File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "DXCC - nazwy krajów");
        }
        // The embedded names are used only when the current language is pl-PL. Any other language
        // gets no local names.
        return Lang.Current.Equals("pl-PL", StringComparison.OrdinalIgnoreCase)
            ? ReadResource(LocalNamesFileName) ?? ""
            : "";
    }

    private static string? ReadResource(string fileName)
    {
        // The resource name is the namespace prefix plus the file name. Null means the resource is
        // absent.
        using var stream = typeof(DxccDatabase).Assembly.GetManifestResourceStream(ResourcePrefix + fileName);
        if (stream is null) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Sufiksy, które nie zmieniają podmiotu (/P, /M, /QRP…).</summary>
    private static readonly HashSet<string> IgnoredSuffixes = new(StringComparer.Ordinal)
        { "P", "M", "QRP", "QRPP", "A", "LH", "R", "B", "J", "T", "F", "N", "E", "X", "PM", "AE", "AG", "KT" };

    /// <summary>Sufiksy bez podmiotu DXCC: „/MM” (morski) i „/AM” (lotniczy).</summary>
    private static readonly HashSet<string> NoEntitySuffixes = new(StringComparer.Ordinal)
        { "MM", "AM" };

    /// <summary>
    /// Unparsable or empty text gives 0, so a missing zone column reads as zone 0.
    /// </summary>
    private static int Int(string s) => int.TryParse(s.Trim(),
        System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>Liczba w kulturze niezmiennej; NaN, gdy brak lub nieskończona.</summary>
    private static double Dbl(string s)
    {
        var ok = double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v);
        // Infinity is also turned into NaN, which keeps HasLocation meaningful.
        return ok && double.IsFinite(v) ? v : double.NaN;
    }

    private static DxccDatabase Parse(string dxccCsv, string ctyCsv, string localNamesCsv, string source, Stopwatch sw)
    {
        var entities = new Dictionary<int, DxccEntity>();
        var exact = new Dictionary<string, int>(StringComparer.Ordinal);
        var prefixes = new Dictionary<string, int>(StringComparer.Ordinal);
        var ctyOnlyEntities = new Dictionary<int, DxccEntity>();
        var tzFromCty = new Dictionary<int, double>();
        int maxLen = 0;

        using (var reader = new StringReader(dxccCsv))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var c = line.Split(';');
                // A row needs a positive number, a name, a deleted flag and a flag code. Columns 4
                // to 8 are optional and default to "" and then 0 or NaN. A later row with the same
                // number replaces the earlier one.
                if (c.Length < 4 || !int.TryParse(c[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var number) || number <= 0) continue;
                entities[number] = new DxccEntity(number, c[1].Trim(), c[3].Trim().ToUpperInvariant(),
                    Col(c, 4), Int(Col(c, 5)), Int(Col(c, 6)), Dbl(Col(c, 7)), Dbl(Col(c, 8)))
                { IsDeleted = c[2].Trim() == "Y" };
            }
        }
        // Rows have the form number;name, and the name is everything after the first semicolon.
        // Unknown numbers and empty names are ignored, so only entities from dxcc.csv get local
        // names.
        using (var reader = new StringReader(localNamesCsv))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var semi = line.IndexOf(';');
                if (semi <= 0 || !int.TryParse(line.AsSpan(0, semi), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var number)) continue;
                var name = line[(semi + 1)..].Trim();
                if (name.Length > 0 && entities.TryGetValue(number, out var entity))
                    entities[number] = entity with { LocalName = name };
            }
        }
        using (var reader = new StringReader(ctyCsv))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                var c = line.Split(',');
                // Columns are counted from the end: ^8 number, ^7 continent, ^6 CQ, ^5 ITU, ^4
                // latitude, ^3 longitude, ^2 offset, ^1 prefixes. Rows with fewer than ten columns
                // are skipped.
                if (c.Length < 10 || !int.TryParse(c[^8],
                    System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture,
                    out var number) || number <= 0) continue;

                // cty.csv podaje przesunięcie z odwrotnym znakiem (zachód dodatni).
                var gmt = Dbl(c[^2]);
                // Only the first valid offset seen for an entity is kept.
                if (double.IsFinite(gmt)) tzFromCty.TryAdd(number, -gmt);

                // Only the first cty row creates the entity. Longitude is negated like the offset
                // so that east is positive.
                if (!entities.ContainsKey(number) && !ctyOnlyEntities.ContainsKey(number))
                {
                    // Podmiotu brak w dxcc.csv — nazwa z tego wiersza (przecinki
                    // w nazwie dozwolone, kolumny końcowe mają stałe położenie).
                    var ctyName = string.Join(",",
                        System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray(c, 1..^8)).Trim();
                    ctyOnlyEntities[number] = new DxccEntity(number, ctyName, "",
                        c[^7].Trim(), Int(c[^6]), Int(c[^5]), Dbl(c[^4]), -Dbl(c[^3]));
                }

                // Prefix tokens are separated by spaces, and the trailing semicolon is stripped
                // before splitting.
                var prefs = c[^1].Trim().TrimEnd(';').Split(' ',
                    StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < prefs.Length; i++)
                {
                    var token = prefs[i];
                    // Everything from the first of these characters onward is dropped, so
                    // "SP(15)[28]" becomes "SP" and the overrides are not kept.
                    var cut = token.AsSpan().IndexOfAny("([<{~".AsSpan());
                    var text = (cut < 0 ? token : token[..cut]).ToUpperInvariant();

                    // „=” oznacza pełny znak (wyjątek), nie prefiks.
                    if (text.StartsWith('='))
                    {
                        text = text[1..];
                        // A duplicate full call keeps the entity from its first occurrence.
                        if (text.Length > 0) exact.TryAdd(text, number);
                        continue;
                    }

                    if (text.Length == 0) continue;
                    // A duplicate prefix keeps the first entity, and maxLen grows only when a new
                    // key is added.
                    if (prefixes.TryAdd(text, number) && text.Length > maxLen) maxLen = text.Length;
                }
            }
        }

        // Podmioty znane tylko z cty.csv.
        foreach (var (number, entity) in ctyOnlyEntities)
            entities.TryAdd(number, entity);
        // Strefa czasowa z cty.csv dla wszystkich podmiotów.
        foreach (var (number, offset) in tzFromCty)
            if (entities.TryGetValue(number, out var e)) entities[number] = e with { UtcOffsetHours = offset };

        // The stopwatch was started by the caller, so LoadTime includes reading the files or
        // resources as well as parsing.
        var db = new DxccDatabase(entities, exact, prefixes, maxLen, source, sw.Elapsed);
        Log.Debug($"DXCC: {entities.Count} podmiotów, {prefixes.Count} prefiksów, {exact.Count} wyjątków, {sw.ElapsedMilliseconds} ms ({source})");
        return db;
    }

    /// <summary>
    /// An index past the end gives "", which Int then reads as 0 and Dbl as NaN.
    /// </summary>
    private static string Col(string[] c, int i) => i < c.Length ? c[i].Trim() : "";
}
