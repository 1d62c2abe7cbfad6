using Avalonia;
using HamClock.App.Services;
using HamClock.Core.Infrastructure;
using HamClock.Core.Propagation;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace HamClock.App;

/// <summary>
/// Punkt startowy aplikacji (cross-platform desktop, silnik — Avalonia). Ten sam exe
/// (Win/Linux/macOS) uruchamia UI albo jednorazowy proces roboczy VOACAP.
/// </summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Tryb roboczy: ten sam plik wykonywalny startuje jako
        // "--voacap-worker" — jednorazowe obliczenie VOACAP w osobnym
        // procesie. Nie startujemy tu UI.
        if (args.Length > 0 && args[0] == "--voacap-worker")
        {
            // The worker path returns before any handler, logging or instance link is set up, so
            // the worker's result reaches the caller only through the exit code.
            Environment.ExitCode = VoacapWorker.Run();
            return;
        }

        // Only Exception objects are logged; any other thrown object is ignored here.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log.AddException(ex, "Unhandled");
        };
        // Wyjątki z zadań, których nikt nie obserwuje (fire-and-forget itp.), .NET zgłasza z opóźnieniem
        // (przy finalizacji) — logujemy je i oznaczamy jako obsłużone.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.AddException(e.Exception, "UnobservedTask");
            // Marking the exception as observed keeps it from being escalated any further once it
            // has been logged.
            e.SetObserved();
        };

        // Flaga --debug (albo /DEBUG) włącza logowanie debugowe.
        if (args.Any(a => a.Equals("--debug", StringComparison.OrdinalIgnoreCase) || a.Equals("/DEBUG", StringComparison.OrdinalIgnoreCase)))
            Log.DebugMode = true;
        Log.Add($"Start DORRARO HamClock {typeof(Program).Assembly.GetName().Version} on {RuntimeInformation.OSDescription} {RuntimeInformation.ProcessArchitecture}, .NET {Environment.Version}");

        // Waiting comes before the single-instance check, so during a restart the previous copy
        // cannot still look like the running copy and receive this start's commands.
        WaitForPreviousInstance(args);

        // Pojedynczość: jeśli działa kopia - przekaż jej polecenia i zakończ bez UI.
        if (InstanceLink.ShouldExit(args))
        {
            Log.Add("Polecenia przekazane działającej kopii HamClock (albo --if-running bez niej) - koniec");
            return;
        }
        // Tryb bez sieci ("--offline" / "-o"): zero zapytań HTTP, zero klastrów DX, zero PSKReporter.
        NetPolicy.Offline = InstanceLink.Offline;
        if (NetPolicy.Offline) Log.Add("Tryb bez sieci (--offline): bez HTTP, klastrów i PSKReporter");

        InstanceLink.StartServer(); // kolejne uruchomienia mogą przekazać polecenia tej kopii
        // Rejestracja ścieżki pliku wykonywalnego i wersji programu.
        InstanceLink.RegisterExePath(args, typeof(Program).Assembly.GetName().Version?.ToString(4) ?? "");
        LoadLanguage(new AppSettings());
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Ładuje język: z lokalnego ustawienia, a dodatkowo - z udziału DalvoBex w lokalnej
    /// kopii serwera DalvoBex (o ile połączenie jest dozwolone i plik istnieje).
    /// Odczyt udziału nie tworzy plików ani niczego nie zapisuje.
    /// </summary>
    private static void LoadLanguage(AppSettings s)
    {
        try
        {
            // Missing translation keys are reported only in debug mode, so this must run after the
            // debug flag is read.
            Lang.LogMissingKeys = Log.DebugMode;
            // Bez IP i portu wyszukiwanie zdalnego serwera i tak nie miałoby skąd zacząć.
            string? fromShare = null;
            var serverEp = DalvoBexTcpLink.EndpointOf(s, ignoreConnect: true);
            if (serverEp.HasValue)
            {
                var (host, port) = serverEp.Value;
                var iniPath = Path.Combine(DalvoBexTcpLink.MirrorDirFor(host, port), "DalvoBex.ini");
                if (File.Exists(iniPath))
                    fromShare = Core.DalvoBex.DalvoBexLocator.LoadShare(iniPath, null)?.Language;
            }
            // Any failure while resolving the language is logged and does not stop startup.
            Lang.Load(s.Language, fromShare);
        }
        catch (Exception ex) { Log.AddException(ex, "Język"); }
    }

    /// <summary>
    /// Tryb restartu: nowy HamClock startuje z <c>--wait-pid &lt;pid&gt;</c> — ten proces czeka (do 15 s),
    /// aż poprzedni proces się zakończy, i dopiero wówczas idzie dalej.
    /// </summary>
    private static void WaitForPreviousInstance(string[] args)
    {
        int idx = Array.FindIndex(args, a => a.Equals("--wait-pid", StringComparison.OrdinalIgnoreCase));
        // A missing, last or non-numeric value after --wait-pid means there is nothing to wait
        // for, and startup goes on at once.
        if (idx < 0 || idx + 1 >= args.Length || !int.TryParse(args[idx + 1], out int pid)) return;
        try
        {
            using var prev = Process.GetProcessById(pid);
            // After 15 s startup goes on anyway and only logs it, so a hung old copy cannot block
            // the restart.
            if (!prev.WaitForExit(15000))
                Log.Add($"Restart: poprzedni proces {pid} nadal działa");
        }
        catch (ArgumentException) { /* już zniknął */ }
        catch (Exception ex) { Log.AddException(ex, "Restart - oczekiwanie"); }
    }

    /// <summary>
    /// Public so that design-time tooling can build the same app configuration.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
