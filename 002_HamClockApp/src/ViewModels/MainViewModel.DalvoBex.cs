using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.Core;
using HamClock.Core.Infrastructure;
using HamClock.Core.Propagation;
using HamClock.Core.DalvoBex;
using HamClock.Core.Rig;

namespace HamClock.App.ViewModels;

/// <summary>
/// Integracja z Rig and Log: połączenie TCP, własne połączenie z radiem, dziennik QSO.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private void StartTcpLink()
    {
        // Any previous link is disposed first, so that at most one TCP link exists and stale
        // events cannot reach the view model.
        _tcp?.Dispose();
        _tcp = null;
        var ep = DalvoBexTcpLink.EndpointOf(Settings, false);
        if (ep is null)
        {
            LoadDalvoBexConfigStatus();
            return;
        }
        var (host, port) = ep.Value;
        var address = host + ":" + port.ToString(Fmt.Ic);
        byte[]? key = null;
        try
        {
            // The stored key is used only if it has exactly 64 hex characters (32 bytes) and was
            // saved for this same host:port; a key saved for another endpoint is never sent.
            if (Settings.DalvoBexTcpKey.Length == 64 && Settings.DalvoBexTcpKeyFor == address)
                key = Convert.FromHexString(Settings.DalvoBexTcpKey);
        }
        catch (FormatException) { }
        // Callbacks from the link arrive off the UI thread, so every command is posted to the
        // dispatcher before it touches view-model state.
        var link = new DalvoBexTcpLink(host, port, Settings.ClientId, key,
            (cmd, arg) => Dispatcher.UIThread.Post(() =>
            {
                if (cmd == "SHOW")
                    ShowRequested?.Invoke();
                else
                    DalvoBexCommand(cmd, arg);
            }));
        // klucz (pierwsze połączenie) - zapamiętaj przy endpoincie, na przyszłość
        link.KeyReceived += k => Dispatcher.UIThread.Post(() =>
        {
            // An empty key clears the endpoint it is bound to, so no address is left paired with a
            // missing key.
            Settings.DalvoBexTcpKey = k;
            Settings.DalvoBexTcpKeyFor = k.Length > 0 ? address : "";
            Settings.Save();
        });
        link.StateChanged += () => Dispatcher.UIThread.Post(OnTcpStateChanged);
        _tcp = link;
        Log.Add($"Rig and Log: połączenie TCP z {link.Address} (kopia plików: {link.MirrorDir})");
        link.Start();
        // Called on both paths so the status text is correct whether or not an endpoint was
        // configured.
        LoadDalvoBexConfigStatus();
    }

    /// <summary>Przycisk "Połącz" w oknie Połączenia: włącza połączenie TCP z podanym hostem i portem.</summary>
    public void ConnectDalvoBex(bool network, string host, int port)
    {
        InstanceLink.ConnectArg = null;
        Settings.DalvoBexEnabled = true;
        Settings.DalvoBexTcp = true;
        Settings.DalvoBexTcpNetwork = network;
        if (network) Settings.DalvoBexTcpHost = host;
        // Ports outside 1..65535 are clamped, so 0 becomes 1 and 70000 becomes 65535.
        Settings.DalvoBexTcpPort = Math.Clamp(port, 1, 65535);
        Settings.Save();
        LoadDalvoBexConfig();
        StartTcpLink();        // zamyka poprzednie połączenie TCP i otwiera nowe
        TcpStateChanged?.Invoke();
    }

    /// <summary>Rozłączenie TCP z Rig and Log.</summary>
    public void DisconnectDalvoBex()
    {
        // jawnie żądane rozłączenie anuluje wskazanie --connect
        InstanceLink.ConnectArg = null;
        Settings.DalvoBexTcp = false;
        Settings.Save();
        _tcp?.Dispose();
        _tcp = null;
        _tcpWasConnected = false;
        // prowadzenie przez program kończy się wraz z połączeniem - wróć do własnych ustawień radia
        EndDalvoBexLink("rozłączone w ustawieniach");
        LoadDalvoBexConfigStatus();
        TcpStateChanged?.Invoke();
    }

    /// <summary>Tekst do okna Łączność.</summary>
    public string DalvoBexConnectionText => _tcp is { } link
        ? link.Address + ": " + link.Status
        : Lang.getText("DalvoBex", "TcpOff", "disconnected");

    /// <summary>Czy połączenie TCP istnieje (także jeszcze niepołączone).</summary>
    public bool DalvoBexConnecting => _tcp is not null;

    /// <summary>Komenda linii poleceń przekazana przez uruchomioną instancję.</summary>
    public void InstanceCommand(string cmd, string arg)
    {
        switch (cmd)
        {
            case "CONNECT":
            {
                // The argument is "host:port", optionally followed by a tab and "1" when the other
                // program started this instance.
                var p = arg.Split('\t');
                if (p.Length == 0 || p[0].Length == 0) return;
                if (p.Length > 1 && p[1] == "1")
                    InstanceLink.StartedByRal = true;
                // ten sam host już połączony - nic nie rób
                if (_tcp is { IsConnected: true } && string.Equals(_tcp.Address, p[0], StringComparison.OrdinalIgnoreCase))
                    return;
                // Stored before StartTcpLink so the endpoint lookup can use the address given on
                // the command line.
                InstanceLink.ConnectArg = p[0];
                _ralLinked = true;
                LoadDalvoBexConfig();
                StartTcpLink();
                TcpStateChanged?.Invoke();
                break;
            }
            // The pattern guard skips the case when the path cannot be normalized, leaving the
            // current logbook unchanged.
            case "LOGBOOK" when NormalizeLogbook(arg) is { } lb:
                _logbookOverride = lb;
                StartLogbook(lb);
                LoadDalvoBexConfigStatus();
                break;
        }
    }

    private void OnTcpStateChanged()
    {
        var link = _tcp;
        if (link is null) return;
        if (link.IsConnected)
        {
            // Remember that the link has been up, so that a later non-connected state counts as a
            // drop and not as a failed first attempt.
            _tcpWasConnected = true;
        }
        else if (_tcpWasConnected)
        {
            // zerwane - posprzątaj od razu i odliczaj
            _tcpWasConnected = false;
            _tcpLostUtc = DateTime.UtcNow;
            EndDalvoBexLink("połączenie TCP zerwane");
        }
        LoadDalvoBexConfigStatus();
        TcpStateChanged?.Invoke();
    }

    private void TickTcpLink(DateTime now)
    {
        var link = _tcp;
        if (link is null || link.IsConnected) return;
        // Closing together with the other program only applies when this instance was started by
        // it; otherwise the link just keeps reconnecting.
        if (!InstanceLink.StartedByRal || _tcpLostUtc == default) return;
        // The 45 s grace period is measured from when the connection last dropped; an unset
        // _tcpLostUtc (default) means no drop is pending, so the program only closes after a real
        // loss, never before the first connection.
        if (now - _tcpLostUtc < TimeSpan.FromSeconds(45)) return;
        // Reset before closing so the exit request fires once per drop and not on every following
        // tick.
        _tcpLostUtc = default;
        CloseWithDalvoBex("45 s bez Rig and Log (TCP)");
    }

    /// <summary>Ponowne nawiązanie połączenia TCP; nic nie robi, gdy link już celuje
    /// w ten sam adres i nie został odrzucony.</summary>
    public void RestartTcpLink()
    {
        var ep = DalvoBexTcpLink.EndpointOf(Settings, false);
        // Nothing is done only when the endpoint, the current link address and an accepted (not
        // denied) link all agree; a denied link is always rebuilt.
        if (ep is { } e
            && _tcp is { Denied: false } link
            && string.Equals(link.Address, e.Item1 + ":" + e.Item2.ToString(Fmt.Ic), StringComparison.OrdinalIgnoreCase))
            return;

        // bez endpointu i bez linku - nie ma czego restartować
        if (ep is null && _tcp is null) return;
        StartTcpLink();
    }

    private bool RigFromDalvoBex => Settings.DalvoBexEnabled && _ralLinked;

    /// <summary>Endpoint radia dla wybranego źródła (RigKind); przy STARTER/HAMLIB i AUTO
    /// według konfiguracji Rig and Log, jeśli jest.</summary>
    private (string Kind, int Index, string Host, int Port) RigEndpointFor(DalvoBexConfig? ral)
    {
        var kind = Settings.RigKind;
        return kind switch
        {
            "RIGCTLD" => ("RIGCTLD", 0, Settings.RigHost, Settings.RigPort),
            "NONE" => ("NONE", 0, "", 0),
            // OmniRig: instancja 1 lub 2 z nazwy wyboru
            _ when kind.StartsWith("OMNIRIG:", StringComparison.Ordinal)
                => ("OMNIRIG", kind.EndsWith('2') ? 2 : 1, "", 0),
            _ when kind.StartsWith("STARTER:", StringComparison.Ordinal) || kind == "HAMLIB"
                => ral?.EndpointOf(kind)
                   ?? (kind == "HAMLIB" ? ("RIGCTLD", 0, Settings.RigHost, Settings.RigPort)
                       : ("RIGCTLD", 0, "127.0.0.1",
                           DalvoBexConfig.StarterRigPort(int.TryParse(kind.AsSpan(8), out var n) ? n : 1))),
            _ => ral?.RigEndpoint ?? ("RIGCTLD", 0, Settings.RigHost, Settings.RigPort),
        };
    }

    private void StartRigLink()
    {
        if (RigFromDalvoBex)
        {
            // While the other program drives the radio, no local connection is opened; the
            // endpoint is marked NONE so status checks see no local radio.
            _ralRadio = true;
            _rigEndpoint = ("NONE", 0, "", 0);
            ShowDalvoBexRadio();
            return;
        }
        _ralRadio = false;

        if (InstanceLink.NoRadio)
        {
            _rigEndpoint = ("NONE", 0, "", 0);
            RigStatus = RadioPrefix + Lang.getText("DalvoBex", "RigDisabled", "control disabled") + " (--no-radio)";
            return;
        }

        var ep = RigEndpointFor(_ral);
        _rigEndpoint = ep;
        IRigLink? link = ep.Kind switch
        {
            "OMNIRIG" when OperatingSystem.IsWindows() => new OmniRigClient(ep.Index),
            "RIGCTLD" => new RigctldClient(ep.Host, ep.Port),
            _ => null,
        };
        if (link is not null)
        {
            // Events from a link that has since been replaced are dropped by comparing it with the
            // current _rig.
            link.Changed += r => Dispatcher.UIThread.Post(() => { if (_rig == r) OnRigChanged(r); });
            _rig = link;
            link.StartAsync();
            RigStatus = RadioPrefix + link.Name + (Settings.RigKind == "AUTO" && _ral is not null
                ? " (" + Lang.getText("DalvoBex", "RigLikeRal", "as in Rig and Log") + ")" : "");
        }
        else
        {
            // powód braku połączenia zależy od tego, co faktycznie zawiodło
            var why =
                ep.Kind is "OMNIRIG"
                    ? Lang.getText("DalvoBex", "OmniRigWindowsOnly", "OmniRig only on Windows")
                : Settings.RigKind is "AUTO" && _ral is { RigDisabled: true } ral
                    ? Lang.formatText("DalvoBex", "RigRalDisabled", "none - {0} is disabled in Rig and Log", ral.RigSourceSet)
                : Lang.getText("DalvoBex", "RigDisabled", "control disabled");
            RigStatus = RadioPrefix + why;
        }
    }

    /// <summary>Wejście w prowadzenie przez Rig and Log już po starcie: własne połączenie z radiem
    /// zamyka się, stan radia od RAL-a od razu.</summary>
    private async Task SwitchToDalvoBexRadioAsync()
    {
        // The guard stops repeated RIG or DX commands from starting several switches at once.
        if (_ralRadio || !Settings.DalvoBexEnabled)
            return;
        _ralRadio = true;
        // _rig is cleared before the await, so change events from the old link already fail the
        // _rig == r check during shutdown.
        var old = _rig;
        _rig = null;
        _rigEndpoint = ("NONE", 0, "", 0);
        ShowDalvoBexRadio();
        if (old is not null)
        {
            Log.Add("Radio: Rig and Log działa - własne połączenie z radiem zamknięte, stan radia z Rig and Log");
            await old.StopAsync();
        }
    }

    /// <summary>Koniec prowadzenia przez Rig and Log: radio znów z własnych ustawień
    /// zamiast zamrożonego stanu od RAL-a.</summary>
    private void EndDalvoBexLink(string why)
    {
        // Without this check a repeated disconnect would log again and restart the local radio
        // link for no reason.
        if (!_ralLinked && !_ralRadio) return;
        Log.Add($"Rig and Log: koniec powiązania ({why}) - ustawienia radia HamClock");
        _ralLinked = false;
        _ralRig = null;
        SetRalDxCall("");
        if (_ralRadio)
        {
            _ralRadio = false;
            RigConnected = false;
            RigBand = RigSource = RigModeText = RigFrequency = "";
            RigTx = false;
            // The local radio link is not restarted during shutdown.
            if (!_shutdown) StartRigLink();
        }
        LoadDalvoBexConfigStatus();
    }

    /// <summary>Polecenie RIG z Rig and Log: stan radia.</summary>
    private void ApplyDalvoBexRadio(string arg)
    {
        var radio = DalvoBexRadio.Parse(arg);
        if (radio is null)
        {
            Log.Add("RIG z Rig and Log nieczytelny: " + arg);
            return;
        }
        _ralRig = radio;
        // Any readable RIG message makes the other program the leader and hands the radio state
        // over to it.
        MarkDalvoBexLinked();  // radio przez Rig and Log = prowadzi RAL

        if (_ralRadio)
            ShowDalvoBexRadio();
        ApplyRalVoacap();
    }

    /// <summary>Znak DX ostatnio wskazany przez Rig and Log.</summary>
    private string _ralDxCall = "";

    /// <summary>Zapamiętuje znak DX wskazany przez Rig and Log; zmiana odświeża spoty.</summary>
    private void SetRalDxCall(string call)
    {
        if (!string.Equals(_ralDxCall, call, StringComparison.OrdinalIgnoreCase))
        {
            _ralDxCall = call;
            _spotsDirty = true;
        }
    }

    /// <summary>Znak DX wybrany w Rig and Log (znak;lokator;DXCC;przybliżony;imię;QTH):
    /// ustawia cel DX, pusty znak zwalnia cel ustawiony przez Rig and Log.</summary>
    private void ApplyDalvoBexDx(string arg)
    {
        MarkDalvoBexLinked();  // to samo, co przy RIG
        var parts = arg.Split(';');
        // The fields are call;grid;DXCC;approximate;name;QTH; missing trailing fields fall back to
        // empty or zero, and the call is compared in upper case.
        var call = parts[0].Trim().ToUpperInvariant();
        SetRalDxCall(call);
        if (call.Length == 0)
        {
            // Rig and Log puścił znak - ale tylko żądany przez niego, nie lokalny SPOT
            if (Dx is { } cur && cur.Source == DalvoBexDxSource)
                ClearTarget();
            return;
        }
        var grid = parts.Length > 1 ? parts[1].Trim() : "";
        var fuzzy = parts.Length > 3 && parts[3].Trim() == "1";    // pozycja przybliżona
        var name = parts.Length > 4 ? parts[4].Trim() : "";
        var qth = parts.Length > 5 ? parts[5].Trim() : "";
        var radio = _ralRig;
        var hzRal = radio is { HasRadio: true } ? radio.FrequencyHz : 0L;
        // A grid shorter than 4 characters is ignored, so the position comes from the call alone.
        var fromRal = TargetFromCallGrid(call, grid.Length >= 4 ? grid : null, hzRal, _ralRig?.Mode ?? "",
            DalvoBexDxSource);
        if (fromRal is null) return;    // znaku nie da się umieścić - nic nie zmieniaj
        var dxcc = parts.Length > 2 && int.TryParse(parts[2].Trim(), out var n) ? n : 0;
        SelectTarget(fromRal with {
            Precise = fromRal.Precise && !fuzzy,
            Name = name, Qth = qth, Dxcc = dxcc,
        });
    }

    /// <summary>Wyświetla stan radia przekazany przez Rig and Log.</summary>
    private void ShowDalvoBexRadio()
    {
        var radio = _ralRig;
        var radioName = _ral?.RigName ?? "";
        if (radio is { HasRadio: true })
        {
            RigConnected = true;
            SetRigDisplay(radio.FrequencyHz, radio.Mode, radio.Tx ?? false, "RIG");
            RigStatus = RadioPrefix + DalvoBexDxSource
                + (radioName.Length > 0 ? " - " + radioName : "")
                + (radio.PowerW is > 0 and var w ? $" · {w} W" : "")
                + (radio.RxHz is { } rx && rx != radio.FrequencyHz
                    ? " · RX " + (rx / 1e6).ToString("0.000 000", Fmt.Ic).Replace(" ", ".") : "");
            return;
        }
        RigConnected = false;
        // Only a display that came from a radio source is cleared; other content stays.
        if (RigSource is "RIG" or "CAT")    // zerwało trwające prowadzenie - wyczyść wskazanie
        {
            RigBand = RigSource = RigModeText = RigFrequency = "";
            RigTx = false;
        }
        RigStatus = RadioPrefix + (radio is null ? Lang.getText("DalvoBex", "RigFromRal", "from Rig and Log")
            : Lang.getText("DalvoBex", "RigRalNone", "Rig and Log - no radio (Rig window closed or radio offline)"));
    }

    // -------------------------------------------------------------------
    // Zamknięcie razem z Rig and Log
    // -------------------------------------------------------------------

    /// <summary>Żądanie zamknięcia programu.</summary>
    public event Action? ExitRequested;

    private void CloseWithDalvoBex(string why)
    {
        if (!InstanceLink.StartedByRal || !Settings.CloseWithDalvoBex || _shutdown)
            return;
        Log.Add($"Zamknięcie razem z Rig and Log ({why})");
        ExitRequested?.Invoke();
    }

    /// <summary>Cykliczne sprawdzenie połączenia z Rig and Log.</summary>
    private void TickDalvoBexProcess(DateTime now)
    {
        TickTcpLink(now);
    }

    /// <summary>Kolejka komend z Rig and Log: wykonywane jedna po drugiej.</summary>
    public void DalvoBexCommand(string cmd, string arg)
        => _ralQueue = RunDalvoBexCommandAsync(_ralQueue, cmd, arg);

    /// <summary>Jedna komenda z kolejki: czeka na poprzednią, błąd tylko do logu.</summary>
    private async Task RunDalvoBexCommandAsync(Task prev, string cmd, string arg)
    {
        await prev;
        if (_shutdown) return;
        try
        {
            switch (cmd)
            {
                case "CONFIG": await ApplyDalvoBexConfigAsync(arg); break;
                case "RELOAD": ReloadLogbook(arg); break;
                case "QSO_ADDED": _logWatcher?.Add(arg); break;
                case "RIG": ApplyDalvoBexRadio(arg); break;
                case "DX": ApplyDalvoBexDx(arg); break;
                case "BYE":
                    EndDalvoBexLink("BYE");
                    CloseWithDalvoBex("BYE");
                    break;
            }
        }
        catch (Exception ex) { Log.AddException(ex, "Rig and Log - " + cmd); }
    }

    /// <summary>Oznacza Rig and Log jako prowadzącego i przejmuje od niego stan radia.</summary>
    private void MarkDalvoBexLinked()
    {
        if (!_ralLinked)
        {
            _ralLinked = true;
            LoadDalvoBexConfigStatus();
        }
        // przejmij stan radia od RAL-a od razu
        if (!_ralRadio && Settings.DalvoBexEnabled)
            _ = SwitchToDalvoBexRadioAsync();
    }

    /// <summary>CONFIG z Rig and Log: wczytuje udostępnioną konfigurację (stacja, dziennik,
    /// UDP Hub, język, satelity).</summary>
    private async Task ApplyDalvoBexConfigAsync(string arg)
    {
        // synchronizacja z Rig and Log wyłączona w ustawieniach - pomiń
        if (!Settings.DalvoBexEnabled)
        {
            Log.Add($"CONFIG z Rig and Log pominięte - synchronizacja z Rig and Log wyłączona w ustawieniach");
            return;
        }

        if (SplitConfig(arg) is not { } share)
        {
            Log.Add("CONFIG z Rig and Log bez pliku stanu");
            return;
        }
        var cfg = await Task.Run(() => DalvoBexLocator.LoadShare(share.Item1, share.Item2));
        // The configuration load runs in the background; the result is dropped if shutdown started
        // in the meantime.
        if (cfg is null || _shutdown)
            return;

        var old = _ral;
        _ral = cfg;
        MarkDalvoBexLinked();

        // znak, profil i lokator z Rig and Log - tylko przy zmianie
        if (Settings.StationFromDalvoBex
            && (old is null || old.Callsign != cfg.Callsign || old.Profile != cfg.Profile
                || !string.Equals(old.Grid, cfg.Grid, StringComparison.OrdinalIgnoreCase)))
            ApplyStationSource();

        // A new configuration from the other program replaces a logbook chosen by hand.
        _logbookOverride = null;    // konfiguracja z Rig and Log zastępuje ręcznie wskazany dziennik
        StartLogbook(EffectiveLogbookPath);

        // zmiana aktywnego dziennika / CONTEST - powiadomienie
        if (old is not null
            && cfg.LogBookName.Length > 0 && (old.LogBookName != cfg.LogBookName || old.IsContestMode != cfg.IsContestMode))
            ShowToast($"Rig and Log: " + Lang.formatText("DalvoBex", "LogbookSwitched", "logbook “{0}”", cfg.LogBookName), 6);

        // zmiana wyjścia UDP Hub dla HamClock - WSJT-X rekonfiguruj (tylko tryb AUTO)
        if (Settings.WsjtxEnabled && Settings.WsjtxMode == "AUTO"
            && HubOutputOf(old) != HubOutputOf(cfg))
            await StartWsjtxAsync();

        // zmiana języka w Rig and Log przy automatycznym języku - powiadomienie o restarcie
        if (old is not null && old.Language != cfg.Language && IsAutoLanguage
            && !Lang.Resolve("AUTO", cfg.Language).Equals(Lang.Current, StringComparison.OrdinalIgnoreCase))
            ShowToast(Lang.formatText("DalvoBex", "LanguageRestart", "Rig and Log language: {0} - HamClock will switch after a restart", Lang.NativeName(Lang.Resolve("AUTO", cfg.Language))), 10);

        // TLE z bazy satelitów Rig and Log - odczyt poza wątkiem UI
        _satellites.DalvoBexSatDir = cfg.SatDir;
        // Satellite metadata and TLE files are read off the UI thread.
        await Task.Run(() =>
        {
            _satellites.ReloadMeta();
            _satellites.LoadFromDalvoBex(cfg.SatTleSavedUtc);
        });

        ApplyRalVoacap();
        // nowe elementy orbitalne - przelicz od razu, także wybranego satelitę
        TickSatellites(DateTime.UtcNow, true);

        LoadDalvoBexConfigStatus();
        DalvoBexChanged?.Invoke();
    }

    /// <summary>Język ustawiony na AUTO (albo pusty).</summary>
    private bool IsAutoLanguage => string.IsNullOrWhiteSpace(Settings.Language)
                                   || Settings.Language.Trim().Equals("AUTO", StringComparison.OrdinalIgnoreCase);

    /// <summary>Wyjście UDP Hub dla HamClock w konfiguracji Rig and Log: port, zgoda na odpowiedzi,
    /// czy hub jest włączony.</summary>
    private static (int Port, bool AllowReply, bool Enabled) HubOutputOf(DalvoBexConfig? c)
    {
        var o = c?.Hub?.HamClockOutput;
        return o is null ? (0, false, c?.UdpHubEnabled ?? false)
            : (o.Port, o.AllowReply, c!.UdpHubEnabled);
    }

    /// <summary>Prośba o świeży stan z Rig and Log (przez TCP); zwraca aktualną konfigurację.</summary>
    public async Task<DalvoBexConfig?> RefreshDalvoBexAsync()
    {
        var link = _tcp;
        if (link is not { IsConnected: true })
            return _ral;
        link.RequestStatus();
        // The fixed delay gives the reply time to arrive and be queued; waiting on the queue then
        // makes sure it has been applied.
        await Task.Delay(800);
        await _ralQueue;
        return _ral;
    }

    /// <summary>Czy radio jest obecnie prowadzone przez Rig and Log.</summary>
    public bool RigFromDalvoBexNow => _ralRadio;

    /// <summary>Ręcznie wskazany plik dziennika; null = dziennik z konfiguracji Rig and Log.</summary>
    private string? _logbookOverride;

    /// <summary>Plik dziennika, z którego korzysta program: wskazany ręcznie
    /// albo z konfiguracji Rig and Log.</summary>
    private string? EffectiveLogbookPath => _logbookOverride ?? ((_ral is not null && Settings.DalvoBexEnabled && Settings.WatchLogbook) ? _ral.LogbookPath : null);

    /// <summary>Normalizacja wskazania dziennika: katalog - logBook.csv w nim; inaczej pełna ścieżka.</summary>
    private static string? NormalizeLogbook(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            // Surrounding quotes and spaces are removed first; a directory becomes logBook.csv
            // inside it, and an invalid path yields null.
            var full = Path.GetFullPath(path.Trim().Trim('"'));
            return Directory.Exists(full) ? Path.Combine(full, "logBook.csv") : full;
        }
        catch (Exception) { return null; }
    }

    private static bool SamePath(string? a, string? b)
        => string.Equals(a?.TrimEnd('\\', '/'), b?.TrimEnd('\\', '/'),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private void StartLogbook(string? path)
    {
        // The same file keeps its tracker, so the index and list are not rebuilt.
        if (_logWatcher is not null && SamePath(_logWatcher.FilePath, path))
            return;
        _logWatcher?.Dispose();
        _logWatcher = null;
        _logIndex = LogbookIndex.Empty;
        OnPropertyChanged(nameof(HasLogbook));  // kapsuła dziennika znika od razu
        LogSummary = "";
        LogbookSourceText = "";
        QsoRows.Clear();
        QsoSummary = Lang.getText("DalvoBex", "QsoNoLogbook", "no logbook - the list shows the QSOs of the Rig and Log logbook");
        // natychmiast odśwież spoty, dekodowania i mapę
        _spotsDirty = true;
        _decodesDirty = true;
        _mapDirty = true;
        if (string.IsNullOrEmpty(path))
            return;
        Log.Add("Dziennik: " + path + (_logbookOverride is not null ? " (wskazany z zewnątrz)" : " (kopia Rig and Log)"));
        var tr = new LogbookTracker(path);
        tr.Updated += (idx, added) => Dispatcher.UIThread.Post(() =>
        {
            // Updates from a tracker that has been replaced are ignored.
            if (_logWatcher == tr)
                OnLogbookUpdated(idx, added);
        });
        _logWatcher = tr;
        tr.Start();
    }

    /// <summary>Ponowny odczyt dziennika; przy innej ścieżce - przełączenie na nią.</summary>
    private void ReloadLogbook(string? path)
    {
        var norm = NormalizeLogbook(path);
        if (norm is not null && !SamePath(norm, _logWatcher?.FilePath) && Settings.DalvoBexEnabled && Settings.WatchLogbook)
        {
            // When the new path is the other program's logbook, the manual choice is cleared so
            // later configuration changes are followed again.
            _logbookOverride = SamePath(norm, _ral?.LogbookPath) ? null : norm;
            StartLogbook(norm);
            LoadDalvoBexConfigStatus();
            return;
        }
        _logWatcher?.Reload();
    }

    private static string LogbookName(string? path)
        => path is { Length: > 0 } ? Path.GetFileName(Path.GetDirectoryName(path)!) ?? "" : "";

    /// <summary>Nazwa wyświetlanego dziennika: z konfiguracji Rig and Log albo nazwa folderu pliku.</summary>
    private string LogbookDisplayName()
    {
        var path = _logWatcher?.FilePath ?? EffectiveLogbookPath;
        return _ral is { } c && (path is null || SamePath(path, c.LogbookPath))
            ? (c.LogBookName.Length > 0 ? c.LogBookName : LogbookName(c.LogbookPath))
            : LogbookName(path);
    }

    private async Task StopDalvoBexAsync()
    {
        if (_rig is { } r)
        {
            _rig = null;
            await r.StopAsync();
        }
        _rigEndpoint = ("NONE", 0, "", 0);
        _ralRadio = false;
        _logWatcher?.Dispose();
        _logWatcher = null;
    }

    /// <summary>Zmiana stanu własnego połączenia z radiem (CAT).</summary>
    private void OnRigChanged(IRigLink r)
    {
        RigConnected = r.IsConnected;
        RigStatus = r.StatusText;
        if (r.IsConnected && r.State.HasFrequency)
            SetRigDisplay(r.State.FrequencyHz, r.State.ModeLabel, r.State.Transmitting, "CAT");
        else if (!r.IsConnected && RigSource == "CAT")
        {
            RigBand = RigModeText = RigFrequency = "";
            RigTx = false;
        }
    }

    /// <summary>Wyświetla częstotliwość, emisję, pasmo i TX radia; źródło RIG (Rig and Log) lub CAT.</summary>
    private void SetRigDisplay(long hz, string mode, bool tx, string source)
    {
        // A zero or negative frequency leaves the previous display unchanged.
        if (hz <= 0)
            return;
        RigFrequency = (hz / 1e6).ToString("0.000 000", Fmt.Ic).Replace(" ", ".");
        RigModeText = mode;
        RigBand = Bands.NameOf(hz);
        RigBandBrush = new SolidColorBrush(WorldMapColors.ForFrequency(hz));
        RigTx = tx;
        RigSource = source;
        MarkedBand = VoacapPrediction.BandIndexOf(hz);
    }

    private void OnLogbookUpdated(LogbookIndex idx, IReadOnlyList<LoggedQso> added)
    {
        _logIndex = idx;
        OnPropertyChanged(nameof(HasLogbook));
        LogSummary = Lang.formatText("DalvoBex", "LogSummary", "Logbook: {0} QSO · {1} DXCC ({2} confirmed)", idx.Count, idx.DxccCount, idx.ConfirmedCount);
        LogbookSourceText = Lang.formatText("DalvoBex", "LogbookSource", "from the Rig and Log logbook “{0}” ({1} QSO)", LogbookDisplayName(), idx.Count);
        var now = DateTime.UtcNow;
        Replace(QsoRows, idx.Recent.Take(MaxDxOnMap).Select(q => new QsoRow(q, now)).ToList());
        QsoSummary = Lang.formatText("DalvoBex", "QsoSummary", "logbook “{0}”: {1} QSO · last 48 h: {2}",
            LogbookDisplayName(), idx.Count, idx.Recent.TakeWhile(q => now - q.TimeUtc <= QsoMapWindow).Count());
        _spotsDirty = true;
        _decodesDirty = true;
        _mapDirty = true;
        if (added.Count > 0)
        {
            // The notice names the last added QSO.
            var last = added[^1];
            ShowToast($"Rig and Log: " + (added.Count == 1
                ? Lang.formatText("DalvoBex", "Logged", "logged {0} · {1} {2}", last.Call, last.Band, last.Mode)
                : Lang.formatText("DalvoBex", "LoggedMany", "logged {0} QSO (last {1})", added.Count, last.Call)), 8);
        }

        // wybrany DX mógł właśnie trafić do dziennika - odśwież cel
        if (Dx is { } cur) SelectTarget(cur);
    }
}
