using System.Globalization;
using System.Text.Json;
using HamClock.Core.Geo;
using HamClock.Core.Infrastructure;
using HamClock.Core.Propagation;

namespace HamClock.Core.Spots;

/// <summary>
/// Fetches activity reports from several HTTP sources in parallel and turns them into Spot lists
/// sorted newest first. The HttpClient is static and shared by all instances, and LastError
/// reflects only the most recent batch call.
/// </summary>
public sealed class SpotService
{
	public const string PotaUrl = "https://api.pota.app/spot/activator";

	public const string SotaUrl = "https://api-db2.sota.org.uk/api/spots/-2/all/all";

	public const string WwffUrl = "https://spots.wwff.co/static/spots.json";

	public const string LlotaUrl = "https://llota.app/api/spots";

	public const string DxSummitUrl = "http://www.dxsummit.fi/api/v1/spots?limit_time=false";

	/// <summary>
	/// DXHeat zwraca tablicę obiektów JSON. Parametry poniżej to po prostu «wszystko»:
	/// pasma HF + VHF/UHF/SHF, wszystkie kontynenty, wszystkie tryby.
	/// </summary>
	public const string DxHeatUrl =
		"https://dxheat.com/source/spots/?a=100"
		+ "&b=SHF&b=UHF&b=VHF&b=4&b=6&b=10&b=12&b=15&b=17&b=20&b=30&b=40&b=60&b=80&b=160&b=LF"
		+ "&cdx=EU&cdx=NA&cdx=SA&cdx=AS&cdx=AF&cdx=OC&cdx=AN"
		+ "&cde=EU&cde=NA&cde=SA&cde=AS&cde=AF&cde=OC&cde=AN"
		+ "&m=CW&m=PHONE&m=DIGI"
		+ "&valid=1&spam=1";

	public static readonly string[] Programs = ["POTA", "SOTA", "WWFF"];

	private static readonly HttpClient Http = CreateClient();

	/// <summary>
	/// Volatile because FetchManyAsync and FetchAsync(string) can finish on pool threads while the
	/// UI reads LastError.
	/// </summary>
	private volatile string? _lastError;

	public string? LastError => _lastError;

	private static HttpClient CreateClient()
	{
		// PooledConnectionLifetime makes pooled connections get replaced every five minutes, so a
		// long-running static client still picks up DNS changes.
		var client = new HttpClient(NetPolicy.Gate(new SocketsHttpHandler
		{
			AutomaticDecompression = System.Net.DecompressionMethods.All,
			PooledConnectionLifetime = TimeSpan.FromMinutes(5)
		}))
		{
			// This timeout surfaces as a TaskCanceledException without the caller's token being
			// cancelled, so FetchAsync reports it as a source error instead of rethrowing.
			Timeout = TimeSpan.FromSeconds(15)
		};
		client.DefaultRequestHeaders.UserAgent.ParseAdd(PropagationNet.UserAgent);
		client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
		return client;
	}

	/// <summary>Adres odpytywanego źródła HTTP. <c>null</c> dla źródeł bez adresu (Telnet).</summary>
	public static string? UrlOf(SpotSourceKind source) => source switch
	{
		SpotSourceKind.Pota => PotaUrl,
		SpotSourceKind.Sota => SotaUrl,
		SpotSourceKind.Wwff => WwffUrl,
		SpotSourceKind.Llota => LlotaUrl,
		SpotSourceKind.DxSummit => DxSummitUrl,
		SpotSourceKind.DxHeat => DxHeatUrl,
		_ => null
	};

	/// <summary>
	/// Jedno źródło i jego wyniki. Gdy <c>Error</c> nie jest <c>null</c>, <c>Spots</c> jest
	/// pustą listą.
	/// </summary>
	public async Task<SpotFetchResult> FetchAsync(SpotSourceKind source, CancellationToken ct)
	{
		// A failure in one source never throws. The caller gets an empty list plus a reason, so
		// one dead service does not drop the others in Task.WhenAll.
		try
		{
			var spots = await FetchCoreAsync(source, ct).ConfigureAwait(false);
			return new SpotFetchResult(source, spots, null);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// Only a real cancellation by the caller propagates. A timeout is also an
			// OperationCanceledException but fails this filter and is logged as an error.
			throw;
		}
		catch (Exception ex)
		{
			// Powód zostawiamy w dzienniku.
			var reason = Describe(ex);
			Log.Add($"Spoty - błąd pobierania {SpotSources.Name(source)}: {reason}");
			return new SpotFetchResult(source, Array.Empty<Spot>(), reason);
		}
	}

