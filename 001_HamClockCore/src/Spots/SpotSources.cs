namespace HamClock.Core.Spots;

/// <summary>Źródła spotów, które program zna.</summary>
public static class SpotSources
{
	/// <summary>
	/// The order sets both the priority in FromName and the order in which Describe lists names.
	/// Telnet is included here but has no URL.
	/// </summary>
	public static readonly SpotSourceKind[] All =
	[
		SpotSourceKind.Pota,
		SpotSourceKind.Sota,
		SpotSourceKind.Wwff,
		SpotSourceKind.Llota,
		SpotSourceKind.DxSummit,
		SpotSourceKind.DxHeat,
		SpotSourceKind.Telnet
	];

	/// <summary>Źródła pobierane przez HTTP.</summary>
	public static readonly SpotSourceKind[] Http =
	[
		SpotSourceKind.Pota,
		SpotSourceKind.Sota,
		SpotSourceKind.Wwff,
		SpotSourceKind.Llota,
		SpotSourceKind.DxSummit,
		SpotSourceKind.DxHeat
	];

	/// <summary>Nazwa źródła.</summary>
	public static string Name(SpotSourceKind kind) => kind switch
	{
		SpotSourceKind.Pota => SpotPrograms.Pota,
		SpotSourceKind.Sota => SpotPrograms.Sota,
		SpotSourceKind.Wwff => SpotPrograms.Wwff,
		SpotSourceKind.Llota => SpotPrograms.Llota,
		SpotSourceKind.DxSummit => "DXSummit",
		SpotSourceKind.DxHeat => "DXHeat",
		SpotSourceKind.Telnet => "Telnet",
		_ => ""
	};

	/// <summary>Nazwa do wyświetlenia — DX Summit ze spacją, reszta jak <see cref="Name"/>.</summary>
	public static string Label(SpotSourceKind kind) => kind switch
	{
		SpotSourceKind.DxSummit => "DX Summit",
		_ => Name(kind)
	};

	/// <summary>Źródło po nazwie (część przed dwukropkiem). <c>None</c>, gdy nieznane.</summary>
	public static SpotSourceKind FromName(string? name)
	{
		if (string.IsNullOrWhiteSpace(name)) return SpotSourceKind.None;
		var text = name.Trim();
		var colon = text.IndexOf(':');
		// A colon at index 0 is left as it is, so ":POTA" does not match and gives None.
		if (colon > 0) text = text[..colon];

		foreach (var kind in All)
			if (string.Equals(Name(kind), text, StringComparison.OrdinalIgnoreCase)) return kind;
		return SpotSourceKind.None;
	}

	/// <summary>Opis zestawu źródeł: «SOTA + WWFF».</summary>
	public static string Describe(SpotSourceKind kinds) =>
		string.Join(" + ", All.Where(k => (kinds & k) != 0).Select(Label));

	/// <summary>Czy źródło to DX-cluster (DX Summit, DXHeat, Telnet).</summary>
	public static bool IsDxCluster(SpotSourceKind kind) =>
		kind is SpotSourceKind.DxSummit or SpotSourceKind.DxHeat or SpotSourceKind.Telnet;

	/// <summary>Program danego źródła — dla DX-cluster jest nim DX.</summary>
	public static string ProgramOf(SpotSourceKind kind) => kind switch
	{
		SpotSourceKind.Pota => SpotPrograms.Pota,
		SpotSourceKind.Sota => SpotPrograms.Sota,
		SpotSourceKind.Wwff => SpotPrograms.Wwff,
		SpotSourceKind.Llota => SpotPrograms.Llota,
		_ => SpotPrograms.Dx
	};
}
