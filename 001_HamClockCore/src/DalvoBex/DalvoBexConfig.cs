using HamClock.Core.Infrastructure;
using System.Globalization;
using System.IO;

namespace HamClock.Core.DalvoBex;

/// <summary>
/// The station defaults, rig control and propagation overrides the backend serves to the client.
/// </summary>
public sealed record DalvoBexConfig {
	// ---------------------------------------------------------- paths / identity

	/// <summary>The shared data directory; <see cref="SatDir"/> hangs off it.</summary>
	public required string ShareDir { get; init; }

	/// <summary>The settings file.</summary>
	public required string IniPath { get; init; }

	/// <summary>The QSO logbook file.</summary>
	public required string LogbookPath { get; init; }

	/// <summary>The install root.</summary>
	public string? AppDir { get; init; }

	public DateTime? SavedUtc { get; init; }

	// ---------------------------------------------------------- station defaults

	public string Profile { get; init; } = "";

	public string Callsign { get; init; } = "";

	public string Grid { get; init; } = "";

	public string Language { get; init; } = "";

	public string LogBookName { get; init; } = "";

	public bool IsContestMode { get; init; }

	// ---------------------------------------------------------- live UDP QSO hub

	/// <summary>Whether QSOs are forwarded to the UDP hub.</summary>
	public bool UdpHubEnabled { get; init; }

	/// <summary>The destination for that feed.</summary>
	public UdpHubConfig Hub { get; init; }

	// ---------------------------------------------------------- rig control

	/// <summary>
	/// The resolved rig source token: <c>OMNIRIG:1/2</c>, <c>HAMLIB</c> or <c>STARTER:n</c>.
	/// Empty = nothing configured.
	/// </summary>
	public string RigSource { get; init; } = "";

	/// <summary>
	/// The rig source the user picked; it may be set while <see cref="RigSource"/> is empty when nothing resolved.
	/// </summary>
	public string RigSourceSet { get; init; } = "";

	/// <summary>The catalog entry name behind <see cref="RigSource"/>, shown in <see cref="ControllerName"/>.</summary>
	public string RigName { get; init; } = "";

	/// <summary>Host of the resolved rig endpoint; empty falls back to loopback.</summary>
	public string RigHost { get; init; } = "";

	/// <summary>Port of the resolved rig endpoint (<c>0</c> = none).</summary>
	public int RigPort { get; init; }

	public string HamlibHost { get; init; } = "127.0.0.1";

	/// <summary>The rigctld port used for <c>HAMLIB</c> when no resolved port exists.</summary>
	public int HamlibPort { get; init; } = 4532;

	/// <summary>The configured STARTER endpoints.</summary>
	public IReadOnlyList<StarterRigInfo> Starters { get; init; } = [];

	/// <summary>The proxy's well-known loopback port for STARTER n (4533‑4536).</summary>
	public static int StarterRigPort(int n) => 4532 + Math.Clamp(n, 1, 4);

	/// <summary>A rig source was picked but none resolved.</summary>
	public bool RigDisabled => RigSource.Length == 0 && RigSourceSet.Length > 0;

	/// <summary>
	/// The endpoint behind STARTER n: the resolved rig endpoint when <c>STARTER:n</c> is the active source
	/// with a port, else the matching <see cref="Starters"/> entry, else loopback on <see cref="StarterRigPort"/>.
	/// </summary>
	/// <param name="n">1‑4.</param>
	/// <returns>(Host, Port).</returns>
	public (string Host, int Port) StarterEndpoint(int n) {
		// The resolved endpoint overrides the Starters list only for the active STARTER number and
		// only when it carries a port.
		if (RigSource.Equals("STARTER:" + n.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) && RigPort > 0)
			return (RigHost.Length > 0 ? RigHost : "127.0.0.1", RigPort);
		// With duplicate entries for one rig number, the first one wins.
		StarterRigInfo? s = Starters.FirstOrDefault(x => x.Rig == n);
		if (s is null || s.Port <= 0)
			return ("127.0.0.1", StarterRigPort(n));
		return (s.Host.Length > 0 ? s.Host : "127.0.0.1", s.Port);
	}

