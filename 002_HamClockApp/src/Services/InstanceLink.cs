using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using HamClock.Core.Infrastructure;
using Microsoft.Win32;

namespace HamClock.App.Services;

/// <summary>
/// Single instance and communication between the HamClock instances.
///
/// The first instance holds the named mutex and listens on the <c>\\.\pipe\DORRARO_HamClock_USER_SESSION</c> pipe (incoming
/// connections handled one by one). Every next instance sends its commands to the pipe and exits. The pipe is named by
/// this machine's user account and session.
///
/// Commands (lines in UTF-8):
/// <list type="bullet">
/// <item><description><c>SHOW</c> — the first instance comes to the front.</description></item>
/// <item><description><c>CONNECT&lt;TAB&gt;ARG</c> — the <c>--connect</c> argument (followed by <c>&lt;TAB&gt;1</c> when started by Rig and Log).</description></item>
/// <item><description><c>LOGBOOK&lt;TAB&gt;FILE</c> — open the Logbook window with a file's content. The file path is sent as an absolute path.</description></item>
/// </list>
/// Arguments: <c>--connect ARG</c>, <c>--logbook PATH</c>, <c>--started-by-ral</c>; <c>--if-running</c> — only deliver the commands, don't
/// raise the window and don't start when no copy is running; <c>--no-radio</c>; <c>--offline</c>; <c>--instance NAME</c> — a separate
/// instance for testing with a separate mutex and pipe; <c>--multi</c> — allow more than one instance and don't deliver any command
/// to the already running HamClock; <c>--screenshot PATH</c> — runs without delivering commands and doesn't register the executable's path.
/// </summary>
public static class InstanceLink
{
    // A client can send at most MaxLinesPerConnection lines (anything beyond them is ignored), each at most MaxLineLength
    // characters long, and decides when to close its end — the read loop must be bounded both ways.
    const int MaxLinesPerConnection = 100;
    /// <summary>
    /// Longer lines are skipped, not cut short, so a partial path is never dispatched.
    /// </summary>
    const int MaxLineLength = 4096;

    /// <summary>
    /// The user name goes into the pipe name, so every character that is not a letter or digit
    /// becomes '_'.
    /// </summary>
    static readonly string User = Safe(System.Environment.UserName);
    static readonly int Session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
    static string _suffix = string.Empty;

    static readonly Lock CommandSync = new();
    /// <summary>
    /// Commands that arrive before a handler is set are kept here and replayed in arrival order by
    /// SetCommandHandler.
    /// </summary>
    static readonly List<(string Cmd, string Arg)> Pending = [];

    static Mutex? _mutex;
    static bool _server;
    static System.Action<string, string>? _handler;

    public static string PipeName => $"DORRARO_HamClock_{User}_{Session}{_suffix}";

    /// <summary>Non-empty suffix — this instance isn't shared with the normal ones (nor does it send its path to Rig and Log in the registry).</summary>
    public static bool IsTestInstance => _suffix.Length > 0;

    public static bool NoRadio { get; private set; }
    public static bool Offline { get; private set; }

    public static string? ConnectArg { get; set; }

    /// <summary>HamClock was started by Rig and Log (<c>--started-by-ral</c>).</summary>
    public static bool StartedByRal { get; set; }

    public static string? LogbookArg { get; private set; }

    public static void SetCommandHandler(System.Action<string, string> handler)
    {
        List<(string Cmd, string Arg)> backlog;
        // The handler and the backlog are swapped under one lock, so a command dispatched at the
        // same moment goes either into the backlog or straight to the handler, never to both and
        // never lost.
        using (CommandSync.EnterScope())
        {
            _handler = handler;
            backlog = [.. Pending];
            Pending.Clear();
        }
        // Replayed outside the lock, so a handler that blocks or dispatches again cannot deadlock
        // against the pipe thread.
        foreach (var (cmd, arg) in backlog)
            handler(cmd, arg);
    }

