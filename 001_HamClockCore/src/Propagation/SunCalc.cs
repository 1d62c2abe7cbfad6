namespace HamClock.Core.Propagation;

/// <summary>
/// Położenie Słońca: punkt podsłoneczny, wysokość nad horyzontem oraz chwile
/// wschodu i zachodu.
/// </summary>
public static class SunCalc
{
    private const double Deg = Math.PI / 180.0;

    /// <summary>
    /// Wysokość środka tarczy Słońca przyjmowana za horyzont przy wschodzie
    /// i zachodzie: -0.833 stopnia, nie 0.
    /// </summary>
    public const double HorizonDeg = -0.833;

    /// <summary>
    /// Punkt podsłoneczny dla chwili UTC: szerokość równa deklinacji Słońca oraz
    /// długość geograficzna, nad którą Słońce stoi w zenicie.
    /// </summary>
    public static (double LatDeg, double LonDeg) SubsolarPoint(DateTime utc)
    {
        // Dni od epoki J2000.0.
        double d = (ToUtc(utc) - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
        double L = (280.46 + 0.9856474 * d) * Deg;      // średnia długość Słońca
        double g = (357.528 + 0.9856003 * d) * Deg;     // anomalia średnia
        double lambda = L + (1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g)) * Deg;  // długość ekliptyczna
        double eps = (23.439 - 0.0000004 * d) * Deg;    // nachylenie ekliptyki

        double dec = Math.Asin(Math.Sin(eps) * Math.Sin(lambda));
        double ra = Math.Atan2(Math.Cos(eps) * Math.Sin(lambda), Math.Cos(lambda));

        double gmst = 18.697374558 + 24.06570982441908 * d;           // średni czas gwiazdowy Greenwich w godzinach
        double lon = ra / Deg - gmst * 15;
        // For example, lon 190 becomes -170; the result lies in [-180, 180).
        lon -= Math.Floor((lon + 180) / 360) * 360;                   // w [-180, 180]
        return (dec / Deg, lon);
    }

    public static double ElevationDeg(double lat, double lon, DateTime utc)
    {
        var (dec, subLon) = SubsolarPoint(utc);
        return ElevationDeg(lat, lon, dec, subLon);
    }

    /// <summary>
    /// Wysokość Słońca oglądanego z punktu, gdy punkt podsłoneczny jest już znany,
    /// np. gdy <see cref="SubsolarPoint"/> liczymy raz dla wielu punktów.
    /// </summary>
    public static double ElevationDeg(double lat, double lon, double subsolarLat, double subsolarLon)
    {
        double sinEl = Math.Sin(lat * Deg) * Math.Sin(subsolarLat * Deg)
                     + Math.Cos(lat * Deg) * Math.Cos(subsolarLat * Deg) * Math.Cos((lon - subsolarLon) * Deg);
        // The clamp keeps rounding error just outside [-1, 1] from turning Asin into NaN.
        return Math.Asin(Math.Clamp(sinEl, -1, 1)) / Deg;
    }

    /// <summary>
    /// Wschód i zachód Słońca nad punktem w podanej dobie UTC: skanowanie co minutę,
    /// interpolacja liniowa przejścia przez horyzont. <c>null</c> tam, gdzie doba jest bez
    /// wschodu lub bez zachodu (obszary polarne).
    /// </summary>
    public static (DateTime? Rise, DateTime? Set) RiseSet(double lat, double lon, DateTime dayUtc)
    {
        // Only the date part is used, so the scan always covers 00:00 to 24:00 UTC whatever time
        // of day is passed in.
        DateTime day = ToUtc(dayUtc).Date;
        DateTime? rise = null, set = null;
        // Values are taken relative to HorizonDeg, so a sign change marks the moment of rise or
        // set.
        double prev = ElevationDeg(lat, lon, day) - HorizonDeg;
        for (int min = 1; min <= 24 * 60 && (rise is null || set is null); min++)
        {
            DateTime t = day.AddMinutes(min);
            double cur = ElevationDeg(lat, lon, t) - HorizonDeg;
            // The crossing is placed by linear interpolation. For example, prev -0.2 and cur 0.1
            // put it 1/3 minute before t.
            if (prev < 0 && cur >= 0 && rise is null)
                rise = t.AddMinutes(-cur / (cur - prev));
            else if (prev >= 0 && cur < 0 && set is null)
                set = t.AddMinutes(-cur / (cur - prev));
            prev = cur;
        }
        return (Round(rise), Round(set));
    }

    /// <summary>Zaokrąglenie do pełnej minuty.</summary>
    private static DateTime? Round(DateTime? t) => t is { } v
        ? new DateTime(v.Ticks - v.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddMinutes(v.Second >= 30 ? 1 : 0)
        : null;

    private static DateTime ToUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };
}
