using System.Globalization;
using System.Text;
using System.Text.Json;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>
/// Prognoza SSN dla kolejnych miesięcy.
///
/// Źródło: NOAA SWPC, <c>json/solar-cycle/predicted-solar-cycle.json</c>. Pobraną tabelę
/// trzymamy na dysku i uznajemy za świeżą przez <see cref="MaxAge"/>. Gdy świeżej nie ma,
/// używamy starszej kopii, o ile obejmuje bieżący miesiąc.
///
/// Gdy NOAA jest niedostępne, zostaje wbudowana tabela miesięczna od kwietnia 2026
/// (<see cref="BuiltInSsn"/>).
/// </summary>
public sealed class SsnForecast
{
    public const string Url = "https://services.swpc.noaa.gov/json/solar-cycle/predicted-solar-cycle.json";

    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private const int BuiltInFirstYear = 2026;
    private const int BuiltInFirstMonth = 4;

    /// <summary>Miesięczne SSN od kwietnia 2026, jedna wartość na miesiąc.</summary>
    private static readonly double[] BuiltIn =
    {
        92.3, 91.0, 91.3, 88.8, 86.9, 87.6, 87.9, 88.4, 88.7, 88.3, 87.2, 85.6, 83.2, 80.4,
        77.4, 74.5, 71.5, 68.6, 65.9, 63.3, 60.8, 58.3, 55.8, 53.6, 51.3, 49.1, 46.9, 44.8,
        42.7, 40.7, 38.7, 36.8, 35.0, 33.3, 31.5, 30.0, 28.4, 26.9, 25.4, 24.1, 22.7, 21.4,
        20.2, 19.0, 17.9, 16.8, 15.7, 14.8, 13.9, 13.0, 12.2, 11.4, 10.7, 9.9, 9.3, 8.7, 8.1,
    };

    private readonly object _sync = new();
    private Dictionary<string, double>? _table;  // "YYYY-MM" -> SSN
    private Task? _loading;

    /// <summary>Skąd pochodzi załadowana tabela; pusty, dopóki żadnej nie załadowano.</summary>
    public string Source { get; private set; } = "";

    public bool IsLoaded { get { lock (_sync) return _table is not null; } }

    private static string CacheFile => Path.Combine(PropagationNet.CacheDir, "ssn_noaa.json");