	/// <summary>
	/// Pobiera listę źródeł <b>równolegle</b> i zwraca jedną porcję na źródło. Źródła bez
	/// adresu HTTP są pomijane.
	/// </summary>
	public async Task<IReadOnlyList<SpotFetchResult>> FetchManyAsync(IEnumerable<SpotSourceKind> sources, CancellationToken ct)
	{
		// Distinct stops a duplicated source from being fetched twice, and the UrlOf filter drops
		// Telnet and None. An empty input gives an empty result and clears LastError.
		var results = await Task.WhenAll(
			sources.Distinct().Where(s => UrlOf(s) is not null).ToArray().Select(s => FetchAsync(s, ct)))
			.ConfigureAwait(false);

		var errors = results.Where(r => r.Error is not null).Select(r => $"{r.Program}: {r.Error}").ToList();
		_lastError = errors.Count > 0 ? string.Join("; ", errors) : null;
		return results;
	}

	/// <summary>Pobiera POTA, SOTA i WWFF równolegle, po jednej porcji na program.</summary>
	public Task<IReadOnlyList<SpotFetchResult>> FetchEachAsync(CancellationToken ct)
		=> FetchManyAsync(new[] { SpotSourceKind.Pota, SpotSourceKind.Sota, SpotSourceKind.Wwff }, ct);

	/// <summary><b>Tylko</b> jeden program po nazwie, nie wszystkie. <see cref="LastError"/> odzwierciedla wyłącznie to jedno źródło.</summary>
	public async Task<IReadOnlyList<Spot>> FetchAsync(string program, CancellationToken ct)
	{
		// "POTA:xyz" resolves to POTA because FromName keeps only the part before the colon.
		var source = SpotSources.FromName(program);
		if (UrlOf(source) is null) throw new ArgumentException("Nieznany program: " + program, nameof(program));

		var single = await FetchAsync(source, ct).ConfigureAwait(false);
		_lastError = single.Error is null ? null : $"{single.Program}: {single.Error}";
		return single.Spots;
	}

	/// <summary>Wszystkie trzy programy, posortowane od najświeższego.</summary>
	public async Task<IReadOnlyList<Spot>> FetchAllAsync(CancellationToken ct)
		=> (await FetchEachAsync(ct).ConfigureAwait(false))
			.SelectMany(r => r.Spots)
			.OrderByDescending(s => s.TimeUtc)
			.ToList();

	/// <summary>
	/// TaskCanceledException must come first, so a timeout reads as a timeout rather than as the
	/// message of some inner exception.
	/// </summary>
	private static string Describe(Exception ex) => ex switch
	{
		TaskCanceledException => "przekroczony czas oczekiwania",
		HttpRequestException h when h.StatusCode is { } code => $"HTTP {(int)code} {code}",
		HttpRequestException h => (h.InnerException?.Message ?? h.Message),
		JsonException => "niepoprawny JSON (" + ex.Message + ")",
		_ => ex.Message
	};

	private static async Task<IReadOnlyList<Spot>> FetchCoreAsync(SpotSourceKind source, CancellationToken ct)
	{
		var url = UrlOf(source) ?? throw new ArgumentException("Źródło bez HTTP: " + source, nameof(source));

		// ResponseHeadersRead lets the status be checked before the body is read, and the JSON is
		// then parsed straight from the stream without buffering the whole body.
		using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
		resp.EnsureSuccessStatusCode();

		await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
		using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
		// Parse copies everything out of the elements, so disposing doc afterwards is fine.
		return Parse(source, doc.RootElement);
	}

	/// <summary>Nazwa programu. Nieznana nazwa daje <c>SpotSourceKind.None</c> → pusty wynik.</summary>
	public static IReadOnlyList<Spot> Parse(string program, JsonElement root) => Parse(SpotSources.FromName(program), root);

	/// <summary>Zamienia JSON na <see cref="Spot"/>, posortowane od najświeższego.</summary>
	public static IReadOnlyList<Spot> Parse(SpotSourceKind source, JsonElement root)
	{
		var raw = new List<Spot>();
		// A root that is not an array, such as an error object, gives an empty list rather than an
		// exception.
		if (root.ValueKind != JsonValueKind.Array) return raw;

		foreach (var item in root.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.Object) continue;
			var spot = source switch
			{
				SpotSourceKind.Pota => ParsePota(item),
				SpotSourceKind.Sota => ParseSota(item),
				SpotSourceKind.Wwff => ParseWwff(item),
				SpotSourceKind.Llota => ParseLlota(item),
				SpotSourceKind.DxSummit => ParseDxSummit(item),
				SpotSourceKind.DxHeat => ParseDxHeat(item),
				_ => null
			};
			if (spot is not null) raw.Add(spot);
		}

