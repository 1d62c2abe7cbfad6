using System.Collections.Generic;
using Avalonia.Media;
using HamClock.Core;

namespace HamClock.App.Controls;

/// <summary>
/// Fixed map colours that survive every theme: the cluster dot colours by spot source,
/// the alert roles (New DXCC / Band / Mode), the live-object roles (Satellite / Moon)
/// and the amateur-band colours.
/// </summary>
public static class WorldMapColors
{
    /// <summary>
    /// The cluster dot colours by spot source client, following docs/ham-map.html
    /// CLUSTER_COLORS: POTA #38e07b, SOTA #ff9f2e, WWFF #ffd54f, DX #b388ff.
    /// </summary>
    public static readonly Color Pota = Color.Parse("#38E07B");
    /// <summary>
    /// Each colour is parsed once at type initialisation and then reused by every draw.
    /// </summary>
    public static readonly Color Sota = Color.Parse("#FF9F2E");
    public static readonly Color Wwff = Color.Parse("#FFD54F");
    public static readonly Color Dx = Color.Parse("#B388FF");
    /// <summary>
    /// Llota and Other are not in the ham-map.html list quoted above. They cover the extra LLOTA
    /// source and any unrecognised client.
    /// </summary>
    public static readonly Color Llota = Color.Parse("#2EC4FF");
    /// <summary>
    /// ForProgram falls back to this colour for null, empty or unknown client names.
    /// </summary>
    public static readonly Color Other = Color.Parse("#C9D3DE");

    /// <summary>Alert roles (New DXCC / Band / Mode) and live-object roles (Satellite / Moon).</summary>
    public static readonly Color NewDxcc = Color.Parse("#FF3B5C");
    /// <summary>
    /// NewBand uses the same hex as Sota, so an alert marker and a SOTA dot cannot be told apart by
    /// colour alone.
    /// </summary>
    public static readonly Color NewBand = Color.Parse("#FF9F2E");
    public static readonly Color NewMode = Color.Parse("#FFD84D");
    /// <summary>
    /// These are fixed colours that do not change with the theme, so alerts and live objects look
    /// the same on every map style.
    /// </summary>
    public static readonly Color Satellite = Color.Parse("#7CF8FF");
    public static readonly Color Moon = Color.Parse("#D9E2EC");

    /// <summary>The cluster dot colour for a spot source client name.</summary>
    public static Color ForProgram(string? program) => program?.Trim().ToUpperInvariant() switch
    {
        "POTA" => Pota,
        "SOTA" => Sota,
        "WWFF" => Wwff,
        "DX" or "DXC" or "CLUSTER" => Dx,
        "LLOTA" => Llota,
        _ => Other
    };

    /// <summary>
    /// Caches parsed colours keyed by the hex string from Bands.ColorOf, so each band's colour is
    /// parsed once rather than once per spot redraw. The cache grows by one entry per distinct hex
    /// string and is never cleared.
    /// </summary>
    private static readonly Dictionary<string, Color> BandCache = [];

    /// <summary>The amateur-band colour (ADIF band name in Bands.Band), Hz from a spot feed.</summary>
    public static Color ForFrequency(long hz) // reuses Core.Bands, the single source of band math
    {
        // Band math stays in Core.Bands. This method only turns the hex string it returns into an
        // Avalonia Color.
        string hex = Bands.ColorOf(hz);
        // The cache is a plain Dictionary shared by every caller, so the lookup and the insert run
        // under one lock. Without it, two threads drawing at once could corrupt the dictionary.
        // Only the parse and the dictionary access sit inside the lock; the band lookup runs
        // before it.
        lock (BandCache)
        {
            // On a miss the colour is parsed and stored in one step, so a later call with the same
            // hex returns the stored value. An unparsable hex from Bands.ColorOf makes Color.Parse
            // throw here, and nothing is cached for it.
            if (!BandCache.TryGetValue(hex, out Color c))
                c = BandCache[hex] = Color.Parse(hex);
            // The returned Color is a struct copy, so callers cannot change the cached entry.
            return c;
        }
    }
}

