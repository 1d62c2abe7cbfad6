namespace HamClock.Core.Propagation;

/// dr2w.de global propagation maps: images per zone/band/UTC hour.
public static class Dr2wMaps
{
    /// <summary>
    /// Images are served from the img subdomain; this is the human-facing page.
    /// </summary>
    public const string PageUrl = "https://propagation.dr2w.de/";

    /// Image URL for a zone ("europe" … "australia") and band ("80M" … "10M") at a UTC hour.
    public static string ImageUrl(string area, string band, int hourUtc) =>
        $"https://img.propagation.dr2w.de/{area}/{band}/dr2w_{band}_{((hourUtc % 24) + 24) % 24:00}.png";

    /// Band name ("80M" … "10M") for a TX frequency in Hz, or null if dr2w.de has no map for it (60 m is absent there).
    public static string? BandOf(long hz)
    {
        // BandIndexOf still matches 60 m, so the Bands lookup below is what rejects it.
        var i = VoacapPrediction.BandIndexOf(hz);
        if (i < 0) return null;
        // Produces names like "20M", which must match the Bands entries exactly.
        var name = VoacapPrediction.BandNames[i] + "M";
        return Array.IndexOf(Bands, name) >= 0 ? name : null;
    }

    /// Map zones as (id, display name).
    public static readonly (string Id, string Name)[] Areas =
    [("europe", "Europe"), ("africa", "Africa"), ("n-america", "North America"), ("s-america", "South America"), ("asia", "Asia"), ("australia", "Australia")];

    /// Bands with a map (no 60 m).
    public static readonly string[] Bands = ["80M", "40M", "30M", "20M", "17M", "15M", "12M", "10M"];
}
