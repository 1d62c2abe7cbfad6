using System;
using System.Collections.Generic;
using System.Linq;

namespace HamClock.Core.Spots;

/// <summary>
/// Collapses near-duplicate spots into one, carrying the union of every program that reported it.
/// </summary>
public static class SpotMerger
{
	/// <summary>How far apart in time two reports of the same activation may be.</summary>
	public static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(10);
	/// <summary>How far apart in frequency two reports of the same activation may be.</summary>
	public const long DefaultToleranceHz = 1_000;

	/// <summary>Merges with the default window and tolerance.</summary>
	public static List<Spot> Merge(IEnumerable<Spot> spots) => Merge(spots, DefaultWindow, DefaultToleranceHz);

	/// <summary>
	/// Groups spots by activator whose frequencies agree to toleranceHz, whose timestamps sit within window and whose
	/// references, when both name one, are the same. Each group collapses into its newest member, filled in from the
	/// older members where they carry more information, and carries every source kind.
	/// </summary>
	public static List<Spot> Merge(IEnumerable<Spot> spots, TimeSpan window, long toleranceHz)
	{
		// Newest member first, so each group is built on the most recent report.
		List<Spot> input = spots.OrderByDescending(s => s.TimeUtc).ToList();
		// Each entry is one merged activation; the index lists in byActivator point into this
		// list, so entries are replaced in place and never removed or reordered.
		List<Spot> merged = new(input.Count);
		// Keyed by upper-cased call so "n0call" and "N0CALL" are compared against each other; only
		// spots sharing a call are ever candidates.
		Dictionary<string, List<int>> byActivator = new(StringComparer.Ordinal);

		foreach (Spot s in input)
		{
			// Unlike Spot.Key, this ignores program, so a DX report and a park report of the same
			// call can land in one group.
			string key = s.Activator.ToUpperInvariant();
			if (!byActivator.TryGetValue(key, out List<int>? indices))
			{
				indices = new List<int>(2);
				byActivator[key] = indices;
			}

			int match = -1;
			// Only the first matching group takes the spot, so a report that fits two groups joins
			// the one created earliest, which is the newer one.
			foreach (int i in indices)
			{
				// Because input is sorted newest first, candidate is never older than s and the
				// time difference below is never negative; a window of ten minutes allows 14:00
				// and 13:50 but not 13:49.
				Spot candidate = merged[i];
				// Same activation only if it's close in frequency, close in time, and - when both name one - the same reference.
				if (Math.Abs(candidate.FrequencyHz - s.FrequencyHz) <= toleranceHz
				    && candidate.TimeUtc - s.TimeUtc <= window
				    && (candidate.Reference.Length == 0 || s.Reference.Length == 0
				        || string.Equals(candidate.Reference, s.Reference, StringComparison.OrdinalIgnoreCase)))
				{
					match = i;
					break;
				}
			}

			// Combine receives the stored spot as newer, which holds because of the descending
			// sort.
			if (match >= 0)
			{
				merged[match] = Combine(merged[match], s);
			}
			else
			{
				// The index is taken before the Add, so it equals the position the new spot
				// occupies.
				indices.Add(merged.Count);
				// A spot that arrives without a kind is classified by its source name on the way in.
				merged.Add(s.SourceKinds != 0 ? s : s with { SourceKinds = SpotSources.FromName(s.Source) });
			}
		}

		return merged;
	}

	/// <summary>
	/// Folds an older member into the newer one it duplicates, keeping whichever reports each field with more information.
	/// </summary>
	private static Spot Combine(Spot newer, Spot older)
	{
		// Mode and SourceKinds are still settled below for both branches.
		Spot spot = newer;

		// A DX spot of a station that another program reports takes that program, its reference and its position.
		if (spot.IsDx && !older.IsDx)
		{
			// Altitude and points are overwritten even with null, since they belong to the other
			// program's reference rather than to the DX report.
			spot = spot with
			{
				Program = older.Program,
				Reference = older.Reference,
				ReferenceName = older.ReferenceName,
				Latitude = older.Latitude ?? spot.Latitude,
				Longitude = older.Longitude ?? spot.Longitude,
				Grid = older.Grid ?? spot.Grid,
				AltitudeM = older.AltitudeM,
				Points = older.Points,
			};
		}
		else
		{
			// Fill in a missing reference name where the older member names the same reference.
			if (spot.ReferenceName.Length == 0 && older.ReferenceName.Length > 0
			    && string.Equals(spot.Reference, older.Reference, StringComparison.OrdinalIgnoreCase))
			{
				// Comparison is case-insensitive, matching how Merge compares references.
				spot = spot with { ReferenceName = older.ReferenceName };
			}

			// Take the older member's position when the newer has neither coordinates nor a grid.
			if (spot.Latitude == null && spot.Grid == null && (older.Latitude != null || older.Grid != null))
			{
				// Latitude, longitude and grid are copied together so a position is never stitched
				// from two reports.
				spot = spot with { Latitude = older.Latitude, Longitude = older.Longitude, Grid = older.Grid };
			}

			if (spot.AltitudeM == null && older.AltitudeM != null)
			{
				// Points travel with altitude because both describe the same reference.
				spot = spot with { AltitudeM = older.AltitudeM, Points = older.Points };
			}
		}

		// Take the older member's mode when the newer one's is unclassifiable.
		if (SpotModes.Classify(spot.Mode) == SpotModeClass.Unknown && older.Mode.Length > 0)
		{
			spot = spot with { Mode = older.Mode };
		}

		// Every kind that reported the activation stays with it.
		SpotSourceKind kinds = Kinds(newer) | Kinds(older);
		// Kinds is applied to both sides because a spot that arrived as a group's first member was
		// already classified but a folded-in older one may still carry zero.
		return spot.SourceKinds != kinds ? spot with { SourceKinds = kinds } : spot;
	}

	/// <summary>The spot's own kinds, or the kind named by its source when it carries none.</summary>
	private static SpotSourceKind Kinds(Spot s) => s.SourceKinds != 0 ? s.SourceKinds : SpotSources.FromName(s.Source);
}
