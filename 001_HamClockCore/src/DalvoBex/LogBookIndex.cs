namespace HamClock.Core.DalvoBex;

using HamClock.Core.Dxcc;
using HamClock.Core.Spots;

/// <summary>
/// Indeks dziennika logBook.csv: zbiory krajów DXCC (zrobionych i
/// potwierdzonych), par DXCC+pasmo, DXCC+pasmo+tryb i znak+pasmo oraz
/// lista najświeższych QSO. Służy do oznaczania spotów jako nowe lub zrobione.
/// </summary>
public sealed class LogbookIndex
{
    /// <summary>
    /// Upper bound for Recent; both constructors cap the list at this size.
    /// </summary>
    private const int RecentCount = 500;

    private readonly HashSet<int>      _dxcc;
    private readonly HashSet<int>      _confirmed;

    private readonly HashSet<(int, string)> _dxccBand;
    private readonly HashSet<(int, string, SpotModeClass)> _dxccBandMode;
    private readonly HashSet<(string, string)> _callBand;
    private readonly HashSet<string>   _calls;

    internal LogbookIndex(IReadOnlyList<LoggedQso> qsos, string path, DateTime loadedUtc)
    {
        Path = path;
        LoadedUtc = loadedUtc;
        Count = qsos.Count;
        _dxcc = [];
        _confirmed = [];
        _dxccBand = [];
        _dxccBandMode = [];
        _callBand = [];
        // Calls are matched case-insensitively, but _callBand uses the default tuple comparison
        // and stays case-sensitive.
        _calls = new(StringComparer.OrdinalIgnoreCase);
        foreach (var q in qsos)
        {
            AddToSets(q);
        }

        // OrderByDescending is stable, so QSOs with equal times keep their file order.
        Recent = [.. qsos.OrderByDescending(q => q.TimeUtc).Take(RecentCount)];
        // Duplicate keys in the file collapse to a single entry here, while Count still counts
        // every row.
        Keys = new HashSet<string>(qsos.Select(q => q.Key), StringComparer.Ordinal);
    }

    /// <summary>
    /// Dopisanie jednego QSO do kopii poprzedniego indeksu — bez ponownego
    /// przeliczania całego dziennika. Nowe QSO trafia <b>na miejsce</b> w
    /// liście <see cref="Recent"/> posortowanej malejąco po czasie.
    /// </summary>
    private LogbookIndex(LogbookIndex prev, LoggedQso q, string path, DateTime loadedUtc)
    {
        Path = path;
        LoadedUtc = loadedUtc;
        // Only reached when With found the key absent, so the count grows by exactly one.
        Count = prev.Count + 1;

        // Kopie zbiorów — poprzedni indeks zostaje nienaruszony.
        _dxcc = [.. prev._dxcc];
        _confirmed = [.. prev._confirmed];
        _dxccBand = [.. prev._dxccBand];
        _dxccBandMode = [.. prev._dxccBandMode];
        _callBand = [.. prev._callBand];
        _calls = new HashSet<string>(prev._calls, prev._calls.Comparer);
        AddToSets(q);

        var list = new List<LoggedQso>(Math.Min(prev.Recent.Count + 1, RecentCount));
        var inserted = false;
        foreach (var r in prev.Recent)
        {
            // Using >= places the new QSO ahead of existing entries that have the same time.
            if (!inserted && q.TimeUtc >= r.TimeUtc)
            {
                list.Add(q);
                inserted = true;
            }

            // Checked after a possible insert, so when the list is full the oldest entry is
            // dropped, never the new QSO.
            if (list.Count >= RecentCount)
            {
                break;
            }

            list.Add(r);
        }

        // Example: with 500 entries and a QSO older than all of them, nothing is added.
        if (!inserted && list.Count < RecentCount)
        {   // nowe QSO jest najstarsze, a lista nie jest pełna
            list.Add(q);
        }

        Recent = list;
        Keys = new HashSet<string>(prev.Keys, prev.Keys.Comparer) { q.Key };
    }

