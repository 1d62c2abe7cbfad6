using System.Text;

namespace HamClock.Core.Infrastructure;

public static class Log
{
    static readonly object Sync=new();

    /// <summary>Zgłaszane po każdym wpisie z gotową linią dziennika; wyjątki subskrybentów są pomijane.</summary>
    public static event Action<string>? Added;
    /// <summary>Dodaje wpis do dziennika <c>Logs/yyyy_mm_dd.log</c> i zgłasza <see cref="Added"/>; błędy zapisu są pomijane.</summary>
    public static void Add(string msg)
    {
        // The timestamp is taken before the lock, so it marks when the entry was produced rather
        // than when it was written.
        var line=$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} \t{msg}";
        try
        {
            lock(Sync)
            {
                // The file name is derived at write time, so entries after midnight go to the next
                // day's file.
                File.AppendAllText(Path.Combine(AppPaths.LogDir,$"{DateTime.Now:yyyy_MM_dd}.log"),line+Environment.NewLine,Encoding.UTF8);
            }
        }
        catch { }
        // Raised even when the disk write failed. A throwing subscriber cannot break the caller or
        // the log.
        try { Added?.Invoke(line); } catch { }
    }

    /// <summary>Włącza wpisy diagnostyczne <see cref="Debug"/>.</summary>
    public static bool DebugMode{get;set;}
    /// <summary>Ślad diagnostyczny — zapis tylko w trybie debug; nie zaśmieca dziennika przy normalnej pracy.</summary>
    public static void Debug(string msg) { if(DebugMode) Add("[DBG] "+msg); }
    /// <summary>Zapisuje wyjątek z typem, komunikatem i stosem wywołań.</summary>
    public static void AddException(Exception ex,string? context=null)
        => Add($"EXCEPTION {(context is not null ? context+": " : "")}{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
}
