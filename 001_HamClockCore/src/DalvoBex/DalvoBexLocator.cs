/*
 * Locates the Rig and Log installation and its HAMCLOCK\SHARE state file, then reads that INI into
 * a DalvoBexConfig. Find walks Candidates in order and returns the first existing directory that
 * passes LooksLikeDalvoBex. FindShareIni walks ShareCandidates, which tries the last-used path and
 * the exe's own SHARE folder first, then maps each Candidates entry to its
 * HAMCLOCK\SHARE\DalvoBex.ini. LoadShare parses the HAMCLOCK section, up to four Starter rigs and,
 * through LoadHub, the hub INI in the same folder. Process checks, candidate probing and LoadShare
 * catch exceptions and report false or null instead of throwing.
 */
namespace HamClock.Core.DalvoBex;

using System.Diagnostics;
using System.Globalization;
using HamClock.Core.Dxcc;
using HamClock.Core.Infrastructure;
using HamClock.Core.Spots;

/// <summary>
/// Lokalizacja i odczyt stanu programu Rig and Log. Stan dla HamClocka
/// leży w HAMCLOCK\SHARE\DalvoBex.ini (profil, znak, lokator, rigi, hub UDP,
/// parametry VOACAP), konfiguracja hubu w Config_UDP_hub.ini obok. Odczyt
/// jest tylko-do-odczytu i tolerancyjny na brak pliku/nieznany format.
/// </summary>
public static class DalvoBexLocator
{
    /// <summary>
    /// The process name is given without the .exe extension because GetProcessesByName matches on
    /// that; ExeName is the file LooksLikeDalvoBex checks on disk.
    /// </summary>
    public const string ProcessName = "DalvoBex_DORRARO_Core";
    public const string ExeName = "DalvoBex_DORRARO_Core.exe";
    public const string HubProcessName = "DORRARO_UDP_hub";
    public const string HamClockFolder = "HAMCLOCK";
    public const string ShareFolder = "SHARE";
    public const string IniName = "DalvoBex.ini";
    public const string LogbookName = "logBook.csv";
    public const string HubIniName = "Config_UDP_hub.ini";
    /// <summary>
    /// Every key LoadShare reads from DalvoBex.ini lives in this section; the hub file uses its own
    /// "cfg" section instead.
    /// </summary>
    private const string Section = "HAMCLOCK";

    public static bool IsRunning() => ProcessExists(ProcessName);

    public static bool HubRunning() => ProcessExists(HubProcessName);

    // Błąd dostępu do procesu (np. odświeżenie tuż po jego zakończeniu)
    // traktujemy jak "nie działa" — lepsze to niż wyjątek w pętli.
    private static bool ProcessExists(string name)
    {
        try
        {
            // The count is taken before the loop disposes every returned Process, so disposal
            // cannot change the result.
            var procs = Process.GetProcessesByName(name);
            var running = procs.Length > 0;
            foreach (var p in procs) p.Dispose();
            return running;
        }
        catch
        {
            return false;
        }
    }

    public static string ShareOf(string appDir) =>
        Path.Combine(appDir, HamClockFolder, ShareFolder);

