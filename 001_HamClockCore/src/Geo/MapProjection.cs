namespace HamClock.Core.Geo;

/// <summary>
/// Przeliczenie szerokości geograficznej na współrzędną pionową mapy: odwzorowanie
/// walcowe Millera (w stopniach), a dla odwzorowania równoodległościowego sama szerokość.
/// </summary>
public static class MapProjection
{
    private const double Deg = Math.PI / 180;

    public static double Y(MapProjectionKind kind, double latDeg)
    {
        if (kind == MapProjectionKind.Equirectangular) return latDeg;
        latDeg = Math.Clamp(latDeg, -90, 90);
        // Miller projection: y = 1.25·ln(tan(45° + 0.4·lat)), given in degrees; at 90° this is
        // about 131.9, which is MaxY.
        return 1.25 * Math.Log(Math.Tan(Math.PI / 4 + 0.4 * latDeg * Deg)) / Deg;
    }

    public static double Lat(MapProjectionKind kind, double y)
    {
        if (kind == MapProjectionKind.Equirectangular) return Math.Clamp(y, -90, 90);
        // Exact inverse of Y: lat = 2.5·atan(e^(0.8·y)) − 5π/8.
        return Math.Clamp((2.5 * Math.Atan(Math.Exp(0.8 * y * Deg)) - 5 * Math.PI / 8) / Deg, -90, 90);
    }

    public static double MaxY(MapProjectionKind kind) => Y(kind, 90);
}
