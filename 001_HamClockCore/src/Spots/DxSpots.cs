using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Timer = System.Threading.Timer;

namespace HamClock.Core.Spots;

/// <summary>
/// Configuration of ONE DX-cluster node (telnet): an address (host, port), login, password and an init-script
/// sent after connecting.
/// </summary>
public sealed class DxClusterNode
{
    public const int DefaultPort = 23;
    /// <summary>Default init-script. <PASSWORD> is omitted when this node has no password; <DELAY> marks pause points.</summary>
    public const string DefaultInitScript = "<CALLSIGN><DELAY>\n<PASSWORD><DELAY>\nSH/DX 100";

    public string Host { get; set; } = "";
    public int Port { get; set; } = DefaultPort;
    public bool Enabled { get; set; }

    /// <summary>Login for reports; if empty — our callsign is used.</summary>
    public string Login { get; set; } = "";

    /// <summary>Password; empty — a cluster without password.</summary>
    public string Password { get; set; } = "";

    /// <summary>Init-script. <CALLSIGN> is replaced with the login callsign, <PASSWORD> with the password, <DELAY> marks a pause
    /// point, others are sent literally.</summary>
    public string InitScript { get; set; } = DefaultInitScript;

    /// <summary>Node name for the user's eye: the host, with the port when it is not the default one.</summary>
    public string Name => Port == DefaultPort ? Host : Host + ":" + Port.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// All members are strings, ints or bools, so this shallow copy can be edited without affecting
    /// the original.
    /// </summary>
    public DxClusterNode Clone() => (DxClusterNode)MemberwiseClone();

