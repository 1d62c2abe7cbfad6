/*
 * Backs the settings dialog by copying every value from a shared AppSettings object into
 * observable properties; only Save writes them back and persists them, so edits stay local until
 * then. A fire-and-forget refresh asks an optional delegate for the logger's DalvoBexConfig, and
 * when a new instance arrives RalChanged rebuilds the starter list, raises notifications for the
 * computed texts and redraws the rig and detection summaries. The radio choice is held as a tag in
 * RigKind plus list indices: SelectedRig turns them into the stored code, and UpdateRigInfo turns
 * them into a status text that the change hooks of RigKind, the indices, RigHost and RigPort
 * rerun. The connect and disconnect buttons act only through the RalConnection delegates passed
 * in.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Services;
using HamClock.Core.Geo;
using HamClock.Core.Infrastructure;
using HamClock.Core.DalvoBex;
using HamClock.Core.Spots;

namespace HamClock.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The shared settings object. The constructor only reads it, and Save writes every edited
    /// value into it before calling its own Save.
    /// </summary>
    private readonly AppSettings _s;
    /// <summary>
    /// Language codes in list order, with LanguageAuto at position 0 and the available codes after
    /// it. LanguageIndex indexes this list, and SelectedLanguage reads from it.
    /// </summary>
    private readonly List<string> _languageCodes;

    public SettingsViewModel(AppSettings s, string rigNow, IReadOnlyList<string> ontLocalities,
                             RalConnection? connection = null,
                             string? ralDir = null,
                             IReadOnlyList<string>? languageCodes = null,
                             Func<Task<DalvoBexConfig?>>? refreshRal = null)
    {
        // These fields are set before any property assignment, because the setters below fire
        // change hooks that read them (UpdateRigInfo reads _ral, _starters and _rigNow, which
        // still hold their initial values).
        _s = s;
        _refreshRal = refreshRal;
        _ralDir = ralDir;
        // The same code list is passed here and used below, so display names and codes come from
        // one source when languageCodes is null.
        LanguageNames = Lang.DisplayNames(languageCodes ?? Lang.Available());
        // Prepending the Auto code makes index 0 the fallback when the stored language is not
        // found (see the FindIndex further down).
        _languageCodes = [AppSettings.LanguageAuto, .. (languageCodes ?? Lang.Available())];
        // Without a connection (no main window behind the dialog) the connect buttons do nothing.
        _connection = connection;
        // These assignments go through the generated setters, so the partial On...Changed hooks
        // run now; for example, MyGrid fills GridInfo when the stored locator differs from the
        // initial null.
        MyCall = s.MyCall;
        MyGrid = s.MyGrid;
        StationFromDalvoBex = s.StationFromDalvoBex;
        Miles = s.Miles;
        DalvoBexEnabled = s.DalvoBexEnabled;
        SendCallToLogger = s.SendCallToLogger;
        CloseWithDalvoBex = s.CloseWithDalvoBex;
        // The connection fields are set directly, bypassing the setters, so no change notification
        // or OnRalNetworkChanged runs during construction.
        _ralNetwork = s.DalvoBexTcpNetwork;
        _ralTcpHost = s.DalvoBexTcpHost;
        // A stored port of zero or less falls back to the default; Connect applies the same
        // fallback.
        _ralTcpPort = s.DalvoBexTcpPort > 0 ? s.DalvoBexTcpPort : 52250;
        // The idle text is only a placeholder: RefreshConnection overwrites it when a connection
        // was supplied.
        _ralTcpStatus = Lang.getText("DalvoBex", "TcpIdle", "not connected");
        // A given connection replaces that text with its own state as the dialog opens.
        RefreshConnection();
        WatchLogbook = s.WatchLogbook;
        // Setting RigHost and RigPort already runs UpdateRigInfo through their hooks, while
        // RigKind is still null (SelectedRig treats that as AUTO) and RigPort may still be 0.
        // InitRig rebuilds the text at the end of construction.
        RigHost = s.RigHost;
        RigPort = s.RigPort;
        TuneOnDoubleClick = s.TuneOnDoubleClick;
        WsjtxEnabled = s.WsjtxEnabled;
        // Only the mode code AUTO counts as automatic; any other normalized code opens the dialog
        // in manual port mode, and Save writes back either AUTO or PORT.
        WsjtxAuto = AppSettings.NormalizeWsjtxModeCode(s.WsjtxMode) == "AUTO";
        WsjtxPort = s.WsjtxPort;
        WsjtxMulticast = s.WsjtxMulticast;
        WsjtxForward = s.WsjtxForward;
        WsjtxLoopbackOnly = s.WsjtxLoopbackOnly;
        TelnetEnabled = s.TelnetEnabled;
        DxSummitEnabled = s.DxSummitEnabled;
        ClusterSsid = s.ClusterSsid;
        SpotMaxAgeMin = s.SpotMaxAgeMin;
        PotaEnabled = s.PotaEnabled;
        SotaEnabled = s.SotaEnabled;
        WwffEnabled = s.WwffEnabled;
        LlotaEnabled = s.LlotaEnabled;
        PskEnabled = s.PskEnabled;
        SatTracked = s.SatTracked;
        // Clamping to 0..Count-1 (0..4 for the five filters) keeps an out-of-range stored index
        // from selecting nothing.
        SatMapFilter = Math.Clamp(s.SatMapFilter, 0, SatMapFilters.Count - 1);
        // IndexOf returns -1 when the normalized orientation is not one of the three codes, and
        // the next line turns that into 0 (AUTO).
        LayoutIndex = Array.IndexOf(LayoutCodes, AppSettings.NormalizeOrientation(s.LayoutOrientation));
        if (LayoutIndex < 0) LayoutIndex = 0;
        // At this point _ral is still null, because only RefreshFromDalvoBexAsync assigns it, so
        // the window always opens with the "no data" text. RalChanged redraws it once a
        // configuration arrives.
        ShowDetected();
        // Aktualny stan radia: na starcie, a potem na zegarze okna ustawieñ, bo rigctld
        // dopiero co ³¹czy siê w tle i sam numer czêstotliwoœci by nic nie mówi³.
        InitRig(s, rigNow);
        // FindIndex returns -1 for an unknown or empty stored language, and Math.Max turns that
        // into 0, the Auto entry. The comparison ignores case, so a stored "EN" matches "en".
        LanguageIndex = Math.Max(0, _languageCodes.FindIndex(c => c.Equals(s.Language, StringComparison.OrdinalIgnoreCase)));
        // Each stored node is wrapped in a ClusterNodeVm that keeps its original, so Save can
        // clone the fields this window does not edit.
        Nodes = [];
        foreach (var n in s.ClusterNodes)
            Nodes.Add(ClusterNodeVm.From(n));
        // The first configuration comes from the main view model right after the window opens.
        _ = RefreshFromDalvoBexAsync();
    }

    /// <summary>Ponownie wczytuje konfigurację Rig and Log i odœwierza polecenia radia.</summary>
    private async Task RefreshFromDalvoBexAsync()
    {
        // Without the delegate _ral stays null for the dialog's life, and all the logger-dependent
        // texts keep their no-data forms.
        if (_refreshRal is null) return;
        // This method runs unawaited from the constructor, so the try block is the only thing that
        // keeps a failing delegate from becoming an unobserved task fault; the error is logged
        // instead.
        try
        {
            var cfg = await _refreshRal();
            // A null result, or the very instance already held, changes nothing, so RalChanged and
            // its notifications run only for a new configuration object.
            if (cfg is null || ReferenceEquals(cfg, _ral)) return;
            _ral = cfg;
            RalChanged();
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "Ustawienia - stan Rig and Log");
        }
    }

    /// <summary>
    /// Inverse view of RalNetwork for the second radio button. OnRalNetworkChanged raises its
    /// change notification, since it has no field of its own.
    /// </summary>
    public bool RalThisComputer
    {
        get => !RalNetwork;
        set => RalNetwork = !value;
    }

    /// <summary>
    /// Pulls the status text and connecting flag from the delegates. It is called after Connect and
    /// Disconnect, and it is public so the window can poll it (for example on a timer).
    /// </summary>
    public void RefreshConnection()
    {
        if (_connection is null) return;
        RalTcpStatus = _connection.Status();
        RalConnecting = _connection.Connecting();
    }

    /// <summary>
    /// Validates before delegating: in network mode a blank host (after Trim) only sets a hint text
    /// and returns, while in local mode the host may be empty. The port falls back to the default
    /// when it is zero or negative.
    /// </summary>
    [RelayCommand]
    private void Connect()
    {
        if (_connection is null) return;
        var host = RalTcpHost.Trim();
        if (RalNetwork && host.Length == 0)
        {
            RalTcpStatus = Lang.getText("DalvoBex", "TcpNoHost", "enter the address of the computer with Rig and Log in the settings");
            return;
        }
        _connection.Connect(RalNetwork, host, RalTcpPort > 0 ? RalTcpPort : 52250);
        RefreshConnection();
    }

    /// <summary>
    /// With no connection the call is skipped, and RefreshConnection returns at once, so the button
    /// is a no-op.
    /// </summary>
    [RelayCommand]
    private void Disconnect()
    {
        _connection?.Disconnect();
        RefreshConnection();
    }

    [ObservableProperty] private string _myCall;
    [ObservableProperty] private string _myGrid;
    [ObservableProperty] private bool _stationFromDalvoBex;
    [ObservableProperty] private bool _miles;
    [ObservableProperty] private bool _dalvoBexEnabled;
    [ObservableProperty] private bool _sendCallToLogger;
    [ObservableProperty] private bool _closeWithDalvoBex;
    private readonly RalConnection? _connection;
    [ObservableProperty] private bool _ralNetwork;
    [ObservableProperty] private string _ralTcpHost;
    [ObservableProperty] private int _ralTcpPort;
    [ObservableProperty] private string _ralTcpStatus;
    [ObservableProperty] private bool _ralConnecting;
    [ObservableProperty] private bool _watchLogbook;
    [ObservableProperty] private string _rigHost;
    [ObservableProperty] private int _rigPort;
    [ObservableProperty] private bool _tuneOnDoubleClick;
    [ObservableProperty] private bool _wsjtxEnabled;
    [ObservableProperty] private bool _wsjtxAuto;
    [ObservableProperty] private int _wsjtxPort;
    [ObservableProperty] private string _wsjtxMulticast;
    [ObservableProperty] private string _wsjtxForward;
    [ObservableProperty] private bool _wsjtxLoopbackOnly;
    [ObservableProperty] private bool _telnetEnabled;
    [ObservableProperty] private bool _dxSummitEnabled;
    [ObservableProperty] private string _clusterSsid;
    [ObservableProperty] private int _spotMaxAgeMin;
    [ObservableProperty] private bool _potaEnabled;
    [ObservableProperty] private bool _sotaEnabled;
    [ObservableProperty] private bool _wwffEnabled;
    [ObservableProperty] private bool _llotaEnabled;
    [ObservableProperty] private bool _pskEnabled;
    [ObservableProperty] private string _satTracked;
    [ObservableProperty] private int _satMapFilter;
    [ObservableProperty] private int _layoutIndex;
    [ObservableProperty] private string _detected;
    [ObservableProperty] private string _gridInfo;
    [ObservableProperty] private int _languageIndex;

    public ObservableCollection<ClusterNodeVm> Nodes { get; }

    /// <summary>Nazwy filtrów satelitów na mapie.</summary>
    public static IReadOnlyList<string> SatMapFilters { get; } =
    [
        Lang.getText("SettingsWindow", "SatMapAll", "all tracked"),
        Lang.getText("SettingsWindow", "SatMapVisible", "visible now"),
        Lang.getText("SettingsWindow", "SatMap1h", "with a pass within 1 h"),
        Lang.getText("SettingsWindow", "SatMap3h", "with a pass within 3 h"),
        Lang.getText("SettingsWindow", "SatMap6h", "with a pass within 6 h"),
    ];

    /// <summary>
    /// The order of these names must match LayoutCodes, because LayoutIndex indexes both lists.
    /// </summary>
    public static IReadOnlyList<string> LayoutNames { get; } =
    [
        Lang.getText("Dock", "LayoutAuto", "Automatic - by the window shape (taller than wide = vertical)"),
        Lang.getText("Dock", "LayoutLandscape", "Horizontal - map in the middle, panels at the sides"),
        Lang.getText("Dock", "LayoutPortrait", "Vertical - map on top, two columns of panels below"),
    ];
    /// <summary>
    /// Index-to-code table for the layout list. Save maps LayoutIndex back through it with a clamp,
    /// so an index of 5 stores PORTRAIT.
    /// </summary>
    private static readonly string[] LayoutCodes = ["AUTO", "LANDSCAPE", "PORTRAIT"];

    /// <summary>
    /// Display names for the language list; LanguageIndex selects the matching code in
    /// _languageCodes.
    /// </summary>
    public IReadOnlyList<string> LanguageNames { get; }
    /// <summary>Etykieta pola - dwujêzyczna, ¿eby dobrze odczyta³ j¹ ka¿dy operator.</summary>
    public string LanguageTitle
    {
        // When the translation is the English word itself, the label stays single; otherwise the
        // English word is appended, e.g. "Sprache / Language", so the field can be found in any UI
        // language.
        get
        {
            var t = Lang.getText("SettingsWindow", "Language", "Language");
            return t.Equals("Language", StringComparison.OrdinalIgnoreCase) ? t : $"{t} / Language";
        }
    }

    /// <summary>
    /// The hint text is read on each access through Lang, so it follows the language active when
    /// the binding reads it.
    /// </summary>
    public string LanguageHint => Lang.getText("SettingsWindow", "LanguageHint", "Language files: LANGUAGES\\LANG_HamClock next to the program (the same format as in Rig and Log). Automatic: the language of DORRARO Rig and Log, otherwise the system language.");

    /// <summary>
    /// The clamp keeps a bound index outside 0..Count-1 (for example -1 when the list has no
    /// selection) from throwing.
    /// </summary>
    private string SelectedLanguage => _languageCodes[Math.Clamp(LanguageIndex, 0, _languageCodes.Count - 1)];

    /// <summary>Czy wybrany jêzyk ró¿ni siê od bie¿¹cego (po rozwi¹zaniu Auto wed³ug
    /// Rig and Log / systemu).</summary>
    public bool LanguageChanged => !Lang.Resolve(SelectedLanguage, _ral?.Language)
        .Equals(Lang.Current, StringComparison.OrdinalIgnoreCase);

    /// <summary>Odwrócenie trybu (etykiety Manual/Auto w oknie).</summary>
    public bool WsjtxManual { get => !WsjtxAuto; set => WsjtxAuto = !value; }

    /// <summary>Co tryb Auto wykryje teraz u siebie (UDP_hub Rig and Log) -
    /// pokazywane obok "Auto", ¿eby operator wiedzia³, co dostanie.</summary>
    public string WsjtxAutoInfo
    {
        // The hub output is reported only when a configuration exists and its hub is either
        // enabled in it or found running by DalvoBexLocator; otherwise, or when the hub has no
        // HamClock output, the fixed port 2237 text is shown.
        get
        {
            var cfg = _ral;
            var hub = cfg is not null && (cfg.UdpHubEnabled || DalvoBexLocator.HubRunning())
                ? cfg.Hub?.HamClockOutput
                : null;
            // Example: an output on port 2238 named HamClock with reply off gives "port 2238 ...
            // “HamClock” - without Allow Reply ...", and with reply on the suffix becomes ", Allow
            // Reply".
            return hub is not null
                ? Lang.formatText("SettingsWindow", "WsjtxAutoHub", "Automatic now: port {0} - DORRARO UDP_hub output “{1}”{2}", hub.Port, hub.Name,
                    hub.AllowReply ? ", Allow Reply" : " - " + Lang.getText("SettingsWindow", "WsjtxNoReply", "without Allow Reply (double-click will not reply)"))
                : Lang.getText("SettingsWindow", "WsjtxAuto2237", "Automatic now: port 2237 (no DORRARO UDP_hub output for HamClock)");
        }
    }

    /// <summary>
    /// Builds the multi-line Detected text from the current _ral, with one line each for the save
    /// time, the station profile, the radio controller and the UDP hub.
    /// </summary>
    private void ShowDetected()
    {
        var r = _ral;
        // _ral is null until a configuration arrives, so this branch is taken on every
        // construction and replaced later when RalChanged calls the method again.
        if (r is null)
        {
            Detected = Lang.getText("SettingsWindow", "RalNoData2", "No data from DORRARO Rig and Log yet - connect to it above.");
            return;
        }
        var h = r.Hub?.HamClockOutput;
        // SavedUtc is converted to local time with a fixed invariant format, and "?" replaces it
        // when absent. The hub line distinguishes three states: no hub configuration, a hub
        // without a HamClock output, and a hub with one.
        Detected = Lang.formatText("SettingsWindow", "RalDataFrom", "Data from Rig and Log ({0})", r.SavedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Fmt.Ic) ?? "?") + "\n" +
                   Lang.formatText("SettingsWindow", "RalFoundStation", "profile {0} · callsign {1} · locator {2} · logbook {3}", r.Profile, r.Callsign, r.Grid, r.LogBookName) + "\n" +
                   "radio: " + r.ControllerName + "\n" +
                   "UDP_hub: " + (r.Hub is null ? Lang.getText("SettingsWindow", "HubNoConfig", "no configuration") : Lang.formatText("SettingsWindow", "HubListen", "listening on {0}", r.Hub.ListenPort) + ", " + (h is not null ? Lang.formatText("SettingsWindow", "HubOutput", "output for HamClock {0} (“{1}”)", h.Port, h.Name) + (h.AllowReply ? ", Allow Reply" : "") : Lang.getText("SettingsWindow", "HubNoOutput2", "no “HamClock” output")));
    }

    /// <summary>
    /// A new node starts with an empty address and no Original. Save drops it unless an address has
    /// been typed that TryParseAddress accepts.
    /// </summary>
    [RelayCommand]
    private void AddNode() => Nodes.Add(new ClusterNodeVm { Address = "", Enabled = true });

    /// <summary>
    /// A null parameter from the command binding is ignored.
    /// </summary>
    [RelayCommand]
    private void RemoveNode(ClusterNodeVm? n)
    {
        if (n is not null) Nodes.Remove(n);
    }

    /// <summary>Zapisuje okno do ustawieñ.</summary>
    public bool Save()
    {
        // Values are copied one by one into the shared object. Nothing here validates the
        // callsign, grid or text fields; only ports and indices are normalized.
        _s.MyCall = MyCall;
        _s.MyGrid = MyGrid;
        _s.StationFromDalvoBex = StationFromDalvoBex;
        _s.Miles = Miles;
        _s.DalvoBexEnabled = DalvoBexEnabled;
        _s.SendCallToLogger = SendCallToLogger;
        _s.CloseWithDalvoBex = CloseWithDalvoBex;
        _s.DalvoBexTcpNetwork = RalNetwork;
        _s.DalvoBexTcpHost = RalTcpHost;
        // Ports are clamped into 1..65535, so 0 is stored as 1 and 70000 as 65535. RalTcpPort is
        // clamped here, whereas Connect replaces 0 with the default port instead.
        _s.DalvoBexTcpPort = Math.Clamp(RalTcpPort, 1, 65535);
        _s.WatchLogbook = WatchLogbook;
        // SelectedRig produces the stored form from the tag and indices, e.g. tag OMNIRIG with
        // OmniRigIndex 1 is stored as "OMNIRIG:2".
        _s.RigKind = SelectedRig;
        _s.RigHost = RigHost;
        _s.RigPort = Math.Clamp(RigPort, 1, 65535);
        _s.TuneOnDoubleClick = TuneOnDoubleClick;
        _s.WsjtxEnabled = WsjtxEnabled;
        // Only two codes are written back, whatever the normalized code was when the dialog
        // opened.
        _s.WsjtxMode = WsjtxAuto ? "AUTO" : "PORT";
        _s.WsjtxPort = Math.Clamp(WsjtxPort, 1, 65535);
        _s.WsjtxMulticast = WsjtxMulticast;
        _s.WsjtxForward = WsjtxForward;
        _s.WsjtxLoopbackOnly = WsjtxLoopbackOnly;
        _s.TelnetEnabled = TelnetEnabled;
        _s.DxSummitEnabled = DxSummitEnabled;
        _s.ClusterSsid = ClusterSsid;
        _s.SpotMaxAgeMin = SpotMaxAgeMin;
        _s.PotaEnabled = PotaEnabled;
        _s.SotaEnabled = SotaEnabled;
        _s.WwffEnabled = WwffEnabled;
        _s.LlotaEnabled = LlotaEnabled;
        _s.PskEnabled = PskEnabled;
        _s.SatTracked = SatTracked;
        _s.SatMapFilter = SatMapFilter;
        // Stores the code, not the display name, so index 0 stores LanguageAuto.
        _s.Language = SelectedLanguage;
        // Rozk³ad: pozycja na liœcie -> kod.
        _s.LayoutOrientation = LayoutCodes[Math.Clamp(LayoutIndex, 0, LayoutCodes.Length - 1)];
        // The node list is rebuilt from scratch, so removed rows disappear from the settings and
        // the row order is kept.
        var nodes = new List<DxClusterNode>();
        foreach (var n in Nodes)
        {
            // Rows whose address does not parse are dropped without a message, including blank
            // rows added by AddNode.
            if (!DxClusterNode.TryParseAddress(n.Address, out var host, out var port)) continue;
            // Pola wêz³a nieedytowane w oknie zostaj¹ takie, jakie by³y.
            var node = n.Original?.Clone() ?? new DxClusterNode();
            // Host and port come from the parsed address, and Login is trimmed; the other fields
            // come from the clone of the original, or from defaults for new rows.
            node.Host = host;
            node.Port = port;
            node.Login = n.Login.Trim();
            node.Enabled = n.Enabled;
            nodes.Add(node);
        }
        _s.ClusterNodes = nodes;
        // Persists the whole settings object. This method returns true on its only path.
        _s.Save();
        return true;
    }

    // ==========================================================================
    //  Radio
    // ==========================================================================
    public IReadOnlyList<string> OmniRigNames { get; private set; } = [];
    /// <summary>
    /// Filled by InitRig and rebuilt by RalChanged, which raises the change notification itself
    /// because the setter is a plain auto-property.
    /// </summary>
    public IReadOnlyList<string> StarterNames { get; private set; } = [];

    /// <summary>OmniRig wystêpuje tylko na Windows.</summary>
    public bool OmniRigAvailable => OperatingSystem.IsWindows();
    /// <summary>
    /// Computed from _starters, which StartersOf never leaves empty (it falls back to four
    /// defaults), so this is true after InitRig.
    /// </summary>
    public bool HasStarters => _starters.Count > 0;
    /// <summary>
    /// True once a configuration has arrived, and only then does CopyRalHamlib have anything to
    /// copy.
    /// </summary>
    public bool HasRalHamlib => _ral is not null;

    /// <summary>
    /// Recomputed on every read; RalChanged raises its notification because it depends on _ral.
    /// </summary>
    public string RigAutoText => Lang.formatText("SettingsWindow", "RigAutoLast", "as last time in Rig and Log (now: {0})", AutoDescription());
    public string RalHamlibText => _ral is null ? "" : Lang.formatText("SettingsWindow", "RigRalHamlib", "Rig and Log client: {0}", $"{_ral.HamlibHost}:{_ral.HamlibPort}");

    /// <summary>
    /// These five flags back the radio buttons. A setter ignores false, so unchecking one button
    /// leaves the tag to the button being checked, and OnRigKindChanged notifies all five.
    /// </summary>
    public bool IsRigAuto { get => RigKind == "AUTO"; set { if (value) RigKind = "AUTO"; } }
    public bool IsRigOmni { get => RigKind == "OMNIRIG"; set { if (value) RigKind = "OMNIRIG"; } }
    public bool IsRigHamlib { get => RigKind == "HAMLIB"; set { if (value) RigKind = "HAMLIB"; } }
    public bool IsRigStarter { get => RigKind == "STARTER"; set { if (value) RigKind = "STARTER"; } }
    public bool IsRigNone { get => RigKind == "NONE"; set { if (value) RigKind = "NONE"; } }

    /// <summary>
    /// Maps the tag to the stored rig code. OmniRig index 0 or 1 becomes rig 1 or 2, HAMLIB is
    /// stored as RIGCTLD, and STARTER takes the rig number of the clamped StarterIndex entry. Any
    /// other tag, including null during early construction, yields AUTO.
    /// </summary>
    private string SelectedRig => RigKind switch
    {
        "OMNIRIG" => "OMNIRIG:" + (OmniRigIndex == 1 ? 2 : 1),
        "HAMLIB" => "RIGCTLD",
        "STARTER" => _starters.Count > 0 ? "STARTER:" + _starters[Math.Clamp(StarterIndex, 0, _starters.Count - 1)].Rig : "STARTER:1",
        "NONE" => "NONE",
        _ => "AUTO",
    };

    /// <summary>Wype³nia listy wyboru radia i zaznacza tryb z ustawieñ - na starcie okna.</summary>
    private void InitRig(AppSettings s, string rigNow)
    {
        // The backing fields are assigned directly here, so no change hooks or notifications fire,
        // and the single UpdateRigInfo call at the end builds the text once.
        _rigNow = rigNow;
        // The OmniRig list is queried only on Windows; elsewhere it stays empty and OmniRigName
        // falls back to plain "Rig1"/"Rig2".
        _omniRigs = OperatingSystem.IsWindows() ? RigSources.OmniRigRigs() : [];
        _starters = StartersOf(_ral);
        OmniRigNames = [OmniRigName(1), OmniRigName(2)];
        StarterNames = _starters.Select(StarterName).ToList();
        // Co by³o w ustawieniach - do listy wyboru.
        var kind = AppSettings.NormalizeRigKind(s.RigKind);
        // The normalized code is split back into a tag plus an index, e.g. "OMNIRIG:2" gives tag
        // OMNIRIG and index 1, while any other OMNIRIG suffix gives index 0.
        if (kind.StartsWith("OMNIRIG:", StringComparison.Ordinal))
        {
            _rigKind = "OMNIRIG";
            _omniRigIndex = kind.EndsWith('2') ? 1 : 0;
        }
        else if (kind.StartsWith("STARTER:", StringComparison.Ordinal))
        {
            _rigKind = "STARTER";
            // The text after the 8-character "STARTER:" prefix is the rig number. "STARTER:3"
            // gives 3, and an unparsable suffix falls back to 1.
            var rig = int.TryParse(kind.AsSpan(8), out var x) ? x : 1;
            // The starter is found by rig number rather than position, and a rig missing from the
            // list selects the first entry.
            var i = _starters.ToList().FindIndex(r => r.Rig == rig);
            _starterIndex = i < 0 ? 0 : i;
        }
        else if (kind == "HAMLIB")
        {
            _rigKind = "HAMLIB";
            // This branch copies the configuration's Hamlib endpoint over the stored host and
            // port, but only when _ral is already set when InitRig runs.
            if (_ral is not null)
            {
                _rigHost = _ral.HamlibHost;
                _rigPort = _ral.HamlibPort;
            }
        }
        else _rigKind = kind switch
        {
            "RIGCTLD" => "HAMLIB",
            "NONE" => "NONE",
            _ => "AUTO",
        };
        // Runs once with the final tag and indices; later changes reach it through the change
        // hooks.
        UpdateRigInfo();
    }

    private string OmniRigName(int n)
    {
        // Looks up the OmniRig entry by rig number. A missing entry or an empty rig type gives the
        // bare "Rig{n}".
        var i = _omniRigs.FirstOrDefault(x => x.Rig == n);
        if (i is null || i.RigType.Length == 0) return $"Rig{n}";
        // Example: rig 1 of some type on COM3 at 9600 baud reads "Rig1 - type (COM3, 9600)"; a
        // baud of 0 or less omits the rate.
        return $"Rig{n} - {i.RigType} (COM{i.ComPort}{(i.Baud > 0 ? ", " + i.Baud : "")})";
    }

    private static string StarterName(StarterRigInfo r)
    {
        var rig = $"Rig{r.Rig}";
        // The "RigN" prefix is not doubled: a text that already starts with it (case-insensitive)
        // is used as is, otherwise it is joined after the prefix, and an empty text gives just the
        // prefix.
        var label = r.Text.Length == 0 ? rig
            : r.Text.StartsWith(rig, StringComparison.OrdinalIgnoreCase) ? r.Text : $"{rig} - {r.Text}";
        // Disabled starters stay in the list but carry a suffix, so the user can still pick them.
        return $"{label} → {r.Host}:{r.Port}" + (r.Enabled ? "" : " - " + Lang.getText("SettingsWindow", "RigOff", "disabled"));
    }

    /// <summary>Startery radia z Rig and Log - do list wyboru; domyœlne porty, gdy Rig and Log ich nie poda³.</summary>
    private static IReadOnlyList<StarterRigInfo> StartersOf(DalvoBexConfig? ral) =>
        ral is { Starters.Count: > 0 }
            ? ral.Starters
            : [.. Enumerable.Range(1, 4).Select(n => new StarterRigInfo(n, true,
                Lang.getText("SettingsWindow", "StarterDefault", "default port (HamlibStarter not running)"), "127.0.0.1", DalvoBexConfig.StarterRigPort(n)))];

    /// <summary>Konfiguracja z Rig and Log dosz³a później albo zmieni³a siê - odœwie¿ polecenia.</summary>
    private void RalChanged()
    {
        // Rebuilds the starter list for the new configuration. StarterIndex is reset when it
        // points past the new list, which keeps SelectedRig's clamp from silently picking another
        // rig.
        _starters = StartersOf(_ral);
        StarterNames = _starters.Select(StarterName).ToList();
        if (StarterIndex >= _starters.Count) StarterIndex = 0;
        // These properties are computed from _ral or _starters and have no setters that notify, so
        // each one is announced by hand; without this the bound texts would keep showing the
        // no-data state.
        OnPropertyChanged(nameof(StarterNames));
        OnPropertyChanged(nameof(HasStarters));
        OnPropertyChanged(nameof(HasRalHamlib));
        OnPropertyChanged(nameof(RalHamlibText));
        OnPropertyChanged(nameof(RigAutoText));
        OnPropertyChanged(nameof(WsjtxAutoInfo));
        UpdateRigInfo();
        ShowDetected();
    }

    /// <summary>Pod co odpyta tryb Auto w tej chwili.</summary>
    private string AutoDescription()
    {
        // Without a configuration, Auto is described as the manually entered rigctld host and
        // port.
        if (_ral is null)
            return $"rigctld {RigHost}:{RigPort}";
        var src = _ral.RigSource;
        // An empty RigSource means the logger has no active radio, and RigSourceSet, when
        // non-empty, names the source that is configured but disabled.
        if (src.Length == 0)
            return _ral.RigSourceSet.Length > 0
                ? Lang.formatText("SettingsWindow", "RigAutoDisabled", "no radio - {0} is disabled in Rig and Log", _ral.RigSourceSet)
                : Lang.getText("SettingsWindow", "RigAutoNone", "no radio in Rig and Log");
        // RigEndpoint supplies host and port for the STARTER and HAMLIB descriptions; the other
        // cases ignore them.
        var (_, _, host, port) = _ral.RigEndpoint;
        var name = _ral.RigName.Length > 0 ? _ral.RigName : null;
        // Example: source "STARTER:2" with no rig name gives "HamlibStarter Rig2 → host:port". For
        // HAMLIB, the name is appended only when it differs from the "host:port" text itself. An
        // unrecognized source is shown raw.
        return src switch
        {
            _ when src.StartsWith("OMNIRIG:", StringComparison.Ordinal) => "OmniRig " + OmniRigName(src.EndsWith('2') ? 2 : 1),
            _ when src.StartsWith("STARTER:", StringComparison.Ordinal) => $"HamlibStarter {name ?? "Rig" + src[8..]} → {host}:{port}",
            "HAMLIB" => $"Hamlib {host}:{port}" + (name is not null && name != $"{host}:{port}" ? $" ({name})" : ""),
            _ => src,
        };
    }

    /// <summary>
    /// Tri-state output: null, meaning the state could not be determined, is shown as "?".
    /// </summary>
    private static string YesNo(bool? v) => v == true ? Lang.getText("SettingsWindow", "StateYes", "yes") : v == false ? Lang.getText("SettingsWindow", "StateNo", "no") : "?";

    /// <summary>Opisuje, pod co podpina siê HamClock przy wybranej radioœcie (przy Auto - co dzieje siê teraz)
    /// i czy s¹ podnoszone. Zmiana trybu w liœcie natychmiast zmienia ten podgl¹d.</summary>
    private void UpdateRigInfo()
    {
        // Builds the rig preview line by line. A probe line is added for the mode that will be
        // used, then the current rig reading, joined with newlines into RigInfo.
        var lines = new List<string>();
        var sel = SelectedRig;
        // In Auto with a configuration, the logger's main radio is listed first, and sel is then
        // replaced by its source so the probes below check what Auto will actually connect to.
        if (sel == "AUTO" && _ral is not null)
        {
            lines.Add(Lang.formatText("SettingsWindow", "RigRalRadio", "Rig and Log - main radio: {0}",
                _ral.RigSource.Length > 0 ? _ral.RigName.Length > 0 ? $"{_ral.RigName} ({_ral.RigSource})" : _ral.RigSource
                : _ral.RigSourceSet.Length > 0 ? Lang.formatText("SettingsWindow", "RigAutoDisabled", "no radio - {0} is disabled in Rig and Log", _ral.RigSourceSet)
                : "-"));
            sel = _ral.RigSource; // AUTO wybiera tak samo ¿ród³o, tylko przez rigctld
            // The logger's HAMLIB source is renamed so the rigctld branch takes the endpoint from
            // the configuration instead of the manual RigHost and RigPort.
            if (sel == "HAMLIB") sel = "RIGCTLD-RAL";
        }
        // An empty source (no radio in the logger) matches none of the branches, so only the
        // header and the current reading are shown.
        if (sel.StartsWith("OMNIRIG:", StringComparison.Ordinal))
        {
            // Reports install and running state only; no endpoint is probed for OmniRig.
            lines.Add(Lang.formatText("SettingsWindow", "RigOmniState", "OmniRig - installed: {0}, running: {1}", YesNo(RigSources.OmniRigInstalled()), YesNo(RigSources.OmniRigRunning())));
        }
        else if (sel.StartsWith("STARTER:", StringComparison.Ordinal) || sel.StartsWith("RIGCTLD", StringComparison.Ordinal) || sel == "AUTO" && _ral is null)
        {
            // adres rigctld: z Rig and Log albo rêcznie wpisany
            var host = RigHost;
            // Defaults to the manual host and port, which apply to the plain RIGCTLD code and to
            // Auto without a configuration (the && binds tighter than the || chain).
            var port = RigPort;
            if (sel == "RIGCTLD-RAL" && _ral is not null)
                (_, _, host, port) = _ral.RigEndpoint;
            else if (sel.StartsWith("STARTER:", StringComparison.Ordinal))
            {
                // The rig number after "STARTER:" is clamped into 1..4, so "STARTER:9" probes rig
                // 4's endpoint. Without a configuration, the default localhost port for that rig
                // is used.
                var rig = int.TryParse(sel.AsSpan(8), out var x) ? Math.Clamp(x, 1, 4) : 1;
                (host, port) = _ral?.StarterEndpoint(rig) ?? ("127.0.0.1", DalvoBexConfig.StarterRigPort(rig));
                lines.Add(Lang.formatText("SettingsWindow", "RigStarterRunning", "HamlibStarter - running: {0}", YesNo(RigSources.HamlibStarterRunning())));
            }
            // A listening probe to the chosen host and port runs each time the preview is rebuilt,
            // which includes every RigHost or RigPort edit.
            lines.Add(Lang.formatText("SettingsWindow", "RigctldState", "rigctld {0} - listening: {1}", $"{host}:{port}", YesNo(RigSources.IsListening(host, port))));
        }
        // The current reading passed in at construction is appended only when non-empty.
        if (_rigNow.Length > 0)
            lines.Add(Lang.formatText("SettingsWindow", "RigNow", "HamClock now: {0}", _rigNow));
        RigInfo = string.Join("\n", lines);
    }

    /// <summary>
    /// Setting RigHost, RigPort and then RigKind runs UpdateRigInfo through each hook, and the
    /// RigKind change also flips the radio-button flags to Hamlib.
    /// </summary>
    [RelayCommand]
    private void CopyRalHamlib()
    {
        if (_ral is null) return;
        RigHost = _ral.HamlibHost;
        RigPort = _ral.HamlibPort;
        RigKind = "HAMLIB";
    }

    /// <summary>
    /// OmniRigClient is used only on Windows; elsewhere the command does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenOmniRig()
    {
        if (OperatingSystem.IsWindows()) OmniRigClient.ShowDialog();
    }

    /// <summary>Otwiera HamlibStarter z katalogu Rig and Log.</summary>
    [RelayCommand]
    private void OpenHamlibStarter()
    {
        // Nothing happens without a program directory or when the executable is missing there, and
        // no message is shown.
        if (_ralDir is null) return;
        var exe = Path.Combine(_ralDir, "HamlibStarter.exe");
        if (!File.Exists(exe)) return;
        try
        {
            // Shell execution with the program directory as working directory starts the tool. The
            // returned Process object is disposed at once, since only the launch is needed, and
            // start failures are logged.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                WorkingDirectory = _ralDir,
            })?.Dispose();
        }
        catch (Exception ex) { Log.AddException(ex, "HamlibStarter"); }
    }

    /// <summary>
    /// These delegates let the window drive the connection through the main view model's
    /// Rig and Log link.
    /// </summary>
    public sealed record RalConnection(
        Action<bool, string, int> Connect,
        Action Disconnect,
        Func<string> Status,
        Func<bool> Connecting);

    /// <summary>
    /// Null until InitRig sets it. SelectedRig maps null and any unknown tag to AUTO.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _rigKind; // tag wybranego trybu (AUTO/OMNIRIG/HAMLIB/STARTER/NONE)
    /// <summary>
    /// The IsRig flags are computed from RigKind, so each one must be announced here for the radio
    /// buttons to refresh, and the preview is rebuilt for the new mode.
    /// </summary>
    partial void OnRigKindChanged(string value)
    {
        OnPropertyChanged(nameof(IsRigAuto));
        OnPropertyChanged(nameof(IsRigOmni));
        OnPropertyChanged(nameof(IsRigHamlib));
        OnPropertyChanged(nameof(IsRigStarter));
        OnPropertyChanged(nameof(IsRigNone));
        UpdateRigInfo();
    }
    /// <summary>
    /// Position in OmniRigNames: 0 means rig 1, 1 means rig 2.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int _omniRigIndex;
    /// <summary>
    /// Position in StarterNames, not a rig number. SelectedRig and InitRig translate between the
    /// two.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int _starterIndex;
    /// <summary>
    /// Multi-line preview text built by UpdateRigInfo.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _rigInfo;

    // wejœcie: ustawienia + œwie¿y odczyt od Rig and Log
    private DalvoBexConfig? _ral;
    /// <summary>
    /// Filled only on Windows by InitRig and used by OmniRigName to describe rigs 1 and 2.
    /// </summary>
    private IReadOnlyList<OmniRigInfo> _omniRigs = [];
    /// <summary>
    /// Never empty after InitRig, because StartersOf falls back to four defaults; HasStarters and
    /// the StarterIndex clamp rely on this.
    /// </summary>
    private IReadOnlyList<StarterRigInfo> _starters = [];
    /// <summary>
    /// Directory of the logger program, where OpenHamlibStarter looks for the executable. It is
    /// null when not supplied.
    /// </summary>
    private readonly string? _ralDir; // katalog programu Rig and Log - tam stoi HamlibStarter.exe
    /// <summary>
    /// Optional source of the logger configuration, called once from the constructor through
    /// RefreshFromDalvoBexAsync.
    /// </summary>
    private readonly Func<Task<DalvoBexConfig?>>? _refreshRal;
    /// <summary>
    /// Starts as an empty string rather than null, because UpdateRigInfo reads its Length during
    /// the constructor's early setter hooks, before InitRig assigns it.
    /// </summary>
    private string _rigNow = "";
    /// <summary>
    /// Each input that changes the chosen endpoint rebuilds the preview, so the text follows edits
    /// immediately.
    /// </summary>
    partial void OnOmniRigIndexChanged(int value) => UpdateRigInfo();
    partial void OnStarterIndexChanged(int value) => UpdateRigInfo();
    partial void OnRigHostChanged(string value) => UpdateRigInfo();
    partial void OnRigPortChanged(int value) => UpdateRigInfo();

    /// <summary>
    /// Shows the coordinates of a valid locator, an error text for a non-empty invalid one, and
    /// nothing for an empty one.
    /// </summary>
    partial void OnMyGridChanged(string value)
    {
        GridInfo = Maidenhead.TryToLatLon(value, out var lat, out var lon)
            ? MainViewModel.LatLonText(lat, lon)
            : value.Length > 0 ? Lang.getText("SettingsWindow", "InvalidLocator", "invalid locator") : "";
    }

    /// <summary>
    /// These hooks raise notifications for the computed inverse and derived properties, which have
    /// no fields of their own.
    /// </summary>
    partial void OnRalNetworkChanged(bool value) => OnPropertyChanged(nameof(RalThisComputer));
    partial void OnWsjtxAutoChanged(bool value) => OnPropertyChanged(nameof(WsjtxManual));
    /// <summary>
    /// LanguageChanged depends on LanguageIndex through SelectedLanguage, so the window learns
    /// about a pending language switch as soon as the selection changes.
    /// </summary>
    partial void OnLanguageIndexChanged(int value) => OnPropertyChanged(nameof(LanguageChanged));
}