    /// <summary>
    /// Indeks z dopisanym QSO; gdy QSO o tym samym kluczu już jest, zwraca
    /// bieżący indeks bez zmian.
    /// </summary>
    internal LogbookIndex With(LoggedQso q, string path, DateTime loadedUtc) =>
        Keys.Contains(q.Key) ? this : new LogbookIndex(this, q, path, loadedUtc);

    private void AddToSets(LoggedQso q)
    {
        _calls.Add(q.Call);
        if (q.Band.Length > 0)
        {
            _callBand.Add((q.Call, q.Band));
        }

        // QSOs without a known DXCC still count toward the call and call+band sets, but not toward
        // country statistics.
        if (q.Dxcc <= 0)
        {
            return;
        }

        _dxcc.Add(q.Dxcc);
        if (q.Confirmed)
        {
            _confirmed.Add(q.Dxcc);
        }

        if (q.Band.Length == 0)
        {
            return;
        }

        _dxccBand.Add((q.Dxcc, q.Band));
        _dxccBandMode.Add((q.Dxcc, q.Band, q.ModeClass));
    }

    /// <summary>
    /// Count is 0, so StatusOf reports Unknown for every spot.
    /// </summary>
    public static readonly LogbookIndex Empty = new([], "", DateTime.MinValue);

    public string Path { get; }
    public DateTime LoadedUtc { get; }
    public int Count { get; }

    /// <summary>
    /// Do 500 najświeższych QSO (malejąco po czasie).
    /// </summary>
    public IReadOnlyList<LoggedQso> Recent { get; }

    /// <summary>
    /// Klucze QSO (czas, znak, pasmo, tryb) — pozwalają <see cref="With"/>
    /// pominąć QSO, które już są w indeksie.
    /// </summary>
    internal HashSet<string> Keys { get; }

    public int DxccCount => _dxcc.Count;
    public int ConfirmedCount => _confirmed.Count;

    public bool IsWorkedDxcc(int dxcc) => _dxcc.Contains(dxcc);
    public bool IsConfirmedDxcc(int dxcc) => _confirmed.Contains(dxcc);

    public bool IsWorkedCall(string call) => _calls.Contains(call);

    /// <summary>
    /// Status spotu względem dziennika: znak zrobiony na tym paśmie, nowy
    /// kraj, nowe pasmo, nowy tryb albo zrobiony. Gdy <paramref name="dxcc"/>
    /// nie jest podany, kraj ustala się ze znaku.
    /// </summary>
    public WorkedStatus StatusOf(string call, string band, SpotModeClass mode, int dxcc = 0)
    {
        // An empty log gives no basis for "new", so everything stays Unknown.
        if (Count == 0)
        {
            return WorkedStatus.Unknown;
        }

        var c = (call ?? "").Trim().ToUpperInvariant();
        if (dxcc <= 0)
        {
            // Only runs when the caller did not give a country; it is looked up from the
            // normalized call.
            dxcc = DxccDatabase.Shared.LookupNumber(c);
        }

        // The call+band match is tested first, so it applies even when the country cannot be
        // determined.
        if (band.Length > 0 && _callBand.Contains((c, band)))
        {
            return WorkedStatus.WorkedCall;
        }

        if (dxcc <= 0)
        {
            return WorkedStatus.Unknown;
        }

        if (!_dxcc.Contains(dxcc))
        {
            return WorkedStatus.NewDxcc;
        }

        if (band.Length == 0)
        {
            return WorkedStatus.Worked;
        }

        if (!_dxccBand.Contains((dxcc, band)))
        {
            return WorkedStatus.NewBand;
        }

        // An unclassified mode never reports NewMode; it falls through to Worked.
        if (mode != SpotModeClass.Unknown && !_dxccBandMode.Contains((dxcc, band, mode)))
        {
            return WorkedStatus.NewMode;
        }

        return WorkedStatus.Worked;
    }
}
