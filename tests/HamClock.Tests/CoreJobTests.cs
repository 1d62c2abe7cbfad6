/*
 * Unit tests for the core parsing jobs: a WSJT-X Decode datagram built with WsjtxWriter and parsed
 * back, a Status message round-tripped through BuildStatus, contest and DXpedition items taken
 * from an RSS feed, ADIF records written and read back, Maidenhead locators with great-circle
 * distances, and a semicolon CSV logbook indexed for worked status. All inputs are built in memory
 * except the logbook, which is written to a temporary file. LogbookTracker loads that file, raises
 * Updated, and the file is deleted before the index is checked.
 */
using System.Text;
using HamClock.Core.Activity;
using HamClock.Core.DalvoBex;
using HamClock.Core.Geo;
using HamClock.Core.Logbook;
using HamClock.Core.Spots;
using HamClock.Core.WsjtX;

namespace HamClock.Tests;

public class CoreJobTests
{
    [Fact]
    public void WsjtxDecodeDatagramIsParsed()
    {
        // The writer chains the header (a fixed leading value, schema 2, message type) and then
        // the Decode fields in order: id, new flag, time of day 12:30, SNR, delta time, delta
        // frequency, mode "~" and the message text. No low-confidence flag is written, and the
        // parser reports it as false.
        var bytes = new WsjtxWriter().WriteUInt32(0xADBCCBDA).WriteUInt32(2).WriteUInt32((uint)WsjtxMessageType.Decode)
            .WriteUtf8("WSJT-X").WriteBool(true).WriteQTime(TimeSpan.FromHours(12.5)).WriteInt32(-12).WriteDouble(0.3)
            .WriteUInt32(1234).WriteUtf8("~").WriteUtf8("CQ DL1XYZ JO62").ToArray();
        var d = Assert.IsType<WsjtxDecode>(WsjtxProtocol.Parse(bytes));
        Assert.Equal(("WSJT-X", -12, 1234u, "CQ DL1XYZ JO62"), (d.Id, d.Snr, d.DeltaFrequency, d.Message));
        Assert.False(d.LowConfidence);
        // Bytes that do not start with the expected header give null rather than an exception.
        Assert.Null(WsjtxProtocol.Parse("not wsjtx"u8));
        // A 30-byte prefix cuts the datagram before its message text, so a truncated packet also
        // gives null.
        Assert.Null(WsjtxProtocol.Parse(bytes.AsSpan(0, 30)));
        // WsjtxText splits the free text, reading "CQ DL1XYZ JO62" as a CQ from DL1XYZ with grid
        // JO62.
        var t = WsjtxText.Parse(d.Message);
        Assert.Equal((WsjtxTextKind.Cq, "DL1XYZ", "JO62"), (t.Kind, t.From, t.Grid));
    }

    [Fact]
    public void WsjtxStatusRoundTripsThroughTheBuilder()
    {
        var s = new WsjtxStatus(2, "WSJT-X") { DialFrequencyHz = 14_074_000, Mode = "FT8", DxCall = "K1ABC", Transmitting = true, DeGrid = "JO62" };
        // BuildStatus serialises the record and Parse must restore the same fields, so a field
        // handled on only one side fails here.
        var back = Assert.IsType<WsjtxStatus>(WsjtxProtocol.Parse(WsjtxProtocol.BuildStatus(s)));
        Assert.Equal((s.DialFrequencyHz, s.Mode, s.DxCall, s.Transmitting, s.DeGrid), (back.DialFrequencyHz, back.Mode, back.DxCall, back.Transmitting, back.DeGrid));
    }