    /// <summary>
    /// SHARE -> katalog <b>programu</b>: DalvoBex.ini żyje w
    /// {program}\HAMCLOCK\SHARE. Gdy rodzic katalogu SHARE nie nazywa się
    /// HAMCLOCK, wynikiem jest null.
    /// </summary>
    public static string? AppDirOfShare(string shareDir)
    {
        try
        {
            // Trimming the trailing separator makes GetDirectoryName return the real parent.
            // Example: "C:\Prog\HAMCLOCK\SHARE\" becomes "C:\Prog\HAMCLOCK\SHARE", whose parent
            // "C:\Prog\HAMCLOCK" matches HAMCLOCK case-insensitively, so the result is "C:\Prog".
            // Without the trim, the parent would be SHARE itself.
            var hamClockDir = Path.GetDirectoryName(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(shareDir)));
            return hamClockDir is not null
                && Path.GetFileName(hamClockDir)
                    .Equals(HamClockFolder, StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(hamClockDir)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pierwszy istniejący DalvoBex.ini w kolejności:
    /// <list type="number">
    /// <item><description>ostatnio użyta ścieżka (<c>lastIni</c>);</description></item>
    /// <item><description><c>SHARE</c> w katalogu exe HamClocka;</description></item>
    /// <item><description><c>HAMCLOCK\SHARE</c> każdego kandydata z <see cref="Find"/>.</description></item>
    /// </list>
    /// </summary>
    public static string? FindShareIni(string? lastIni, string? configuredDir)
    {
        foreach (var cand in ShareCandidates(lastIni, configuredDir))
        {
            try
            {
                // Null or blank candidates are skipped here, and a malformed path only drops that
                // one candidate.
                if (!string.IsNullOrWhiteSpace(cand) && File.Exists(cand))
                    return Path.GetFullPath(cand);
            }
            catch
            {
            }
        }
        return null;
    }

    private static IEnumerable<string> ShareCandidates(string? lastIni, string? configuredDir)
    {
        // Nulls are yielded on purpose; FindShareIni filters them.
        yield return lastIni!;
        // Here SHARE sits directly under HamClock's exe directory, not under HAMCLOCK\SHARE.
        yield return Path.Combine(AppPaths.ExeDir, ShareFolder, IniName);
        // Blank entries are filtered before Path.Combine, which rejects a null argument.
        foreach (var c in Candidates(configuredDir))
            if (!string.IsNullOrWhiteSpace(c)) yield return Path.Combine(ShareOf(c!), IniName);
    }

    /// <summary>
    /// Lokalizacja programu: ustawienie użytkownika → katalog działającego
    /// procesu → katalog exe i jego katalog nadrzędny → katalog instalacji
    /// z rejestru → LocalApplicationData. Każdy kandydat musi istnieć i
    /// przejść test <see cref="LooksLikeDalvoBex"/>.
    /// </summary>
    public static string? Find(string? configured)
    {
        foreach (var cand in Candidates(configured))
        {
            try
            {
                // A directory counts only if it exists and holds either the exe or the state file;
                // the full path is returned.
                if (!string.IsNullOrWhiteSpace(cand) && Directory.Exists(cand!)
                    && LooksLikeDalvoBex(cand!))
                    return Path.GetFullPath(cand!);
            }
            catch
            {
            }
        }
        return null;
    }

    private static IEnumerable<string> Candidates(string? configured)
    {
        // Because the iterator is lazy, the process scan below runs only when this first candidate
        // did not match.
        yield return configured!;
        string? running = null;
        try
        {
            foreach (var p in Process.GetProcessesByName(ProcessName))
            {
                // The ??= keeps the directory of the first process whose MainModule can be read.
                // That access can throw for some processes; the per-process catch lets the loop go
                // on and still dispose each one.
                try { running ??= Path.GetDirectoryName(p.MainModule?.FileName); }
                catch { }
                p.Dispose();
            }
        }
        catch { }
        yield return running!;
        yield return AppPaths.ExeDir;
        // This is the parent of the exe directory; trimming the separator first keeps it from
        // returning the exe directory itself.
        yield return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppPaths.ExeDir))!;
        yield return InstalledDir()!;
        // GetFolderPath returns an empty string when the folder is unavailable, so that candidate
        // is skipped.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (local.Length > 0)
            yield return Path.Combine(local, "ELFRO", "DalvoBex");
    }

