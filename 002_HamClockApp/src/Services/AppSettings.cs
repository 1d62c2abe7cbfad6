using System.Collections.Generic;
using HamClock.Core.Infrastructure;
using HamClock.Core.Spots;

namespace HamClock.App.Services;

/// <summary>Settings shared between the client's windows (read from and written into the configuration file).</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Every property reads or writes this one ini file on each access; nothing is cached here, so
    /// a getter always reflects the latest Write even before Save.
    /// </summary>
    readonly IniFile _ini = new(AppPaths.ConfigFile);

    public IniFile Ini { get => _ini; }

    public string MyCall
    {
        get => _ini.Read("STATION", "MY_CALL", "");
        // Stored trimmed and upper-cased, so " sp5abc " is written as "SP5ABC"; a null value
        // throws here.
        set => _ini.Write("STATION", "MY_CALL", value.Trim().ToUpperInvariant());
    }

    public string MyGrid
    {
        get => _ini.Read("STATION", "MY_GRID", "");
        set => _ini.Write("STATION", "MY_GRID", value.Trim());
    }

    /// <summary>Take the operator's position from Rig and Log when connected (wins over the manually typed values).</summary>
    public bool StationFromDalvoBex
    {
        get => _ini.ReadBool("STATION", "FROM_DALVOBEX", true);
        set => _ini.Write("STATION", "FROM_DALVOBEX", value);
    }

    /// <summary>true = distances in miles (otherwise kilometres).</summary>
    public bool Miles
    {
        get => _ini.ReadBool("STATION", "MILES", false);
        set => _ini.Write("STATION", "MILES", value);
    }

    /// <summary><c>AUTO</c>, or an interface language code.</summary>
    public const string LanguageAuto = "AUTO";

    public string Language
    {
        get => _ini.Read("LANGUAGE", "CURRENT", LanguageAuto);
        set => _ini.Write("LANGUAGE", "CURRENT", value.Trim());
    }

    public bool DalvoBexEnabled
    {
        get => _ini.ReadBool("DALVOBEX", "ENABLED", true);
        set => _ini.Write("DALVOBEX", "ENABLED", value);
    }

    /// <summary>Send the CALL to the logger when you tune on the map.</summary>
    public bool SendCallToLogger
    {
        get => _ini.ReadBool("DALVOBEX", "SEND_CALL", true);
        set => _ini.Write("DALVOBEX", "SEND_CALL", value);
    }

    /// <summary>Update the Logbook window on changes received from Rig and Log.</summary>
    public bool WatchLogbook
    {
        get => _ini.ReadBool("DALVOBEX", "WATCH_LOG", true);
        set => _ini.Write("DALVOBEX", "WATCH_LOG", value);
    }

    /// <summary>Which rig interface to use (AUTO by default).</summary>
    public string RigKind
    {
        // Normalized on read as well as on write, so old ini files holding OMNIRIG1 still come
        // back as OMNIRIG:1.
        get => NormalizeRigKind(_ini.Read("RIG", "KIND", "AUTO"));
        // Written as given, without normalizing; the getter corrects old or empty forms on the way
        // out.
        set => _ini.Write("RIG", "KIND", value);
    }

    /// <summary>Maps older kinds (OMNIRIG1/OMNIRIG2) to OMNIRIG:1/OMNIRIG:2; empty means AUTO.</summary>
    public static string NormalizeRigKind(string kind) => kind.Trim().ToUpperInvariant() switch
    {
        "OMNIRIG1" => "OMNIRIG:1",
        "OMNIRIG2" => "OMNIRIG:2",
        "" => "AUTO",
        var other => other,
    };

    /// <summary>The rig's host: the local machine or another one on the network (127.0.0.1 / 192.168.1.50 or anything else).</summary>
    public string RigHost
    {
        get => _ini.Read("RIG", "HOST", "127.0.0.1");
        set => _ini.Write("RIG", "HOST", value.Trim());
    }

    public int RigPort
    {
        get => _ini.ReadInt("RIG", "PORT", 4532);
        set => _ini.Write("RIG", "PORT", value);
    }

    /// <summary>Double clicking a spot on the map tunes it.</summary>
    public bool TuneOnDoubleClick
    {
        get => _ini.ReadBool("RIG", "TUNE_DOUBLECLICK", true);
        set => _ini.Write("RIG", "TUNE_DOUBLECLICK", value);
    }

    public bool WsjtxEnabled
    {
        get => _ini.ReadBool("WSJTX", "ENABLED", true);
        set => _ini.Write("WSJTX", "ENABLED", value);
    }

    /// <summary>WSJTX or MSHV or JTDX or AUTO.</summary>
    public string WsjtxMode
    {
        // Upper-cased only on read, so a stored "wsjtx" still compares equal to WSJTX; the setter
        // writes the value unchanged.
        get => _ini.Read("WSJTX", "MODE", "AUTO").ToUpperInvariant();
        set => _ini.Write("WSJTX", "MODE", value);
    }

    /// <summary>AUTO (port from the UDP_hub) or PORT (the port typed in the settings).</summary>
    public static string NormalizeWsjtxModeCode(string code) => code.Trim().ToUpperInvariant() == "AUTO" ? "AUTO" : "PORT";

    public int WsjtxPort
    {
        get => _ini.ReadInt("WSJTX", "PORT", 2237);
        set => _ini.Write("WSJTX", "PORT", value);
    }

    /// <summary>Multicast group (such as 224.0.0.1) as WSJT-X uses, empty = unicast UDP.</summary>
    public string WsjtxMulticast
    {
        get => _ini.Read("WSJTX", "MULTICAST", "");
        set => _ini.Write("WSJTX", "MULTICAST", value.Trim());
    }

    /// <summary>UDP forwarding — for instance to <b>GridTracker</b> (host:port), empty = off.</summary>
    public string WsjtxForward
    {
        get => _ini.Read("WSJTX", "FORWARD", "");
        set => _ini.Write("WSJTX", "FORWARD", value.Trim());
    }

    /// <summary>Accept packets only from the same machine.</summary>
    public bool WsjtxLoopbackOnly
    {
        get => _ini.ReadBool("WSJTX", "LOOPBACK_ONLY", true);
        set => _ini.Write("WSJTX", "LOOPBACK_ONLY", value);
    }

    /// <summary>Highlight WSJT-X spots.</summary>
    public bool WsjtxHighlight
    {
        get => _ini.ReadBool("WSJTX", "HIGHLIGHT", false);
        set => _ini.Write("WSJTX", "HIGHLIGHT", value);
    }

    public bool TelnetEnabled
    {
        get => _ini.ReadBool("CLUSTER", "TELNET", true);
        set => _ini.Write("CLUSTER", "TELNET", value);
    }

    public bool DxSummitEnabled
    {
        get => _ini.ReadBool("CLUSTER", "DXSUMMIT", true);
        set => _ini.Write("CLUSTER", "DXSUMMIT", value);
    }

    /// <summary>How old the spots on the map may be: minutes (5–120).</summary>
    public int SpotMaxAgeMin
    {
        // Out-of-range values in the file are clamped rather than rejected: 2 reads back as 5, 500
        // as 120. The setter does not clamp, so the file can keep a value other than the one in
        // use.
        get => System.Math.Clamp(_ini.ReadInt("CLUSTER", "MAX_AGE_MIN", 30), 5, 120);
        set => _ini.Write("CLUSTER", "MAX_AGE_MIN", value);
    }

    /// <summary>SSID used when logging in to the clusters.</summary>
    public string ClusterSsid
    {
        get => _ini.Read("CLUSTER", "SSID", "-7");
        set => _ini.Write("CLUSTER", "SSID", value.Trim());
    }

    /// <summary>The list of cluster nodes.</summary>
    public List<DxClusterNode> ClusterNodes
    {
        // Each get loads a fresh list from the ini, so changing the returned list does nothing
        // until it is assigned back through the setter.
        get => DxClusterNode.Load(_ini, "CLUSTER_NODES");
        set => DxClusterNode.Save(_ini, "CLUSTER_NODES", value);
    }

    public bool PotaEnabled
    {
        get => _ini.ReadBool("SPOTS", "POTA", true);
        set => _ini.Write("SPOTS", "POTA", value);
    }

    public bool SotaEnabled
    {
        get => _ini.ReadBool("SPOTS", "SOTA", true);
        set => _ini.Write("SPOTS", "SOTA", value);
    }

    public bool WwffEnabled
    {
        get => _ini.ReadBool("SPOTS", "WWFF", true);
        set => _ini.Write("SPOTS", "WWFF", value);
    }

    public bool LlotaEnabled
    {
        get => _ini.ReadBool("SPOTS", "LLOTA", true);
        set => _ini.Write("SPOTS", "LLOTA", value);
    }

    public bool PskEnabled
    {
        get => _ini.ReadBool("PSK", "ENABLED", true);
        set => _ini.Write("PSK", "ENABLED", value);
    }

    /// <summary>The PSK Reporter MQTT broker; the ini can point it at another one (e.g. a local mosquitto).</summary>
    public string PskHost => _ini.Read("PSK", "HOST", HamClock.Core.Psk.PskReporterService.Host);
    public int PskPort => _ini.ReadInt("PSK", "PORT", HamClock.Core.Psk.PskReporterService.Port);

    /// <summary>Map display settings.</summary>
    public MapViewKind MapView
    {
        // Parsing ignores case; an unknown or misspelled view falls back to Flat instead of
        // throwing.
        get => System.Enum.TryParse(_ini.Read("MAP", "VIEW", "Flat"), true, out MapViewKind v) ? v : MapViewKind.Flat;
        set => _ini.Write("MAP", "VIEW", value.ToString());
    }

    public string MapStyle
    {
        get => _ini.Read("MAP", "STYLE", "Classic");
        set => _ini.Write("MAP", "STYLE", value);
    }

    public bool MapGrid { get => _ini.ReadBool("MAP", "GRID", true); set => _ini.Write("MAP", "GRID", value); }

    public bool MapNight { get => _ini.ReadBool("MAP", "NIGHT", true); set => _ini.Write("MAP", "NIGHT", value); }

    public bool MapPaths { get => _ini.ReadBool("MAP", "PATHS", true); set => _ini.Write("MAP", "PATHS", value); }

    public bool MapLabels { get => _ini.ReadBool("MAP", "LABELS", true); set => _ini.Write("MAP", "LABELS", value); }

    public bool MapSatellites { get => _ini.ReadBool("MAP", "SATELLITES", true); set => _ini.Write("MAP", "SATELLITES", value); }

    public bool MapMoon { get => _ini.ReadBool("MAP", "MOON", true); set => _ini.Write("MAP", "MOON", value); }

    public bool MapCountries { get => _ini.ReadBool("MAP", "COUNTRIES", true); set => _ini.Write("MAP", "COUNTRIES", value); }

    public bool GlobeRotate { get => _ini.ReadBool("MAP", "GLOBE_ROTATE", false); set => _ini.Write("MAP", "GLOBE_ROTATE", value); }

    /// <summary>Spot sources on the map.</summary>
    public bool LayerDx { get => _ini.ReadBool("MAP", "LAYER_DX", true); set => _ini.Write("MAP", "LAYER_DX", value); }

    public bool LayerActivations { get => _ini.ReadBool("MAP", "LAYER_ACT", true); set => _ini.Write("MAP", "LAYER_ACT", value); }

    public bool LayerWsjtx { get => _ini.ReadBool("MAP", "LAYER_WSJTX", true); set => _ini.Write("MAP", "LAYER_WSJTX", value); }

    public bool LayerPsk { get => _ini.ReadBool("MAP", "LAYER_PSK", true); set => _ini.Write("MAP", "LAYER_PSK", value); }

    public bool LayerQso { get => _ini.ReadBool("MAP", "LAYER_QSO", true); set => _ini.Write("MAP", "LAYER_QSO", value); }

    /// <summary>
    /// Only modes 0 to 3 are used; anything else in the file is clamped to the nearest end.
    /// </summary>
    public int QsoMapMode { get => System.Math.Clamp(_ini.ReadInt("MAP", "QSO_MODE", 0), 0, 3); set => _ini.Write("MAP", "QSO_MODE", value); }

    public bool LayerDxpeditions { get => _ini.ReadBool("MAP", "LAYER_DXPED", true); set => _ini.Write("MAP", "LAYER_DXPED", value); }

    /// <summary>Band filter: empty = all.</summary>
    public string BandFilter { get => _ini.Read("MAP", "BANDS", ""); set => _ini.Write("MAP", "BANDS", value); }

    /// <summary>Settings of the VOACAP panel (power in watts).</summary>
    public double VoacapPowerW { get => _ini.ReadDouble("VOACAP", "POWER_W", 100); set => _ini.Write("VOACAP", "POWER_W", value); }

    public int VoacapMode { get => _ini.ReadInt("VOACAP", "MODE", 0); set => _ini.Write("VOACAP", "MODE", value); }

    public int VoacapAntenna { get => _ini.ReadInt("VOACAP", "ANTENNA", 1); set => _ini.Write("VOACAP", "ANTENNA", value); }

    public int VoacapNoise { get => _ini.ReadInt("VOACAP", "NOISE", 2); set => _ini.Write("VOACAP", "NOISE", value); }

    /// <summary>Satellites on the map: the tracked ones and the layer filter (0–4).</summary>
    public string SatTracked { get => _ini.Read("SAT", "TRACKED", ""); set => _ini.Write("SAT", "TRACKED", value); }

    /// <summary>
    /// Clamped to 0 to 4, with 2 as the default when the key is missing.
    /// </summary>
    public int SatMapFilter { get => System.Math.Clamp(_ini.ReadInt("SAT", "MAP_FILTER", 2), 0, 4); set => _ini.Write("SAT", "MAP_FILTER", value); }

    /// <summary>SDO image channel.</summary>
    public string SdoImage { get => _ini.Read("SOLAR", "SDO", "0193"); set => _ini.Write("SOLAR", "SDO", value); }

    public double WindowWidth { get => _ini.ReadDouble("WINDOW", "WIDTH", 1600); set => _ini.Write("WINDOW", "WIDTH", value); }

    public double WindowHeight { get => _ini.ReadDouble("WINDOW", "HEIGHT", 940); set => _ini.Write("WINDOW", "HEIGHT", value); }

    public bool WindowMaximized { get => _ini.ReadBool("WINDOW", "MAXIMIZED", false); set => _ini.Write("WINDOW", "MAXIMIZED", value); }

    /// <summary>
    /// int.MinValue is the "never saved" marker, so no real screen coordinate can be mistaken for
    /// it.
    /// </summary>
    public int WindowX { get => _ini.ReadInt("WINDOW", "X", int.MinValue); set => _ini.Write("WINDOW", "X", value); }

    public int WindowY { get => _ini.ReadInt("WINDOW", "Y", int.MinValue); set => _ini.Write("WINDOW", "Y", value); }

    /// <summary>HamClock connects to Rig and Log as a TCP client (port 52250).</summary>
    public bool DalvoBexTcp
    {
        get => _ini.ReadBool("DALVOBEX", "CONNECT", true);
        set => _ini.Write("DALVOBEX", "CONNECT", value);
    }

    /// <summary>With Rig and Log on another machine the connection goes to <see cref="DalvoBexTcpHost"/> instead of 127.0.0.1.</summary>
    public bool DalvoBexTcpNetwork
    {
        get => _ini.ReadBool("DALVOBEX", "NETWORK", false);
        set => _ini.Write("DALVOBEX", "NETWORK", value);
    }

    public string DalvoBexTcpHost
    {
        get => _ini.Read("DALVOBEX", "HOST", "");
        set => _ini.Write("DALVOBEX", "HOST", value.Trim());
    }

    public int DalvoBexTcpPort
    {
        // Clamped to a valid TCP port range, so 0 or 70000 in the file becomes 1 or 65535.
        get => System.Math.Clamp(_ini.ReadInt("DALVOBEX", "PORT", 52250), 1, 65535);
        set => _ini.Write("DALVOBEX", "PORT", value);
    }

    /// <summary>Where the application connects to: the local machine or the configured network Rig and Log host.</summary>
    public string DalvoBexTcpTarget => DalvoBexTcpNetwork ? DalvoBexTcpHost : "127.0.0.1";

    /// <summary>The key issued by Rig and Log for this application.</summary>
    public string DalvoBexTcpKey
    {
        get => _ini.Read("DALVOBEX", "KEY", "");
        set => _ini.Write("DALVOBEX", "KEY", value.Trim());
    }

    /// <summary>The version and the unique identifier of this application for which the key is granted.</summary>
    public string DalvoBexTcpKeyFor
    {
        get => _ini.Read("DALVOBEX", "KEY_FOR", "");
        set => _ini.Write("DALVOBEX", "KEY_FOR", value.Trim());
    }

    /// <summary>The identifier of this application sent to Rig and Log (stable, generated once and stored).</summary>
    public string ClientId
    {
        // A missing or unparsable id is replaced by a new GUID and written back at once, so later
        // reads return the same value. Valid ids are returned in "D" form whatever form the file
        // uses.
        get
        {
            string id = _ini.Read("DALVOBEX", "CLIENT_ID", "");
            if (System.Guid.TryParse(id, out var guid)) return guid.ToString("D");
            id = System.Guid.NewGuid().ToString("D");
            _ini.Write("DALVOBEX", "CLIENT_ID", id);
            return id;
        }
    }

    /// <summary>HamClock (if started by Rig and Log) closes when you close Rig and Log.</summary>
    public bool CloseWithDalvoBex
    {
        get => _ini.ReadBool("DALVOBEX", "CLOSE_WITH", true);
        set => _ini.Write("DALVOBEX", "CLOSE_WITH", value);
    }

    /// <summary>The layout of the window: AUTO (by the shape), LANDSCAPE or PORTRAIT.</summary>
    public string LayoutOrientation
    {
        // Any value other than LANDSCAPE or PORTRAIT, including an empty one, reads as AUTO; case
        // and spaces in the file are ignored.
        get => NormalizeOrientation(_ini.Read("LAYOUT", "ORIENTATION", "AUTO"));
        set => _ini.Write("LAYOUT", "ORIENTATION", value);
    }

    /// <summary>LANDSCAPE, PORTRAIT, or AUTO for anything else.</summary>
    public static string NormalizeOrientation(string code) => code.Trim().ToUpperInvariant() switch
    {
        "LANDSCAPE" => "LANDSCAPE",
        "PORTRAIT" => "PORTRAIT",
        _ => "AUTO",
    };

    /// <summary>
    /// Nothing reaches the disk until this is called; every setter only changes the in-memory ini.
    /// </summary>
    public void Save() => _ini.Save(false);
}
