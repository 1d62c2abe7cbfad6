using System.Collections.Generic;

namespace HamClock.Core.Spots;

/// <summary>
/// Outcome of one source's fetch attempt
/// </summary>
/// <param name="Source">The source asked.</param>
/// <param name="Spots">What came back.</param>
/// <param name="Error">Why the fetch failed, or null.</param>
public sealed record SpotFetchResult(
    SpotSourceKind Source,
    IReadOnlyList<Spot> Spots,
    string? Error)
{
	/// <summary>The source's name.</summary>
	public string Program => SpotSources.Name(Source);
}