/// <summary>
/// The colour theme of the world map: space, ocean, land, graticule and the great-circle
/// path. The map views compose it from the same palette, so switching theme restyles the
/// whole map at once.
///
/// Radio keeps the current instrument look (navy ocean, deep blue land, amber rim, cyan
/// path, yellow dot). Classic copies docs/ham-map.html (midnight-blue space, deep-teal
/// ocean, bright-teal land, near-white path through a dark-red halo, yellow origin dot).
/// </summary>
public sealed class WorldMapStyle
{
    /// <summary>
    /// Every colour is required, so a new preset will not compile until it sets the full palette.
    /// Only the alphas, night strength, stars, light flag and label colours have defaults.
    /// </summary>
    public required string Name { get; init; }
    public required Color Space { get; init; }
    public required Color SpaceTop { get; init; }
    public required Color OceanTop { get; init; }
    public required Color OceanBottom { get; init; }
    public required Color Land { get; init; }
    public required Color Lake { get; init; }
    public required Color Coast { get; init; }
    public required Color Border { get; init; }
    public required Color Grid { get; init; }
    public required Color Rim { get; init; }
    public required Color PathCore { get; init; }
    public required Color PathGlow { get; init; }
    public required Color LongPath { get; init; }
    public required Color Home { get; init; }
    public required Color Target { get; init; }

    /// <summary>
    /// These defaults apply to every preset that does not set its own value. Radio keeps all of
    /// them. A new theme inherits them unless it overrides each one.
    /// </summary>
    public double CoastAlpha { get; init; } = 0.85;
    public double BorderAlpha { get; init; } = 0.45;
    public double GridAlpha { get; init; } = 0.13;
    public double GridLabelAlpha { get; init; } = 0.28;
    /// <summary>
    /// The strongest opacity of the night veil, from 0 to 1. Dark themes use 0.5 to 0.6 and light
    /// themes 0.38 to 0.43, so the veil never hides a pale map.
    /// </summary>
    public double NightMax { get; init; } = 0.6;
    /// <summary>
    /// Light and Street set this to false, so the starfield is drawn only behind the other themes.
    /// </summary>
    public bool Stars { get; init; } = true;

    /// <summary>
    /// Country name labels: a per-theme colour and alpha over a contrasting halo.
    /// </summary>
    public Color CountryLabel { get; init; } = Color.Parse("#C7D3DE");
    /// <summary>
    /// Label and halo alphas are separate so that each theme can keep its labels legible against
    /// its own land colour.
    /// </summary>
    public double CountryLabelAlpha { get; init; } = 0.62;
    public Color CountryHalo { get; init; } = Color.Parse("#05090E");
    public double CountryHaloAlpha { get; init; } = 0.7;

    // ---- Presets ----------------------------------------------------------------------------

    public static WorldMapStyle Get(WorldMapStyleKind kind) => kind switch
    {
        WorldMapStyleKind.Classic => Classic,
        WorldMapStyleKind.Topo => Topo,
        WorldMapStyleKind.Light => Light,
        WorldMapStyleKind.Street => Street,
        WorldMapStyleKind.Winter => Winter,
        WorldMapStyleKind.Summer => Summer,
        _ => Radio,
    };

    /// <summary>True for a light theme.</summary>
    public bool IsLight { get; init; }

    /// <summary>The instrument look of HamClock: cool blues, amber rim, cyan path, yellow dot.</summary>
    public static readonly WorldMapStyle Radio = new()
    {
        Name = "Radio",
        // Deeper ocean, darker blue-grey land, flatter space, softened rim.
        Space = Color.Parse("#04070B"),
        SpaceTop = Color.Parse("#0A1220"),
        OceanTop = Color.Parse("#0B1B29"),
        OceanBottom = Color.Parse("#081420"),
        Land = Color.Parse("#1B3040"),
        Lake = Color.Parse("#0A1926"),
        Coast = Color.Parse("#4A7A93"),
        Border = Color.Parse("#6F95AA"),
        Grid = Color.Parse("#9FB7CC"),
        Rim = Color.Parse("#2EC4FF"),
        PathCore = Color.Parse("#BDEFFF"),
        PathGlow = Color.Parse("#2EC4FF"),
        LongPath = Color.Parse("#FFB000"),
        Home = Color.Parse("#FFB000"),
        Target = Color.Parse("#2EC4FF"),
        // Blacker sleep than Classic: the night veil is stronger on a darker world.
        NightMax = 0.6,
    };

