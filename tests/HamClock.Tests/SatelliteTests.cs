/*
 * Tests of the satellite code: TLE parsing with checksum checks, SGP4 positions compared with
 * published verification values, pass prediction for low and geostationary orbits, and
 * SatelliteService loading a TLE file and a transponder CSV from a directory. The element sets
 * cover a near-Earth orbit, 12-hour and 24-hour resonant orbits, and low orbits for pass searches.
 */
using HamClock.Core.Satellites;

namespace HamClock.Tests;

public class SatelliteTests
{
    // Zestawy z pliku weryfikacyjnego SGP4-VER.TLE (Vallado i in. 2006).
    private const string Near00005 =
        "1 00005U 58002B   00179.78495062  .00000023  00000-0  28098-4 0  4753\n" +
        "2 00005  34.2682 348.7242 1859667 331.7664  19.3264 10.82419157413667";
    /// <summary>
    /// 12-hour Molniya orbit with eccentricity 0.6877146.
    /// </summary>
    private const string Molniya08195 =
        "1 08195U 75081A   06176.33215444  .00000099  00000-0  11873-3 0   813\n" +
        "2 08195  64.1586 279.0717 6877146 264.7651  20.2257  2.00491383225656";
    /// <summary>
    /// Geostationary: inclination near 0 and about one revolution per day.
    /// </summary>
    private const string Geo28626 =
        "1 28626U 05008A   06176.46683397 -.00000205  00000-0  10000-3 0  2190\n" +
        "2 28626   0.0019 286.9433 0000335  13.7918  55.6504  1.00270176  4891";
    /// <summary>
    /// Low orbit at about 15.56 revolutions per day, used for the pass search.
    /// </summary>
    private const string Leo06251 =
        "1 06251U 62025E   06176.82412014  .00008885  00000-0  12808-3 0  3985\n" +
        "2 06251  58.0579  54.0425 0030035 139.1568 221.1854 15.56387291  6774";
    /// <summary>
    /// Near-polar low orbit at 98.4 degrees inclination.
    /// </summary>
    private const string Leo28057 =
        "1 28057U 03049A   06177.78615833  .00000060  00000-0  35940-4 0  1836\n" +
        "2 28057  98.4283 247.6961 0000884  88.1964 271.9322 14.35478080140550";

    /// <summary>
    /// Assert.Single fails the test unless the text parses to exactly one set.
    /// </summary>
    private static Tle One(string text) => Assert.Single(Tle.ParseFile(text));

    /// <summary>Positions from tcppver.out: near-Earth, 12 h resonant Molniya, 24 h resonant GEO.</summary>
    [Theory]
    [InlineData(Near00005, 360.0, -7154.03120202, -3783.17682504, -3536.19412294)]
    [InlineData(Near00005, 4320.0, -9060.47373569, 4658.70952502, 813.68673153)]
    [InlineData(Molniya08195, 1440.0, 2890.80638268, -15446.43952300, 948.77010176)]
    [InlineData(Molniya08195, 2880.0, 3417.20931586, -16038.79510665, 1894.74934058)]
    [InlineData(Geo28626, 720.0, -42103.20138132, 2291.06228893, -0.13274964)]
    [InlineData(Geo28626, 1440.0, 42119.96263499, -1925.77567263, -0.19827433)]
    public void Propagate_MatchesPublishedVerification(string tle, double minutes, double x, double y, double z)
    {
        var t = One(tle);
        // Propagate gives the position vector r in km at epoch plus the given minutes; the
        // velocity is discarded.
        Assert.True(new Sgp4(t).Propagate(t.EpochUtc.AddMinutes(minutes), out var r, out _));
        // The tolerance is 1 km of straight-line distance, and the message prints the miss.
        Assert.True((r - new Vec3(x, y, z)).Length < 1.0, $"{r} off by {(r - new Vec3(x, y, z)).Length:0.000} km");
    }

