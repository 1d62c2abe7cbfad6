/*
 * Downloads the contest and DX-expedition RSS feeds, falls back to a recent cached copy when a
 * download or parse fails, and turns the items' free-text descriptions into dated records. Data
 * flows from FetchRssAsync through ParseRss into RssItem values, which the caller hands to
 * ParseContests or ParseDxpeditions. The HTTP client and cache directory come from PropagationNet
 * and are shared by all feeds. The compiled regexes are static and hold no per-call state. Contest
 * times carry no year, so MakeTime infers it from the caller's current time.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using HamClock.Core.Infrastructure;
using HamClock.Core.Propagation;

namespace HamClock.Core.Activity
{
    /// <summary>
    /// A contest from the contest calendar RSS, with its on-air window in UTC and
    /// the mode guessed from its name.
    /// </summary>
    public sealed record Contest(string Name, string Link, DateTime StartUtc, DateTime EndUtc, string Mode)
    {
        /// <summary>On the air at that moment.</summary>
        public bool IsLive(DateTime nowUtc) => nowUtc >= StartUtc && nowUtc < EndUtc;
        /// <summary>
        /// The end bound is exclusive, so at exactly EndUtc a contest is over and no longer live.
        /// </summary>
        public bool IsOver(DateTime nowUtc) => nowUtc >= EndUtc;
    }

    /// <summary>
    /// A DX expedition whose start and end are whole dates from TryDateRange; both end days count
    /// as active, and IsSoon never includes a start on today.
    /// </summary>
    public sealed record Dxpedition(string Entity, string Call, DateTime StartUtc, DateTime EndUtc,
        string Qsl, string Info, string Link)
    {
        /// <summary>Active today, compared by date only.</summary>
        public bool IsActive(DateTime nowUtc) => nowUtc.Date >= StartUtc.Date && nowUtc.Date <= EndUtc.Date;

        /// <summary>Starting within <paramref name="days"/> days (default 7).</summary>
        public bool IsSoon(DateTime nowUtc, int days = 7) => StartUtc.Date > nowUtc.Date && StartUtc.Date <= nowUtc.Date.AddDays(days);
    }

    public static class Feeds
    {
        public const string ContestsUrl = "https://www.contestcalendar.com/calendar.rss";
        public const string DxpeditionsUrl = "https://www.ng3k.com/adxo.xml";

        // ---------------------------------------------------------------- fetching

        public static async Task<IReadOnlyList<RssItem>?> FetchRssAsync(string url, string cacheName,
            TimeSpan maxStale, CancellationToken ct)
        {
            // There is one cache file per feed name. It is written only after a 200 response
            // parsed into at least one item, so a failed fetch never replaces a good copy.
            var cache = Path.Combine(PropagationNet.CacheDir, cacheName);
            try
            {
                using var resp = await PropagationNet.Http.GetAsync(url, ct).ConfigureAwait(false);
                // Any status other than 200 is thrown into the catch below, so it gets the same
                // cache fallback as a network error.
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException($"HTTP {(int)resp.StatusCode} "
                        + $"{resp.Content.Headers.ContentType?.MediaType} zamiast kanału RSS");
                var data = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                var items = ParseRss(data);
                // An empty feed counts as a failure, so the cached items are returned instead of
                // an empty list.
                if (items.Count == 0) throw new InvalidDataException("kanał RSS bez wpisów");
                PropagationNet.WriteAtomic(cache, data);
                return items;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // Only cancellation requested through ct is rethrown; any other cancellation, such
                // as a timeout, lands here and is logged like any other failure.
                Log.Add("RSS " + url + ": " + PropagationNet.Describe(e));
                try
                {
                    // The cache is used only while younger than maxStale by its write time. With
                    // maxStale of 6 h, a file written 7 h ago gives null. Read or parse errors on
                    // the cache are swallowed, so null means no data at all.
                    if (File.Exists(cache) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) < maxStale)
                        return ParseRss(await File.ReadAllBytesAsync(cache, ct).ConfigureAwait(false));
                }
                catch { }
                return null;
            }
        }

        public static IReadOnlyList<RssItem> ParseRss(byte[] xml)
        {
            // A feed may carry a DOCTYPE; ignore the DTD and resolve nothing external.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
            };
            using var mem = new MemoryStream(xml);
            using var xr = XmlReader.Create(mem, settings);
            var doc = XDocument.Load(xr);
            var list = new List<RssItem>();
            // Matching on LocalName at any depth finds items whether or not the feed puts them in
            // a namespace.
            foreach (var item in doc.Descendants().Where(e => e.Name.LocalName == "item"))
            {
                // A missing child element reads as an empty string, never null.
                string Get(string name) => item.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
                DateTime? pub = null;
                var pd = Get("pubDate");
                // A pubDate that is missing or unparseable leaves the date null; the item is kept.
                if (pd.Length > 0 && DateTimeOffset.TryParse(pd, CultureInfo.InvariantCulture,
                        DateTimeStyles.AllowWhiteSpaces, out var dto))
                    pub = dto.UtcDateTime;
                // Title and description are stripped of HTML, while the link is only trimmed.
                list.Add(new RssItem(Clean(Get("title")), Get("link").Trim(), Clean(Get("description")), pub));
            }
            return list;
        }

        private static readonly Regex TagRx = new(@"<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex SpaceRx = new(@"\s+", RegexOptions.Compiled);

        public static string Clean(string s)
        {
            // Tags become spaces rather than nothing, so words on either side of a tag stay apart.
            // Decoding runs after tag stripping, so an encoded "&lt;" survives as text.
            s = WebUtility.HtmlDecode(TagRx.Replace(s, " "));
            s = SpaceRx.Replace(s, " ").Trim();
            // A trailing "[…]" truncation marker collapses to one ellipsis, so "Some text […]"
            // becomes "Some text…".
            if (s.EndsWith("[…]", StringComparison.Ordinal)) s = s[..^3].TrimEnd() + "…";
            return s;
        }

        // ------------------------------------------------------ contests: the RSS

        /// <summary>
        /// Contests with their on-air window taken from the item description: the header
        /// range and the body's Z-time sessions, widened to cover both.
        /// </summary>
        public static IReadOnlyList<Contest> ParseContests(IEnumerable<RssItem> items, DateTime nowUtc)
        {
            // An item yields a contest only when at least one header range or session gives both a
            // start and an end; all other items are dropped.
            var list = new List<Contest>();
            foreach (var it in items)
            {
                // Header: "1400Z, May 9 to 0159Z, May 10".
                DateTime? s = null, e = null;
                foreach (Match m in RangeRx.Matches(it.Description))
                {
                    // RangeRx groups are start time, month and day, then end time, month and day.
                    // With several header ranges, the start comes from the first and the end from
                    // the last.
                    var ds = MakeTime(m.Groups[2].Value, m.Groups[3].Value, m.Groups[1].Value, nowUtc);
                    var de = MakeTime(m.Groups[5].Value, m.Groups[6].Value, m.Groups[4].Value, nowUtc);
                    if (ds == null || de == null) continue;
                    // An end that still falls before its start crosses a year boundary, so it
                    // moves one year later.
                    if (de < ds) de = de!.Value.AddYears(1);
                    if (s == null) s = ds;
                    e = de;
                }
                // Body sessions: "1700Z - 0459Z, Oct 27"; an end at or before the start
                // falls on the next day.
                foreach (Match m in DayRx.Matches(it.Description))
                {
                    // A session has two times but one date, so both ends are built from the same
                    // month and day.
                    var ds = MakeTime(m.Groups[3].Value, m.Groups[4].Value, m.Groups[1].Value, nowUtc);
                    var de = MakeTime(m.Groups[3].Value, m.Groups[4].Value, m.Groups[2].Value, nowUtc);
                    if (ds == null || de == null) continue;
                    // "1700Z - 0459Z, Oct 27" runs from Oct 27 17:00 to Oct 28 04:59. Equal times
                    // give a 24-hour session.
                    if (de <= ds) de = de!.Value.AddDays(1);
                    // Sessions only widen the window and never shrink the header range.
                    if (s == null || ds < s) s = ds;
                    if (e == null || de > e) e = de;
                }
                if (s != null && e != null)
                {
                    // An end given as hh59Z means the end of that minute.
                    if (e.Value.Minute == 59) e = e.Value.AddMinutes(1);
                    list.Add(new Contest(it.Title, it.Link, s.Value, e.Value, ModeOf(it.Title)));
                }
            }
            return list.OrderBy(c => c.StartUtc).ToList();
        }

        /// <summary>Year guard: more than half a year off means last/next year.</summary>
        private static DateTime? MakeTime(string mon, string day, string hhmm, DateTime nowUtc)
        {
            // The date is built in nowUtc's year. If nowUtc is 2025-12-20, "Jan 3" parses as
            // 2025-01-03. That is 351 days back, so it becomes 2026-01-03. An impossible date such
            // as "Feb 30" returns null.
            if (!DateTime.TryParseExact($"{mon} {day} {nowUtc.Year} {hhmm}", "MMM d yyyy HHmm",
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var dt)) return null;
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            if ((dt - nowUtc).TotalDays > 180) dt = dt.AddYears(-1);
            else if ((nowUtc - dt).TotalDays > 180) dt = dt.AddYears(1);
            return dt;
        }

        /// <summary>
        /// Mode guessed from the contest name: RTTY, Digital, CW, SSB, or "Mixed"
        /// when the name names none.
        /// </summary>
        public static string ModeOf(string name)
        {
            // The order of the tests decides ties, so a name with RTTY is RTTY even if it also
            // names another mode. Word boundaries keep "AM" from matching inside "HAM".
            var u = name.ToUpperInvariant();
            if (u.Contains("RTTY")) return "RTTY";
            if (u.Contains("FT4") || u.Contains("FT8") || u.Contains("PSK") || u.Contains("DIGI") || u.Contains("MSK")) return "Digital";
            if (Regex.IsMatch(u, @"\bCW\b|TELEGRAPH|SPRINT CW|CWT|SST|SLOW SPEED|MEDIUM SPEED|HIGH SPEED|\bMWC\b")) return "CW";
            if (Regex.IsMatch(u, @"\bSSB\b|PHONE|SIDEBAND|\bAM\b|\bFM\b")) return "SSB";
            return "Mixed";
        }

        // -------------------------------------------------- dxpeditions: the ADXO RSS

        public static IReadOnlyList<Dxpedition> ParseDxpeditions(IEnumerable<RssItem> items)
        {
            var list = new List<Dxpedition>();
            foreach (var it in items)
            {
                // "<date range> -- <entity> -- <call> ... -- QSL: <route> -- ... -- By <info>"
                var p = it.Description.Split(" -- ", StringSplitOptions.TrimEntries);
                // Items with fewer than three parts or an unreadable date range are skipped
                // silently.
                if (p.Length < 3 || !TryDateRange(p[0], out var s, out var e)) continue;
                var entity = p[1];
                var call = p[2].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                // Only the first part beginning with "QSL:", in any case, is used. Its
                // four-character prefix is cut, so "QSL: via home call" gives "via home call".
                var qsl = p.FirstOrDefault(x => x.StartsWith("QSL:", StringComparison.OrdinalIgnoreCase))?[4..].Trim() ?? "";
                // The info is the last part, and only when there are more than three. A last part
                // holding the source or QSL is not info, and a leading "By " is removed.
                var info = p.Length > 3 ? p[^1] : "";
                if (info.StartsWith("Source:", StringComparison.OrdinalIgnoreCase)
                    || info.StartsWith("QSL:", StringComparison.OrdinalIgnoreCase)) info = "";
                if (info.StartsWith("By ", StringComparison.Ordinal)) info = info[3..];
                list.Add(new Dxpedition(entity, call.ToUpperInvariant(), s, e, qsl, info, it.Link));
            }
            return list.OrderBy(d => d.StartUtc).ToList();
        }

        /// <summary>"May 14 - Jun 13, 2026", "Dec 28, 2025 - Jan 7, 2026", "Sep 30 - Oct 19, 2025".</summary>
        public static bool TryDateRange(string s, out DateTime start, out DateTime end)
        {
            start = end = default;
            var m = DateRangeRx.Match(s.Trim());
            if (!m.Success) return false;
            // The end year is required by the regex. The start year, end month and end day default
            // to their other halves: "May 14 - 20, 2026" ends on May 20, and "May 14, 2026" is a
            // single day.
            var y2 = int.Parse(m.Groups["y2"].Value, CultureInfo.InvariantCulture);
            var y1 = m.Groups["y1"].Success ? int.Parse(m.Groups["y1"].Value, CultureInfo.InvariantCulture) : y2;
            var m1 = m.Groups["m1"].Value; var m2 = m.Groups["m2"].Success ? m.Groups["m2"].Value : m1;
            var d1 = m.Groups["d1"].Value; var d2 = m.Groups["d2"].Success ? m.Groups["d2"].Value : d1;
            if (!DateTime.TryParseExact($"{m1} {d1} {y1}", "MMM d yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sd)) return false;
            if (!DateTime.TryParseExact($"{m2} {d2} {y2}", "MMM d yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e)) return false;
            // In "Dec 28 - Jan 7, 2026" both dates first get 2026. Dec 28 then falls after Jan 7,
            // so the start moves to 2025. This happens only when the start had no year of its own.
            if (e < sd && !m.Groups["y1"].Success) sd = sd.AddYears(-1);
            start = DateTime.SpecifyKind(sd, DateTimeKind.Utc);
            end = DateTime.SpecifyKind(e, DateTimeKind.Utc);
            // An explicit start year that still falls after the end, as in "Dec 28, 2026 - Jan 7,
            // 2026", fails here.
            return end >= start;
        }

        /// <summary>
        /// This matches the contest header form "1400Z, May 9 to 0159Z, May 10". Months must be
        /// capitalised three-letter abbreviations, which the "MMM" parse in MakeTime expects.
        /// </summary>
        private static readonly Regex RangeRx = new(
            @"(\d{4})Z\s*,\s*([A-Z][a-z]{2})\s+(\d{1,2})\s+to\s+(\d{4})Z\s*,\s*([A-Z][a-z]{2})\s+(\d{1,2})", RegexOptions.Compiled);
        // Contest body's Z-time session ranges ("1700Z - 0459Z, Oct 27").
        private static readonly Regex DayRx = new(
            @"(\d{4})Z\s*-\s*(\d{4})Z\s*,\s*([A-Z][a-z]{2})\s+(\d{1,2})", RegexOptions.Compiled);
        /// <summary>
        /// The pattern is anchored to the whole trimmed string, and the end year is mandatory.
        /// </summary>
        private static readonly Regex DateRangeRx = new(
            @"^(?<m1>[A-Z][a-z]{2})\s+(?<d1>\d{1,2})(?:,\s*(?<y1>\d{4}))?\s*" +
            @"(?:-\s*(?:(?<m2>[A-Z][a-z]{2})\s+)?(?<d2>\d{1,2}))?,\s*(?<y2>\d{4})$", RegexOptions.Compiled);
    }
}
