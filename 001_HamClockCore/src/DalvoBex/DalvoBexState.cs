using System.Globalization;

namespace HamClock.Core.DalvoBex;

/// <summary>
/// The State feed's per-second return: the radio. <c>RigNo</c> is which radio of this station
/// the data came from.
/// </summary>
public sealed record DalvoBexRadio(string Provider, int RigNo, long FrequencyHz, string Band, string Mode,
    int? PowerW, bool? Tx, long? RxHz)
{
    /// <summary>True when there is a radio reporting an actual frequency.</summary>
    public bool HasRadio => Provider != "NONE" && FrequencyHz > 0;

    // provider;rig;hz;bandName;modeName;pwr;tx[;rxHz]
    public static DalvoBexRadio? Parse(string arg)
    {
        // Fewer than 5 fields means no band and mode, so the whole message is rejected.
        var f = arg.Split(';');
        if (f.Length < 5) return null;
        var provider = f[0].Trim().ToUpperInvariant();
        // An empty provider is treated like "NONE", so HasRadio is false.
        if (provider.Length == 0) provider = "NONE";
        // Missing or unparsable rig number and frequency fall back to 0, which also makes HasRadio
        // false.
        return new DalvoBexRadio(provider, Int(f, 1) ?? 0, Long(f, 2) ?? 0, f[3].Trim(), f[4].Trim().ToUpperInvariant(),
            Int(f, 5),
            f.Length > 6 && f[6].Trim() is { Length: > 0 } tx ? tx == "1" || tx.Equals("true", StringComparison.OrdinalIgnoreCase) : null,
            Long(f, 7) is > 0 and { } rx ? rx : null);
    }

    private static int? Int(string[] f, int i) => i < f.Length && int.TryParse(f[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    private static long? Long(string[] f, int i) => i < f.Length && long.TryParse(f[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
}

/// <summary>An OmniRig radio: its number, rig type and serial port settings.</summary>
public sealed record OmniRigInfo(int Rig, string RigType, int ComPort, int Baud);

/// <summary>A remote radio: its number, whether it is enabled, its text, and the host and port to connect to.</summary>
public sealed record StarterRigInfo(int Rig, bool Enabled, string Text, string Host, int Port);
