using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>Low-precision geocentric lunar position, age, illumination and phase name.</summary>
public static class MoonCalc
{
    const double Deg = Math.PI / 180;

    static readonly DateTime NewMoonEpoch = new(2000, 1, 6, 18, 14, 0, DateTimeKind.Utc);
    const double SynodicMonth = 29.530588853;

    /// <summary>Sub-lunar point (lat°, lon°) + distance km, from a compact sine series.</summary>
    public static (double LatDeg, double LonDeg, double DistKm) SublunarPoint(DateTime utc)
    {
        // T is in days since 2000-01-01 12:00 UTC, so the rates below are degrees per day.
        // Subtraction ignores DateTime.Kind, so pass UTC.
        double T = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
        double L0 = (218.316 + 13.176396 * T) * Deg;
        double M = (134.963 + 13.064993 * T) * Deg;
        double F = (93.272 + 13.22935 * T) * Deg;
        double lam = L0 + (6.289 * Deg) * Math.Sin(M);     // moon longitude
        double bet = (5.128 * Deg) * Math.Sin(F);          // moon latitude
        double dist = 385001 - 20905 * Math.Cos(M);        // distance km
        double eps = 0.40909994067971484;                  // obliquity of the ecliptic
        // ecliptic → equatorial
        double ra = Math.Atan2(Math.Sin(lam) * Math.Cos(eps) - Math.Tan(bet) * Math.Sin(eps), Math.Cos(lam));
        double dec = Math.Asin(Math.Sin(bet) * Math.Cos(eps) + Math.Cos(bet) * Math.Sin(eps) * Math.Sin(lam));
        double gmst = 280.46061837 + 360.98564736629 * T;
        double lon = (ra / Deg - gmst);
        // Wraps into [-180, 180). GMST is never reduced, so this also removes the whole turns.
        // Example: 200 becomes -160.
        lon -= Math.Floor((lon + 180) / 360) * 360;
        return (dec / Deg, lon, dist);
    }

    /// <summary>Moon age (days since new): difference from the new-moon epoch mod synodic month.</summary>
    public static double AgeDays(DateTime utc)
    {
        // The % operator keeps the dividend's sign, so dates before the epoch give a negative
        // remainder, which is shifted up by one month.
        double d = (utc - NewMoonEpoch).TotalDays % SynodicMonth;
        if (d < 0) d += SynodicMonth;
        return d;
    }

    /// <summary>Visible fraction (0=new, 1=full): f = (1 − cos)/2 cosine approximation.</summary>
    public static double Illumination(DateTime utc)
    {
        double age = AgeDays(utc);
        // Example: age 7.38 d gives 0.5, and age 14.77 d gives 1.
        return (1 - Math.Cos(2 * Math.PI * age / SynodicMonth)) / 2;
    }

    public static bool IsWaxing(DateTime utc) => AgeDays(utc) < SynodicMonth / 2;

    /// <summary>Localized phase name from the fraction of the synodic month elapsed.</summary>
    public static string PhaseName(DateTime utc)
    {
        double frac = AgeDays(utc) / SynodicMonth;
        // New Moon covers both ends of the cycle, about one day either side of new.
        return frac < 0.034 || frac >= 0.966 ? Lang.getText("Moon", "New", "New Moon")
            : frac < 0.216 ? Lang.getText("Moon", "WaxingCrescent", "Waxing crescent")
            : frac < 0.284 ? Lang.getText("Moon", "FirstQuarter", "First quarter")
            : frac < 0.466 ? Lang.getText("Moon", "WaxingGibbous", "Waxing gibbous")
            : frac < 0.534 ? Lang.getText("Moon", "Full", "Full Moon")
            : frac < 0.716 ? Lang.getText("Moon", "WaningGibbous", "Waning gibbous")
            : frac < 0.784 ? Lang.getText("Moon", "LastQuarter", "Last quarter")
            : Lang.getText("Moon", "WaningCrescent", "Waning crescent");
    }

    /// <summary>Moon altitude above horizon (deg) for an observer, using the sub-lunar point with the sun-altitude formula.</summary>
    public static double ElevationDeg(double lat, double lon, DateTime utc)
    {
        var (mlat, mlon, _) = SublunarPoint(utc);
        // The distance is dropped, so the result does not depend on how near the moon is.
        return SunCalc.ElevationDeg(lat, lon, mlat, mlon);
    }
}