    static void Dispatch(string cmd, string arg)
    {
        System.Action<string, string>? handler;
        using (CommandSync.EnterScope())
        {
            handler = _handler;
            if (handler is null)
            {
                Pending.Add((cmd, arg));
                return;
            }
        }

        // Called outside the lock on the pipe thread; the handler has to move to the UI thread on
        // its own if it needs that.
        handler(cmd, arg);
    }

    static string Safe(string s) => new(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    static string? ArgValue(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // Accepts both "--name=value" and "--name value"; the first match wins, and
            // surrounding quotes are stripped.
            if (args[i].StartsWith(name + "=", System.StringComparison.OrdinalIgnoreCase)) return args[i][(name.Length + 1)..].Trim().Trim('"');
            if (args[i].Equals(name, System.StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) return args[i + 1].Trim().Trim('"');
        }
        return null;
    }
    static bool Has(string[] args, string name) => args.Any(a => a.Equals(name, System.StringComparison.OrdinalIgnoreCase));
    static string? FullPath(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return null;
        try
        {
            // Made absolute here because the running copy may have another working directory than
            // the process that sends the path.
            return Path.GetFullPath(p);
        }
        catch (System.Exception)
        {
            // A malformed path counts as no --logbook argument at all.
            return null;
        }
    }

    /// <summary>
    /// true = this instance should end (it found one running that took the command, or it was
    /// started with <c>--if-running</c> and no copy is running, so no window must pop up).
    /// </summary>
    public static bool ShouldExit(string[] args)
    {
        NoRadio = Has(args, "--no-radio");
        Offline = Has(args, "--offline");
        LogbookArg = FullPath(ArgValue(args, "--logbook"));
        var connect = ArgValue(args, "--connect");
        ConnectArg = string.IsNullOrEmpty(connect) ? null : connect;
        StartedByRal = Has(args, "--started-by-ral");
        var instance = ArgValue(args, "--instance");
        if (!string.IsNullOrEmpty(instance)) _suffix = "_" + Safe(instance);
        // --multi and an ordinary --screenshot run skip the mutex completely, so they neither
        // become the server nor send commands.
        if (Has(args, "--multi") || (_suffix.Length == 0 && Has(args, "--screenshot"))) return false;

        bool ifRunning = Has(args, "--if-running");
        try
        {
            // The "Local\" prefix limits the mutex to the current session, which matches the
            // session number in the pipe name.
            _mutex = new Mutex(true, @"Local\DORRARO_HamClock" + _suffix, out bool created);
            if (created)
            {
                if (ifRunning)
                {
                    // With --if-running and no other copy, the mutex just taken is released again
                    // so the next normal start can become the first instance.
                    _mutex.ReleaseMutex();
                    _mutex.Dispose();
                    _mutex = null;
                    return true;
                }
                _server = true;
                return false;
            }
            // Another copy owns the mutex, so only the handle is closed; ownership stays with the
            // running copy.
            _mutex.Dispose();
            _mutex = null;
        }
        catch (System.Exception ex)
        {
            Log.Add("Jedna kopia programu: " + ex.Message);
            // If the mutex cannot be used, this copy starts on its own instead of refusing to run.
            return false;
        }

        var lines = new List<string>();
        if (ConnectArg is not null) lines.Add("CONNECT\t" + ConnectArg + (StartedByRal ? "\t1" : ""));
        if (LogbookArg is not null) lines.Add("LOGBOOK\t" + LogbookArg);
        // --if-running sends only the prepared commands (the running HamClock must not be brought to the front)
        if (!ifRunning) lines.Add("SHOW");
        if (lines.Count > 0) Send(lines);
        return true;
    }

    /// <summary>Send command lines to the running receiver. false = won't connect (HamClock has just been closed).</summary>
    public static bool Send(IReadOnlyList<string> lines)
    {
        // Up to 4 tries with a 1 s connect timeout and a 300 ms pause, about 5 s in all, which
        // covers a server between two pipe instances or one still starting up.
        for (int t = 0; t < 4; t++)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                client.Connect(1000);
                // UTF-8 without BOM and "\n" line ends, as the reader expects; the reader also
                // strips a BOM if one arrives.
                using var writer = new StreamWriter(client, new UTF8Encoding(false)) { NewLine = "\n" };
                foreach (var line in lines)
                    writer.WriteLine(line);
                writer.Flush();
                return true;
            }
            catch (System.Exception ex) when (ex is System.TimeoutException or System.IO.IOException)
            {
                Thread.Sleep(300);
            }
            catch (System.Exception ex)
            {
                Log.Add("Potok poleceń HamClock: " + ex.Message);
                return false;
            }
        }
        return false;
    }

    /// <summary>Command receiver — starts only for the first instance.</summary>
    public static void StartServer()
    {
        if (!_server) return;
        new Thread(ServerLoop) { IsBackground = true, Name = "HamClock - polecenia" }.Start();
    }

    static void ServerLoop()
    {
        while (true)
        {
            try
            {
                // Only one pipe instance at a time, so clients are served one after another and
                // others wait in Connect until the next loop.
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
                server.WaitForConnection();
                using var reader = new StreamReader(server, new UTF8Encoding(false), true);
                string? line;
                int lines = 0;
                // The counter rises before each read, so at most MaxLinesPerConnection lines are
                // read; the connection is then dropped even if the client sends more.
                while (lines++ < MaxLinesPerConnection && (line = reader.ReadLine()) is not null)
                {
                    if (line.Length > 0 && line[0] == '\uFEFF') line = line[1..];
                    if (line.Length == 0 || line.Length > MaxLineLength) continue;
                    var tab = line.IndexOf('\t');
                    var cmd = (tab < 0 ? line : line[..tab]).Trim().ToUpperInvariant();
                    // Unknown commands are dropped without a log entry.
                    if (cmd is "CONNECT" or "LOGBOOK" or "SHOW")
                    {
                        var arg = tab < 0 ? "" : line[(tab + 1)..].Trim();
                        Log.Add("Polecenie z kolejnej kopii HamClock: " + cmd + (arg.Length == 0 ? "" : " " + arg.Replace('\t', ' ')));
                        Dispatch(cmd, arg);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Add("Potok poleceń HamClock: " + ex.Message);
                // The pause keeps a pipe that fails again and again from turning into a busy loop
                // that floods the log.
                Thread.Sleep(2000);
            }
        }
    }

    /// <summary>Path to the current executable for Rig and Log (HKCU\Software\DORRARO\HamClock → ExePath) — isn't sent by test instances.</summary>
    public static void RegisterExePath(string[] args, string version)
    {
        // Test instances and screenshot runs must not overwrite the path that normal starts
        // register.
        if (_suffix.Length > 0 || Has(args, "--screenshot")) return;
        var path = System.Environment.ProcessPath ?? "";
        if (path.Length == 0) return;
        try
        {
            if (System.OperatingSystem.IsWindows())
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\DORRARO\HamClock");
                if (key is null) return;
                // Written only when changed, so a normal start does not touch the registry.
                if (!string.Equals(key.GetValue("ExePath") as string, path, System.StringComparison.OrdinalIgnoreCase))
                    key.SetValue("ExePath", path);
                if (!string.Equals(key.GetValue("Version") as string, version, System.StringComparison.Ordinal))
                    key.SetValue("Version", version);
                return;
            }
            // Linux/macOS: the path goes into ~/.config/HamClock/ExePath.txt.
            var dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config", "HamClock");
            var file = Path.Combine(dir, "ExePath.txt");
            // The file is rewritten only when the stored path differs.
            if (File.Exists(file) && File.ReadAllText(file).Trim() == path) return;
            System.IO.Directory.CreateDirectory(dir);
            File.WriteAllText(file, path + "\n", new UTF8Encoding(false));
        }
        catch (System.Exception ex)
        {
            Log.Add("Ścieżka HamClock dla Rig and Log: " + ex.Message);
        }
    }
}
