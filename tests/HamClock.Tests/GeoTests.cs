using HamClock.Core.Geo;

namespace HamClock.Tests;

public class GeoTests
{
    [Fact]
    public void Placeholder() => Assert.True(true);
}
