using System.Collections.Concurrent;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.DalvoBex;

/// <summary>The connected logbook: read once, then follow the file appending QSOs to it at runtime.</summary>
public sealed class LogbookTracker : IDisposable
{
    private readonly string _path;
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock  _queueLock = new();
    private Task _tail = Task.CompletedTask;
    private int _reloadQueued;
    private volatile LogbookIndex _index = LogbookIndex.Empty;
    private bool _loadedOnce;

    public LogbookTracker(string path) => _path = path;

    /// <summary>What to put on screen: the whole logbook as of now (or the empty one while it hasn't been read).</summary>
    public LogbookIndex Index => _index;

    public string FilePath => _path;

    /// <summary>
    /// The logbook changed. The arguments are exact: <paramref name="index"/> is the new logbook
    /// (thread-safe) and <paramref name="added"/> holds exactly the QSOs that came to it since the last
    /// call – which is what lets a collaborator recalculate from just those instead of re-reading the whole file.
    /// Runs on the watcher thread.
    /// </summary>
    public event Action<LogbookIndex, IReadOnlyList<LoggedQso>>? Updated;

    /// <summary>Reads the file's whole contents; the same as <see cref="Reload"/>.</summary>
    public void Start() => Reload();

    /// <summary>Reads up the logbook's whole contents again. Skipped if a reload is already on its way.</summary>
    public void Reload()
    {
        // The flag is set before queuing, so a burst of Reload calls collapses into one queued
        // read.
        if (Interlocked.Exchange(ref _reloadQueued, 1) == 1) return;
        Enqueue(async ct =>
        {
            // Cleared before reading, not after, so a change that lands during the read queues one
            // more reload instead of being lost.
            Volatile.Write(ref _reloadQueued, 0);
            var all = File.Exists(_path) ? await DalvoBexLogbook.ReadAsync(_path, ct).ConfigureAwait(false) : [];
            // Every write to _index happens on the serial queue, so the snapshot taken here cannot
            // change until this step ends.
            var before = _index;
            var index = new LogbookIndex(all, _path, DateTime.UtcNow);
            // The first read reports nothing as added; otherwise the whole existing logbook would
            // arrive as new QSOs.
            var added = _loadedOnce ? all.Where(q => !before.Keys.Contains(q.Key)).OrderBy(q => q.TimeUtc).ToList() : [];
            _index = index;
            _loadedOnce = true;
            Updated?.Invoke(index, added);
        });
    }

    /// <summary>A QSO entered locally in HamClock: it is appended on the serialised logbook queue.</summary>
    public void Add(string csvLine)
    {
        Enqueue(_ =>
        {
            var q = DalvoBexLogbook.ParseLine(csvLine);
            if (q == null) { Log.Add("Dziennik Rig and Log: QSO_ADDED - wiersz nieczytelny"); return Task.CompletedTask; }
            var before = _index;
            var index = before.With(q, _path, DateTime.UtcNow);
            // With hands back the same instance when the QSO is already present, so a duplicate
            // raises no event.
            if (ReferenceEquals(index, before)) return Task.CompletedTask;      // (not actually a new one)
            _index = index;
            Updated?.Invoke(index, [q]);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Each work item chains onto the previous tail, so reloads and adds run one at a time, in call
    /// order.
    /// </summary>
    private void Enqueue(Func<CancellationToken, Task> work)
    {
        lock (_queueLock)
            _tail = _tail.ContinueWith(async _ =>
            {
                // Items still queued after Dispose are skipped without touching the file.
                if (_cts.IsCancellationRequested) return;
                // Finishing the watcher (Dispose cancelled the token) is not an error: the await stops where it is,
                // and this way the dropped task does not become an "Unobserved task exception".
                try { await work(_cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
                catch (Exception ex) { Log.AddException(ex, "Dziennik Rig and Log"); }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Only cancels; work already running stops at its next await, and the token source itself is
    /// not disposed here.
    /// </summary>
    public void Dispose() => _cts.Cancel();
}
