/*
 * Parser tests for propagation and space-weather inputs: HamQSL solar XML, NOAA JSON series in
 * table and object forms, a sunspot forecast, an aurora grid, a DRAP text grid, MUF contour
 * GeoJSON, DR2W band lookup, a banner fetch over HTTP, and sun and moon calculations. Most tests
 * feed text from memory and check both a good parse and the exception or empty result on malformed
 * input. The banner test serves one response from a TCP listener on a free loopback port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using HamClock.Core.Propagation;

namespace HamClock.Tests;

public class PropagationTests
{
    [Fact]
    public void HamQslXmlGivesIndicesAndBandConditions()
    {
        var d = SolarData.Parse("""
            <solar><solardata><updated>10 May 2026 1200 GMT</updated><solarflux>152</solarflux><aindex>8</aindex>
            <kindex>2</kindex><xray>M2.5</xray><sunspots>120</sunspots><calculatedconditions>
            <band name="80m-40m" time="day">Fair</band><band name="80m-40m" time="night">Good</band>
            <band name="12m-10m" time="day">Poor</band></calculatedconditions></solardata></solar>
            """);
        // The indices are nullable and set here because their tags are present.
        Assert.Equal((152d, 2d), (d.SolarFlux!.Value, d.KIndex!.Value));
        // The class string M2.5 is turned into the number 3.25, checked to three decimals.
        Assert.Equal(3.25, d.XRayLevel!.Value, 3);
        // Day and night rows with the same band name merge into one BandCondition.
        Assert.Equal(new BandCondition("80m-40m", BandQuality.Fair, BandQuality.Good), d.Bands[0]);
        // 12m-10m has only a day row, so its Night stays Unknown.
        Assert.Equal(BandQuality.Unknown, d.Bands[1].Night);
        // A solar element without solardata throws FormatException.
        Assert.Throws<FormatException>(() => SolarData.Parse("<solar/>"));
    }

    [Fact]
    public void NoaaSeriesReadsTableAndObjectForms()
    {
        var table = SpaceWeatherService.Series(Encoding.UTF8.GetBytes("""
            [["time_tag","Kp","a_running"],["2026-05-10 03:00:00.000","2.33","7"],["2026-05-10 00:00:00.000","1.67","5"]]
            """), "Kp");
        // In table form the first row names the columns and Kp is picked by name; values come out
        // in time order, so the later 2.33 follows 1.67.
        Assert.Equal([1.67, 2.33], table.Select(v => v.Value));
        var objects = SpaceWeatherService.Series(Encoding.UTF8.GetBytes("""
            [{"time_tag":"2026-05-10T00:00:00","flux":151},{"time_tag":"2026-05-11T00:00:00","kp_index":3}]
            """), "flux", "kp_index");
        Assert.Equal(2, objects.Count);
        // Null input gives an empty series rather than an exception.
        Assert.Empty(SpaceWeatherService.Series(null, "Kp"));
    }

    [Fact]
    public void SsnForecastByMonth()
    {
        // Time tags are cut to year-month, and the SSN may be a number or a numeric string.
        var d = SsnForecast.Parse("""[{"time-tag":"2026-05","predicted_ssn":101.5},{"time-tag":"2026-06-01","predicted_ssn":"99"}]"""u8);
        Assert.Equal(101.5, d["2026-05"]);
        Assert.Equal(99, d["2026-06"]);
    }

    [Fact]
    public void AuroraGridFromOvationPoints()
    {
        // Builds a full 360 by 181 grid of [lon, lat, value] triples, all zero except 80 at 10 E
        // 65 N.
        var sb = new StringBuilder("""{"Observation Time":"2026-05-10T12:00:00Z","Forecast Time":"2026-05-10T12:30:00Z","coordinates":[""");
        for (int lon = 0; lon < 360; lon++)
            for (int lat = -90; lat <= 90; lat++)
                sb.Append($"[{lon},{lat},{(lat == 65 && lon == 10 ? 80 : 0)}],");
        // Drops the trailing comma left by the loop.
        sb.Length--;
        sb.Append("]}");
        var m = AuroraMap.Parse(Encoding.UTF8.GetBytes(sb.ToString()));
        Assert.Equal(80, m.Value(10, 65));
        // Longitude 370 wraps to 10.
        Assert.Equal(80, m.Value(370, 65));
        // Input lacking Observation Time and holding a single point is rejected with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => AuroraMap.Parse("""{"Forecast Time":"2026-05-10T12:30:00Z","coordinates":[[0,0,5]]}"""u8));
    }

    [Fact]
    public void DrapGridParsesAndRejectsRaggedRows()
    {
        const string head = "# Product Valid At : 2026-05-10 12:00 UTC\n#  X-RAY Message : none\n";
        // The first non-comment line lists longitudes and the --- line is skipped; each following
        // row is a latitude, a bar and one value per longitude.
        var g = DrapGrid.Parse(head + " -10 0 10\n---\n 20 | 1 2 3\n-20 | 4 5 6\n");
        // Latitudes come back ascending, so rows listed 20 then -20 are reversed and g[0, 1] is
        // the -20 row at longitude 0, value 5.
        Assert.Equal([-20d, 20d], g.Latitudes);
        Assert.Equal(5, g[0, 1]);
        // The product time is read from the Product Valid At header.
        Assert.Equal(new DateTime(2026, 5, 10, 12, 0, 0), g.ProductTimeUtc);
        // A row with two values under three declared longitudes throws.
        Assert.Throws<InvalidDataException>(() => DrapGrid.Parse(head + " -10 0 10\n 20 | 1 2\n-20 | 4 5 6\n"));
    }

    [Fact]
    public void MufContoursGroupByValueAndColour()
    {
        var c = MufMapService.ParseContours(Encoding.UTF8.GetBytes("""
            {"features":[
             {"geometry":{"type":"LineString","coordinates":[[10,50],[11,51]]},"properties":{"level-value":14,"stroke":"#f00"}},
             {"geometry":{"type":"MultiLineString","coordinates":[[[0,0],[1,1]],[[2,2]]]},"properties":{"title":"7"}}]}
            """));
        // The values come from level-value or else the title, and come back ascending, 7 then 14,
        // though the input lists 14 first.
        Assert.Equal([7d, 14d], c.Select(x => x.Value));
        // A document with no features throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => MufMapService.ParseContours("{}"u8.ToArray()));
    }

    [Theory]
    [InlineData(14_074_000L, "20M")]
    [InlineData(5_357_000L, null)]
    public void Dr2wBandForFrequency(long hz, string? band)
    {
        // 14.074 MHz falls in 20M; 5.357 MHz maps to no band and gives null.
        Assert.Equal(band, Dr2wMaps.BandOf(hz));
        // ImageUrl is checked on every case, independent of hz.
        Assert.EndsWith("/20M/dr2w_20M_05.png", Dr2wMaps.ImageUrl("europe", "20M", 29));
    }

    [Fact]
    public async Task BannerBytesComeFromTheUrlAndNullOnError()
    {
        // Port 0 asks the OS for a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Serves exactly one request: reads it, answers 200 with a three-byte body, and closes.
        var serve = Task.Run(async () =>
        {
            using var c = await listener.AcceptTcpClientAsync();
            var s = c.GetStream();
            var buf = new byte[4096];
            await s.ReadAsync(buf);
            await s.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 3\r\nConnection: close\r\n\r\nGIF"u8.ToArray());
        });
        var bytes = await SolarService.GetBytesAsync($"http://127.0.0.1:{port}/solarbc.php");
        await serve;
        listener.Stop();
        Assert.Equal("GIF"u8.ToArray(), bytes);
        // The listener is stopped by now, so the second request cannot connect and GetBytesAsync
        // returns null.
        Assert.Null(await SolarService.GetBytesAsync($"http://127.0.0.1:{port}/solarbc.php"));
    }

    [Fact]
    public void SunAndMoonPositions()
    {
        // At the June solstice the subsolar latitude is close to the axial tilt, about 23.4
        // degrees.
        var (lat, _) = SunCalc.SubsolarPoint(new DateTime(2026, 6, 21, 12, 0, 0, DateTimeKind.Utc));
        Assert.InRange(lat, 23.3, 23.5);
        // On 21 June, Warsaw has both a sunrise and a sunset, and sunrise comes first.
        var (rise, set) = SunCalc.RiseSet(52.2, 21.0, new DateTime(2026, 6, 21, 0, 0, 0, DateTimeKind.Utc));
        Assert.True(rise < set);
        // Illumination is a fraction from 0 to 1.
        Assert.InRange(MoonCalc.Illumination(DateTime.UtcNow), 0, 1);
    }
}