    /// <summary>HamClock classic screen (midnight space, deep-teal ocean, bright-teal land; docs/ham-map.html createDarkMaterial).</summary>
    public static readonly WorldMapStyle Classic = new()
    {
        Name = "Classic",
        Space = Color.Parse("#030820"),
        SpaceTop = Color.Parse("#0A1640"),
        OceanTop = Color.Parse("#0E3157"),
        OceanBottom = Color.Parse("#0A2644"),
        Land = Color.Parse("#1D6485"),
        Lake = Color.Parse("#0F3157"),
        Coast = Color.Parse("#62A9C6"),
        CoastAlpha = 0.9,
        Border = Color.Parse("#8CC4DA"),
        BorderAlpha = 0.55,
        Grid = Color.Parse("#FFFFFF"),
        GridAlpha = 0.12,
        Rim = Color.Parse("#6FB6DA"),
        PathCore = Color.Parse("#FFF6DC"),
        PathGlow = Color.Parse("#FFA51F"),
        LongPath = Color.Parse("#FFF6DC"),
        Home = Color.Parse("#3FE6FF"),
        Target = Color.Parse("#FFA51F"),
        NightMax = 0.5,
        CountryLabel = Color.Parse("#EAF6FF"),
        CountryLabelAlpha = 0.7,
        CountryHalo = Color.Parse("#082040"),
        CountryHaloAlpha = 0.75,
    };

    /// <summary>Realistic terrain: cream land, soft blue ocean, brown graticule.</summary>
    public static readonly WorldMapStyle Topo = new()
    {
        Name = "Topo",
        Space = Color.Parse("#0B1020"),
        SpaceTop = Color.Parse("#16213A"),
        OceanTop = Color.Parse("#A7CBE3"),
        OceanBottom = Color.Parse("#92BBD8"),
        Land = Color.Parse("#D3E2B6"),
        Lake = Color.Parse("#9CC3DE"),
        Coast = Color.Parse("#6F8F6B"),
        CoastAlpha = 1,
        Border = Color.Parse("#7A6650"),
        BorderAlpha = 0.7,
        Grid = Color.Parse("#101820"),
        GridAlpha = 0.16,
        GridLabelAlpha = 0.42,
        Rim = Color.Parse("#BFD9EC"),
        PathCore = Color.Parse("#C4003F"),
        PathGlow = Color.Parse("#FF2D6F"),
        LongPath = Color.Parse("#7A2E9E"),
        Home = Color.Parse("#0057D9"),
        Target = Color.Parse("#FF2D6F"),
        NightMax = 0.42,
        IsLight = true,
        CountryLabel = Color.Parse("#3B2F24"),
        CountryLabelAlpha = 0.8,
        CountryHalo = Color.Parse("#F4F7EC"),
        CountryHaloAlpha = 0.75,
    };

    /// <summary>Clean light hybrid: pale neutral land, blue water, graphite borders.</summary>
    public static readonly WorldMapStyle Light = new()
    {
        Name = "Light",
        Space = Color.Parse("#EEF1F5"),
        SpaceTop = Color.Parse("#DCE3EB"),
        OceanTop = Color.Parse("#D7E7F2"),
        OceanBottom = Color.Parse("#CDE0EE"),
        Land = Color.Parse("#F8F6F0"),
        Lake = Color.Parse("#CDE0EE"),
        Coast = Color.Parse("#8FA6B7"),
        CoastAlpha = 1,
        Border = Color.Parse("#8E8496"),
        BorderAlpha = 0.75,
        Grid = Color.Parse("#101820"),
        GridAlpha = 0.14,
        GridLabelAlpha = 0.42,
        Rim = Color.Parse("#9FB4C4"),
        PathCore = Color.Parse("#B8005F"),
        PathGlow = Color.Parse("#E5007D"),
        LongPath = Color.Parse("#7A2E9E"),
        Home = Color.Parse("#0077E6"),
        Target = Color.Parse("#E5007D"),
        NightMax = 0.38,
        Stars = false,
        IsLight = true,
        CountryLabel = Color.Parse("#2B2F36"),
        CountryLabelAlpha = 0.8,
        CountryHalo = Color.Parse("#FFFFFF"),
        CountryHaloAlpha = 0.78,
    };

