namespace HamClock.Core.Satellites;

/// <summary>Mechanika orbity z TLE: półoś wielka z ruchu średniego, klasa
/// orbity, ikona, promień rysowania na mapie i długość śladu.</summary>
public static class SatOrbits
{
    /// <summary>Stała grawitacyjna Ziemi [km³/s²].</summary>
    public const double MuKm3S2 = 398600.4418;

    public const double EarthRadiusKm = 6378.137;   // promień równikowy, WGS-84

    /// <summary>Półoś wielka [km] z ruchu średniego (III prawo Keplera).</summary>
    public static double SemiMajorAxisKm(Tle t)
    {
        // Non-positive mean motion falls back to the Earth radius, giving zero mean altitude.
        if (t.MeanMotionRevDay <= 0) return EarthRadiusKm;
        // Revolutions per day to rad/s; 15.5 rev/day gives about 0.001127 rad/s and a ≈ 6797 km.
        double wRadS = t.MeanMotionRevDay * 2.0 * Math.PI / 86400.0;
        return Math.Pow(MuKm3S2 / (wRadS * wRadS), 1.0 / 3.0);
    }

    /// <summary>Średnia wysokość nad promieniem równikowym Ziemi [km].</summary>
    public static double MeanAltitudeKm(Tle t) => SemiMajorAxisKm(t) - EarthRadiusKm;

    /// <summary>Klasa orbity.</summary>
    public static OrbitClass ClassOf(Tle t)
    {
        // Eccentricity is checked first, so an eccentric orbit with a day-long period is HEO, not
        // GEO.
        if (t.Eccentricity > 0.1) return OrbitClass.Heo;     // specjalny przypadek
        // GEO: okres bliski dobie.
        if (t.PeriodMin > 1300 && t.PeriodMin < 1600) return OrbitClass.Geo;

        double a = MeanAltitudeKm(t);
        // Altitude is above the equatorial radius: a ≈ 6797 km gives ≈ 419 km, LeoLow.
        return a < 600 ? OrbitClass.LeoLow : a < 1000 ? OrbitClass.LeoMid : OrbitClass.LeoHigh;
    }

    /// <summary>Ikona: stacje (ISS, Tiangong) albo wg klasy orbity.</summary>
    public static SatIconKind KindOf(int norad, OrbitClass c)
    {
        if (norad is 25544 or 48274) return SatIconKind.Station;
        return c switch
        {
            OrbitClass.Heo => SatIconKind.Heo,
            OrbitClass.Geo => SatIconKind.Geo,
            _              => SatIconKind.Cube,
        };
    }

    /// <summary>Promień rysowania względem promienia Ziemi: liniowo do 1600 km,
    /// wyżej z nasyceniem.</summary>
    public static double DisplayRadius(double altKm)
    {
        if (altKm < 0) altKm = 0;
        return altKm <= 1600
            ? 1.0 + altKm / EarthRadiusKm
            : 1.25085695086198360 + 0.07 * (1.0 - Math.Exp(-(altKm - 1600.0) / 8000.0));
    }

    /// <summary>Długość śladu [min]: 1/12 okresu, w granicach 3-30.</summary>
    public static double TrailMinutes(Tle t)
        => Math.Clamp((t.PeriodMin > 0 ? t.PeriodMin : 100) / 12.0, 3, 30);

    /// <summary>Nazwa klasy do wyświetlenia.</summary>
    public static string ClassName(OrbitClass c) => c switch
    {
        OrbitClass.LeoLow  => "LEO < 600 km",
        OrbitClass.LeoMid  => "LEO 600-1000 km",
        OrbitClass.LeoHigh => "LEO / MEO > 1000 km",
        OrbitClass.Geo     => "GEO",
        _                  => "HEO",
    };
}
