namespace HamClock.Core.Propagation;

/// <summary>Pure geo-isoline for one MUF grid value (MHz): lines of [lon, lat] points in
/// [-180,180]x[-90,90].</summary>
public sealed record MufContour(double Value, int Level, string Color,
                                IReadOnlyList<(double Lon, double Lat)[]> Lines);

/// <summary>Points of one ionosonde with valid MUF(D). Lat/Lon in degrees.
/// Age: &gt; 1 h stations are NOT shown on the map.</summary>
public sealed record Ionosonde(string Code, string Name, double Lat, double Lon,
                               DateTime TimeUtc, double? MufD, double? FoF2,
                               double? MD, double? HmF2, double Confidence, string Source)
{
    /// <summary>Plotted on the map: MUF(D) valid, age ≤ 1 h and confidence ≥ 25 (or negative).</summary>
    public bool IsOnMap(DateTime mapTimeUtc)
        => MufD != null && TimeUtc >= mapTimeUtc - MufMap.MaxStationAge
           && (Confidence >= MufMap.MinConfidence || Confidence < 0);
}

/// <summary>Worldwide MUF map data: MUF and foF2 isolines + ionosonde points.</summary>
public sealed class MufMap
{
    /// <summary>
    /// Inclusive, so a confidence of exactly 25 passes. IsOnMap also admits any negative value.
    /// </summary>
    public const double MinConfidence = 25;

    /// <summary>
    /// Only a lower bound, so stations timed after the map time are also kept.
    /// </summary>
    public static readonly TimeSpan MaxStationAge = TimeSpan.FromHours(1);

    public DateTime? MapTimeUtc { get; init; }      // map time (UTC)
    public double? Essn { get; init; }              // effective sunspot number (ESSN)
    public double? Esfi { get; init; }              // effective solar flux (ESFI)
    /// <summary>
    /// Defaults to empty rather than null. An empty list makes MaxMufLevel 0.
    /// </summary>
    public IReadOnlyList<MufContour> MufContours { get; init; } = Array.Empty<MufContour>();
    public IReadOnlyList<MufContour> FoF2Contours { get; init; } = Array.Empty<MufContour>();
    public IReadOnlyList<Ionosonde> Stations { get; init; } = Array.Empty<Ionosonde>();

    /// <summary>Stations shown on the map at the map time (or fetch time if none).</summary>
    private IReadOnlyList<Ionosonde>? _mapStations;
    /// <summary>
    /// Filtered once on first read and then cached. The age check uses the map time, not the
    /// current time.
    /// </summary>
    public IReadOnlyList<Ionosonde> MapStations
        => _mapStations ??= Stations.Where(s => s.IsOnMap(MapTimeUtc ?? FetchedUtc)).ToList();

    /// <summary>UTC of the fetch.</summary>
    public DateTime FetchedUtc { get; init; }

    /// <summary>Highest MUF isoline value, or 0 if none.</summary>
    public double MaxMufLevel
        => MufContours.Count > 0 ? MufContours.Max(c => c.Value) : 0;
}