    [Fact]
    public void ParseFile_ReadsThreeAndTwoLineSets()
    {
        // A three-line set with a name line, followed by CRLF and a blank line, then a two-line
        // set with no name.
        var list = Tle.ParseFile("0 OLD SAT\n" + Near00005 + "\r\n\r\n" + "1 88888U          80275.98708465  .00073094  13844-3  66816-4 0    87\n" +
                                 "2 88888  72.8435 115.9689 0086731  52.6988 110.5714 16.05824518  1058\n");
        Assert.Equal(2, list.Count);
        Assert.Equal(("OLD SAT", 5), (list[0].Name, list[0].Norad));
        // Epoch day 179.78495062 of leap year 2000 is 27 June, and 0.78495062 × 24 h is
        // 18:50:19.734.
        Assert.Equal(new DateTime(2000, 6, 27, 18, 50, 19, 734, DateTimeKind.Utc), list[0].EpochUtc, TimeSpan.FromMilliseconds(1));
        // The eccentricity field 1859667 has an implied leading decimal point.
        Assert.Equal(0.1859667, list[0].Eccentricity, 9);
        // B* 28098-4 means 0.28098 × 10^-4.
        Assert.Equal(2.8098e-5, list[0].BStar, 12);
        // The period in minutes is 1440 divided by the mean motion in revolutions per day.
        Assert.Equal(1440 / 10.82419157, list[0].PeriodMin, 6);
        // Without a name line the NORAD field becomes the name, and the two-digit year 80 maps to
        // 1980.
        Assert.Equal(("88888", 1980), (list[1].Name, list[1].EpochUtc.Year));
    }

    /// <summary>
    /// One changed digit breaks the modulo-10 checksum of its line, so the set is dropped and the
    /// result is empty.
    /// </summary>
    [Theory]
    [InlineData("4753", "4754")]            // line 1 checksum digit
    [InlineData("413667", "413668")]        // line 2 checksum digit
    [InlineData("1859667", "1859668")]      // an element changed, checksum not
    public void ParseFile_RejectsBadChecksum(string from, string to)
        => Assert.Empty(Tle.ParseFile("BAD\n" + Near00005.Replace(from, to)));

    [Fact]
    public void Find_LowOrbitPasses_RiseBeforeSet()
    {
        var t = One(Leo06251);
        var sat = new Sgp4(t);
        var obs = new Observer(52.23, 21.01);
        var passes = SatPasses.Find(sat, obs, t.EpochUtc, TimeSpan.FromDays(1));
        // At 15.56 revolutions per day, the satellite gives several passes over Warsaw in a day,
        // and at least three are required.
        Assert.True(passes.Count >= 3);
        foreach (var p in passes)
        {
            Assert.True(p.Aos < p.Tca && p.Tca < p.Los && p.Duration < TimeSpan.FromMinutes(20));
            // Elevation at AOS and LOS lies within 0.2 degrees of the horizon, so the crossings
            // are refined and not just sampled.
            Assert.True(Math.Abs(SatGeo.Elevation(sat, obs, p.Aos)) < 0.2 && Math.Abs(SatGeo.Elevation(sat, obs, p.Los)) < 0.2);
            // MaxElDeg must be at least the elevation 30 s after TCA, showing that TCA is near the
            // peak.
            Assert.True(p.MaxElDeg > 0 && p.MaxElDeg >= SatGeo.Elevation(sat, obs, p.Tca.AddSeconds(30)));
        }
        var next = SatPasses.Next(sat, obs, t.EpochUtc, 30);
        // Next with a 30-degree minimum returns the first pass from Find that reaches 30 degrees.
        Assert.Equal(passes.First(p => p.MaxElDeg >= 30).Aos, next!.Aos);
    }