		// Spoty DX-cluster zostają wszystkie; w programach zostaje najnowszy spot na parę znak + referencja.
		if (SpotSources.IsDxCluster(source))
			return raw.OrderByDescending(s => s.TimeUtc).ToList();

		// The key is uppercased, so "k-1234" and "K-1234" from the same activator merge and only
		// the latest report survives. An earlier QRT report is therefore replaced by a newer
		// non-QRT one.
		return raw
			.GroupBy(s => (s.Activator.ToUpperInvariant(), s.Reference.ToUpperInvariant()))
			.Select(g => g.MaxBy(s => s.TimeUtc)!)
			.OrderByDescending(s => s.TimeUtc)
			.ToList();
	}

	/// <summary>
	/// POTA: <c>GET /spot/activator</c> → tablica obiektów z polami <c>activator</c>, <c>frequency</c>
	/// (kHz, ciąg), <c>reference</c>, <c>name</c>, <c>spotTime</c>, <c>mode</c>, <c>latitude</c>,
	/// <c>longitude</c>, <c>grid4</c>/<c>grid6</c>, <c>spotter</c>, <c>comments</c>.
	/// </summary>
	private static Spot? ParsePota(JsonElement e)
	{
		var call = Str(e, "activator");
		var reference = Str(e, "reference");
		// A report without a callsign is dropped. An empty reference is still accepted and groups
		// under the empty key.
		if (call.Length == 0) return null;

		var freqKhz = Num(e, "frequency");
		var lat = Num(e, "latitude");
		var lon = Num(e, "longitude");
		// Preference order is grid6, then grid4, then a grid computed from coordinates. The
		// computed grid is null when coordinates are missing or both are 0.
		var grid = NullIfEmpty(Str(e, "grid6")) ?? NullIfEmpty(Str(e, "grid4")) ?? GridFrom(lat, lon);
		var name = Str(e, "name");
		if (name.Length == 0) name = Str(e, "parkName");
		var comment = Str(e, "comments");
		var hz = KhzToHz(freqKhz);

		return new Spot(
			Program: SpotPrograms.Pota,
			Activator: call.ToUpperInvariant(),
			hz,
			Mode: SpotModes.Normalize(Str(e, "mode"), hz),
			Reference: reference,
			ReferenceName: name,
			TimeUtc: Time(e, "spotTime"),
			Spotter: Str(e, "spotter"),
			Comments: comment,
			lat, lon,
			Grid: grid)
		{ IsQrt = HasQrt(comment), Source = SpotPrograms.Pota, SourceKinds = SpotSourceKind.Pota };
	}

	/// <summary>
	/// SOTA: pole <c>summitCode</c> bywa samym segmentem, więc referencja składana jest z <c>associationCode</c>.
	/// Częstotliwość w MHz. Spoty typu <c>TEST</c> są pomijane, typ <c>QRT</c> oznacza koniec aktywacji.
	/// </summary>
	private static Spot? ParseSota(JsonElement e)
	{
		var call = Str(e, "activatorCallsign");
		if (call.Length == 0) return null;
		var type = Str(e, "type");
		if (type.Equals("TEST", StringComparison.OrdinalIgnoreCase)) return null;

		var freqMhz = Num(e, "frequency");
		// SOTA frequency is in MHz, so 14.062 gives 14,062,000 Hz. Values at or above 100,000, and
		// zero or negative ones, give 0.
		long hz = freqMhz is > 0 and < 100_000 ? (long)Math.Round(freqMhz.Value * 1_000_000d) : 0;
		var lat = Num(e, "latitude");
		var lon = Num(e, "longitude");
		var summitCode = Str(e, "summitCode");
		var assoc = Str(e, "associationCode");
		// For example, assoc "G" and summitCode "LD-001" give "G/LD-001". A code that already
		// contains '/' is left as it is.
		if (assoc.Length > 0 && summitCode.Length > 0 && !summitCode.Contains('/'))
			summitCode = assoc + "/" + summitCode;
		var comment = Str(e, "comments");

		var altM = Num(e, "AltM");
		var points = Num(e, "points");

		return new Spot(
			Program: SpotPrograms.Sota,
			Activator: call.ToUpperInvariant(),
			hz,
			Mode: SpotModes.Normalize(Str(e, "mode"), hz),
			Reference: summitCode,
			ReferenceName: Str(e, "summitName"),
			TimeUtc: Time(e, "timeStamp"),
			Spotter: Str(e, "callsign"),
			Comments: comment,
			lat, lon,
			Grid: GridFrom(lat, lon))
		{
			IsQrt = type.Equals("QRT", StringComparison.OrdinalIgnoreCase) || HasQrt(comment),
			AltitudeM = (altM is > 0 and < 9000) ? (int)Math.Round(altM.Value) : null,
			Points = (points is >= 0 and < 100) ? (int)points.Value : null,
			Source = SpotPrograms.Sota,
			SourceKinds = SpotSourceKind.Sota
		};
	}

	/// <summary>WWFF: czas dostępny jako Unix <c>spot_time</c> i formatowany <c>spot_time_formatted</c> (UTC).</summary>
	private static Spot? ParseWwff(JsonElement e)
	{
		var call = Str(e, "activator");
		if (call.Length == 0) return null;

		var lat = Num(e, "latitude");
		var lon = Num(e, "longitude");
		var epoch = Num(e, "spot_time");
		// Unix seconds win when they are positive. Otherwise the formatted text is used, and if
		// that fails too the time is MinValue, which sorts last.
		var time = (epoch is { } sec && sec > 0)
			? DateTime.UnixEpoch.AddSeconds(sec)
			: Time(e, "spot_time_formatted");
		var comment = Str(e, "remarks");
		var hz = KhzToHz(Num(e, "frequency_khz"));

		return new Spot(
			Program: SpotPrograms.Wwff,
			Activator: call.ToUpperInvariant(),
			hz,
			Mode: SpotModes.Normalize(Str(e, "mode"), hz),
			Reference: Str(e, "reference"),
			ReferenceName: Str(e, "reference_name"),
			TimeUtc: time,
			Spotter: Str(e, "spotter"),
			Comments: comment,
			lat, lon,
			Grid: GridFrom(lat, lon))
		{ IsQrt = HasQrt(comment), Source = SpotPrograms.Wwff, SourceKinds = SpotSourceKind.Wwff };
	}

	/// <summary>
	/// LLOTA: komentarz i spotter pochodzą z ostatniego wpisu <c>history</c>. Pole <c>frequency</c> ma
	/// zmienne jednostki (MHz, kHz albo Hz). Czas z <c>updated_at</c> (albo <c>created_at</c>), chyba że
	/// <c>timestamp</c> ostatniego wpisu historii jest nowszy.
	/// </summary>
	private static Spot? ParseLlota(JsonElement e)
	{
		var call = Str(e, "callsign");
		if (call.Length == 0) return null;

		var hz = AnyUnitToHz(Num(e, "frequency"));
		string comment = "";
		string spotter = "";
		var time = Time(e, "updated_at");
		// An unparsed updated_at yields MinValue, year 1, so the year check treats it as missing.
		if (time.Year < 2000) time = Time(e, "created_at");

		if (e.TryGetProperty("history", out var history) && history.ValueKind == JsonValueKind.Array
			&& history.GetArrayLength() > 0)
		{
			// Only the last history entry is read, on the assumption that it is the newest;
			// entries are not sorted by timestamp.
			var last = history[history.GetArrayLength() - 1];
			if (last.ValueKind == JsonValueKind.Object)
			{
				comment = Str(last, "comment");
				spotter = Str(last, "spotter_callsign");
				var t = Time(last, "timestamp");
				if (t > time) time = t;
			}
		}
		if (spotter.Length == 0) spotter = Str(e, "spotted_by_app");

		return new Spot(
			Program: SpotPrograms.Llota,
			Activator: call.ToUpperInvariant(),
			hz,
			Mode: SpotModes.Normalize(Str(e, "mode"), hz),
			Reference: Str(e, "reference").ToUpperInvariant(),
			ReferenceName: Str(e, "reference_name"),
			TimeUtc: time,
			Spotter: spotter,
			Comments: comment,
			Latitude: null, Longitude: null, Grid: null)
		{ IsQrt = HasQrt(comment), Source = SpotPrograms.Llota, SourceKinds = SpotSourceKind.Llota };
	}

	/// <summary>
	/// DX Summit (<c>/api/v1/spots?limit_time=false</c>): klucze <c>dx_call</c>, <c>frequency</c> (kHz),
	/// <c>info</c> (tekst <c>null</c> traktujemy jak pusty), <c>time</c>, <c>de_call</c>. Bez trybu i lokatora.
	/// </summary>
	private static Spot? ParseDxSummit(JsonElement e)
	{
		var call = Str(e, "dx_call");
		var comment = Str(e, "info");
		// Some entries carry the literal text "null" rather than JSON null, and Str would keep
		// that text.
		if (comment.Equals("null", StringComparison.OrdinalIgnoreCase)) comment = "";
		return DxSpotParser.Make(call, KhzToHz(Num(e, "frequency")), comment, Time(e, "time"),
			Str(e, "de_call"), grid: null, mode: "", "DXSummit", SpotSourceKind.DxSummit);
	}

	/// <summary>
	/// DXHeat: <c>GET /source/spots/?…</c> zwraca tablicę obiektów.
	/// Klucze: <c>DXCall</c>, <c>Date</c>+<c>Time</c> (rok dwu- albo czterocyfrowy, więc parsujemy oba formaty),
	/// <c>Frequency</c> (kHz), <c>DXLocator</c>, <c>Spotter</c>, <c>Mode</c>, <c>Comment</c> (z encjami HTML).
	/// Pomijamy beacony i wpisy z <c>Valid=false</c>.
	/// </summary>
	private static Spot? ParseDxHeat(JsonElement e)
	{
		// Missing Beacon or Valid fields give null, so such entries are kept.
		if (Bool(e, "Beacon") == true || Bool(e, "Valid") == false) return null;
		var date = Str(e, "Date");
		var time = Str(e, "Time");
		// With d/M and H:mm, "5/3/24 7:09" parses as 5 March 2024 at 07:09 UTC. Single-digit parts
		// are accepted, and a spot whose date cannot be read is dropped.
		if (!DateTime.TryParseExact(date + " " + time, new[] { "d/M/yy H:mm", "d/M/yyyy H:mm" },
				CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
			return null;
		// Komentarz przychodzi z encjami HTML (np. '&amp;').
		var commentRaw = Str(e, "Comment");
		// Decoding comes before Trim so that encoded spaces at the ends are trimmed too.
		var comment = System.Net.WebUtility.HtmlDecode(commentRaw).Trim();
		var locator = Str(e, "DXLocator");
		// Pole DXLocator bywa śmieciem; zostawiamy je tylko, gdy jest poprawnym lokatorem Maidenhead.
		if (!Maidenhead.TryToLatLon(locator, out _, out _)) locator = "";
		return DxSpotParser.Make(Str(e, "DXCall"),
			KhzToHz(Num(e, "Frequency")),
			comment,
			DateTime.SpecifyKind(parsed, DateTimeKind.Utc),
			Str(e, "Spotter"), locator, Str(e, "Mode"), "DXHeat", SpotSourceKind.DxHeat);
	}

	/// <summary>
	/// Czy komentarz zawiera <c>QRT</c> jako osobne słowo (bez względu na wielkość liter).
	/// Litera lub cyfra tuż przed albo tuż po nie jest granicą słowa (KB9QRT, QRTABC), a
	/// interpunkcja i odstępy są (<c>qrt?</c>, <c>20m: qrt</c>).
	/// </summary>
	internal static bool HasQrt(string text)
	{
		var index = 0;
		// A match that is not a whole word restarts the search after it. For example, in "KB9QRT
		// qrt" the first hit fails and the second one succeeds.
		while ((index = text.IndexOf("QRT", index, StringComparison.OrdinalIgnoreCase)) >= 0)
		{
			// Unicode letters also count as word characters, so "ÄQRT" is not a match.
			var boundedBefore = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
			var boundedAfter = index + 3 >= text.Length || !char.IsLetterOrDigit(text[index + 3]);
			if (boundedBefore && boundedAfter)
				return true;
			index += 3;
		}
		return false;
	}

	/// <summary>
	/// Strings are trimmed but numbers come back as raw text, so a numeric callsign or reference
	/// still yields a value. Null, objects and arrays give "".
	/// </summary>
	private static string Str(JsonElement e, string name) =>
		e.TryGetProperty(name, out var v) ? v.ValueKind switch
		{
			JsonValueKind.String => v.GetString()?.Trim() ?? "",
			JsonValueKind.Number => v.GetRawText(),
			JsonValueKind.True => "true",
			JsonValueKind.False => "false",
			_ => ""
		} : "";

	/// <summary>Bool z <c>true</c>/<c>false</c>, <c>"true"</c>/<c>"1"</c> lub liczby (niezerowa = prawda). <c>null</c> gdy brak pola lub inny typ.</summary>
	private static bool? Bool(JsonElement e, string name)
	{
		if (!e.TryGetProperty(name, out var v)) return null;
		return v.ValueKind switch
		{
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			JsonValueKind.String => v.GetString() is { } s ? (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1") : null,
			JsonValueKind.Number => v.TryGetInt32(out var n) ? n != 0 : null,
			_ => null,
		};
	}

	private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

	private static double? Num(JsonElement e, string name)
	{
		if (!e.TryGetProperty(name, out var v)) return null;
		double d;
		if (v.ValueKind == JsonValueKind.Number)
		{
			// Numbers too large for double, or NaN and infinity from strings, become null rather
			// than propagating.
			if (!v.TryGetDouble(out d)) return null;
		}
		else if (v.ValueKind == JsonValueKind.String)
		{
			// A comma is treated as a decimal point, so "14,074" means 14.074, not fourteen
			// thousand. Thousands separators are therefore not supported.
			var s = v.GetString()?.Trim().Replace(',', '.');
			if (string.IsNullOrEmpty(s) || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null;
		}
		else return null;
		return double.IsFinite(d) ? d : null;
	}

	/// <summary>kHz (POTA, WWFF, DX Summit, DXHeat) → Hz. 0 gdy wartość poza zakresem.</summary>
	private static long KhzToHz(double? khz) => khz is > 0 and < 100_000_000 ? (long)Math.Round(khz.Value * 1000d) : 0;

	/// <summary>
	/// Pole LLOTA <c>frequency</c> ma zmienne jednostki: poniżej 1000 to MHz, poniżej miliona kHz,
	/// dalej Hz. 0 dla wartości brakującej, niedodatniej albo zbyt dużej.
	/// </summary>
	private static long AnyUnitToHz(double? v)
	{
		// The boundaries are exclusive: exactly 1000 is read as kHz (1 MHz), and exactly 1,000,000
		// as Hz (1 MHz).
		if (v is not > 0) return 0;  // null lub niedodatnie → 0
		if (v < 1000) return (long)Math.Round(v.Value * 1e6);   // 7 → 7 MHz
		if (v < 1_000_000) return (long)Math.Round(v.Value * 1e3);  // 122850 → 122.85 MHz
		if (v < 1e11) return (long)Math.Round(v.Value);            // 7093000 → 7093 kHz
		return 0;  // poza zakresem
	}

	private static DateTime Time(JsonElement e, string name)
	{
		// DateTime.TryParse accepts an ISO text with an offset and converts it to UTC. Text
		// without an offset is taken as UTC.
		var s = Str(e, name);
		return s.Length > 0 && DateTime.TryParse(s, CultureInfo.InvariantCulture,
				   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
			? DateTime.SpecifyKind(t, DateTimeKind.Utc)
			: DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
	}

	public static string? GridFrom(double? lat, double? lon)
	{
		// Null means no grid: coordinates missing, out of range, or exactly 0,0, which is taken as
		// a placeholder.
		if (lat is not { } la || lon is not { } lo) return null;
		if (la is < -90 or > 90 || lo is < -180 or > 180) return null;
		if (la == 0 && lo == 0) return null;

		// The clamps keep longitude 180 and latitude 90 inside field R, since 'A'+18 would fall
		// outside the A–R range.
		var v = Math.Clamp(lon.Value + 180, 0, 359.99999);
		var latv = Math.Clamp(lat.Value + 90, 0, 179.99999);
		var a = (int)(v / 20); var b = (int)(latv / 10);
		v -= a * 20; latv -= b * 10;
		var c = (int)(v / 2); var d = (int)latv;
		v -= c * 2; latv -= d;
		// Longitude comes before latitude at each level: 20° and 10° fields, 2° and 1° squares,
		// then 5' by 2.5' subsquares. For example, 52.2 N and 21.0 E give KO02ne.
		return $"{(char)('A' + a)}{(char)('A' + b)}{c}{d}{(char)('a' + (int)(v * 12))}{(char)('a' + (int)(latv * 24))}";
	}
}
