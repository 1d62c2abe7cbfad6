using System;

namespace HamClock.Core.Spots;

/// <summary>
/// A single observation merged from one or more spot sources
/// </summary>
/// <param name="Program">The producing program's display name, e.g. "DX".</param>
/// <param name="Activator">The spotted station, "N0CALL/P".</param>
/// <param name="FrequencyHz">Carrier frequency.</param>
/// <param name="Mode">Raw mode token as the source reports it ("CW", "SSB", "FT8", or "").</param>
/// <param name="Reference">The reference the activator is operating (park, summit...) in its program's notation, or "" when the source has none.</param>
/// <param name="ReferenceName">The reference's human name, or "".</param>
/// <param name="TimeUtc">When the spot was reported.</param>
/// <param name="Spotter">Who reported it, or "" when the source doesn't say.</param>
/// <param name="Comments">Free text, or "".</param>
/// <param name="Latitude">WGS84 degrees, positive north, or null when unknown.</param>
/// <param name="Longitude">WGS84 degrees, positive east, or null when unknown.</param>
/// <param name="Grid">Maidenhead grid square, or null when unknown.</param>
public sealed record Spot(
	string Program,
	string Activator,
	long FrequencyHz,
	string Mode,
	string Reference,
	string ReferenceName,
	DateTime TimeUtc,
	string Spotter,
	string Comments,
	double? Latitude,
	double? Longitude,
	string Grid)
{
    /// <summary>
    /// Measured against the current clock, so it grows between reads; it goes negative when a
    /// source stamps a spot later than the local clock.
    /// </summary>
    public TimeSpan Age => DateTime.UtcNow - TimeUtc;

    /// <summary>Whether the source marked the station as having gone off the air.</summary>
    public bool IsQrt { get; init; }

    /// <summary>Meters above sea level, where the source provides it; null elsewhere.</summary>
    public int? AltitudeM { get; init; }

    /// <summary>Activation points, where the source provides them; null elsewhere.</summary>
    public int? Points { get; init; }

    /// <summary>Human-readable name of the source that delivered the spot; "" until a provider sets it.</summary>
    public string Source { get; init; } = "";

    /// <summary>Every source kind the merger has seen this spot from; zero on a spot built outside SpotMerger.</summary>
    public SpotSourceKind SourceKinds { get; init; }

    /// <summary>Whether the spot comes from the DX program.</summary>
    public bool IsDx => Program == "DX";
    /// <summary>The mode's classification.</summary>
    public SpotModeClass ModeClass => SpotModes.Classify(Mode);

    /// <summary>Sort/group key: program|call|reference, or program|call|5 kHz frequency step when there is no reference.</summary>
    public string Key => Reference.Length > 0
	    ? string.Concat(Program, "|", Activator.ToUpperInvariant(), "|", Reference.ToUpperInvariant())
	    : string.Concat(Program, "|", Activator.ToUpperInvariant(), "|", (FrequencyHz / 5_000).ToString(System.Globalization.CultureInfo.InvariantCulture));
}