    [Fact]
    public void Find_GeostationaryInView_IsAlwaysVisible()
    {
        var t = One(Geo28626);
        var sat = new Sgp4(t);
        // Putting the observer at the sub-satellite longitude at 40 N keeps the satellite high all
        // day.
        Assert.True(SatGeo.SubPoint(sat, t.EpochUtc, out _, out double lon, out _));
        var pass = Assert.Single(SatPasses.Find(sat, new Observer(40, lon), t.EpochUtc, TimeSpan.FromHours(24)));
        // A satellite above the horizon for the whole window gives one pass flagged as always
        // visible and in progress.
        Assert.True(pass.AlwaysVisible && pass.InProgress && pass.MaxElDeg > 40);
        // LOS is clipped to the end of the 24-hour search window.
        Assert.Equal(t.EpochUtc.AddHours(24), pass.Los);
        // From the opposite longitude the satellite is below the horizon, so no pass is found even
        // with a zero minimum.
        Assert.Null(SatPasses.Next(sat, new Observer(40, lon + 180), t.EpochUtc, 0));
    }

    [Fact]
    public void Service_LoadsRigAndLogTleFile_IntoPositionsPassesAndTransponders()
    {
        var dir = Directory.CreateTempSubdirectory("hamclock-sat").FullName;
        try
        {
            // Five named sets are written as one amateur.tle in the directory the service reads.
            File.WriteAllText(Path.Combine(dir, "amateur.tle"), string.Join("\n",
                "SAT 5", Near00005, "MOLNIYA 2-14", Molniya08195, "XM-3", Geo28626,
                "DELTA 1 DEB (DLT)", Leo06251, "CBERS 2", Leo28057));
            // In this semicolon CSV, 6251 is an FM transponder with CTCSS 67, and 28057 is an
            // inverting linear one with an empty name.
            File.WriteAllText(Path.Combine(dir, "transponders.csv"),
                "norad;name;lotw;desc;upLow;upHigh;downLow;downHigh;mode;upMode;invert;ctcss\n" +
                "6251;Delta;DELTA-1;FM voice;145990000;145990000;437800000;437800000;FM;FM;0;67.0\n" +
                "28057;;;Linear;435200000;435230000;145930000;145960000;USB;LSB;1;0\n");
            var svc = new SatelliteService { DalvoBexSatDir = dir };
            // Metadata is reloaded from the directory before the TLE load, which is called with a
            // null argument.
            svc.ReloadMeta();
            Assert.True(svc.LoadFromDalvoBex(null));

            // Order() sorts the NORAD numbers so that the check ignores file order.
            Assert.Equal([5, 6251, 8195, 28057, 28626], svc.All.Select(s => s.Norad).Order());
            // Only the two satellites listed in the CSV report transponders.
            Assert.Equal([28057, 6251], svc.TransponderSatellites);
            var delta = svc.Get(6251)!;
            var fm = delta.Transponders[0];
            // The CSV name Delta becomes DisplayName. Uplink 145.99 MHz with downlink 437.8 MHz is
            // V/U, and equal low and high edges are expected as not linear.
            Assert.Equal(("Delta", "DELTA-1", "V/U", false, 67.0), (delta.DisplayName, delta.LotwName, fm.SatMode, fm.Linear, fm.Ctcss));
            var lin = svc.Get(28057)!.Transponders[0];
            // The down centre is the mean of 145930000 and 145960000, which is 145945000 Hz; up
            // near 435 MHz and down near 145 MHz give U/V.
            Assert.Equal(("U/V", true, true, 145945000.0), (lin.SatMode, lin.Linear, lin.Invert, lin.DownCenter));

            var obs = new Observer(52.23, 21.01);
            var at = delta.Tle.EpochUtc;
            var pos = SatelliteService.Positions(svc.All, obs, at);
            Assert.Equal(5, pos.Count);
            // Every satellite must give a valid look angle, an altitude above 100 km and a
            // positive footprint at the Delta epoch.
            Assert.All(pos, p => Assert.True(p.Look.Ok && p.AltKm > 100 && p.FootprintDeg > 0));
            // Searches from Delta's own epoch with a 5-degree minimum elevation.
            var pass = SatPasses.Next(delta.Model, obs, at, 5);
            Assert.NotNull(pass);
            Assert.True(pass.Aos < pass.Los);
        }
        finally { Directory.Delete(dir, true); }
    }
}
