/*
 * Runs VOACAP propagation predictions in long-lived child processes that exchange request and
 * answer lines over stdin and stdout. Point predictions go through one background thread and one
 * process. Coverage maps go through a second thread and a separate process. Each path holds at
 * most one waiting job, which a newer request replaces, and one running job; finished results go
 * into in-memory caches guarded by _sync, while process handles are guarded by _procSync. The
 * engine is located lazily and only once until Reset: the "--voacap-worker" process comes first,
 * and voacap_rl --server is the fallback, depending on Backend. Repeated failures disable the
 * point engine or the map until Reset.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>Silnik wyliczający propagację VOACAP.</summary>
/// <remarks>
/// Punkt i mapa liczone są w długo żyjących procesach. Domyślnie jest to proces
/// roboczy ElfroVoacap — ten sam program uruchomiony z "--voacap-worker"; w razie jego
/// braku (albo na życzenie) używany jest <c>voacap_rl --server</c> z danymi <c>itshfbc</c>.
///
/// Protokół jest tekstowy, wiersz za wierszem, UTF-8:
/// <code>
/// → 12 &lt;żądanie&gt;
/// ← 12 OK &lt;wynik&gt;
/// ← 12 ERR &lt;błąd&gt;
/// </code>
/// Mapa dostaje dodatkowo wiersze "PROGRESS" i może wysłać "CANCEL".
/// </remarks>
public sealed class VoacapEngine : IDisposable
{
    /// <param name="searchDirs">
    /// Katalogi, w których szukać silnika <c>voacap_rl</c> (w tej kolejności). Katalog ma
    /// zawierać plik wykonywalny (<c>voacap_rl*</c>) i dane <c>itshfbc</c>. Jeśli nic nie
    /// podasz, używany jest katalog "VOACAP" obok programu i w katalogu użytkownika.
    /// </param>
    public VoacapEngine(params string[] searchDirs)
    {
        // With no directories given, the defaults are a "VOACAP" folder next to the executable and
        // one under AppPaths.Root.
        if (searchDirs.Length == 0)
        {
            var dirs = new List<string> { Path.Combine(AppPaths.ExeDir, "VOACAP") };
            string user = Path.Combine(AppPaths.Root, "VOACAP");
            // The user folder is added only when it resolves to a different path, so one folder is
            // never searched twice when the two roots coincide.
            if (!dirs.Any(d => SamePath(d, user)))
            {
                dirs.Add(user);
            }

            searchDirs = dirs.ToArray();
        }
        _searchDirs = searchDirs;
    }

    #region Public

    /// <summary>Wybór silnika.</summary>
    public VoacapBackend Backend { get; init; }

    /// <summary>
    /// Ścieżka do pliku procesu roboczego ElfroVoacap (exe albo dll pod hostem dotnet).
    /// null/pusty = bieżący program.
    /// </summary>
    public string? WorkerPath { get; init; }

    /// <summary>Stan silnika.</summary>
    public VoacapEngineState State => _state;

    /// <summary>Tekst o stanie silnika.</summary>
    public string StatusText => _status;

    /// <summary>Ostatni błąd.</summary>
    public string? LastError => _lastError;

    /// <summary>
    /// The located engine file: the worker executable (or dotnet host), or a voacap_rl binary. It
    /// is null before location and after SetUnavailable.
    /// </summary>
    public string? ExePath => _exe;

    /// <summary>
    /// True when the located engine is the "--voacap-worker" process rather than voacap_rl.
    /// </summary>
    public bool IsManaged => _managed;


    /// <summary>Odczyt cache — do rysowania.</summary>
    /// <remarks>
    /// <c>lock</c>, a nie <c>Volatile.Read</c>: słownik <c>_cache</c> jest pisany pod tym
    /// samym zamkiem, a równoczesne wstawianie i odczyt mogłyby go uszkodzić.
    /// </remarks>
    public bool TryGetCached(VoacapRequest r, out VoacapPrediction? p)
    {
        lock (_sync)
        {
            return _cache.TryGetValue(r.Key, out p);
        }
    }

    /// <summary>Wynik punktu (jeśli już policzony — z cache albo z tej kolejki).</summary>
    public Task<VoacapPrediction?> PredictAsync(VoacapRequest r)
    {
        // The checks run in this order: a cache hit is served even while the engine is Disabled or
        // Unavailable, then the negative cache and engine state, then coalescing with an identical
        // waiting or running job. Duplicate callers therefore share one task and one engine
        // request.
        string key = r.Key;
        Job job;
        Job? replaced;
        lock (_sync)
        {
            if (_cache.TryGetValue(key, out var hit))
            {
                return Task.FromResult<VoacapPrediction?>(hit);
            }
            if (_disposed || _failed.Contains(key) || _state is VoacapEngineState.Disabled or VoacapEngineState.Unavailable)
            {
                return Task.FromResult<VoacapPrediction?>(null);
            }
            if (_pending is { } p && p.Request.Key == key)
            {
                return p.Tcs.Task;
            }
            if (_current is { } c && c.Request.Key == key)
            {
                return c.Tcs.Task;
            }
            // RunContinuationsAsynchronously keeps awaiting code from running on the worker thread
            // when WorkerLoop completes the task.
            job = new Job(r, new TaskCompletionSource<VoacapPrediction?>(TaskCreationOptions.RunContinuationsAsynchronously));
            // The previous waiting job is not queued behind this one but replaced. Only the newest
            // request waits.
            replaced = _pending;
            _pending = job;
            // Called under _sync so the null check and creation of _worker cannot run twice at
            // once.
            StartWorker();
        }
        // Poprzednie żądanie przestaje być aktualne (mapa poszła dalej) — odpuszczone.
        replaced?.Tcs.TrySetResult(null);
        // Signalled outside the lock. If the worker is busy, the AutoResetEvent stays set and its
        // drain loop picks up the new job anyway.
        _wake.Set();
        return job.Tcs.Task;
    }

    /// <summary>Wyszukanie silnika i start procesu z wyprzedzeniem.</summary>
    public void Warmup()
    {
        if (_disposed || _state is VoacapEngineState.Disabled or VoacapEngineState.Unavailable)
        {
            return;
        }

        // The flag is consumed by WorkerLoop, which locates and starts the engine before draining
        // jobs. This way the first real request does not pay the start-up cost.
        _warmup = true;
        lock (_sync)
        {
            StartWorker();
        }

        _wake.Set();
    }

    /// <summary>
    /// Forsowny restart (menu Refresh): czyści negatywne cache, wyszukuje silnik od nowa
    /// i uruchamia go ponownie. Stan Disabled (wyłączył go błąd kolejnych obliczeń) nie
    /// jest trwały.
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            // Clearing the negative cache lets keys that failed before be computed again.
            _failed.Clear();
            _failuresInRow = 0;
            // With _located false, the next Locate repeats the whole search, including the worker
            // check and the voacap_rl directories.
            _located = false;
            _exe = _root = null;
            _args = [];
            _managed = false;
            // Leaving Disabled or Unavailable here is the only way PredictAsync accepts new work
            // again after the engine was switched off.
            _state = VoacapEngineState.Unknown;
            _status = "VOACAP: " + Lang.getText("VoacapEngine", "Restarting", "restarting");
        }
        // Runs outside _sync because Kill can block for up to 150 ms waiting for the process to
        // exit.
        KillProcess();
        ResetArea();
        // Warmup starts the search and the process in the background right away instead of waiting
        // for the next request.
        Warmup();
    }

    public void Stop()
    {
        Job? old;
        lock (_sync)
        {
            old = _pending;
            _pending = null;
        }
        // The dropped waiting job completes with null, not as cancelled. A running job is not
        // touched here; killing its process makes it end as a crash.
        old?.Tcs.TrySetResult(null);
        KillProcess();
        StopArea();
    }

    public void Dispose()
    {
        // The flag is set before anything else so both loops see it. Waking both threads lets them
        // leave their waits, and their finally blocks kill the processes.
        _disposed = true;
        Stop();
        _wake.Set();
        _areaWake.Set();
    }

    #endregion

    #region Area prediction — mapa przez PROCES ROBOCZY ("--voacap-worker")

    /// <summary>Najdłuższa cisza (bez PROGRESS ani odpowiedzi) podczas liczenia mapy.</summary>
    public const int AreaIdleTimeoutMs = 10000;

    /// <summary>Najdłuższy czas liczenia jednej mapy.</summary>
    public const int AreaTimeoutMs = 600000;

    /// <summary>Po tylu ms bez mapy proces mapy jest kończony (zwalnia pamięć).</summary>
    private const int AreaIdleStopMs = 120000;

    /// <summary>Jak długo porzucona mapa może jeszcze dobiec, zanim silnik dostanie CANCEL.</summary>
    private const int AreaAbandonGraceMs = 200;

    /// <summary>
    /// Bound of the map cache. Eviction is by first insertion order, not by last use; see
    /// AddToAreaCache.
    /// </summary>
    private const int AreaCacheSize = 48;

    /// <summary>Zadania mapy: najwyżej JEDNO czekające (zamiana, nie kolejkowanie — mapa ma
    /// liczyć aktualną ramkę, nie nadrabiać starych) i JEDNO liczone — żeby porzucenia
    /// rozpoznawać po tożsamości obiektu.</summary>
    private AreaJob? _areaPending;
    /// <summary>
    /// The job whose map is being computed. AbandonArea and StopArea find it by reference identity.
    /// </summary>
    private AreaJob? _areaCurrent;

    private Thread? _areaThread;
    /// <summary>
    /// Wakes AreaLoop. A timeout on this wait is also the idle signal that shuts down the map
    /// process.
    /// </summary>
    private readonly AutoResetEvent _areaWake = new(false);

    /// <summary>Proces roboczy mapy — osobny od procesu punktu, żeby długa mapa
    /// nie blokowała zwykłego punktu.</summary>
    private EngineProcess? _areaProc;

    /// <summary>
    /// Touched only on the area thread. The "a" prefix keeps map ids apart from the numeric point
    /// ids.
    /// </summary>
    private int _areaNextId;
    /// <summary>
    /// Consecutive map failures across all maps. It is reset by any OK answer and by ResetArea;
    /// reaching MaxFailures disables the map.
    /// </summary>
    private int _areaFailures;
    /// <summary>
    /// Volatile because CanPredictArea and PredictAreaAsync read it on caller threads while the
    /// area thread sets it.
    /// </summary>
    private volatile bool _areaDisabled;
    private volatile string? _areaLastError;

    /// <summary>
    /// Map results keyed by request Key, with _areaCacheOrder giving the insertion order used for
    /// eviction. Both are accessed under _sync.
    /// </summary>
    private readonly Dictionary<string, VoacapArea> _areaCache = new();
    private readonly Queue<string> _areaCacheOrder = new();

    /// <summary>
    /// Set on timeouts, crashes, engine errors, bad answers, or when the located engine cannot draw
    /// maps.
    /// </summary>
    public string? AreaLastError => _areaLastError;

    /// <summary>Dlaczego mapa nie może powstać (wymaga procesu roboczego ElfroVoacap).</summary>
    private static string AreaNeedsManagedText => Lang.getText("VoacapEngine", "AreaNeedsManaged", "the coverage map needs the built-in VOACAP engine");

    /// <summary>
    /// Optimistic before location: it returns true while nothing is located yet, or when the search
    /// found no engine. It is false only when voacap_rl was chosen through Backend or was actually
    /// located.
    /// </summary>
    public bool CanPredictArea
    {
        get
        {
            lock (_sync)
            {
                return !_disposed && !_areaDisabled && Backend != VoacapBackend.VoacapRl && (!_located || _exe == null || _managed);
            }
        }
    }

    public bool TryGetCachedArea(VoacapAreaRequest r, out VoacapArea? area)
    {
        lock (_sync)
        {
            return _areaCache.TryGetValue(r.Key, out area);
        }
    }

    public Task<VoacapArea?> PredictAreaAsync(VoacapAreaRequest req, CancellationToken ct = default, IProgress<double>? progress = null)
    {
        // An already cancelled token returns a cancelled task at once and never touches the queue.
        if (ct.IsCancellationRequested)
        {
            return Task.FromCanceled<VoacapArea?>(ct);
        }

        AreaJob? replaced;
        lock (_sync)
        {
            if (_areaCache.TryGetValue(req.Key, out var hit))
            {
                return Task.FromResult<VoacapArea?>(hit);
            }
            if (_disposed || _areaDisabled)
            {
                return Task.FromResult<VoacapArea?>(null);
            }
            // Maps need the worker; voacap_rl cannot compute them. The same condition as
            // CanPredictArea is used, with a reason recorded.
            if (Backend == VoacapBackend.VoacapRl || (_located && _exe != null && !_managed))
            {
                _areaLastError = AreaNeedsManagedText;
                return Task.FromResult<VoacapArea?>(null);
            }
        }

        // The job is built outside the lock. If ct is already cancelled, Register runs AbandonArea
        // at once and completes the task as cancelled, which the check below catches.
        var job = new AreaJob(req, progress);
        if (ct.CanBeCanceled)
        {
            // Keep the registration so AreaLoop can dispose it after the job ends. Without a
            // cancellable token it stays default, and disposing it does nothing.
            job.Registration = ct.Register(() => { AbandonArea(job, ct); });
        }

        lock (_sync)
        {
            if (job.Tcs.Task.IsCompleted) // ct.Register może odpalić w tej samej chwili (cancel vs nowy odczyt)
            {
                return job.Tcs.Task;
            }
            // Like the point queue, the waiting map is replaced and its caller gets null.
            replaced = _areaPending;
            _areaPending = job;
            StartAreaThread();
        }

        // Poza lockiem, jak w PredictAsync.
        replaced?.Tcs.TrySetResult(null);
        _areaWake.Set();
        return job.Tcs.Task;
    }

    /// <remarks>
    /// Czekające zadanie można zabrać od razu. Liczone dostaje znacznik porzucenia; jeżeli
    /// nikt go nie zastąpi tą samą siatką przez <see cref="AreaAbandonGraceMs"/>, polecenie
    /// anulowania trafia do silnika (patrz <see cref="ShouldCancel"/>).
    /// </remarks>
    private void AbandonArea(AreaJob job, CancellationToken ct)
    {
        lock (_sync)
        {
            // A waiting job has used no engine time yet, so it is simply dropped.
            if (ReferenceEquals(_areaPending, job))
            {
                _areaPending = null;
            }
            else if (ReferenceEquals(_areaCurrent, job))
            {
                // A running job only gets a timestamp, and ShouldCancel decides later. Math.Max(1,
                // …) keeps the value non-zero because 0 means "not abandoned".
                Volatile.Write(ref job.AbandonedAt, Math.Max(1, Environment.TickCount64));
            }
        }
        // The caller's task is cancelled in every case, even if the job is neither waiting nor
        // running any more. A later TrySetResult from AreaLoop then does nothing.
        job.Tcs.TrySetCanceled(ct);
    }

    private void StopArea()
    {
        AreaJob? pending;
        lock (_sync)
        {
            pending = _areaPending;
            _areaPending = null;
            if (_areaCurrent != null)
            {
                // Stopped stops CalculateArea from retrying. KillArea below ends the stream, so
                // the running AskArea sees a null line and returns Crashed.
                _areaCurrent.Stopped = true;
            }
        }
        pending?.Tcs.TrySetResult(null);
        KillArea();
    }

    /// <summary>
    /// Forsowny restart (menu Refresh): kasuje licznik błędów, stan wyłączenia mapy
    /// i proces — następna mapa startuje proces od zera.
    /// </summary>
    private void ResetArea()
    {
        lock (_sync)
        {
            // Together with KillArea this lets the next PredictAreaAsync start a fresh process
            // even after the map was disabled.
            _areaFailures = 0;
            _areaDisabled = false;
            _areaLastError = null;
        }
        KillArea();
    }

    private void StartAreaThread()
    {
        // Called under _sync from PredictAreaAsync; the thread is created once and lives until
        // dispose.
        if (_areaThread != null)
        {
            return;
        }
        _areaThread = new Thread(AreaLoop) { IsBackground = true, Name = "VOACAP area" };
        _areaThread.Start();
    }

    private void AreaLoop()
    {
        try
        {
            while (!_disposed)
            {
                // No map request for AreaIdleStopMs (2 minutes) shuts down the map process to free
                // memory. The thread keeps waiting, and EnsureAreaStarted will start a new
                // process.
                if (!_areaWake.WaitOne(AreaIdleStopMs))
                {
                    KillArea(); // po 2 min bez mapy — proces kończony
                    continue;
                }
                // Drains jobs one by one. A map submitted during a calculation runs next without
                // waiting for another signal.
                for (; ; )
                {
                    AreaJob? job;
                    lock (_sync)
                    {
                        job = _areaPending;
                        _areaPending = null;
                        // The job is published as current in the same lock that takes it, so
                        // AbandonArea always finds it in one of the two slots.
                        _areaCurrent = job;
                    }
                    if (job == null)
                    {
                        break;
                    }
                    VoacapArea? area = null;
                    // A cancellation landing between taking the job and this check has already
                    // completed the task; the calculation is skipped.
                    if (!job.Tcs.Task.IsCompleted)
                    {
                        try
                        {
                            // Exceptions are only logged; the caller then receives null like any
                            // other failure.
                            area = CalculateArea(job);
                        }
                        catch (Exception ex)
                        {
                            Log.AddException(ex, "VOACAP mapa");
                        }
                    }
                    lock (_sync)
                    {
                        _areaCurrent = null;
                    }
                    // TrySetResult does nothing if the task was already cancelled, so an abandoned
                    // job keeps its cancelled state even when a map was computed and cached.
                    job.Tcs.TrySetResult(area);
                    job.Registration.Dispose();
                    if (_disposed)
                    {
                        break;
                    }
                }
            }
        }
        finally
        {
            // Whether the loop ends by dispose or by an exception, the map process does not
            // outlive the thread.
            KillArea();
        }
    }

    /// <summary>
    /// Jedna mapa, najwyżej dwie próby. Błąd silnika i anulowanie kończą od razu;
    /// po awarii procesu próba jest powtarzana w świeżym procesie, a seria błędów
    /// wyłącza mapę.
    /// </summary>
    private VoacapArea? CalculateArea(AreaJob job)
    {
        var r = job.Request;
        lock (_sync)
        {
            // Checked again on the area thread because an identical map may have finished while
            // this job was waiting.
            if (_areaCache.TryGetValue(r.Key, out var hit))
            {
                return hit;
            }
        }
        // At most two attempts. The loop also ends on dispose, when the map is disabled, or when
        // StopArea marks the job.
        for (int attempt = 0; attempt < 2 && !_disposed && !_areaDisabled && !job.Stopped; attempt++)
        {
            var sw = Stopwatch.StartNew();
            var outcome = AskArea(job, out var answer);
            if (outcome == Outcome.Ok)
            {
                // Any OK answer resets the failure series, even one that then fails to parse.
                _areaFailures = 0;
                // An unparsable answer is not retried: the process is working, so a second attempt
                // would likely return the same text.
                var a = VoacapArea.Parse(answer!, r);
                if (a == null)
                {
                    _areaLastError = Lang.getText("VoacapEngine", "BadResponse", "invalid engine response");
                    return null;
                }
                a.Elapsed = sw.Elapsed;
                lock (_sync)
                {
                    AddToAreaCache(a);
                }
                return a;
            }
            // Engine errors and confirmed cancellations leave the process running and do not count
            // as failures.
            if (outcome == Outcome.EngineError || outcome == Outcome.Cancelled)
            {
                return null;
            }
            // Timeout, Crashed and CannotStart all drop the process so the next attempt or map
            // starts a fresh one.
            KillArea();
            if (_disposed || job.Stopped)
            {
                return null;
            }
            Log.Add($"VOACAP mapa: {outcome} - {_areaLastError}");
            // CannotStart disables the map at once. Otherwise the shared counter grows: a crash
            // below the limit retries once in a new process, while a timeout below the limit gives
            // up this map. Example: with MaxFailures 3, three crashes or timeouts in a row across
            // maps disable it.
            if (outcome != Outcome.CannotStart && ++_areaFailures < MaxFailures)
            {
                if (outcome == Outcome.Timeout)
                {
                    break;
                }
                continue;
            }
            _areaLastError = outcome == Outcome.CannotStart
                ? CannotStartText(_areaLastError)
                : Lang.formatText("VoacapEngine", "Failures", "{0} errors in a row ({1})", MaxFailures, _areaLastError);
            // Stays disabled until ResetArea; PredictAreaAsync then returns null without queuing.
            _areaDisabled = true;
            Log.Add("VOACAP mapa wyłączona: " + _areaLastError);
            break;
        }
        return null;
    }

    private Outcome AskArea(AreaJob job, out string? answer)
    {
        answer = null;
        var proc = EnsureAreaStarted();
        if (proc == null)
        {
            return Outcome.CannotStart;
        }
        // Example: the third map request uses id "a3". Answers are matched with a trailing space,
        // so a line for "a31" never matches "a3".
        string id = "a" + (++_areaNextId).ToString(CultureInfo.InvariantCulture);
        if (!Send(proc, job.Request.ToLine(id), out var sendError))
        {
            _areaLastError = sendError;
            return Outcome.Crashed;
        }
        var sw = Stopwatch.StartNew();
        // Any own line (PROGRESS or answer) moves this mark, so a slow map that keeps reporting
        // progress is not timed out by the idle limit.
        long lastSignOfLife = 0; // PROGRESS albo własna odpowiedź — w ms od startu
        bool cancelled = false;
        for (; ; )
        {
            long elapsed = sw.ElapsedMilliseconds;
            // Dwa limity: cisza od ostatniego znaku życia i czas całej mapy.
            long waitMs = Math.Min(AreaIdleTimeoutMs - (elapsed - lastSignOfLife), AreaTimeoutMs - elapsed);
            if (waitMs <= 0)
            {
                // The message names whichever limit ran out: 600 s overall or 10 s of silence.
                _areaLastError = Lang.formatText("VoacapEngine", "NoResponse", "no response within {0} s",
                    (elapsed >= AreaTimeoutMs ? AreaTimeoutMs : AreaIdleTimeoutMs) / 1000);
                return Outcome.Timeout;
            }
            // CANCEL is sent once, and the send result is ignored. The loop keeps reading because
            // the engine may still answer with OK or an error.
            if (!cancelled && ShouldCancel(job))
            {
                Send(proc, id + " CANCEL", out _);
                cancelled = true;                  // odpowiedź może już lecieć
            }
            // Waits at most 100 ms per poll so an abandoned job is noticed quickly even while the
            // engine is silent.
            if (!proc.Lines.TryTake(out string? line, (int)Math.Min(waitMs, 100)))
            {
                continue;
            }
            // A null line is the end of stdout pushed by EngineProcess, meaning the process has
            // exited.
            if (line == null)
            {
                _areaLastError = Lang.getText("VoacapEngine", "Exited", "the engine process has exited");
                return Outcome.Crashed;
            }
            // Lines of other ids, such as late answers to an earlier timed-out or cancelled map,
            // are dropped without counting as a sign of life.
            if (!line.StartsWith(id + " ", StringComparison.Ordinal))
            {
                continue;
            }
            lastSignOfLife = sw.ElapsedMilliseconds;
            string rest = line[(id.Length + 1)..];
            if (rest.StartsWith("PROGRESS ", StringComparison.Ordinal))
            {
                ReportProgress(job, rest);
                continue;
            }
            if (rest.StartsWith("OK ", StringComparison.Ordinal))
            {
                // An OK that arrives after CANCEL is still returned as Ok, and the map is cached.
                answer = rest[3..];
                return Outcome.Ok;
            }
            if (cancelled)
            {
                // After CANCEL, any non-OK reply is treated as the cancellation taking effect, not
                // as an engine error.
                return Outcome.Cancelled; // nikt nie patrzy — nie ogłaszamy awarii silnika
            }
            // The text after "ERR " becomes the error; a reply with neither prefix is kept whole.
            _areaLastError = rest.StartsWith("ERR ", StringComparison.Ordinal) ? rest[4..] : rest;
            return Outcome.EngineError;
        }
    }

    /// <summary>
    /// Porzucona mapa, której nikt nie zastąpił tą samą siatką: nie chcemy dłużej liczyć zbędnych danych.
    /// </summary>
    private bool ShouldCancel(AreaJob job)
    {
        // Nothing is cancelled until AreaAbandonGraceMs (200 ms) have passed since abandonment, so
        // a quickly re-issued request can take over the running map.
        long abandoned = Volatile.Read(ref job.AbandonedAt);
        if (abandoned == 0 || Environment.TickCount64 - abandoned < AreaAbandonGraceMs)
        {
            return false;
        }
        lock (_sync)
        {
            var pending = _areaPending;
            // The running map continues only if a waiting job asks for the same GridKey;
            // otherwise, or with no job waiting, it is cancelled.
            return pending == null || pending.Request.GridKey != job.Request.GridKey;
        }
    }

    /// <summary>
    /// "PROGRESS done total" → postęp mapy. Spóźniona linia postępu po dostarczonej
    /// już odpowiedzi jest pomijana.
    /// </summary>
    private static void ReportProgress(AreaJob job, string rest)
    {
        // Progress is dropped when there is no callback or the caller's task has already
        // completed, for example after cancellation.
        if (job.Progress == null || job.Tcs.Task.IsCompleted)
        {
            return;
        }
        // parts[0] is the word "PROGRESS". Example: "PROGRESS 30 120" reports 0.25; a total of 0
        // or unparsable numbers report nothing.
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int done)
            && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int total)
            && total > 0)
        {
            try
            {
                // Clamped so a done count above total never reports more than 1.
                job.Progress.Report(Math.Clamp(done / (double)total, 0, 1));
            }
            catch (Exception ex)
            {
                // An exception thrown by the caller's progress handler is logged and does not end
                // the map.
                Log.AddException(ex, "VOACAP mapa - postęp");
            }
        }
    }

    /// <summary>
    /// AutoFlush is off for these processes (see StartProcess), so each request is flushed here. A
    /// write failure, such as a closed pipe after the process exited, becomes an error text instead
    /// of an exception.
    /// </summary>
    private static bool Send(EngineProcess ep, string line, out string? error)
    {
        error = null;
        try
        {
            ep.Process.StandardInput.WriteLine(line);
            ep.Process.StandardInput.Flush();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private EngineProcess? EnsureAreaStarted()
    {
        // HasExited can throw for a process that was never started or was disposed; that is
        // treated as not running.
        lock (_procSync)
        {
            try
            {
                if (_areaProc != null && !_areaProc.Process.HasExited)
                {
                    return _areaProc;
                }
            }
            catch
            {
            }
        }
        // Disposes the dead handle before a replacement is started.
        KillArea();
        if (_disposed)
        {
            return null;
        }
        // The map always uses the worker command, never voacap_rl, whatever the point engine
        // located.
        if (!WorkerCommand(WorkerPath, out string file, out string[] args, out string? error))
        {
            _areaLastError = error;
            return null;
        }
        // The last argument true makes StartProcess wait for the worker's READY line.
        var ep = StartProcess(file, args, AppPaths.ExeDir, true, out error);
        if (ep == null)
        {
            _areaLastError = error;
            Log.Add("VOACAP mapa: nie można uruchomić " + file + ": " + error);
            return null;
        }
        try
        {
            // Lower priority for the long map computation; failure to change it is ignored.
            ep.Process.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch
        {
        }
        lock (_procSync)
        {
            _areaProc = ep;
        }
        return ep;
    }

    private void KillArea()
    {
        EngineProcess? ep;
        // The handle is swapped out under the lock and killed outside it, since Kill can wait up
        // to 150 ms.
        lock (_procSync)
        {
            ep = _areaProc;
            _areaProc = null;
        }
        Kill(ep);
    }

    /// <summary>Wywoływane pod <c>_sync</c>; najstarsze mapy wypadają po przekroczeniu <see cref="AreaCacheSize"/>.</summary>
    private void AddToAreaCache(VoacapArea area)
    {
        string key = area.Request.Key;
        // Only new keys enter the order queue, so storing an existing key again does not extend
        // its life. Example: the 49th distinct map evicts the first one stored.
        if (!_areaCache.ContainsKey(key))
        {
            _areaCacheOrder.Enqueue(key);
        }
        _areaCache[key] = area;
        while (_areaCacheOrder.Count > AreaCacheSize)
        {
            _areaCache.Remove(_areaCacheOrder.Dequeue());
        }
    }

    /// <summary>Jak długo proces roboczy może się zgłaszać ("* READY").</summary>
    public const int StartTimeoutMs = 10000;

    #endregion

    #region Point worker

    /// <summary>Limit odpowiedzi na jeden punkt.</summary>
    public const int TimeoutMs = 3000;

    /// <summary>Po tylu błędach z rzędu silnik jest wyłączany.</summary>
    public const int MaxFailures = 3;

    /// <summary>
    /// Also used as the status on non-Windows systems when no voacap_rl is found.
    /// </summary>
    public static string UnavailableText => Lang.getText("VoacapEngine", "Unavailable", "VOACAP is not available on this platform");

    private static string CannotStartText(string? error) =>
        Lang.formatText("VoacapEngine", "CannotStart", "cannot start the engine: {0}", error);

    private static string UnavailableWhyText(string why) =>
        Lang.formatText("VoacapEngine", "UnavailableWhy", "VOACAP unavailable: {0}", why);

    private void StartWorker()
    {
        // Called under _sync; one worker thread serves all point requests for the engine's
        // lifetime.
        if (_worker != null)
        {
            return;
        }
        _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "VOACAP" };
        _worker.Start();
    }

    private void WorkerLoop()
    {
        try
        {
            while (!_disposed)
            {
                // Waits without a timeout; only PredictAsync, Warmup and Dispose wake it.
                _wake.WaitOne();
                if (_disposed)
                {
                    return;
                }
                // A warmup that locates an engine but cannot start it disables the engine. A
                // failed Locate has already marked it Unavailable.
                if (_warmup)
                {
                    _warmup = false;
                    if (Locate() && !EnsureStarted())
                    {
                        Disable(CannotStartText(_lastError));
                    }
                }
                // Drains the single waiting slot until it is empty, so several requests arriving
                // during one calculation lead to just one more calculation.
                while (!_disposed)
                {
                    Job? job;
                    lock (_sync)
                    {
                        job = _pending;
                        _pending = null;
                        _current = job;
                    }
                    if (job == null)
                    {
                        break;
                    }
                    VoacapPrediction? prediction = null;
                    try
                    {
                        // Exceptions are logged and the caller gets null. This path does not add
                        // the key to the negative cache.
                        prediction = Calculate(job.Request);
                    }
                    catch (Exception ex)
                    {
                        Log.AddException(ex, "VOACAP");
                    }
                    lock (_sync)
                    {
                        _current = null;
                    }
                    job.Tcs.TrySetResult(prediction);
                }
            }
        }
        finally
        {
            KillProcess();
        }
    }

    /// <summary>
    /// Jeden punkt, najwyżej dwie próby. Nieudany punkt trafia do negatywnego cache,
    /// a seria błędów wyłącza silnik.
    /// </summary>
    private VoacapPrediction? Calculate(VoacapRequest r)
    {
        // Locate searches only on first use after construction or Reset; later calls return the
        // cached result.
        if (!Locate())
        {
            return null;
        }
        // At most two attempts, stopping early once the engine becomes Disabled or is disposed.
        for (int attempt = 0; attempt < 2 && _state != VoacapEngineState.Disabled && !_disposed; attempt++)
        {
            var sw = Stopwatch.StartNew();
            var outcome = Ask(r, out var answer);
            if (outcome == Outcome.Ok)
            {
                _failuresInRow = 0;
                var p = VoacapPrediction.Parse(answer!, r);
                // An unparsable OK answer puts the key into the negative cache, so later
                // PredictAsync calls for it return null until Reset.
                lock (_sync)
                {
                    if (p != null)
                    {
                        _cache[r.Key] = p;
                    }
                    else
                    {
                        _failed.Add(r.Key);
                    }
                }
                if (p == null)
                {
                    _lastError = Lang.getText("VoacapEngine", "BadResponse", "invalid engine response");
                    return null;
                }
                p.Elapsed = sw.Elapsed;
                // SetState ignores this while the engine is Disabled.
                SetState(VoacapEngineState.Ready, "VOACAP " + Lang.formatText("VoacapEngine", "ReadyMs", "ready ({0} ms)", sw.ElapsedMilliseconds));
                return p;
            }
            // The engine answered with an error for this request: the key is marked failed, the
            // process is kept, and the failure series is not counted.
            if (outcome == Outcome.EngineError)
            {
                lock (_sync)
                {
                    _failed.Add(r.Key);
                }
                Log.Add("VOACAP: błąd obliczenia - " + _lastError);
                return null;
            }
            // Timeout, Crashed and CannotStart drop the process so a retry or the next request
            // starts a new one.
            KillProcess();
            if (_disposed)
            {
                return null;
            }
            Log.Add($"VOACAP: {outcome} - {_lastError}");
            // Example: a crash raises the counter to 1 and retries; a second crash raises it to 2,
            // the attempts run out, and the key is marked failed. A third crash on any later
            // request reaches MaxFailures and disables the engine.
            if (outcome != Outcome.CannotStart && ++_failuresInRow < MaxFailures)
            {
                if (outcome == Outcome.Timeout)
                {
                    break;
                }
                continue;
            }
            // CannotStart disables immediately. EnsureStarted has already tried the voacap_rl
            // fallback where allowed.
            Disable(outcome == Outcome.CannotStart
                ? CannotStartText(_lastError)
                : Lang.formatText("VoacapEngine", "Failures", "{0} errors in a row ({1})", MaxFailures, _lastError));
            break;
        }
        // Every failure that leaves the loop, including a timeout and disabling, ends here and
        // marks the key as failed.
        lock (_sync)
        {
            _failed.Add(r.Key);
        }
        return null;
    }

    private Outcome Ask(VoacapRequest r, out string? answer)
    {
        answer = null;
        // May replace the worker with voacap_rl in Auto mode; see EnsureStarted.
        if (!EnsureStarted())
        {
            return Outcome.CannotStart;
        }
        EngineProcess? proc;
        // Read under _procSync because Stop, Reset or Dispose may have killed and cleared the
        // process since EnsureStarted returned.
        lock (_procSync)
        {
            proc = _proc;
        }
        if (proc == null)
        {
            return Outcome.Crashed;
        }
        // Only the worker thread increments this counter.
        string id = (++_nextId).ToString(CultureInfo.InvariantCulture);
        if (!Send(proc, r.ToLine(id), out var sendError))
        {
            _lastError = sendError;
            return Outcome.Crashed;
        }
        var sw = Stopwatch.StartNew();
        string? line;
        // Lines for other ids are skipped, but they share the same 3 s budget, which is recomputed
        // on every pass.
        do
        {
            int waitMs = TimeoutMs - (int)sw.ElapsedMilliseconds;
            if (waitMs <= 0 || !proc.Lines.TryTake(out line, waitMs))
            {
                _lastError = Lang.formatText("VoacapEngine", "NoResponse", "no response within {0} s", TimeoutMs / 1000);
                return Outcome.Timeout;
            }
            if (line == null)
            {
                _lastError = Lang.getText("VoacapEngine", "Exited", "the engine process has exited");
                return Outcome.Crashed;
            }
        }
        while (!line.StartsWith(id + " ", StringComparison.Ordinal));

        string rest = line[(id.Length + 1)..];
        if (rest.StartsWith("OK ", StringComparison.Ordinal))
        {
            answer = rest[3..];
            return Outcome.Ok;
        }
        // Same reply parsing as AskArea: the text after "ERR ", or the whole reply when no known
        // prefix is present.
        _lastError = rest.StartsWith("ERR ", StringComparison.Ordinal) ? rest[4..] : rest;
        return Outcome.EngineError;
    }

    private void Disable(string why)
    {
        Job? old;
        lock (_sync)
        {
            // PredictAsync now returns null for anything not already cached until Reset.
            _state = VoacapEngineState.Disabled;
            _status = Lang.formatText("VoacapEngine", "Disabled", "VOACAP disabled: {0}", why);
            // The waiting job is released with null here; a running job finishes inside Calculate,
            // which then stops on the Disabled state.
            old = _pending;
            _pending = null;
        }
        old?.Tcs.TrySetResult(null);
        Log.Add("VOACAP wyłączony: " + why);
    }

    /// <summary>Stan Disabled zmienia tylko <see cref="Reset"/>.</summary>
    private void SetState(VoacapEngineState state, string status)
    {
        lock (_sync)
        {
            // Keeps a late Ready from a finishing calculation from overwriting Disabled.
            if (_state == VoacapEngineState.Disabled)
            {
                return;
            }
            _state = state;
            _status = status;
        }
    }

    private void SetUnavailable(string why, string status)
    {
        lock (_sync)
        {
            // _located is left true, so Locate keeps returning false without searching again until
            // Reset.
            _exe = _root = null;
            _args = [];
            _managed = false;
            _state = VoacapEngineState.Unavailable;
            _status = status;
        }
        _lastError = why;
        Log.Add("VOACAP niedostępny: " + why);
    }

    #endregion

    #region Search path

    private readonly string[] _searchDirs; // tylko z konstruktora

    /// <summary>Wyszukanie silnika — raz, do następnego <see cref="Reset"/>.</summary>
    private bool Locate()
    {
        lock (_sync)
        {
            // _located is set before the search runs, so the search runs once per Reset even if it
            // fails.
            if (_located)
            {
                return _exe != null;
            }
            _located = true;
        }
        // Auto and Managed try the worker first; VoacapRl goes straight to the directory search.
        if (Backend != VoacapBackend.VoacapRl && LocateWorker())
        {
            return true;
        }
        // Managed never falls back to voacap_rl; the worker's error becomes the reason.
        if (Backend == VoacapBackend.Managed)
        {
            string why = _lastError ?? UnavailableText;
            SetUnavailable(why, UnavailableWhyText(why));
            return false;
        }
        return LocateVoacapRl();
    }

    private bool LocateWorker()
    {
        // Only builds and checks the command; the process is started later by EnsureStarted.
        if (!WorkerCommand(WorkerPath, out string file, out string[] args, out string? error))
        {
            _lastError = error;
            Log.Add("VOACAP: proces roboczy ElfroVoacap niedostępny - " + error);
            return false;
        }
        lock (_sync)
        {
            _exe = file;
            _args = args;
            _root = null;
            _managed = true;
        }
        // Ready here means located, not started. A failed start later turns it into Disabled
        // through Calculate or WorkerLoop.
        SetState(VoacapEngineState.Ready, "VOACAP " + Lang.getText("VoacapEngine", "Ready", "ready"));
        Log.Add($"VOACAP: ElfroVoacap 16.1207W, proces roboczy {file} {string.Join(" ", args)}");
        return true;
    }

    /// <summary>
    /// Polecenie startu procesu roboczego: wskazany plik albo bieżący program; dll
    /// uruchamiana jest przez host dotnet.
    /// </summary>
    private static bool WorkerCommand(string? path, out string file, out string[] args, out string? error)
    {
        file = "";
        args = [];
        error = null;
        string? exe = Environment.ProcessPath;
        string? dll = null;
        // An explicit dll path needs the current process to be the dotnet host, because that host
        // binary is reused to run the dll.
        if (!string.IsNullOrEmpty(path))
        {
            path = Path.GetFullPath(path);
            if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsDotnetHost(exe))
                {
                    error = "dll procesu roboczego wymaga hosta dotnet: " + path;
                    return false;
                }
                dll = path;
            }
            else
            {
                exe = path;
            }
        }
        else if (IsDotnetHost(exe))
        {
            // Under the dotnet host, the first command-line argument is the application's dll.
            // Example: "dotnet /app/x.dll" gives file = the dotnet path and args ["/app/x.dll",
            // "--voacap-worker"].
            string? first = Environment.GetCommandLineArgs().FirstOrDefault();
            if (string.IsNullOrEmpty(first) || !first.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                error = "nieznana dll programu pod hostem dotnet: " + first;
                return false;
            }
            dll = Path.GetFullPath(first);
        }
        // exe is either the current process path or the explicit non-dll path. It must exist in
        // both cases.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            error = "brak pliku programu: " + exe;
            return false;
        }
        if (dll != null && !File.Exists(dll))
        {
            error = "brak pliku programu: " + dll;
            return false;
        }
        file = exe;
        args = dll != null ? [dll, "--voacap-worker"] : ["--voacap-worker"];
        return true;
    }

    /// <summary>
    /// Compared without the extension, so both "dotnet" and "dotnet.exe" match.
    /// </summary>
    private static bool IsDotnetHost(string? exe) =>
        !string.IsNullOrEmpty(exe) && Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase);

    private static string[] ExeNames()
    {
        // Elsewhere only the single name "voacap_rl" is tried in each directory.
        if (!OperatingSystem.IsWindows())
        {
            return ["voacap_rl"];
        }
        // Any Windows that is not X64 (for example x86 or Arm64) prefers the x86 build; X64
        // prefers the x64 build, and the plain name comes last in both cases.
        if (RuntimeInformation.OSArchitecture != Architecture.X64)
        {
            return ["voacap_rl_x86.exe", "voacap_rl_x64.exe", "voacap_rl.exe"];
        }
        return ["voacap_rl_x64.exe", "voacap_rl_x86.exe", "voacap_rl.exe"];
    }

    private bool LocateVoacapRl()
    {
        string? why = null;
        // Directories in constructor order, then names in ExeNames order. The first binary with
        // usable, writable data wins.
        foreach (string dir in _searchDirs)
        {
            foreach (string name in ExeNames())
            {
                string exe = Path.Combine(dir, name);
                if (!File.Exists(exe))
                {
                    continue;
                }
                string? data = FindData(dir);
                if (data == null)
                {
                    // Only the reason from the last rejected candidate is kept for the Unavailable
                    // message.
                    why = Lang.formatText("VoacapEngine", "NoData", "no VOACAP data (itshfbc) in {0}", dir);
                    continue;
                }
                string? root = PrepareWorkingRoot(data);
                if (root == null)
                {
                    why = Lang.formatText("VoacapEngine", "NotWritable", "the VOACAP data folder is not writable: {0}", data);
                    continue;
                }
                EnsureExecutable(exe);
                lock (_sync)
                {
                    _exe = exe;
                    _root = root;
                    // voacap_rl receives the prepared data root after "--server".
                    _args = ["--server", root];
                    _managed = false;
                }
                SetState(VoacapEngineState.Ready, "VOACAP " + Lang.getText("VoacapEngine", "Ready", "ready"));
                Log.Add("VOACAP: silnik " + exe + ", dane " + root);
                return true;
            }
        }
        // Without a candidate binary, Windows reports a missing engine and other systems report
        // the platform as unsupported.
        why ??= OperatingSystem.IsWindows()
            ? Lang.getText("VoacapEngine", "NoEngine", "no VOACAP engine (VOACAP folder next to the program)")
            : UnavailableText;
        SetUnavailable(why, OperatingSystem.IsWindows() ? UnavailableWhyText(why) : UnavailableText);
        return false;
    }

    /// <summary>Katalog <c>itshfbc</c> z podkatalogiem <c>coeffs</c>; poza Windows także w katalogu domowym.</summary>
    private static string? FindData(string dir)
    {
        // A data folder counts only if it has a "coeffs" subdirectory.
        string local = Path.Combine(dir, "itshfbc");
        if (Directory.Exists(Path.Combine(local, "coeffs")))
        {
            return local;
        }
        if (!OperatingSystem.IsWindows())
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string homeData = Path.Combine(home, "itshfbc");
            // GetFolderPath returns an empty string when no profile folder is known; without this
            // check the search would fall back to a relative "itshfbc" path.
            if (home.Length > 0 && Directory.Exists(Path.Combine(homeData, "coeffs")))
            {
                return homeData;
            }
        }
        return null;
    }

    /// <summary>
    /// Katalog roboczy voacap_rl. Dane należące do instalacji DalvoBex albo niezapisywalne
    /// są kopiowane do katalogu CACHE programu.
    /// </summary>
    private static string? PrepareWorkingRoot(string data)
    {
        // Normalized so the parent lookups below and SamePath work on an absolute path without a
        // trailing separator.
        data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(data));
        // The installation folder is the grandparent of the data. Example: data
        // /opt/app/VOACAP/itshfbc gives /opt/app.
        string? installDir = Path.GetDirectoryName(Path.GetDirectoryName(data) ?? "");
        // Data under an installation that contains this specific executable is never written to; a
        // copy is used instead.
        bool foreign = installDir != null && File.Exists(Path.Combine(installDir, "DalvoBex_DORRARO_Core.exe"));
        if (!foreign && IsWritable(data))
        {
            return data;
        }
        string copy = Path.GetFullPath(Path.Combine(AppPaths.Root, "CACHE", "VOACAP_HamClock", "itshfbc"));
        // If the data already is the cache copy and it is not writable, copying onto itself cannot
        // help.
        if (SamePath(copy, data))
        {
            return null;
        }
        try
        {
            // Any copy error is logged and makes this candidate unusable.
            CopyTree(data, copy);
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "VOACAP - kopia danych");
            return null;
        }
        return IsWritable(copy) ? copy : null;
    }

    private static bool IsWritable(string root)
    {
        try
        {
            // Both subfolders must accept a file; they are created if missing, so a successful
            // check leaves them in place.
            foreach (string sub in new[] { "run", Path.Combine("antennas", "default") })
            {
                string dir = Path.Combine(root, sub);
                Directory.CreateDirectory(dir);
                // The process id in the name keeps two running instances from deleting each
                // other's test file.
                string test = Path.Combine(dir, ".write_test_" + Environment.ProcessId.ToString());
                File.WriteAllText(test, "x");
                File.Delete(test);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Kopia danych bez katalogu <c>run</c>; pliki o tej samej długości są pomijane.</summary>
    private static void CopyTree(string src, string dst)
    {
        foreach (string source in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(src, source);
            // The run folder holds working files and is not copied; it is recreated empty at the
            // end.
            if (rel.StartsWith("run" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string target = Path.Combine(dst, rel);
            var from = new FileInfo(source);
            var to = new FileInfo(target);
            // Files are compared only by length: a changed file with the same size is not copied
            // again.
            if (!to.Exists || to.Length != from.Length)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, true);
            }
        }
        Directory.CreateDirectory(Path.Combine(dst, "run"));
    }

    private static void EnsureExecutable(string exe)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            var mode = File.GetUnixFileMode(exe);
            // Execute bits are added only when the owner lacks one, and then for owner, group and
            // others together. Errors, such as a read-only file system, are ignored.
            if ((mode & UnixFileMode.UserExecute) == 0)
            {
                File.SetUnixFileMode(exe, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Case-insensitive on Windows and macOS, exact elsewhere.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    #endregion

    #region Process

    /// <summary>
    /// Działający proces punktu; gdy proces roboczy ElfroVoacap nie wystartuje, a wybór
    /// silnika jest automatyczny, próbowany jest voacap_rl.
    /// </summary>
    private bool EnsureStarted()
    {
        lock (_procSync)
        {
            try
            {
                // HasExited can throw on a disposed handle; that counts as not running.
                if (_proc != null && !_proc.Process.HasExited)
                {
                    return true;
                }
            }
            catch
            {
            }
        }
        // Clears the dead handle before any new start.
        KillProcess();
        if (_disposed)
        {
            return false;
        }
        if (StartEngine())
        {
            return true;
        }
        // The fallback applies only when the worker was chosen in Auto mode.
        if (!_managed || Backend != VoacapBackend.Auto || _disposed)
        {
            return false;
        }
        // The worker's error is kept so the final message names the first failure, not the
        // voacap_rl search result.
        string? workerError = _lastError;
        Log.Add("VOACAP: proces roboczy ElfroVoacap nie wystartował (" + workerError + ") - próba voacap_rl");
        // Success replaces _exe, _args and _root with voacap_rl for all later starts. Failure
        // marks the engine Unavailable.
        if (!LocateVoacapRl())
        {
            _lastError = workerError;
            return false;
        }
        return StartEngine();
    }

    private bool StartEngine()
    {
        string? exe;
        string? root;
        string[] args;
        bool managed;
        // A snapshot of the located engine, taken under _sync so a concurrent Reset cannot leave a
        // mixed set.
        lock (_sync)
        {
            exe = _exe;
            root = _root;
            args = _args;
            managed = _managed;
        }
        if (exe == null || _disposed)
        {
            return false;
        }
        // Only voacap_rl has a data root. Its run folder is recreated in case it was deleted after
        // location.
        if (root != null)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "run"));
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                Log.Add("VOACAP: nie można uruchomić " + exe + ": " + ex.Message);
                return false;
            }
        }
        // The worker runs in the application folder; voacap_rl runs in its own folder.
        var ep = StartProcess(exe, args, managed ? AppPaths.ExeDir : Path.GetDirectoryName(exe), managed, out var error);
        if (ep == null)
        {
            _lastError = error;
            Log.Add("VOACAP: nie można uruchomić " + exe + ": " + error);
            return false;
        }
        lock (_procSync)
        {
            _proc = ep;
        }
        return true;
    }

    private static EngineProcess? StartProcess(string exe, IReadOnlyList<string> args, string? workDir, bool managed, out string? error)
    {
        error = null;
        Process? process = null;
        try
        {
            // Stdin uses UTF-8 without a byte-order mark, so the first request line is not
            // prefixed with one.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = workDir,
            };
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            if (managed)
            {
                // TryAdd leaves an inherited setting for the worker untouched.
                psi.Environment.TryAdd("DOTNET_TieredCompilation", "0");
            }
            process = new Process { StartInfo = psi };
            var ep = new EngineProcess(process);
            // Each stdout line is queued, and the null that marks end of stream is queued too,
            // which ends every wait on Lines.
            process.OutputDataReceived += (_, e) => ep.Push(e.Data);
            process.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    // stderr is only logged at debug level and never affects results.
                    Log.Debug("VOACAP stderr: " + e.Data);
                }
            };
            if (!process.Start())
            {
                error = "Process.Start returned false";
                process.Dispose();
                return null;
            }
            // Send flushes explicitly after each line.
            process.StandardInput.AutoFlush = false;
            // Asynchronous reading can begin only after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Only the worker announces readiness. voacap_rl counts as started as soon as the
            // process runs.
            if (managed && !ep.WaitReady(StartTimeoutMs, out error))
            {
                Kill(ep);
                return null;
            }
            Log.Debug($"VOACAP: proces {process.Id} uruchomiony");
            return ep;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            try
            {
                process?.Dispose();
            }
            catch
            {
            }
            return null;
        }
    }

    private void KillProcess()
    {
        EngineProcess? ep;
        // Clears the shared handle first so other threads no longer use a process that is being
        // killed.
        lock (_procSync)
        {
            ep = _proc;
            _proc = null;
        }
        Kill(ep);
    }

    /// <summary>Zamknięcie stdin, krótka chwila na wyjście, potem zabicie drzewa procesów.</summary>
    private static void Kill(EngineProcess? ep)
    {
        if (ep == null)
        {
            return;
        }
        var process = ep.Process;
        try
        {
            // Closing stdin gives the engine end-of-input so it can exit by itself within 150 ms;
            // otherwise the whole process tree is killed.
            process.StandardInput.Close();
        }
        catch
        {
        }
        try
        {
            if (!process.WaitForExit(150))
            {
                process.Kill(true);
            }
        }
        catch
        {
        }
        try
        {
            process.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>Proces silnika i kolejka jego wierszy stdout (null = koniec strumienia).</summary>
    private sealed class EngineProcess
    {
        public EngineProcess(Process process)
        {
            Process = process;
            // Unbounded queue filled from the output event and drained by Ask, AskArea and
            // WaitReady.
            Lines = new BlockingCollection<string?>();
        }

        public Process Process { get; }

        public BlockingCollection<string?> Lines { get; }

        public void Push(string? line)
        {
            try
            {
                // Exceptions from Add are swallowed so the output event handler never throws.
                Lines.Add(line);
            }
            catch
            {
            }
        }

        /// <summary>Czeka na wiersz "* READY ElfroVoacap".</summary>
        public bool WaitReady(int timeoutMs, out string? error)
        {
            error = null;
            var sw = Stopwatch.StartNew();
            string? line;
            do
            {
                // Lines before the READY marker are discarded; the timeout covers the whole wait,
                // not each line.
                int waitMs = timeoutMs - (int)sw.ElapsedMilliseconds;
                if (waitMs <= 0 || !Lines.TryTake(out line, waitMs))
                {
                    error = Lang.formatText("VoacapEngine", "NoResponse", "no response within {0} s", timeoutMs / 1000);
                    return false;
                }
                if (line == null)
                {
                    error = Lang.getText("VoacapEngine", "Exited", "the engine process has exited");
                    return false;
                }
            }
            while (!line.StartsWith("* READY ElfroVoacap", StringComparison.Ordinal));
            return true;
        }
    }

    /// <summary>Jedna mapa w kolejce.</summary>
    private sealed class AreaJob
    {
        public AreaJob(VoacapAreaRequest request, IProgress<double>? progress)
        {
            Request = request;
            Progress = progress;
            // Continuations run asynchronously so awaiting code does not run on the area thread or
            // inside a cancellation callback.
            Tcs = new TaskCompletionSource<VoacapArea?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public VoacapAreaRequest Request { get; }

        public IProgress<double>? Progress { get; }

        public TaskCompletionSource<VoacapArea?> Tcs { get; }

        /// <summary>
        /// A field, not a property, so it can be assigned after construction; it stays default when
        /// the token cannot be cancelled.
        /// </summary>
        public CancellationTokenRegistration Registration;

        /// <summary>TickCount64 chwili porzucenia; 0 = nieporzucona.</summary>
        public long AbandonedAt;

        /// <summary>
        /// Set under _sync by StopArea and read without a lock by CalculateArea, hence volatile.
        /// </summary>
        public volatile bool Stopped;
    }

    /// <summary>
    /// EngineError and Cancelled keep the process; Timeout, Crashed and CannotStart lead to a kill.
    /// Only the last three count toward MaxFailures, and CannotStart disables at once.
    /// </summary>
    private enum Outcome
    {
        Ok,
        EngineError,
        Timeout,
        Crashed,
        CannotStart,
        Cancelled,
    }

    #endregion

    #region Job queue

    /// <summary>Jedno żądanie punktu.</summary>
    private sealed record Job(VoacapRequest Request, TaskCompletionSource<VoacapPrediction?> Tcs);

    /// <summary>
    /// Guards both caches, the negative cache, the waiting and running jobs, the map slots and the
    /// located-engine fields.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Guards only _proc and _areaProc, so process checks never wait behind cache or queue work.
    /// </summary>
    private readonly object _procSync = new();
    /// <summary>
    /// Successful point results, never evicted; Reset does not clear it.
    /// </summary>
    private readonly Dictionary<string, VoacapPrediction> _cache = new();
    /// <summary>
    /// Keys that failed. PredictAsync returns null for them until Reset clears the set.
    /// </summary>
    private readonly HashSet<string> _failed = new();
    /// <summary>
    /// Auto-reset: one Set wakes WorkerLoop for one drain.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);

    /// <summary>
    /// At most one waiting point job; newer requests replace it.
    /// </summary>
    private Job? _pending;
    /// <summary>
    /// The job being computed, so an identical request can share its task.
    /// </summary>
    private Job? _current;
    private Thread? _worker;
    /// <summary>
    /// The point engine process; replaced by EnsureStarted and cleared by KillProcess.
    /// </summary>
    private EngineProcess? _proc;

    private string? _exe;          // plik programu
    private string[] _args = [];   // argumenty działania silnika
    private string? _root;         // katalog danych itshfbc — tylko dla voacap_rl
    private bool _managed;         // proces roboczy ElfroVoacap ("--voacap-worker")
    /// <summary>
    /// Incremented only on the worker thread in Ask.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Consecutive point failures; reset by an OK answer or Reset, and MaxFailures disables the
    /// engine.
    /// </summary>
    private int _failuresInRow;
    /// <summary>
    /// Set once the search ran; cleared only by Reset.
    /// </summary>
    private bool _located;

    /// <summary>
    /// Set by Warmup on a caller thread and cleared by WorkerLoop.
    /// </summary>
    private volatile bool _warmup;
    private volatile bool _disposed;
    private volatile VoacapEngineState _state = VoacapEngineState.Unknown;
    private volatile string _status = "VOACAP: " + Lang.getText("VoacapEngine", "Waiting", "waiting for the first request");
    private volatile string? _lastError;

    #endregion
}