    private static string MonthKey(int year, int month) => string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}", year, month);

    /// <summary>SSN prognozowany dla danego miesiąca, a gdy tabeli jeszcze nie ma albo nie sięga miesiąca - <c>null</c>.</summary>
    public double? Get(int year, int month)
    {
        lock (_sync)
            return _table is not null && _table.TryGetValue(MonthKey(year, month), out double v) ? v : null;
    }

    /// <summary>
    /// Ładuje tabelę w tle. Wywołanie w trakcie trwającego ładowania zwraca to samo zadanie.
    /// </summary>
    public Task LoadAsync(CancellationToken ct = default)
    {
        lock (_sync)
        {
            // Once loading has completed, a new call starts a fresh load; only concurrent callers
            // share the same task.
            if (_loading is not null && !_loading.IsCompleted) return _loading;
            // Odczyt dysku i pobieranie odbywają się poza wątkiem wywołującym.
            return _loading = Task.Run(() => LoadCoreAsync(ct), ct);
        }
    }

    private async Task LoadCoreAsync(CancellationToken ct)
    {
        DateTime now = DateTime.UtcNow;
        string month = MonthKey(now.Year, now.Month);
        Dictionary<string, double>? saved = null, table = null;
        string source = "";
        try
        {
            string file = CacheFile;
            if (File.Exists(file))
            {
                byte[] b = await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false);
                saved = Parse(b);
                // A copy counts as fresh only when the file was written within MaxAge and it also
                // covers the current month.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < MaxAge && saved.ContainsKey(month))
                {
                    table = saved;
                    source = "NOAA, kopia";
                }
            }
            if (table is null)
            {
                try
                {
                    byte[] b = await PropagationNet.Http.GetByteArrayAsync(Url, ct).ConfigureAwait(false);
                    Dictionary<string, double> t = Parse(b);
                    // A download that lacks the current month is neither used nor written to disk,
                    // so it never replaces the cached file.
                    if (t.ContainsKey(month))
                    {
                        table = t;
                        source = "NOAA";
                        // The raw bytes are cached, not the parsed table, so the next start parses
                        // them the same way.
                        PropagationNet.WriteAtomic(file, b);
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // Błąd pobierania nie przerywa ładowania: zostaje jeszcze stara kopia.
                    Log.Add("SSN NOAA - błąd pobierania: " + PropagationNet.Describe(e));
                }
            }
            // Bez świeżej tabeli wystarczy stara kopia, jeśli obejmuje bieżący miesiąc.
            if (table is null && saved is not null && saved.ContainsKey(month))
            {
                table = saved;
                source = "NOAA, stara kopia";
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.AddException(e, "SSN NOAA");
        }

        // If every source failed, the previously loaded table and Source stay as they were.
        lock (_sync)
        {
            // Podmieniamy tabelę tylko wtedy, gdy obejmuje bieżący miesiąc.
            if (table is not null)
            {
                _table = table;
                Source = source;
            }
        }
    }

    public static Dictionary<string, double> Parse(ReadOnlySpan<byte> json)
    {
        Dictionary<string, double> d = [];
        Utf8JsonReader r = new(json, new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        string? tag = null;
        double? ssn = null;
        int depth = 0;
        while (r.Read())
        {
            switch (r.TokenType)
            {
                case JsonTokenType.StartObject:
                    depth++;
                    // Only top-level objects in the array are records, so nested objects never
                    // reset or fill a record.
                    if (depth == 1) { tag = null; ssn = null; }
                    break;
                case JsonTokenType.EndObject:
                    // The key is the first seven characters of time-tag, for example "2026-04-15"
                    // becomes "2026-04". A later record for the same month overwrites an earlier
                    // one.
                    if (depth == 1 && tag is not null && ssn is double v && tag.Length >= 7)
                        d[tag[..7]] = v;
                    depth--;
                    break;
                case JsonTokenType.PropertyName:
                    if (depth == 1)
                    {
                        if (r.ValueTextEquals("time-tag"u8))
                        {
                            // Reading the value right away means the string is not seen later as a
                            // property name.
                            r.Read();
                            tag = r.TokenType == JsonTokenType.String ? r.GetString() : null;
                        }
                        else if (r.ValueTextEquals("predicted_ssn"u8))
                        {
                            r.Read();
                            if (r.TokenType == JsonTokenType.Number && r.TryGetDouble(out double x)) ssn = x;
                            else if (r.TokenType == JsonTokenType.String && double.TryParse(r.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)) ssn = x;
                        }
                    }
                    break;
            }
        }
        return d;
    }

    /// <summary>Awaryjne SSN dla miesiąca bez dostępu do NOAA - patrz nagłówek klasy.</summary>
    public static double BuiltInSsn(int year, int month)
    {
        // For example, June 2027 gives (1)*12 + (6-4) = 14. Months before April 2026 clamp to the
        // first entry and months after the table clamp to the last.
        int i = (year - BuiltInFirstYear) * 12 + (month - BuiltInFirstMonth);
        return BuiltIn[Math.Clamp(i, 0, BuiltIn.Length - 1)];
    }

    /// <summary>Odwrotność wzoru <c>SFI = 63.7 + 0.728 * SSN + 0.00089 * SSN^2</c>.</summary>
    public static double FromSolarFlux(double sfi)
    {
        // This is the quadratic 0.00089*SSN^2 + 0.728*SSN + (63.7 - SFI) = 0. Here 0.529984 is
        // 0.728^2 and 0.00356 is 4*0.00089. For example, SFI 150 gives about 97.
        double r = 63.7 - sfi;
        double disc = 0.529984 - 0.00356 * r;
        // A flux below the SSN-0 value of 63.7 clamps to 0 instead of giving a negative count.
        return disc < 0 ? 0 : Math.Max(0, (-0.728 + Math.Sqrt(disc)) / 0.00178);
    }
}
