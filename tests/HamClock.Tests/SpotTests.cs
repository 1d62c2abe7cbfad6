/*
 * Checks the spot layer against fixed inputs: cluster line parsing, reference detection in free
 * text, the per-source JSON parsers, merging of duplicate activations and the mode tables. Every
 * time-dependent parse is resolved against one fixed UTC instant, so expected dates never depend
 * on when the tests run.
 */
using System.Text.Json;
using HamClock.Core.Spots;

namespace HamClock.Tests;

public class SpotTests
{
    /// <summary>
    /// 12:30 UTC on 10 May: 1225Z stays on that day, while 2355Z rolls back to 9 May.
    /// </summary>
    static readonly DateTime Now = new(2026, 5, 10, 12, 30, 0, DateTimeKind.Utc);

    [Fact]
    public void ClusterDxDeLineBecomesSpot()
    {
        // The kHz field is scaled to hertz (14074.0 gives 14 074 000), and POTA K-1234 in the
        // comment becomes the program and reference.
        var s = DxSpotParser.TryParse("DX de SP5XYZ:     14074.0  K1ABC        FT8 -12 dB POTA K-1234   1225Z FN42", "node", Now);
        Assert.NotNull(s);
        Assert.Equal("K1ABC", s.Activator);
        Assert.Equal(14_074_000, s.FrequencyHz);
        Assert.Equal("SP5XYZ", s.Spotter);
        Assert.Equal(new DateTime(2026, 5, 10, 12, 25, 0, DateTimeKind.Utc), s.TimeUtc);
        Assert.Equal(("POTA", "K-1234"), (s.Program, s.Reference));
        Assert.Null(s.Grid);                       // the trailing locator is the spotter's
    }

    [Theory]
    [InlineData("DX de SP5XYZ:     14074.0  K1ABC        FT8   2355Z", 9)]     // later than now + 15 min: yesterday
    [InlineData(" 14025.0  JA1XYZ      9-May-2026 2355Z  cw up 1 <DL1AA>", 9)]
    [InlineData(" 7010.0  JA1XYZ      2026-05-09 23:55Z  cw <DL1AA>", 9)]
    public void ClusterTimesAndListingForms(string line, int day)
    {
        // The listing forms carry their own date, so day 9 comes from the text, not from the
        // rollback rule.
        var s = DxSpotParser.TryParse(line, "node", Now);
        Assert.NotNull(s);
        Assert.Equal(day, s.TimeUtc.Day);
    }

    [Theory]
    [InlineData("To ALL de SP5XYZ: hello")]
    [InlineData("DX de SP5XYZ:     14074.0  K1        FT8   1225Z")]   // too-short call
    [InlineData("DX de SP5XYZ:     14074.0  K1ABC     FT8   2575Z")]   // bad time
    public void NonSpotLinesAreRejected(string line) => Assert.Null(DxSpotParser.TryParse(line, "n", Now));

    [Fact]
    public void ReferenceDetectionPrefersWwffOverPota()
    {
        // KFF-0001 also fits the dash-number shape of a park, yet WWFF wins; a code with a slash
        // counts as SOTA.
        Assert.True(SpotRefDetector.TryDetect("qrv KFF-0001 now", out var p, out var r));
        Assert.Equal(("WWFF", "KFF-0001"), (p, r));
        Assert.True(SpotRefDetector.TryDetect("G/LD-001 summit", out p, out _));
        Assert.Equal("SOTA", p);
        Assert.False(SpotRefDetector.TryDetect("599-1234", out _, out _));
    }

    /// <summary>
    /// The document is disposed on return, so the asserts read the spots after it is gone.
    /// </summary>
    static IReadOnlyList<Spot> Parse(SpotSourceKind kind, string json)
    {
        using var doc = JsonDocument.Parse(json);
        return SpotService.Parse(kind, doc.RootElement);
    }

