/*
 * Program names stamped on parsed spots; the four activation programs each have their own, and
 * cluster sources share DX.
 */
namespace HamClock.Core.Spots;

/// <summary>Nazwy programów spotowania.</summary>
public static class SpotPrograms
{
	public const string Pota = "POTA";

	public const string Sota = "SOTA";

	public const string Wwff = "WWFF";

	public const string Llota = "LLOTA";

	/// <summary>
	/// SpotSources.ProgramOf returns this for every source other than POTA, SOTA, WWFF and LLOTA.
	/// </summary>
	public const string Dx = "DX";

	/// <summary>Wszystkie programy, w kolejności prezentacji.</summary>
	public static readonly string[] All = ["POTA", "SOTA", "WWFF", "LLOTA", "DX"];
}