	/// <summary>The upstream endpoint behind one raw rig source token.</summary>
	public (string Proto, int OmniRigId, string Host, int Port) EndpointOf(string source) {
		// The token is trimmed and upper-cased first, so " starter:2 " and "STARTER:2" resolve
		// alike; the prefix checks below can then compare ordinally.
		string m = source.Trim().ToUpperInvariant();
		if (m.StartsWith("OMNIRIG:", StringComparison.Ordinal))
			return ("OMNIRIG", m.EndsWith('2') ? 2 : 1, "", 0);
		// A STARTER token whose suffix is not a number falls through to NONE; a numeric one out of
		// range is clamped, so "STARTER:7" uses STARTER 4.
		if (m.StartsWith("STARTER:", StringComparison.Ordinal)
			&& int.TryParse(m.AsSpan(8), out int n)) {
			(string sHost, int sPort) = StarterEndpoint(Math.Clamp(n, 1, 4));
			return ("RIGCTLD", 0, sHost, sPort);
		}
		if (m == "HAMLIB") {
			// The resolved endpoint wins only while HAMLIB is the active source and has a port;
			// asking for HAMLIB otherwise gives the configured rigctld host and port.
			if (!RigSource.Equals("HAMLIB", StringComparison.OrdinalIgnoreCase) || RigPort <= 0)
				return ("RIGCTLD", 0, HamlibHost, HamlibPort);
			return ("RIGCTLD", 0, RigHost.Length > 0 ? RigHost : "127.0.0.1", RigPort);
		}
		// Empty or unrecognised tokens yield NONE with no host and port.
		return ("NONE", 0, "", 0);
	}

	/// <summary>
	/// The feed behind the configured rig source — <c>HOST:PORT</c> for <c>RIGCTLD</c>, the OmniRig id for
	/// <c>OMNIRIG</c>, <c>NONE</c> for nothing configured / an unknown token.
	/// </summary>
	public (string Proto, int OmniRigId, string Host, int Port) RigEndpoint => EndpointOf(RigSource);

	/// <summary>
	/// The configured control surface's display name — prefixed with <see cref="RigName"/> when one is set
	/// and a source is configured.
	/// </summary>
	public string ControllerName {
		get {
			// RigEndpoint is worked out again on each read, so the name always follows the current
			// source.
			var (proto, id, host, port) = RigEndpoint;
			var surface = proto switch {
				"OMNIRIG" => $"OmniRig Rig{id}",
				"RIGCTLD" => $"rigctld {host}:{port}",
				_ => Lang.getText("DalvoBex", "ControllerNone", "none")
			};
			// The rig name is left out for NONE, so a stale name never decorates the "none" text.
			return proto != "NONE" && RigName.Length > 0 ? $"{RigName} ({surface})" : surface;
		}
	}

	public int SatNorad { get; init; }

	public DateTime? SatTleSavedUtc { get; init; }

	/// <summary>Derived from <see cref="ShareDir"/>.</summary>
	public string SatDir => Path.Combine(ShareDir, "SAT");

	// ---------------------------------------------------------- VOACAP overrides

	/// <summary>Antenna override; null = none.</summary>
	public int? VoacapAntenna { get; init; }

	/// <summary>Antenna gain override in dBi; null = none.</summary>
	public double? VoacapAntennaGainDbi { get; init; }

	/// <summary>Noise override; null = none.</summary>
	public double? VoacapNoise { get; init; }

	/// <summary>Per-mode SNR overrides; null = none.</summary>
	public double? VoacapSnrPhone { get; init; }
	public double? VoacapSnrCw { get; init; }
	public double? VoacapSnrDigi { get; init; }
}
