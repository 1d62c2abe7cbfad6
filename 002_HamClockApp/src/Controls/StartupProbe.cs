using System.Diagnostics;
using Avalonia.Threading;
using HamClock.Core.Infrastructure;

namespace HamClock.App.Controls;

/// <summary>Logs (for --fps) how long after the process start the UI first became idle.</summary>
public static class StartupProbe
{
    public static void Start()
    {
        var started = Process.GetCurrentProcess().StartTime;
        // Idle priority runs only after the main window has been opened, laid out and rendered.
        Dispatcher.UIThread.Post(() =>
            Log.Add($"[FPS] Start: UI gotowe po {(DateTime.Now - started).TotalMilliseconds:0} ms"),
            DispatcherPriority.ApplicationIdle);
    }
}
