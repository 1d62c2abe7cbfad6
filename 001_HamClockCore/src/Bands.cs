using HamClock.Core.Logbook;

namespace HamClock.Core;

/// <summary>
/// Amateur bands by name: the name for a frequency (the ADIF band table in <see cref="Adif.BandFor"/>),
/// the colour each band is drawn in, and the bands the spot filter offers as chips.
/// </summary>
public static class Bands
{
    /// <summary>One band: its ADIF name and its colour as "#RRGGBB".</summary>
    public sealed record Band(string Name, string Color);

    /// <summary>Colour for a frequency outside every band.</summary>
    public const string OtherColor = "#C9D3DE";

    private static readonly Band[] All =
    [
        new("160m", "#7F5A3C"), new("80m", "#E05A5A"), new("60m", "#E0845A"), new("40m", "#F0A830"),
        new("30m", "#E8D44D"), new("20m", "#7CD65A"), new("17m", "#3CC8A0"), new("15m", "#3CB4E6"),
        new("12m", "#5A82F0"), new("10m", "#9A6CF0"), new("6m", "#D25AD2"), new("4m", "#F05AA0"),
        new("2m", "#FF8AB4"), new("70cm", "#B4B4FF"), new("23cm", "#A0E0E0"),
    ];

    /// <summary>Bands offered as filter chips, in frequency order.</summary>
    public static IReadOnlyList<string> FilterNames { get; } =
        ["160m", "80m", "60m", "40m", "30m", "20m", "17m", "15m", "12m", "10m", "6m", "2m"];

    /// <summary>ADIF band name for a frequency in Hz, "" outside every band.</summary>
    public static string NameOf(long hz) => Adif.BandFor(hz);

    /// <summary>The band of that name (case ignored), or null.</summary>
    public static Band? Get(string? name) =>
        Array.Find(All, b => b.Name.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Colour of the band holding the frequency, or <see cref="OtherColor"/>.</summary>
    public static string ColorOf(long hz) => Get(NameOf(hz))?.Color ?? OtherColor;
}
