/*
 * Declares the enums shared across the core, grouped by feature namespace, plus the IRigLink
 * contract for radio connections. Every member has an explicit numeric value, so the numbers stay
 * fixed if members are reordered. SpotSourceKind and WsjtxReplyModifiers are flag sets meant to be
 * combined.
 */
namespace HamClock.Core.Geo
{
    /// <summary>
    /// Numbering starts at 1, so default(HamZoneKind), which is 0, is not a named member.
    /// MapLayerKind follows the same pattern.
    /// </summary>
    public enum HamZoneKind
    {
        Cq = 1,
        Itu = 2,
    }

    public enum MapLayerKind
    {
        Land = 1,
        Lakes = 2,
        Borders = 3,
        Regions = 4,
        Rivers = 5,
    }

    public enum MapProjectionKind
    {
        Equirectangular = 0,
        Miller = 1,
    }
}

namespace HamClock.Core.Propagation
{
    /// <summary>
    /// Unknown is the default, and the remaining values rise with quality, so Good &gt; Poor holds
    /// numerically.
    /// </summary>
    public enum BandQuality
    {
        Unknown = 0,
        Poor = 1,
        Fair = 2,
        Good = 3,
    }

    public enum VoacapBackend
    {
        Auto = 0,
        Managed = 1,
        VoacapRl = 2,
    }

    public enum VoacapEngineState
    {
        Unknown = 0,
        Ready = 1,
        Unavailable = 2,
        Disabled = 3,
    }
}

namespace HamClock.Core.Psk
{
    public enum PskDirection
    {
        HeardMe = 0,
        IHeard = 1,
    }
}

namespace HamClock.Core.Rig
{
    /// <summary>
    /// Because it is IAsyncDisposable, a link is released with await using or DisposeAsync. Changed
    /// passes the link itself, so one handler can serve several links. TuneAsync reports success as
    /// a bool instead of throwing.
    /// </summary>
    public interface IRigLink : System.IAsyncDisposable
    {
        string Name { get; }
        bool IsConnected { get; }
        string StatusText { get; }
        RigState State { get; }

        event System.Action<IRigLink> Changed;

        System.Threading.Tasks.Task StartAsync();
        System.Threading.Tasks.Task StopAsync();
        System.Threading.Tasks.Task<bool> TuneAsync(long frequencyHz, RigMode mode, bool data);
    }

    public enum RigMode
    {
        Unknown = 0,
        LSB = 1,
        USB = 2,
        AM = 3,
        CW = 4,
        CWR = 5,
        RTTY = 6,
        RTTYR = 7,
        FM = 8,
        DV = 9,
    }
}

namespace HamClock.Core.DalvoBex
{
    public enum WorkedStatus
    {
        Unknown = 0,
        NewDxcc = 1,
        NewBand = 2,
        NewMode = 3,
        WorkedCall = 4,
        Worked = 5,
    }
}

namespace HamClock.Core.Satellites
{
    public enum OrbitClass
    {
        LeoLow = 0,
        LeoMid = 1,
        LeoHigh = 2,
        Geo = 3,
        Heo = 4,
    }

    public enum SatIconKind
    {
        Cube = 0,
        Station = 1,
        Geo = 2,
        Heo = 3,
    }
}

namespace HamClock.Core.Spots
{
    public enum DxClusterState
    {
        Stopped = 0,
        Connecting = 1,
        Connected = 2,
        Waiting = 3,
        Error = 4,
    }

    public enum SpotModeClass
    {
        Unknown = 0,
        Cw = 1,
        Phone = 2,
        Data = 3,
        Fm = 4,
    }

    /// <summary>
    /// Powers of two let sources be combined and tested bitwise; for example, Pota | Sota is 3, and
    /// None (0) means no source is selected.
    /// </summary>
    [System.Flags]
    public enum SpotSourceKind
    {
        None = 0,
        Pota = 1,
        Sota = 2,
        Wwff = 4,
        Llota = 8,
        DxSummit = 16,
        DxHeat = 32,
        Telnet = 64,
    }
}

namespace HamClock.Core.WsjtX
{
    /// <summary>
    /// Backed by uint, so a 32-bit type number casts straight to a member. The values 0–15 follow
    /// WSJT-X's UDP message type numbering and must not be renumbered.
    /// </summary>
    public enum WsjtxMessageType : uint
    {
        Heartbeat = 0,
        Status = 1,
        Decode = 2,
        Clear = 3,
        Reply = 4,
        QsoLogged = 5,
        Close = 6,
        Replay = 7,
        HaltTx = 8,
        FreeText = 9,
        WsprDecode = 10,
        Location = 11,
        LoggedAdif = 12,
        HighlightCallsign = 13,
        SwitchConfiguration = 14,
        Configure = 15,
    }

    /// <summary>
    /// Byte-backed flags with no member for bit 1. Combinations add up, so Shift | Ctrl is 6.
    /// </summary>
    [System.Flags]
    public enum WsjtxReplyModifiers : byte
    {
        None = 0,
        Shift = 2,
        Ctrl = 4,
        Alt = 8,
    }

    public enum WsjtxTextKind
    {
        Other = 0,
        Cq = 1,
        Grid = 2,
        Report = 3,
        Roger = 4,
    }
}