    [Fact]
    public void RssFeedGivesContestsAndDxpeditions()
    {
        // Two items: a contest whose description is a time range, and a DXpedition whose
        // description holds date range, entity, call, QSL route and source separated by " -- ".
        var rss = Encoding.UTF8.GetBytes("""
            <?xml version="1.0"?><rss><channel>
            <item><title>CQ WW &amp; CW Contest</title><link>https://x/1</link><description>1400Z, May 9 to 0159Z, May 10</description><pubDate>Sat, 09 May 2026 00:00:00 GMT</pubDate></item>
            <item><title>3Y0X</title><link>https://x/2</link><description>May 14 - Jun 13, 2026 -- Bouvet -- 3Y0X by team -- QSL: LoTW -- By DXNews</description></item>
            </channel></rss>
            """);
        var items = Feeds.ParseRss(rss);
        // The XML entity &amp; is decoded in the title.
        Assert.Equal("CQ WW & CW Contest", items[0].Title);
        // The reference date of 1 May 2026 supplies the year that the contest range leaves out,
        // and the word CW in the title becomes the mode.
        var c = Assert.Single(Feeds.ParseContests(items, new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc)));
        // 1400Z May 9 to 0159Z May 10 is expected as 14:00 to 02:00, so the end 0159Z comes back
        // as the next full hour.
        Assert.Equal((new DateTime(2026, 5, 9, 14, 0, 0), new DateTime(2026, 5, 10, 2, 0, 0), "CW"), (c.StartUtc, c.EndUtc, c.Mode));
        var d = Assert.Single(Feeds.ParseDxpeditions(items));
        Assert.Equal(("Bouvet", "3Y0X", "LoTW", "DXNews"), (d.Entity, d.Call, d.Qsl, d.Info));
        // The stated year belongs to the end of a range crossing New Year, so the start of Dec 28
        // - Jan 7, 2026 falls in 2025.
        Assert.True(Feeds.TryDateRange("Dec 28 - Jan 7, 2026", out var s, out _));
        Assert.Equal(2025, s.Year);
        Assert.False(Feeds.TryDateRange("sometime", out _, out _));
    }

    [Fact]
    public void AdifRecordReadsBack()
    {
        // The lower-case call and FT4 test normalisation: the call comes back upper case, and FT4
        // is written as MODE MFSK yet restored as FT4 by ToQso.
        var q = new Qso { Call = "k1abc", TimeUtc = new DateTime(2026, 5, 10, 12, 34, 0, DateTimeKind.Utc), FrequencyHz = 14_074_000, Mode = "FT4", RstSent = "-10", RstRcvd = "-12" };
        string text = Adif.Header() + Adif.Record(q, new Dictionary<string, string> { ["MY_RIG"] = "IC-7300" });
        // The band is derived from 14.074 MHz as 20m; the number in each tag is the length of its
        // value, e.g. <BAND:3>.
        Assert.Contains("<BAND:3>20m", text);
        Assert.Contains("<MODE:4>MFSK", text);
        var rec = Assert.Single(Adif.Parse(text));
        // Fields that ToQso does not map, like MY_RIG, come back in the extra dictionary.
        var back = Adif.ToQso(rec, out var extra);
        Assert.Equal((q.Id, "K1ABC", q.TimeUtc, q.FrequencyHz, "FT4"), (back.Id, back.Call, back.TimeUtc, back.FrequencyHz, back.Mode));
        Assert.Equal("IC-7300", extra["MY_RIG"]);
        // An imported BAND without FREQ and a DIGITALVOICE submode outside the mode table are written back.
        var bare = Adif.ToQso(Assert.Single(Adif.Parse(Adif.Header()
            + "<CALL:5>K1ABC <QSO_DATE:8>20260510 <TIME_ON:4>1234 <BAND:3>40m <MODE:12>DIGITALVOICE <SUBMODE:6>FREEDV <EOR>")), out var kept);
        string again = Adif.Record(bare, kept);
        Assert.Contains("<BAND:3>40m", again);
        Assert.Contains("<MODE:12>DIGITALVOICE", again);
        // Text without the header end marker yields no records.
        Assert.Empty(Adif.Parse("free text without a header end"));
    }

    [Fact]
    public void MaidenheadAndGreatCircle()
    {
        // JO62qm decodes to the centre of the subsquare, about 52.52 N 13.375 E, and encoding that
        // point gives the same locator.
        Assert.True(Maidenhead.TryToLatLon("JO62qm", out var lat, out var lon));
        Assert.Equal((52.52, 13.375), (Math.Round(lat, 2), Math.Round(lon, 3)));
        Assert.Equal("JO62qm", Maidenhead.FromLatLon(lat, lon));
        // ZZ lies outside the field letters A to R, so parsing fails.
        Assert.False(Maidenhead.TryToLatLon("ZZ00", out _, out _));
        // Between the square centres of JO62 and FN42, the path is about 6100 km at a bearing near
        // 295 degrees.
        Assert.True(Maidenhead.TryDistanceBearing("JO62", "FN42", out var km, out var brg));
        Assert.InRange(km, 6000, 6200);
        Assert.InRange(brg, 290, 300);
        // The long path is the 40030 km circumference minus the short path, here from the same two
        // square centres (52.5, 13 and 42.5, -71), compared at zero decimals.
        Assert.Equal(40030 - km, GreatCircle.LongPathKm(52.5, 13, 42.5, -71), 0);
    }

    [Fact]
    public async Task LogbookCsvMarksSpotsWorked()
    {
        // Builds one 50-column semicolon row with time at 0, call at 1, kHz at 12, band at 13,
        // mode at 14 and the number 291 at 49; the other columns stay empty.
        static string Row(string time, string call, string band, string mode, string khz)
        {
            var c = new string[50];
            Array.Fill(c, "");
            (c[0], c[1], c[12], c[13], c[14], c[49]) = (time, call, khz, band, mode, "291");
            return string.Join(';', c);
        }
        string path = Path.Combine(Path.GetTempPath(), $"logBook_{Guid.NewGuid():N}.csv");
        // The second row has an unparseable time and must be dropped, so the index holds one QSO.
        File.WriteAllLines(path, [Row("2026-05-10 12:00:00", "K1ABC", "20m", "CW", "14025.0"), Row("bad", "K1ABC", "20m", "CW", "1")]);
        using var tracker = new LogbookTracker(path);
        var loaded = new TaskCompletionSource<LogbookIndex>();
        // The first Updated event completes the source, and the test waits at most five seconds
        // for it.
        tracker.Updated += (ix, _) => loaded.TrySetResult(ix);
        tracker.Start();
        var index = await loaded.Task.WaitAsync(TimeSpan.FromSeconds(5));
        File.Delete(path);
        Assert.Equal(1, index.Count);
        // Call case is ignored. The same call on its band gives WorkedCall; another call with
        // number 291 on a new band gives NewBand; with number 1, never logged, it gives NewDxcc;
        // the empty index gives Unknown.
        Assert.Equal(WorkedStatus.WorkedCall, index.StatusOf("k1abc", "20m", SpotModeClass.Cw, 291));
        Assert.Equal(WorkedStatus.NewBand, index.StatusOf("W1AW", "40m", SpotModeClass.Cw, 291));
        Assert.Equal(WorkedStatus.NewDxcc, index.StatusOf("W1AW", "40m", SpotModeClass.Cw, 1));
        Assert.Equal(WorkedStatus.Unknown, LogbookIndex.Empty.StatusOf("W1AW", "20m", SpotModeClass.Cw, 1));
    }
}