    /// <summary>Parse "host port", "host:port" or "telnet://host:port" into address and port — what users paste from
    /// the DXSpider / AR-Cluster lists.</summary>
    public static bool TryParseAddress(string text, out string host, out int port)
    {
        host = "";
        port = DefaultPort;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        string s = text.Trim();
        if (s.StartsWith("telnet://", StringComparison.OrdinalIgnoreCase))
            s = s[9..];
        s = s.TrimEnd('/');
        int colon = s.LastIndexOf(':');
        // A colon at index 0 is not treated as a port separator; that text falls through to the
        // space form and is later rejected. An out-of-range or non-numeric port after a colon
        // fails the whole parse.
        if (colon > 0)
        {
            if (!int.TryParse(s.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port is < 1 or > 65535)
                return false;
            s = s[..colon];
        }
        else
        {
            int space = s.LastIndexOf(' ');
            // If the last space-separated token is not a valid port, the text is kept whole. The
            // space inside it then makes the host check below fail.
            if (space > 0 && int.TryParse(s.AsSpan(space + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int p)
                && p is >= 1 and <= 65535)
            {
                port = p;
                s = s[..space];
            }
        }

        s = s.Trim();
        // A host must be a single token with no path, user or backslash part; "user@host" and
        // "host/path" are refused.
        if (s.Length == 0 || s.Any(c => char.IsWhiteSpace(c) || c is '/' or '@' or '\\'))
            return false;
        host = s;
        return true;
    }

    /// <summary>The callsign sent to the server: login if filled in, otherwise our callsign — both uppercase.</summary>
    public string LoginFor(string myCall) => (Login.Trim().Length > 0 ? Login : myCall).Trim().ToUpperInvariant();

    /// <summary>Init-lines after substituting <CALLSIGN> (login), <PASSWORD> and <DELAY> markers — for the transport.</summary>
    public IReadOnlyList<(string line, bool pause, bool isSecret)> InitLines(string myCall)
    {
        string call = LoginFor(myCall);
        var list = new List<(string, bool, bool)>();
        string script = string.IsNullOrWhiteSpace(InitScript) ? DefaultInitScript : InitScript;
        foreach (string raw in script.Replace("\r", "").Split('\n'))
        {
            // The whole script line is uppercased before substitution, so the password keeps its
            // case but the commands and the callsign do not.
            string line = raw.Trim().ToUpperInvariant();
            if (line.Length == 0)
                continue;
            bool pause = line.Contains("<DELAY>", StringComparison.Ordinal);
            bool secret = line.Contains("<PASSWORD>", StringComparison.Ordinal);
            string text = line.Replace("<DELAY>", "").Replace("<CALLSIGN>", call).Replace("<PASSWORD>", Password).Trim();
            // No password configured: the password line is sent empty (or only kept as a pause).
            if (secret && Password.Length == 0)
                text = "";
            // Lines that end up empty are dropped unless they mark a pause. The isSecret flag
            // stays true even when the text is empty.
            if (text.Length > 0 || pause)
                list.Add((text, pause, secret));
        }
        return list;
    }

    /// <summary>Default node list; only the first node is enabled.</summary>
    public static List<DxClusterNode> Defaults() =>
    [
        new() { Host = "dxc.pi4cc.nl",     Port = 8000, Enabled = true },
        new() { Host = "dx.iz7auh.net",    Port = 8000 },
        new() { Host = "clusting.cl",      Port = 8000 },
        new() { Host = "7n4twl.homeip.net",Port = 8000 },
        new() { Host = "dxc.ve7cc.net",    Port = 23 },
        new() { Host = "dxc.nc7j.com",     Port = 7373 },
        new() { Host = "dxfun.com",        Port = 8000 },
    ];

    public static List<DxClusterNode> Load(Infrastructure.IniFile ini, string section)
    {
        // A missing COUNT means nodes were never saved, so the defaults are returned. COUNT=0
        // means the user cleared the list, and an empty list is returned.
        int count = ini.ReadInt(section, "COUNT", -1);
        if (count < 0)
            return Defaults();
        var list = new List<DxClusterNode>();
        for (int i = 1; i <= count; i++)
        {
            string p = "NODE" + i.ToString(CultureInfo.InvariantCulture) + "_";
            string host = ini.Read(section, p + "HOST", "").Trim();
            // Numbered entries with an empty host are skipped, so the result can be shorter than
            // COUNT.
            if (host.Length == 0)
                continue;
            // The script is stored on one ini line with newlines written as a literal "\n"; this
            // turns them back into line breaks.
            string initRaw = ini.Read(section, p + "INIT", "").Replace("\\n", "\n");
            list.Add(new DxClusterNode
            {
                Host = host,
                Port = Math.Clamp(ini.ReadInt(section, p + "PORT", DefaultPort), 1, 65535),
                Login = ini.Read(section, p + "LOGIN", "").Trim(),
                Password = SpotSecret.Decode(ini.Read(section, p + "PASSWORD", "")),
                InitScript = initRaw.Trim().Length > 0 ? initRaw : DefaultInitScript,
                Enabled = ini.ReadBool(section, p + "ENABLED", false),
            });
        }
        return list;
    }

    public static void Save(Infrastructure.IniFile ini, string section, IEnumerable<DxClusterNode> nodes)
    {
        // The section is cleared first so that keys from a longer earlier list do not survive past
        // the new COUNT.
        ini.RemoveSection(section);
        int i = 0;
        foreach (DxClusterNode n in nodes)
        {
            if (string.IsNullOrWhiteSpace(n.Host))
                continue;
            // Numbering starts at 1 and is gap-free because blank hosts are skipped before
            // incrementing, matching the loop in Load.
            i++;
            string p = "NODE" + i.ToString(CultureInfo.InvariantCulture) + "_";
            ini.Write(section, p + "HOST", n.Host.Trim());
            ini.Write(section, p + "PORT", n.Port);
            ini.Write(section, p + "LOGIN", n.Login.Trim());
            ini.Write(section, p + "PASSWORD", SpotSecret.Encode(n.Password));
            // Carriage returns are stripped so only "\n" separates lines. The ini layer is
            // expected to escape them the way Load reverses.
            ini.Write(section, p + "INIT", n.InitScript.Replace("\r", ""));
            ini.Write(section, p + "ENABLED", n.Enabled);
        }
        // COUNT is written even when it is 0, so an emptied list loads as empty rather than
        // reverting to the defaults.
        ini.Write(section, "COUNT", i);
    }
}

/// <summary>Light obfuscation of DX-cluster login passwords in HamClock.ini (XOR with a fixed key, then Base64);
/// this is not encryption.</summary>
internal static class SpotSecret
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("SPOT-SECRET-KEY-PLACEHOLDER");

    public static string Encode(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        byte[] b = Encoding.UTF8.GetBytes(s);
        for (int i = 0; i < b.Length; i++)
            b[i] ^= Key[i % Key.Length];
        // The "x:" prefix is what Decode uses to tell encoded values from plain ones.
        return "x:" + Convert.ToBase64String(b);
    }

    public static string Decode(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        // Only values with the "x:" prefix are decoded; anything else is returned unchanged as the
        // password.
        if (!s.StartsWith("x:", StringComparison.Ordinal))
            return s; // legacy plaintext
        try
        {
            byte[] b = Convert.FromBase64String(s[2..]);
            for (int i = 0; i < b.Length; i++)
                b[i] ^= Key[i % Key.Length];
            return Encoding.UTF8.GetString(b);
        }
        catch
        {
            // A value that is not valid Base64 yields an empty password rather than an exception
            // during Load.
            return "";
        }
    }
}

/// <summary>Identifying the type of activation by detecting the reference number in a spot comment (WWFF/SOTA/POTA).</summary>
public static partial class SpotRefDetector
{
    // WWFF: 1–4 character prefix + "FF-" + four digits, e.g. KFF-0001, SPFF-0123. A letter, digit, slash or hyphen
    // right before it, or a letter, digit or hyphen right after it, rules it out.
    [GeneratedRegex(@"(?<![A-Z0-9/-])(?<ref>[A-Z0-9]{1,4}FF-\d{4})(?![A-Z0-9-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WwffRegex();

    // SOTA: prefix/region-number — 1–4 characters for the prefix, two for the region, three digits (SP/BZ-001,
    // DL/AL-012).
    [GeneratedRegex(@"(?<![A-Z0-9/-])(?<ref>[A-Z0-9]{1,4}/[A-Z0-9]{2}-\d{3})(?![A-Z0-9-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SotaRegex();

    // POTA: 1–3 character prefix with at least one letter + park number of four or five digits (OK-1236, US-1649).
    [GeneratedRegex(@"(?<![A-Z0-9/-])(?<ref>(?=[A-Z0-9]{0,2}[A-Z])[A-Z0-9]{1,3}-\d{4,5})(?![A-Z0-9-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PotaRegex();

    public static bool TryDetect(string text, out string program, out string reference)
    {
        program = reference = "";
        // Every reference pattern contains a hyphen, so text without one is rejected before any
        // regex runs.
        if (string.IsNullOrWhiteSpace(text) || !text.Contains('-'))
            return false;
        // Order matters. A WWFF reference such as KFF-0001 also fits the POTA pattern
        // (three-character prefix, four digits), so WWFF must be tried first.
        Match m = WwffRegex().Match(text);
        if (m.Success) { program = "WWFF"; reference = m.Groups["ref"].Value.ToUpperInvariant(); return true; }
        m = SotaRegex().Match(text);
        if (m.Success) { program = "SOTA"; reference = m.Groups["ref"].Value.ToUpperInvariant(); return true; }
        // The POTA lookahead requires a letter within the first three characters, so purely
        // numeric tokens like "599-1234" are not taken as parks.
        m = PotaRegex().Match(text);
        if (m.Success) { program = "POTA"; reference = m.Groups["ref"].Value.ToUpperInvariant(); return true; }
        return false;
    }
}

/// <summary>Parsing DX-cluster lines into Spot: the "DX de" announcement and SH/DX listing lines
/// (DX-Spider date style and ISO date style).</summary>
public static partial class DxSpotParser
{
    // "DX de <spotter>:  <kHz>  <call>  <comment>  <hhmm>Z [grid]"
    [GeneratedRegex(@"^DX\s+de\s+(?<spotter>[^\s:]+?)\s*:\s*(?<freq>\d{3,8}(?:\.\d{1,3})?)\s+(?<call>[A-Z0-9/]+)(?:\s+(?<comment>.*?))?\s+(?<time>\d{4})Z(?:\s+(?<grid>[A-R]{2}\d{2}(?:[A-X]{2})?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DxDeRegex();

    // "  <kHz>  <call>  d-MMM-yyyy hhmmZ <comment> <spotter>"
    [GeneratedRegex(@"^\s*(?<freq>\d{3,8}(?:\.\d{1,3})?)\s+(?<call>[A-Z0-9/]+)\s+(?<date>\d{1,2}-[A-Z]{3}-\d{4})\s+(?<time>\d{4})Z(?:\s+(?<comment>.*?))?\s*<(?<spotter>[^>]+)>\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ShDxRegex();

    // "<kHz>  <call>  yyyy-MM-dd hh:mmZ  <comment> <spotter>" (ISO date style)
    [GeneratedRegex(@"^\s*(?<freq>\d{3,8}(?:\.\d{1,3})?)\s+(?<call>[A-Z0-9/]+)\s+(?<date>\d{4}-\d{2}-\d{2})\s+(?<time>\d{2}:?\d{2})Z?(?:\s+(?<comment>.*?))?\s*<(?<spotter>[^>]+)>\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ShDxIsoRegex();

    /// <summary>Parses one cluster line. A "DX de" line carries only hhmmZ UTC, taken as today, or as the previous day when it is
    /// more than 15 minutes ahead of now. SH/DX lines carry a full date. Not a DX report → null.</summary>
    public static Spot? TryParse(string line, string node, DateTime nowUtc)
    {
        // Lines shorter than 12 characters cannot hold a frequency, a call and a time, so they are
        // rejected without running the patterns.
        if (string.IsNullOrWhiteSpace(line) || line.Length < 12)
            return null;
        string source = "Telnet:" + node;

        Match m = DxDeRegex().Match(line);
        if (m.Success)
        {
            DateTime? t = TimeOfDay(m.Groups["time"].Value, nowUtc);
            return t is null ? null : Make(m.Groups["call"].Value, m.Groups["freq"].Value, m.Groups["comment"].Value,
                                           t.Value, m.Groups["spotter"].Value, null, "", source, SpotSourceKind.Telnet);
        }

        m = ShDxRegex().Match(line);
        // The DX-Spider date style is tried before the ISO style; both share the same groups.
        if (!m.Success)
            m = ShDxIsoRegex().Match(line);
        if (m.Success)
        {
            string dateStr = m.Groups["date"].Value;
            // The colon is dropped so "12:34" and "1234" both fit the HHmm part of the formats.
            string timeStr = m.Groups["time"].Value.Replace(":", "");
            string[] formats = ["d-MMM-yyyy HHmm", "yyyy-MM-dd HHmm"];
            if (!DateTime.TryParseExact(dateStr + " " + timeStr, formats, CultureInfo.InvariantCulture,
                                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime when))
                return null;
            return Make(m.Groups["call"].Value, m.Groups["freq"].Value, m.Groups["comment"].Value,
                        DateTime.SpecifyKind(when, DateTimeKind.Utc), m.Groups["spotter"].Value,
                        null, "", source, SpotSourceKind.Telnet);
        }

        return null;
    }

    /// <summary>Creating a Spot from the fields parsed in text (kHz string — just as the cluster sends it).</summary>
    public static Spot? Make(string call, string freqKhz, string comment, DateTime timeUtc,
                             string spotter, string? grid, string mode, string source, SpotSourceKind kind)
    {
        // A comma decimal separator is accepted as well as a dot, for example "14074,5".
        if (!double.TryParse(freqKhz.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double khz))
            return null;
        // kHz to Hz with rounding, e.g. "14074.5" gives 14074500 Hz. A value that rounds to 0 is
        // rejected by the next overload.
        return Make(call, (long)Math.Round(khz * 1000), comment, timeUtc, spotter, grid, mode, source, kind);
    }

    /// <summary>Spot assembly with the frequency in Hz. The mode comes from the comment or frequency when missing,
    /// the WWFF/SOTA/POTA reference from the comment.</summary>
    public static Spot? Make(string call, long hz, string comment, DateTime timeUtc,
                             string spotter, string? grid, string mode, string source, SpotSourceKind kind)
    {
        call = call.Trim().ToUpperInvariant();
        // Calls shorter than three characters are not accepted as DX stations.
        if (call.Length < 3 || hz <= 0)
            return null;
        comment = (comment ?? "").Trim();
        mode = SpotModes.Normalize(mode);
        if (mode.Length == 0)
            mode = SpotModes.FromCommentOrFrequency(comment, hz);
        string program = "DX", reference = "";
        if (SpotRefDetector.TryDetect(comment, out string p, out string r))
        { program = p; reference = r; }
        return new Spot(program, call, hz, mode, reference, "", timeUtc,
            spotter.Trim().ToUpperInvariant(), comment, null, null,
            string.IsNullOrWhiteSpace(grid) ? null : grid.Trim())
        {
            Source = source,
            SourceKinds = kind,
            IsQrt = SpotService.HasQrt(comment),
        };
    }

    private static DateTime? TimeOfDay(string hhmm, DateTime nowUtc)
    {
        if (hhmm.Length != 4
            || !int.TryParse(hhmm.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int h)
            || !int.TryParse(hhmm.AsSpan(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int mi)
            || h > 23 || mi > 59)
            return null;
        DateTime t = new(nowUtc.Year, nowUtc.Month, nowUtc.Day, h, mi, 0, DateTimeKind.Utc);
        // The clock is allowed to be up to 15 minutes behind the cluster; anything further ahead
        // is taken as yesterday. At 00:05 UTC, "2355Z" becomes 23:55 of the previous day, while
        // "0010Z" stays today.
        return t > nowUtc.AddMinutes(15) ? t.AddDays(-1) : t;
    }
}

/// <summary>A lake or lagoon from the LLOTA reference list (llota.app/api/public/references): reference code, name,
/// position, grid locator and country.</summary>
public readonly record struct LlotaLake(string Reference, string Name, double Lat, double Lon, string Grid, string Country);

public sealed class LlotaReferences
{
    public const string Url = "https://llota.app/api/public/references";
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromDays(7);

    public static LlotaReferences Shared { get; } = new();

    /// <summary>HTTP client, created on the first download only.</summary>
    private static readonly Lazy<System.Net.Http.HttpClient> HttpLazy = new(() =>
    {
        // Responses may be compressed; the handler decompresses any supported encoding before the
        // bytes are parsed.
        var h = new System.Net.Http.HttpClient(Infrastructure.NetPolicy.Gate(new System.Net.Http.SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }));
        h.Timeout = TimeSpan.FromMinutes(3);
        h.DefaultRequestHeaders.UserAgent.ParseAdd(Propagation.PropagationNet.UserAgent);
        h.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return h;
    });

    private volatile Dictionary<string, LlotaLake>? _lakes;
    private static string CachePath => Path.Combine(Propagation.PropagationNet.CacheDir, "llota_references.json");

    public int Count => _lakes?.Count ?? 0;
    public DateTime FetchedUtc { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Finding a reference code (case-insensitive, e.g. "KFF-0001").</summary>
    public bool TryGet(string reference, out LlotaLake lake)
    {
        var d = _lakes;
        // The code is trimmed before lookup; the dictionary comparer handles case.
        if (d is not null && !string.IsNullOrEmpty(reference) && d.TryGetValue(reference.Trim(), out lake))
            return true;
        lake = default;
        return false;
    }

    /// <summary>Synchronously loads the list from the disk cache, if there is one.</summary>
    public void LoadCached()
    {
        if (!File.Exists(CachePath))
            return;
        try
        {
            var d = Parse(File.ReadAllBytes(CachePath));
            // An empty or array-less cache file is ignored, leaving the list unset so NeedsRefresh
            // stays true.
            if (d.Count == 0)
                return;
            _lakes = d;
            // The file time is used so the weekly refresh counts from the original download, not
            // from program start.
            FetchedUtc = File.GetLastWriteTimeUtc(CachePath);
            Infrastructure.Log.Add($"LLOTA: {d.Count} jezior i lagun z {CachePath}");
        }
        catch (Exception e)
        {
            Infrastructure.Log.Add("LLOTA: plik " + CachePath + " nieczytelny: " + e.Message);
        }
    }

    /// <summary>
    /// Until a list is loaded, a refresh is always needed, regardless of FetchedUtc.
    /// </summary>
    public bool NeedsRefresh => _lakes is null || DateTime.UtcNow - FetchedUtc > RefreshInterval;

    private int _refreshing;

    /// <summary>Downloads the list when it is missing or older than <see cref="RefreshInterval"/>; one download at a time,
    /// the result goes to <see cref="TryGet"/> and to the disk cache.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        if (!NeedsRefresh)
            return;
        // Only one download runs at a time; a second caller returns at once instead of waiting.
        // The age check above runs first and without the flag.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
            return;
        try
        {
            byte[] body = await HttpLazy.Value.GetByteArrayAsync(Url, ct).ConfigureAwait(false);
            var d = Parse(body);
            // An empty list counts as a failure, so the previous in-memory list and the disk cache
            // are both kept.
            if (d.Count == 0)
                throw new InvalidDataException("pusta lista");
            // The dictionary is replaced as a whole and never changed afterwards; readers take a
            // local copy of the reference, as TryGet does.
            _lakes = d;
            FetchedUtc = DateTime.UtcNow;
            LastError = null;
            // The cache is written only after a non-empty parse, so a bad response never
            // overwrites a good file.
            Propagation.PropagationNet.WriteAtomic(CachePath, body);
            Infrastructure.Log.Add($"LLOTA: pobrano {d.Count} jezior i lagun ({body.Length / 1024} KB)");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            LastError = Propagation.PropagationNet.Describe(e);
            Infrastructure.Log.Add("LLOTA: pobranie bazy jezior nieudane: " + LastError);
        }
        finally
        {
            // The flag is always cleared, even after a failure, so a later call can try again.
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    /// <summary>Expects a JSON array of objects with reference_code, name, latitude, longitude, grid_locator and country_name;
    /// entries without a code or with invalid or zero coordinates are skipped.</summary>
    public static Dictionary<string, LlotaLake> Parse(byte[] json)
    {
        // Lookup ignores case; when a code appears twice, the later entry wins.
        var d = new Dictionary<string, LlotaLake>(StringComparer.OrdinalIgnoreCase);
        using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            return d;
        foreach (System.Text.Json.JsonElement e in doc.RootElement.EnumerateArray())
        {
            if (e.ValueKind != System.Text.Json.JsonValueKind.Object)
                continue;
            string code = Str(e, "reference_code");
            if (code.Length == 0 || !TryNum(e, "latitude", out double lat) || !TryNum(e, "longitude", out double lon)
                || Math.Abs(lat) > 90 || Math.Abs(lon) > 180 || (lat == 0 && lon == 0))
                continue;
            d[code] = new LlotaLake(code, Str(e, "name"), lat, lon, Str(e, "grid_locator"), Str(e, "country_name"));
        }
        return d;
    }

    private static string Str(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out System.Text.Json.JsonElement v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString()?.Trim() ?? ""
            : "";

    private static bool TryNum(System.Text.Json.JsonElement e, string name, out double v)
    {
        v = 0;
        if (!e.TryGetProperty(name, out System.Text.Json.JsonElement x))
            return false;
        if (x.ValueKind == System.Text.Json.JsonValueKind.Number)
            return x.TryGetDouble(out v);
        // Coordinates sent as JSON strings are accepted too, always read with a dot decimal
        // separator.
        return x.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(x.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
}
