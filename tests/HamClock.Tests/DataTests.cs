/*
 * Tests of the embedded reference data: callsign lookup against the bundled country files, an
 * entity's name, flag and zones, the land and border layers of the map at two levels of detail,
 * the country label list, and the gzip zone loader. A point counts as land when an odd number of
 * ring edges crosses a ray from it, summed over all land rings.
 */
using HamClock.Core.Dxcc;
using HamClock.Core.Geo;

namespace HamClock.Tests;

public class DataTests
{
    [Theory]
    [InlineData("SP5ABC", 269)]     // prefix
    [InlineData("4U1A", 206)]       // "=" exception over the prefix 4U (Italy)
    [InlineData("DL1ABC/P", 230)]   // portable suffix
    [InlineData("SP/DL1ABC", 269)]  // country prefix before the call
    public void CallsResolveFromEmbeddedCountryFiles(string call, int number) =>
        Assert.Equal(number, DxccDatabase.Shared.LookupNumber(call));

    [Fact]
    public void EntityHasNameFlagZonesAndLicence()
    {
        // The null-forgiving ! relies on SP5ABC resolving, so a missing entity fails at the
        // property reads.
        var e = DxccDatabase.Shared.Lookup("SP5ABC")!;
        Assert.Equal(("Poland", "PL", "EU", 15, 28, 1.0), (e.Name, e.FlagCode, e.Continent, e.CqZone, e.ItuZone, e.UtcOffsetHours));
        Assert.Contains("AD1C", DxccDatabase.CtyLicense);
    }

    [Theory]
    [InlineData(52.2, 21.0, true)]    // Warsaw
    [InlineData(30.0, -40.0, false)]  // Atlantic
    [InlineData(-85.0, 0.0, true)]    // Antarctica, closed along the pole
    [InlineData(66.0, 179.0, true)]   // Chukotka, east of the cut at 180°
    public void MapLandHoldsPoint(double lat, double lon, bool land)
    {
        var map = MapData.Default!;
        // Borders are fetched with GetBest at detail 1, while the land loop below reads detail
        // levels 0 and 1 with Get.
        Assert.NotNull(map.GetBest(MapLayerKind.Borders, 1));
        for (int lod = 0; lod <= 1; lod++)
            Assert.Equal(land, map.Get(MapLayerKind.Land, lod)!.Features.SelectMany(f => f.Rings).Count(r => Crosses(r, lon, lat)) % 2 == 1);
    }

    // Even-odd ray test, as the map fills its land.
    static bool Crosses(float[] r, double x, double y)
    {
        bool c = false;
        // Rings are flat arrays of x,y pairs, so r.Length / 2 is the vertex count, and j trails i
        // by one vertex, starting at the last to close the ring. An edge toggles the result when
        // it spans y and the point lies left of where the edge meets the line through y.
        for (int i = 0, j = r.Length / 2 - 1; i < r.Length / 2; j = i++)
            if (r[2 * i + 1] > y != r[2 * j + 1] > y && x < (r[2 * j] - r[2 * i]) * (y - r[2 * i + 1]) / (r[2 * j + 1] - r[2 * i + 1]) + r[2 * i]) c = !c;
        return c;
    }

    [Fact]
    public void MapLabelsNameCountries()
    {
        var pl = Assert.Single(MapLabels.All, l => l.Dxcc == 269);
        Assert.Equal(("Poland", 3.0), (pl.Name, pl.MinZoom));
        // Pairs each label with the next to check that the list is sorted by MinZoom ascending.
        Assert.True(MapLabels.All.Zip(MapLabels.All.Skip(1)).All(p => p.First.MinZoom <= p.Second.MinZoom));
    }

    [Fact]
    public void ZonesLoadFromGzipAndFindThePointsZone()
    {
        // CQ 15 as a 10x10 degree square at 50..60N 10..20E, deltas in 0.01 degree units
        const string json = """
            {"format":"HamClock-zones","version":1,"zones":[
             {"kind":"CQ","number":15,"name":"Europe","rings":[[1000,5000,1000,0,0,1000,-1000,0]],"label":[1500,5500]}]}
            """;
        // leaveOpen true keeps packed usable after the gzip stream is disposed, and that disposal
        // flushes the compressed bytes before ToArray.
        using var packed = new MemoryStream();
        using (var gz = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionLevel.Fastest, true))
            gz.Write(System.Text.Encoding.UTF8.GetBytes(json));
        var zones = Zones.Load(packed.ToArray());
        // 55 N 15 E lies inside the square; 45 N lies south of it and gives null.
        Assert.Equal(15, zones.Find(HamZoneKind.Cq, 55, 15)?.Number);
        Assert.Null(zones.Find(HamZoneKind.Cq, 45, 15));
        Assert.Equal(4 * 10, zones.Get(HamZoneKind.Cq, 15)!.Rings[0].Length / 2);   // 10-degree edges split into 1-degree steps
        // A document whose format is not HamClock-zones is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Zones.Load("{\"format\":\"other\"}"u8.ToArray()));
    }
}