    [Fact]
    public void PotaAnswerKeepsNewestPerActivatorAndReference()
    {
        // Both rows match once letter case is ignored, so the 12:10 row wins (14063 kHz becomes 14
        // 063 000 Hz, and its QRT comment sets IsQrt). The row with an empty activator is dropped.
        var list = Parse(SpotSourceKind.Pota, """
            [{"activator":"k1abc","frequency":"14062","reference":"US-1649","name":"Park","spotTime":"2026-05-10T12:00:00","mode":"CW","spotter":"W1AW","comments":"tnx"},
             {"activator":"K1ABC","frequency":"14063","reference":"us-1649","name":"Park","spotTime":"2026-05-10T12:10:00","mode":"CW","spotter":"W1AW","comments":"QRT"},
             {"activator":"","frequency":"7000","reference":"US-1"}]
            """);
        var s = Assert.Single(list);
        Assert.Equal(("POTA", "K1ABC", 14_063_000L), (s.Program, s.Activator, s.FrequencyHz));
        Assert.True(s.IsQrt);
    }

    [Fact]
    public void SotaAnswerJoinsAssociationAndSkipsTests()
    {
        // G and LD-001 join as G/LD-001, 14.062 is read as MHz (14 062 000 Hz), and the TEST row
        // is skipped.
        var list = Parse(SpotSourceKind.Sota, """
            [{"activatorCallsign":"g4abc","frequency":"14.062","summitCode":"LD-001","associationCode":"G","summitName":"Scafell","timeStamp":"2026-05-10T12:00:00","mode":"cw","callsign":"M0XYZ","comments":""},
             {"activatorCallsign":"G4ABC","frequency":"7.032","summitCode":"LD-002","associationCode":"G","type":"TEST","timeStamp":"2026-05-10T12:00:00"}]
            """);
        var s = Assert.Single(list);
        Assert.Equal(("G/LD-001", 14_062_000L), (s.Reference, s.FrequencyHz));
    }

    [Fact]
    public void NonArrayAnswerGivesNoSpots()
    {
        Assert.Empty(Parse(SpotSourceKind.Wwff, """{"error":"x"}"""));
    }

    [Fact]
    public void DxHeatAnswerSkipsBeaconsAndBadLocators()
    {
        // Date is read day first (10/5/26 is 10 May 2026). The beacon row is dropped and the HTML
        // entity is decoded. The two-letter locator xx becomes null, while its row still parses.
        // The expected DateTime has no Kind, which DateTime equality ignores.
        var list = Parse(SpotSourceKind.DxHeat, """
            [{"DXCall":"ja1xyz","Frequency":"21074","Date":"10/5/26","Time":"12:05","Spotter":"sp5xyz","Mode":"FT8","Comment":"tnx &amp; 73","DXLocator":"PM95"},
             {"DXCall":"JA1BCN","Frequency":"14100","Date":"10/5/26","Time":"12:06","Beacon":true},
             {"DXCall":"VK2ABC","Frequency":"14200","Date":"10/5/2026","Time":"1:02","DXLocator":"xx"}]
            """);
        Assert.Equal(2, list.Count);
        var ja = list.Single(s => s.Activator == "JA1XYZ");
        Assert.Equal(("tnx & 73", "PM95", new DateTime(2026, 5, 10, 12, 5, 0)), (ja.Comments, ja.Grid, ja.TimeUtc));
        Assert.Null(list.Single(s => s.Activator == "VK2ABC").Grid);
    }

    [Fact]
    public void MergerJoinsTheSameActivationFromTwoSources()
    {
        var t = Now;
        var a = new Spot("POTA", "K1ABC", 14_062_000, "CW", "US-1649", "Park", t, "W1AW", "", 42, -71, "FN42") { SourceKinds = SpotSourceKind.Pota };
        // The same activation two minutes later, 500 Hz up, from Telnet and without a mode: the
        // merge ORs the source flags and keeps CW.
        var b = a with { TimeUtc = t.AddMinutes(2), FrequencyHz = 14_062_500, SourceKinds = SpotSourceKind.Telnet, Mode = "" };
        var m = Assert.Single(SpotMerger.Merge([a, b]));
        Assert.Equal(SpotSourceKind.Pota | SpotSourceKind.Telnet, m.SourceKinds);
        Assert.Equal("CW", m.Mode);
    }

    [Theory]
    [InlineData("FT8", 14_074_000L, SpotModeClass.Data)]
    [InlineData("SSB", 7_150_000L, SpotModeClass.Phone)]
    [InlineData("CW", 7_010_000L, SpotModeClass.Cw)]
    public void ModesClassifyAndTune(string mode, long hz, SpotModeClass cls)
    {
        Assert.Equal(cls, SpotModes.Classify(mode));
        Assert.NotNull(SpotModes.ToRadioMode(mode, hz));
    }
}