    /// <summary>Streets flavour: grey neutral land, blue water, purple borders.</summary>
    public static readonly WorldMapStyle Street = new()
    {
        Name = "Street",
        Space = Color.Parse("#E6E6E6"),
        SpaceTop = Color.Parse("#D5D8DC"),
        OceanTop = Color.Parse("#B6DAE5"),
        OceanBottom = Color.Parse("#AAD3DF"),
        Land = Color.Parse("#F2EFE9"),
        Lake = Color.Parse("#AAD3DF"),
        Coast = Color.Parse("#86AEBE"),
        CoastAlpha = 1,
        Border = Color.Parse("#B07FB0"),
        BorderAlpha = 0.8,
        Grid = Color.Parse("#101820"),
        GridAlpha = 0.14,
        GridLabelAlpha = 0.42,
        Rim = Color.Parse("#8FA9B5"),
        PathCore = Color.Parse("#4320C9"),
        PathGlow = Color.Parse("#6A3DFF"),
        LongPath = Color.Parse("#00897B"),
        Home = Color.Parse("#00897B"),
        Target = Color.Parse("#6A3DFF"),
        NightMax = 0.38,
        Stars = false,
        IsLight = true,
        CountryLabel = Color.Parse("#4A3A55"),
        CountryLabelAlpha = 0.85,
        CountryHalo = Color.Parse("#FFFFFF"),
        CountryHaloAlpha = 0.78,
    };

    /// <summary>Cold Arctic projection: icy land, deep waters, blue-purple borders and path.</summary>
    public static readonly WorldMapStyle Winter = new()
    {
        Name = "Winter",
        Space = Color.Parse("#0A1428"),
        SpaceTop = Color.Parse("#15243F"),
        OceanTop = Color.Parse("#476E97"),
        OceanBottom = Color.Parse("#3F648C"),
        Land = Color.Parse("#EEF4F8"),
        Lake = Color.Parse("#5C82A8"),
        Coast = Color.Parse("#A9BFD1"),
        CoastAlpha = 1,
        Border = Color.Parse("#7F93A8"),
        BorderAlpha = 0.8,
        Grid = Color.Parse("#1E2A38"),
        GridAlpha = 0.2,
        GridLabelAlpha = 0.5,
        Rim = Color.Parse("#9CC0E0"),
        PathCore = Color.Parse("#D9002B"),
        PathGlow = Color.Parse("#FF3D5A"),
        LongPath = Color.Parse("#7A2E9E"),
        Home = Color.Parse("#0B63CE"),
        Target = Color.Parse("#FF3D5A"),
        NightMax = 0.43,
        IsLight = true,
        CountryLabel = Color.Parse("#1E2A38"),
        CountryLabelAlpha = 0.85,
        CountryHalo = Color.Parse("#FFFFFF"),
        CountryHaloAlpha = 0.6,
    };

    /// <summary>Vivid physical-relief summer: lime land, bright turquoise water, citrus path.</summary>
    public static readonly WorldMapStyle Summer = new()
    {
        Name = "Summer",
        Space = Color.Parse("#06202B"),
        SpaceTop = Color.Parse("#0D3242"),
        OceanTop = Color.Parse("#3691B6"),
        OceanBottom = Color.Parse("#2E86AB"),
        Land = Color.Parse("#86BC63"),
        Lake = Color.Parse("#2E86AB"),
        Coast = Color.Parse("#4F8A3A"),
        CoastAlpha = 1,
        Border = Color.Parse("#2F5F27"),
        BorderAlpha = 0.8,
        Grid = Color.Parse("#10220C"),
        GridAlpha = 0.18,
        GridLabelAlpha = 0.5,
        Rim = Color.Parse("#8FD0E8"),
        PathCore = Color.Parse("#FFFFFF"),
        PathGlow = Color.Parse("#FF2FB0"),
        LongPath = Color.Parse("#FFE93B"),
        Home = Color.Parse("#FFE93B"),
        Target = Color.Parse("#FF2FB0"),
        NightMax = 0.43,
        CountryLabel = Color.Parse("#10220C"),
        CountryLabelAlpha = 0.85,
        CountryHalo = Color.Parse("#FFFFFF"),
        CountryHaloAlpha = 0.5,
    };
}