    private static string? InstalledDir()
    {
        // The registry is only consulted on Windows; elsewhere this candidate is null and is
        // filtered by the callers.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // CurrentUser is read before LocalMachine, so a per-user install location wins over a
            // machine-wide one.
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser,
                                         Microsoft.Win32.Registry.LocalMachine })
            {
                const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{0991D163-E0C6-4E8F-A95C-5A9460328551}_is1";
                using var k = hive.OpenSubKey(key);
                if (k?.GetValue("InstallLocation") is string loc && loc.Length > 0)
                    return loc;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Either the executable in dir or dir\HAMCLOCK\SHARE\DalvoBex.ini is enough to accept the
    /// directory.
    /// </summary>
    public static bool LooksLikeDalvoBex(string dir) =>
        File.Exists(Path.Combine(dir, ExeName))
        || File.Exists(Path.Combine(ShareOf(dir), IniName));

    /// <summary>
    /// Invariant culture keeps the decimal point fixed. " 3.5 " gives 3.5, while "12,5", "NaN",
    /// "Infinity" and "" give null.
    /// </summary>
    private static double? Num(string v) =>
        double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) &&
        double.IsFinite(d)
            ? d
            : null;

    public static DalvoBexConfig? LoadShare(string iniPath, string? logbookPath = null)
    {
        try
        {
            // Surrounding whitespace and quotes are stripped, so a quoted pasted path still
            // resolves.
            var full = Path.GetFullPath(iniPath.Trim().Trim('"'));
            if (!File.Exists(full))
                return null;
            var dir = Path.GetDirectoryName(full) ?? "";
            var ini = new IniFile(full);
            // An unreadable file is logged and treated like a missing one.
            if (ini.LoadFailed)
            {
                Log.Add("Rig and Log - plik stanu nieczytelny: " + full);
                return null;
            }
            // Without an explicit path, the logbook is taken to be logBook.csv beside the INI.
            var log = string.IsNullOrWhiteSpace(logbookPath)
                ? Path.Combine(dir, LogbookName)
                : Path.GetFullPath(logbookPath.Trim().Trim('"'));
            var starters = new List<StarterRigInfo>();
            // Slots Starter1 to Starter4 are probed, and only populated ones are kept, each with
            // its slot number.
            for (var i = 1; i <= 4; i++)
            {
                var pfx = "Starter" + i.ToString(CultureInfo.InvariantCulture);
                // Pozycja istnieje, gdy ma port albo host; brak portu = port domyślny.
                var port = ini.ReadInt(Section, pfx + "Port", 0);
                var host = ini.Read(Section, pfx + "Host", "").Trim();
                if (port > 0 || host.Length > 0)
                    starters.Add(new StarterRigInfo(
                        i,
                        ini.ReadBool(Section, pfx + "Enabled", true),
                        ini.Read(Section, pfx + "Text", "").Trim(),
                        NormalizeAddress(host),
                        port > 0 ? port : DalvoBexConfig.StarterRigPort(i)));
            }

            return new DalvoBexConfig
            {
                ShareDir = dir,
                IniPath = full,
                LogbookPath = log,
                AppDir  = AppDirOfShare(dir),
                SavedUtc = DateTime.TryParse(ini.Read(Section, "Saved", ""),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var s)
                    ? s
                    : null,
                Profile     = ini.Read(Section, "Profile", "").Trim(),
                Callsign    = ini.Read(Section, "Callsign", "").Trim().ToUpperInvariant(),
                Grid        = ini.Read(Section, "Grid", "").Trim(),
                Language    = ini.Read(Section, "Language", "").Trim(),
                LogBookName = ini.Read(Section, "LogBookName", "").Trim(),
                IsContestMode = ini.ReadBool(Section, "ContestMode", false),
                UdpHubEnabled = ini.ReadBool(Section, "UdpHubEnabled", false),
                Hub         = LoadHub(Path.Combine(dir, HubIniName)),
                RigSource    = ini.Read(Section, "RigSource", "").Trim().ToUpperInvariant(),
                RigSourceSet = ini.Read(Section, "RigSourceSet", "").Trim().ToUpperInvariant(),
                RigName      = ini.Read(Section, "RigName", "").Trim(),
                RigHost      = NormalizeAddress(ini.Read(Section, "RigHost", "")),
                RigPort      = ini.ReadInt(Section, "RigPort", 0),
                HamlibHost   = NormalizeAddress(ini.Read(Section, "HamlibHost", "127.0.0.1")),
                HamlibPort   = ini.ReadInt(Section, "HamlibPort", 4532),
                Starters     = starters,
                // NORAD ma być nieujemny.
                SatNorad     = Math.Max(0, ini.ReadInt(Section, "SatNorad", 0)),
                SatTleSavedUtc = DateTime.TryParse(
                        ini.Read(Section, "SatTleSaved", "").Trim(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var tleSaved)
                    ? tleSaved
                    : null,
                // Parametry VOACAP: brak lub nieczytelna wartość = null.
                VoacapAntenna = int.TryParse(
                        ini.Read(Section, "VoacapAntenna", "").Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var ant)
                    ? ant
                    : (int?)null,
                VoacapAntennaGainDbi = Num(ini.Read(Section, "VoacapAntennaGainDbi", "")),
                VoacapNoise          = Num(ini.Read(Section, "VoacapNoise", "")),
                VoacapSnrPhone       = Num(ini.Read(Section, "VoacapSnrPhone", "")),
                VoacapSnrCw          = Num(ini.Read(Section, "VoacapSnrCw", "")),
                VoacapSnrDigi        = Num(ini.Read(Section, "VoacapSnrDigi", ""))
            };
        }
        catch (Exception ex)
        {
            // Any failure while reading is logged and gives null, the same result the caller gets
            // for a missing file.
            Log.AddException(ex, "Rig and Log - odczyt stanu (SHARE)");
            return null;
        }
    }

    /// <summary>
    /// Pusty adres i &quot;0.0.0.0&quot; (nasłuch na wszystkich interfejsach)
    /// zamieniamy na loopback.
    /// </summary>
    private static string NormalizeAddress(string s)
    {
        s = s.Trim();
        return s.Length == 0 || s == "0.0.0.0" ? "127.0.0.1" : s;
    }

    private static UdpHubConfig? LoadHub(string path)
    {
        // A missing or unreadable hub file just leaves Hub null, without a log entry.
        if (!File.Exists(path))
            return null;
        var ini = new IniFile(path);
        if (ini.LoadFailed)
            return null;
        var outputs = new List<UdpHubOutput>();
        // Slots port0 to port4 are read, and only positive ports become outputs. Example: with
        // only port0 and port3 set, two outputs with indices 0 and 3 result, so the gap stays
        // visible.
        for (var i = 0; i < 5; i++)
        {
            var port = ini.ReadInt("cfg", "port" + i, 0);
            if (port > 0)
                outputs.Add(new UdpHubOutput(
                    i,
                    port,
                    ini.ReadBool("cfg", "run" + i, false),
                    ini.ReadBool("cfg", "reply" + i, false),
                    ini.Read("cfg", "name" + i, "").Trim()));
        }

        // When listenPort is absent, the hub's listen port defaults to 2237.
        return new UdpHubConfig(
            ini.ReadInt("cfg", "listenPort", 2237),
            // UDP_hub nasłuchuje na adresie wildcard; hosta trzymamy jako loopback.
            NormalizeAddress(ini.Read("cfg", "IpAddress", "127.0.0.1")),
            outputs);
    }
}
