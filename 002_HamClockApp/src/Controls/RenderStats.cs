using System.Diagnostics;
using HamClock.Core.Infrastructure;

namespace HamClock.App.Controls;

/// <summary>
/// Render-time counters for --fps: the time spent in each named step is summed and written to
/// the log every 10 s. Off (Start returns 0) unless Enabled.
/// </summary>
public static class RenderStats
{
    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, (long Ticks, int Count)> Sums = new();
    private static long _since = Stopwatch.GetTimestamp();

    public static bool Enabled { get; set; }

    public static long Start() => Enabled ? Stopwatch.GetTimestamp() : 0;

    public static void Stop(string name, long t0)
    {
        if (t0 == 0) return;
        long now = Stopwatch.GetTimestamp();
        string? report = null;
        lock (Gate)
        {
            Sums.TryGetValue(name, out var s);
            Sums[name] = (s.Ticks + now - t0, s.Count + 1);
            if (Stopwatch.GetElapsedTime(_since, now).TotalSeconds < 10) return;
            report = string.Join("; ", Sums.Select(p =>
                $"{p.Key}: {p.Value.Count}× śr. {Stopwatch.GetElapsedTime(0, p.Value.Ticks).TotalMilliseconds / p.Value.Count:0.00} ms"));
            Sums.Clear();
            _since = now;
        }
        Log.Add("[FPS] " + report);
    }
}
