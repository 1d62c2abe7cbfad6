namespace HamClock.Core.Satellites;

public sealed class Satellite
{
	internal Satellite(Tle tle)
	{
		Tle = tle;
		Model = new Sgp4(tle);
		// Computed once from the TLE name. It is internally settable, so it can be overridden
		// later, for example from LotwName.
		DisplayName = ShortName(tle.Name);
	}

	public Tle Tle { get; }

	public Sgp4 Model { get; }

	public string Name => Tle.Name;

	public int Norad => Tle.Norad;

	public string DisplayName { get; internal set; }

	public string LotwName { get; internal set; } = "";

	public IReadOnlyList<Transponder> Transponders { get; internal set; } = [];

	public override string ToString() => DisplayName;

	/// <summary>«ISS» dla każdej nazwy zaczynającej się od ISS; inaczej tekst w nawiasach okrągłych, jeśli jest, albo cała nazwa.</summary>
	public static string ShortName(string name)
	{
		var open = name.IndexOf('(');
		var close = name.IndexOf(')');
		// The ISS check runs before the parenthesis check, so a name like "ISS (ZARYA)" yields
		// "ISS".
		if (name.StartsWith("ISS", StringComparison.OrdinalIgnoreCase)) return "ISS";
		// Empty parentheses "()" or a ')' before '(' fall back to the whole name.
		return open >= 0 && close > open + 1 ? name[(open + 1)..close] : name;
	}
}
