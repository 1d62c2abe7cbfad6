/*
 * Converts logbook contacts to and from ADIF text. Header and Record write length-prefixed fields,
 * with each contact closed by <EOR>. Parse splits text into one case-insensitive dictionary per
 * record, and ToQso maps such a dictionary back to a Qso. ToQso returns every field it does not
 * model in extra, and Record appends that on export. GeneratedFields is shared by both directions
 * so a round trip does not duplicate fields, while MapMode and UiModeFrom translate modes each
 * way.
 */
using System.Globalization;
using System.Text;

namespace HamClock.Core.Logbook;

public static class Adif
{
    public const string AdifVersion = "3.1.4";
    public const string ProgramId = "HamClock";
    public const string IdField = "APP_HAMCLOCK_ID";

    public static string ProgramVersion
    {
        get
        {
            var v = typeof(Adif).Assembly.GetName().Version;
            return v == null
                ? "0.8.0.3"
                : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}.{Math.Max(v.Revision, 0)}";
        }
    }

    /// <summary>Derived from Hz - never stored.</summary>
    public static string BandFor(long hz)
    {
        // Bounds are inclusive and the first matching row wins: 14_074_000 gives "20m", 54_000_000
        // gives "6m" because 5m starts one hertz higher, and a frequency outside every range gives
        // "".
        foreach (var (name, lo, hi) in BandTable)
            if (hz >= lo && hz <= hi) return name;
        return "";
    }

    /// <summary>
    /// UI modes -> ADIF MODE(/SUBMODE).
    /// Data submodes under SSB are forbidden by ADIF 3.1.x, so FT4/JS8 go under MFSK/PSK.
    /// </summary>
    public static (string Mode, string? Submode) MapMode(string uiMode)
    {
        // Null counts as empty, matching ignores case, and unlisted modes pass through
        // upper-cased, e.g. "ft8" gives ("FT8", null).
        var m = (uiMode ?? "").Trim().ToUpperInvariant();
        return m switch
        {
            "USB" or "USB-D" or "PKTUSB" => ("SSB", "USB"),
            "LSB" or "LSB-D" or "PKTLSB" => ("SSB", "LSB"),
            "CWR" or "CW-R" => ("CW", null),
            "RTTYR" or "RTTY-R" => ("RTTY", null),
            "DSTAR" or "D-STAR" or "DV" => ("DIGITALVOICE", "DSTAR"),
            "WFM" or "PKTFM" or "FM-D" => ("FM", null),
            "PKTAM" or "AM-D" => ("AM", null),
            "FT4" => ("MFSK", "FT4"),
            "JS8" => ("MFSK", "JS8"),
            "Q65" => ("MFSK", "Q65"),
            "FST4" => ("MFSK", "FST4"),
            "PSK31" => ("PSK", "PSK31"),
            "PSK63" => ("PSK", "PSK63"),
            "OLIVIA" => ("OLIVIA", null),
            "" => ("", null),
            _ => (m, null),          // CW, DMR, SSTV, ...
        };
    }

    /// <summary>Reverse mapping for import. freqHz disambiguates USB/LSB when
    /// the file only carries MODE=SSB.</summary>
    public static string UiModeFrom(string? mode, string? submode, long freqHz)
    {
        var m = (mode ?? "").Trim().ToUpperInvariant();
        var s = (submode ?? "").Trim().ToUpperInvariant();
        // SSB without a sideband submode chooses by frequency: 14_074_000 gives USB, while
        // 7_074_000 or an unknown 0 gives LSB. An MFSK or PSK submode is returned only if MapMode
        // sends it back to the same mode, so MFSK with FT4 gives "FT4" but PSK with FT4 gives
        // "PSK".
        return m switch
        {
            "SSB" =>
                (s == "USB" || s == "LSB") ? s : (freqHz >= 10_000_000 ? "USB" : "LSB"),
            "USB" or "LSB" => m,
            "DIGITALVOICE" => s == "DSTAR" || s.Length == 0 ? "DV" : m,
            "MFSK" or "PSK" when s.Length > 0 && MapMode(s).Mode == m => s,
            _ => m,
        };
    }

    // ----- serialization -----

    public static string Field(string name, string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // The length counts UTF-8 bytes, not characters, so "José" becomes "<NAME:5>José ". An
        // empty value produces no field at all.
        return $"<{name.ToUpperInvariant()}:{Utf8.GetByteCount(value)}>{value} ";
    }

    public static string Header()
    {
        var sb = new StringBuilder();
        // Text before the first tag is free-form; Parse skips it by jumping to <EOH> when input
        // does not start with '<'.
        sb.Append("ADIF export from ").Append(ProgramId).Append("\r\n");
        sb.Append(Field("ADIF_VER", AdifVersion));
        sb.Append(Field("PROGRAMID", ProgramId));
        sb.Append(Field("PROGRAMVERSION", ProgramVersion));
        sb.Append(Field("CREATED_TIMESTAMP",
            DateTime.UtcNow.ToString("yyyyMMdd HHmmss", CultureInfo.InvariantCulture)));
        sb.Append("<EOH>\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Six decimals keep whole-hertz precision: 14_074_500 gives "14.074500", which ToQso rounds
    /// back to the same value.
    /// </summary>
    public static string FreqMhz(long hz)
        => (hz / 1_000_000d).ToString("0.000000", CultureInfo.InvariantCulture);

    public static string Record(Qso q, IReadOnlyDictionary<string, string>? extra = null)
    {
        var sb = new StringBuilder(512);
        // Values are trimmed before Field tests them, so whitespace-only values are omitted as
        // well.
        void F(string n, string? v) => sb.Append(Field(n, v?.Trim()));

        // A Local time is converted, while Utc and Unspecified times are written as they stand.
        var t = q.TimeUtc.Kind == DateTimeKind.Local ? q.TimeUtc.ToUniversalTime() : q.TimeUtc;
        var (mode, sub) = MapMode(q.Mode);
        string myCall = q.MyCall.Trim().ToUpperInvariant();

        F("CALL", q.Call.ToUpperInvariant());
        F("QSO_DATE", t.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        F("TIME_ON", t.ToString("HHmmss", CultureInfo.InvariantCulture));
        F("BAND", q.FrequencyHz > 0 ? BandFor(q.FrequencyHz) : extra?.GetValueOrDefault("BAND"));
        // FREQ is left out when the frequency is unknown; BAND then comes from an imported BAND
        // kept in extra, if any.
        if (q.FrequencyHz > 0) F("FREQ", FreqMhz(q.FrequencyHz));
        F("MODE", mode);
        F("SUBMODE", sub);
        F("RST_SENT", q.RstSent);
        F("RST_RCVD", q.RstRcvd);
        F("NAME", q.Name);
        F("COMMENT", q.Comment);
        F("STATION_CALLSIGN", myCall);
        F("OPERATOR", OperatorFrom(myCall));
        F("MY_GRIDSQUARE", q.MyGrid);
        // A power of 100 is written as "100" and 5.25 as "5.25"; a null or non-positive power is
        // left out.
        if (q.PowerW is > 0) F("TX_PWR", q.PowerW.Value.ToString("0.###", CultureInfo.InvariantCulture));

        // Their reference
        AppendProgram(sb, q.TheirProgram, q.TheirRef, mine: false);
        // Our reference
        AppendProgram(sb, q.MyProgram, q.MyRef, mine: true);

        // The GUID is written as 32 hex digits, and ToQso reads it back, so a re-imported contact
        // keeps its Id.
        F(IdField, q.Id.ToString("N"));

        // Extras follow the generated fields, and any extra with a generated name is skipped so it
        // cannot duplicate them.
        if (extra != null)
            foreach (var kv in extra)
                if (!GeneratedFields.Contains(kv.Key))
                    F(kv.Key, kv.Value);

        sb.Append("<EOR>\r\n");
        return sb.ToString();
    }

    private static void AppendProgram(StringBuilder sb, string? program, string? reference, bool mine)
    {
        var p = (program ?? "").Trim().ToUpperInvariant();
        // Spaces are removed from the reference, so "k 1234" becomes "K1234"; unless both program
        // and reference are present, nothing is written.
        var r = (reference ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        if (p.Length == 0 || r.Length == 0) return;
        var pre = mine ? "MY_" : "";
        // POTA and WWFF get SIG, SIG_INFO and their own _REF field, SOTA gets only SOTA_REF, and
        // any other program gets SIG and SIG_INFO. When mine is true, every name gets the MY_
        // prefix.
        switch (p)
        {
            case "POTA":
                sb.Append(Field(pre + "SIG", "POTA"))
                  .Append(Field(pre + "SIG_INFO", r))
                  .Append(Field(pre + "POTA_REF", r));
                break;
            case "WWFF":
                sb.Append(Field(pre + "SIG", "WWFF"))
                  .Append(Field(pre + "SIG_INFO", r))
                  .Append(Field(pre + "WWFF_REF", r));
                break;
            case "SOTA":
                sb.Append(Field(pre + "SOTA_REF", r));
                break;
            default:
                sb.Append(Field(pre + "SIG", p)).Append(Field(pre + "SIG_INFO", r));
                break;
        }
    }

    /// <summary>Call with /P or similar suffix -> base call: the longest part holding both digits and letters.</summary>
    public static string OperatorFrom(string stationCall)
    {
        if (!stationCall.Contains('/')) return stationCall;
        var parts = stationCall.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // "EA/DL1ABC/P" splits into EA, DL1ABC and P, and DL1ABC is the only part with digits and
        // letters. The stable sort keeps the earliest of equally long candidates, and with no
        // candidate the whole call is returned.
        var op = parts.Where(p => p.Any(char.IsDigit) && p.Any(char.IsLetter))
                      .OrderByDescending(p => p.Length)
                      .FirstOrDefault();
        return op ?? stationCall;
    }

    // ----- parser -----

    public static List<Dictionary<string, string>> Parse(string text)
    {
        var result = new List<Dictionary<string, string>>();
        if (string.IsNullOrEmpty(text)) return result;
        // Declared lengths count bytes, so the parser walks the UTF-8 bytes rather than the
        // string.
        var b = Utf8.GetBytes(text);
        int i = 0;
        // Skips leading tab, LF, CR and space, plus the bytes of a UTF-8 byte order mark.
        while (i < b.Length && (b[i] == 9 || b[i] == 10 || b[i] == 13 || b[i] == 32 ||
                               b[i] == 0xEF || b[i] == 0xBB || b[i] == 0xBF)) i++;
        // Input that starts with header text resumes just after <EOH>, matched ignoring case; with
        // no <EOH>, nothing is parsed. Input that starts with '<' collects header fields into cur,
        // and they are discarded at <EOH>.
        if (i < b.Length && b[i] != '<')
        {
            var eoh = IndexOfTag(b, 0, "EOH");
            i = eoh < 0 ? b.Length : eoh;
        }

        var cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (i < b.Length)
        {
            int lt = Array.IndexOf(b, (byte)'<', i);
            if (lt < 0) break;
            int gt = Array.IndexOf(b, (byte)'>', lt + 1);
            if (gt < 0) break;

            // A tag looks like "CALL:6" or "QSO_DATE:8:D"; a third part is ignored.
            string tag = Encoding.ASCII.GetString(b, lt + 1, gt - lt - 1).Trim();
            i = gt + 1;

            var parts = tag.Split(':');
            var name = parts[0].Trim().ToUpperInvariant();
            if (name.Length == 0) continue;

            if (parts.Length == 1)
            {
                if (name == "EOR")
                {
                    // A copy is stored because cur is reused. Empty records are skipped, and
                    // fields after the last <EOR> never become a record.
                    if (cur.Count > 0) result.Add(new(cur, StringComparer.OrdinalIgnoreCase));
                    cur.Clear();
                }
                else if (name == "EOH") cur.Clear();
                continue;
            }

            // A tag whose length is not a plain number is skipped, and scanning resumes at the
            // next '<'.
            if (!int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int len)
                || len < 0) continue;
            // Clamps a declared length that runs past the end of the input.
            len = Math.Min(len, b.Length - i);

            int end = ResolveValueEnd(b, i, len);
            var value = Utf8.GetString(b, i, end - i);
            i = end;
            // A field repeated within one record keeps its last value.
            cur[name] = value;
        }
        return result;
    }

    // Prefer the declared length; if the writer counted wide *characters* on an
    // accented name ("José", "Motörhead") the declared span swallows the tags
    // that follow, so fall back to the span where the bytes end on a clean tag
    // boundary.
    private static int ResolveValueEnd(byte[] b, int start, int len)
    {
        // Trace: in "<NAME:4>José <CALL:...", 4 bytes end inside é and are not followed cleanly.
        // Counting 4 characters (J, o, s, and two-byte é) ends after 5 bytes, where a space and
        // '<' follow, so 5 is used.
        int end = start + len;
        if (FollowsCleanly(b, end)) return end;

        int p = start;
        for (int k = 0; p < b.Length && k < len; k++)
        {
            byte c = b[p];
            // The UTF-8 lead byte gives the sequence length: below 0x80 is one byte, 0xC0 up is
            // two, 0xE0 up is three and 0xF0 up is four. A stray continuation byte counts as one.
            int step = c < 0x80 ? 1 : c >= 0xF0 ? 4 : c >= 0xE0 ? 3 : c >= 0xC0 ? 2 : 1;
            p = Math.Min(p + step, b.Length);
        }
        if (p != end && FollowsCleanly(b, p)) return p;
        return end;
    }

    private static bool FollowsCleanly(byte[] b, int p)
    {
        // Skips whitespace between fields; a clean boundary is the end of input or a '<'.
        while (p < b.Length && (b[p] & 0xC0) != 0x80 &&
               (b[p] == ' ' || b[p] == '\t' || b[p] == '\r' || b[p] == '\n'))
            p++;
        return p >= b.Length || b[p] == '<';
    }

    private static int IndexOfTag(byte[] b, int from, string tag)
    {
        var needle = Encoding.ASCII.GetBytes("<" + tag + ">");
        // Each input byte is upper-cased before comparing, so "<eoh>" matches too. The result is
        // the index just past the tag, or -1.
        for (int i = from; i <= b.Length - needle.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && char.ToUpperInvariant((char)b[i + j]) == needle[j]) j++;
            if (j == needle.Length) return i + needle.Length;
        }
        return -1;
    }

    // ----- record -> qso -----

    public static Qso ToQso(IReadOnlyDictionary<string, string> r, out Dictionary<string, string> extra)
    {
        var q = new Qso();
        // A valid stored ID replaces the fresh GUID every Qso gets when constructed.
        if (Get(IdField) is { } gid && Guid.TryParse(gid, out var g)) q.Id = g;
        q.Call = (Get("CALL") ?? "").ToUpperInvariant();

        var d = Get("QSO_DATE") ?? "";
        // TIME_ON may be HHMM: "1230" is padded to "123000", and a missing time means midnight. An
        // unparseable date leaves TimeUtc at its default.
        var tm = (Get("TIME_ON") ?? "0000").PadRight(6, '0');
        if (DateTime.TryParseExact(d + tm.Substring(0, 6), "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var utc))
            q.TimeUtc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);

        var f = Get("FREQ");
        // "14.074" or "14,074" MHz gives 14_074_000 Hz, and rounding absorbs binary fraction
        // error.
        if (f != null && double.TryParse(f.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var mhz))
            q.FrequencyHz = (long)Math.Round(mhz * 1e6);

        q.Mode = UiModeFrom(Get("MODE"), Get("SUBMODE"), q.FrequencyHz);
        q.RstSent = Get("RST_SENT") ?? "";
        q.RstRcvd = Get("RST_RCVD") ?? "";
        q.Name = Get("NAME");
        q.Comment = Get("COMMENT");
        // STATION_CALLSIGN is preferred, and OPERATOR is the fallback.
        q.MyCall = (Get("STATION_CALLSIGN") ?? Get("OPERATOR") ?? "").ToUpperInvariant();
        q.MyGrid = Get("MY_GRIDSQUARE");
        var pw = Get("TX_PWR");
        // A trailing W is accepted, so "100W" gives 100.
        if (pw != null && double.TryParse(pw.Replace(',', '.').TrimEnd('W', 'w'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var w))
            q.PowerW = w;

        (q.TheirProgram, q.TheirRef) = ProgramFrom(
            Get("POTA_REF"), Get("SOTA_REF"), Get("WWFF_REF"), Get("SIG"), Get("SIG_INFO"));
        (q.MyProgram, q.MyRef) = ProgramFrom(
            Get("MY_POTA_REF"), Get("MY_SOTA_REF"), Get("MY_WWFF_REF"), Get("MY_SIG"), Get("MY_SIG_INFO"));

        extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keeps everything Record does not write itself, plus BAND when there is no frequency,
        // because Record then takes BAND from extra.
        foreach (var kv in r)
            if (!GeneratedFields.Contains(kv.Key)
                || (q.FrequencyHz <= 0 && kv.Key.Equals("BAND", StringComparison.OrdinalIgnoreCase)))
                extra[kv.Key] = kv.Value;
        return q;

        // Blank values count as missing, and values that are found come back trimmed.
        string? Get(string k) => r.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
    }

    private static (string? program, string? r) ProgramFrom(string? pota, string? sota, string? wwff,
        string? sig, string? sigInfo)
    {
        // The order is POTA, SOTA, WWFF, then SIG with SIG_INFO. Because Record writes both SIG
        // and POTA_REF for POTA, a round trip yields POTA again.
        if (pota != null) return ("POTA", pota.ToUpperInvariant());
        if (sota != null) return ("SOTA", sota.ToUpperInvariant());
        if (wwff != null) return ("WWFF", wwff.ToUpperInvariant());
        if (sig != null && sigInfo != null) return (sig.ToUpperInvariant(), sigInfo.ToUpperInvariant());
        return (null, null);
    }

    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// Ranges are in Hz and inclusive; BandFor scans them in this order and returns the first
    /// match.
    /// </summary>
    private static readonly (string, long, long)[] BandTable =
    {
        ("2190m", 135_700, 137_800), ("630m", 472_000, 479_000), ("560m", 501_000, 504_000),
        ("160m", 1_800_000, 2_000_000), ("80m", 3_500_000, 4_000_000), ("60m", 5_060_000, 5_450_000),
        ("40m", 7_000_000, 7_300_000), ("30m", 10_100_000, 10_150_000), ("20m", 14_000_000, 14_350_000),
        ("17m", 18_068_000, 18_168_000), ("15m", 21_000_000, 21_450_000), ("12m", 24_890_000, 24_990_000),
        ("10m", 28_000_000, 29_700_000), ("8m", 40_000_000, 45_000_000), ("6m", 50_000_000, 54_000_000),
        ("5m", 54_000_001, 69_900_000), ("4m", 70_000_000, 71_000_000), ("2m", 144_000_000, 148_000_000),
        ("1.25m", 222_000_000, 225_000_000), ("70cm", 420_000_000, 450_000_000),
        ("33cm", 902_000_000, 928_000_000), ("23cm", 1_240_000_000, 1_300_000_000),
        ("13cm", 2_300_000_000, 2_450_000_000),
    };

    /// <summary>
    /// These are the fields Record writes itself. They are kept out of extras in both directions
    /// (except an imported BAND with no frequency), so an import and export does not duplicate them.
    /// </summary>
    internal static readonly HashSet<string> GeneratedFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "CALL", "QSO_DATE", "TIME_ON", "BAND", "FREQ", "MODE", "SUBMODE", "RST_SENT", "RST_RCVD",
        "NAME", "COMMENT", "STATION_CALLSIGN", "OPERATOR", "MY_GRIDSQUARE", "TX_PWR",
        "SIG", "SIG_INFO", "MY_SIG", "MY_SIG_INFO", "POTA_REF", "MY_POTA_REF", "SOTA_REF",
        "MY_SOTA_REF", "WWFF_REF", "MY_WWFF_REF", "APP_HAMCLOCK_ID",
    };
}

/// <summary>
/// Holds one logged contact. Band is recomputed from FrequencyHz on each read. Clone makes a
/// memberwise copy, and every member is a value or a string. Each new Qso gets a fresh Id, and
/// TimeUtc keeps DateTime's default until it is set.
/// </summary>
public sealed class Qso
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime TimeUtc { get; set; }
    public string Call { get; set; } = "";
    public long FrequencyHz { get; set; }
    public string Mode { get; set; } = "";
    public string RstSent { get; set; } = "";
    public string RstRcvd { get; set; } = "";
    public string? TheirProgram { get; set; }
    public string? TheirRef { get; set; }
    public string? Name { get; set; }
    public string? Comment { get; set; }
    public string MyCall { get; set; } = "";
    public string? MyProgram { get; set; }
    public string? MyRef { get; set; }
    public string? MyGrid { get; set; }
    public double? PowerW { get; set; }
    public string Band => Adif.BandFor(FrequencyHz);
    public Qso Clone() => (Qso)MemberwiseClone();
}
