/*
 * Turns a propagated satellite state into what a ground station needs. Sgp4 output in TEME is
 * rotated by GMST into Earth-fixed coordinates (TemeToEcef). It is then either converted to
 * latitude, longitude and height on the WGS-84 ellipsoid, or compared in Topo with the Observer's
 * precomputed Earth-fixed position to get azimuth, elevation, range and range rate. Look does both
 * from one propagation, while SubPoint and Elevation each do one half. The remaining methods are
 * plain formulas for Doppler shift, footprint radius and great-circle destination points.
 */
namespace HamClock.Core.Satellites;

/// <summary>Stacja obserwacyjna.</summary>
public sealed class Observer
{
    public double LatDeg;
    public double LonDeg;
    public double AltKm;        // m przez 1000
    /// <summary>
    /// Earth-fixed position in km, set only in the constructor. Topo reads it together with LatDeg
    /// and LonDeg, so all three must describe the same place.
    /// </summary>
    internal Vec3 Ecef;

    public Observer(double latDeg, double lonDeg, double altKm = 0)
    {
        LatDeg = latDeg; LonDeg = lonDeg; AltKm = altKm;
        Ecef = SatGeo.GeodeticToEcef(latDeg, lonDeg, altKm);
    }
}

public struct SatLook
{
    public double AzDeg;
    public double ElDeg;
    public double RangeKm;
    public double RangeRateKmS;     // >0 oddala się
    public double SubLatDeg;
    public double SubLonDeg;
    public double AltKm;
    /// <summary>
    /// False in a default value and set only after a successful propagation, so zeros in the other
    /// fields carry no meaning unless Ok is true.
    /// </summary>
    public bool Ok;
    public bool Visible => Ok && ElDeg > 0;
}

/// <summary>
/// Geometria satelitarna: TEME -> ECEF przez GMST, przeliczenia
/// geodezyjne WGS-84, kierunek do satelity i Doppler.
/// </summary>
public static class SatGeo
{
    public const double SpeedOfLightKmS = 299_792.458;
    private const double Deg = Math.PI / 180;
    private const double TwoPi = Math.PI * 2;

    /// <summary>Prędkość kątowa Ziemi [rad/s]; poprawka prędkości w TEME.</summary>
    private const double EarthRotRadS = 7.292115146706979e-5;

    // WGS-84
    private const double A = 6378.137, F = 1 / 298.257223563, E2 = F * (2 - F);

    /// <summary>Średni promień Ziemi do obliczeń footprintu [km].</summary>
    public const double MeanRadiusKm = 6371.0088;

    /// <summary>Julian Day UTC.</summary>
    public static double JulianDate(DateTime utc)
        => 2440587.5 + (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays;

    /// <summary>GMST w radianach.</summary>
    public static double Gmst(DateTime utc)
    {
        // Julian centuries since J2000.0. The polynomial gives GMST in seconds of time. Dividing
        // by 240 turns seconds into degrees (86400 s equal 360°), and Deg then turns degrees into
        // radians.
        double T = (JulianDate(utc) - 2451545.0) / 36525.0;
        double s = (-6.2e-6 * T * T * T + 0.093104 * T * T + 3164400184.812866 * T + 67310.54841)
                   * Deg / 240.0 % TwoPi;
        // C# % keeps the sign of the dividend, so a negative remainder is lifted into the range
        // 0..2π.
        return s < 0 ? s + TwoPi : s;
    }

    /// <summary>Pozycja+prędkość TEME -> ECEF.</summary>
    public static void TemeToEcef(Vec3 r, Vec3 v, DateTime utc, out Vec3 re, out Vec3 ve)
    {
        // Only a rotation by GMST about the Z axis. The velocity also has Earth's rotation (ω × r)
        // removed, so ve is the velocity seen from the rotating Earth, which Topo needs for range
        // rate.
        double g = Gmst(utc), cg = Math.Cos(g), sg = Math.Sin(g);
        re = new Vec3(cg * r.X + sg * r.Y, -sg * r.X + cg * r.Y, r.Z);
        ve = new Vec3(cg * v.X + sg * v.Y + EarthRotRadS * re.Y,
                      -sg * v.X + cg * v.Y - EarthRotRadS * re.X,
                      v.Z);
    }

    /// <summary>Szerokość, długość geodezyjna i wysokość -> ECEF (WGS-84).</summary>
    public static Vec3 GeodeticToEcef(double latDeg, double lonDeg, double altKm)
    {
        double la = latDeg * Deg, lo = lonDeg * Deg;
        double sla = Math.Sin(la), cla = Math.Cos(la);
        // Prime vertical radius of curvature. For example, latitude 0, longitude 0 and height 0
        // give (6378.137, 0, 0).
        double n = A / Math.Sqrt(1 - E2 * sla * sla);
        return new Vec3((n + altKm) * cla * Math.Cos(lo),
                        (n + altKm) * cla * Math.Sin(lo),
                        (n * (1 - E2) + altKm) * sla);
    }

    /// <summary>ECEF -> szerokość, długość geodezyjna i wysokość (WGS-84, iteracyjnie).</summary>
    public static void EcefToGeodetic(Vec3 r, out double latDeg, out double lonDeg, out double altKm)
    {
        double p = Math.Sqrt(r.X * r.X + r.Y * r.Y);
        double lo = Math.Atan2(r.Y, r.X);
        // This starting latitude is exact for a point on the ellipsoid surface. Six fixed
        // iterations then refine latitude and height without a convergence test.
        double la = Math.Atan2(r.Z, p * (1 - E2));
        double h = 0;
        for (int i = 0; i < 6; i++)
        {
            double sla = Math.Sin(la);
            double n = A / Math.Sqrt(1 - E2 * sla * sla);
            double cla = Math.Cos(la);
            // Near the poles cos(lat) approaches zero and p/cos would blow up, so there the height
            // is taken from |Z| against the polar term n(1−E2).
            h = Math.Abs(cla) > 1e-10 ? p / cla - n : Math.Abs(r.Z) - n * (1 - E2);
            la = Math.Atan2(r.Z, p * (1 - E2 * n / (n + h)));
        }
        latDeg = la / Deg;
        // Atan2 puts longitude in −180..180.
        lonDeg = lo / Deg;
        altKm = h;
    }

    /// <summary>Kierunek, odległość, prędkość radialna i punkt podsatelitarny
    /// w jednym przebiegu propagacji.</summary>
    public static SatLook Look(Sgp4 sat, Observer obs, DateTime utc)
    {
        var l = new SatLook();
        // Returns the default SatLook, with Ok false, for a null satellite or observer or a failed
        // propagation.
        if (sat is null || obs is null || !sat.Propagate(utc, out var r, out var v)) return l;
        TemeToEcef(r, v, utc, out var re, out var ve);
        Topo(re, ve, obs, ref l);
        EcefToGeodetic(re, out l.SubLatDeg, out l.SubLonDeg, out l.AltKm);
        l.Ok = true;
        return l;
    }

    /// <summary>Punkt podsatelitarny i wysokość.</summary>
    public static bool SubPoint(Sgp4 sat, DateTime utc, out double latDeg, out double lonDeg, out double altKm)
    {
        latDeg = lonDeg = altKm = 0;
        if (sat is null || !sat.Propagate(utc, out var r, out var v)) return false;
        TemeToEcef(r, v, utc, out var re, out _);
        EcefToGeodetic(re, out latDeg, out lonDeg, out altKm);
        return true;
    }

    /// <summary>Elewacja [°].</summary>
    public static double Elevation(Sgp4 sat, Observer obs, DateTime utc)
    {
        // NaN marks a failed propagation. Callers must test it with double.IsNaN, since NaN
        // compares false with every number.
        if (!sat.Propagate(utc, out var r, out var v)) return double.NaN;
        TemeToEcef(r, v, utc, out var re, out var ve);
        var l = new SatLook();
        Topo(re, ve, obs, ref l);
        return l.ElDeg;
    }

    private static void Topo(Vec3 re, Vec3 ve, Observer obs, ref SatLook l)
    {
        // Vector from observer to satellite in ECEF, projected onto local south, east and up axes
        // built from the observer's geodetic latitude and longitude.
        var d = re - obs.Ecef;
        double la = obs.LatDeg * Deg, lo = obs.LonDeg * Deg;
        double sla = Math.Sin(la), cla = Math.Cos(la), slo = Math.Sin(lo), clo = Math.Cos(lo);
        double s = sla * clo * d.X + sla * slo * d.Y - cla * d.Z;       // +S
        double e = -slo * d.X + clo * d.Y;                              // +E
        double u = cla * clo * d.X + cla * slo * d.Y + sla * d.Z;       // zenit
        double dd = d.Length;

        l.RangeKm = dd;
        // Clamped because rounding can push u/dd slightly past ±1, where Asin returns NaN.
        l.ElDeg = Math.Asin(Math.Max(-1, Math.Min(1, u / dd))) / Deg;
        // Atan2(east, north) measures clockwise from north, and north is −s because s points
        // south. For example, a satellite due east gives e > 0 and s = 0, so the azimuth is 90°.
        double az = Math.Atan2(e, -s) / Deg;                            // od północy
        l.AzDeg = az < 0 ? az + 360 : az;
        // The observer is fixed in ECEF, so the satellite's Earth-fixed velocity is the relative
        // velocity. Its projection on the line of sight is positive while the distance grows.
        l.RangeRateKmS = Vec3.Dot(d, ve) / dd;
    }

    /// <summary>Częstotliwość odbierana na ziemi (Doppler w dół).</summary>
    public static double DownlinkOnGround(double satHz, double rangeRateKmS)
        => satHz * (1 - rangeRateKmS / SpeedOfLightKmS);

    /// <summary>Stacja -> satelita (Doppler góra).</summary>
    public static double UplinkOnGround(double satHz, double rangeRateKmS)
        => satHz / (1 - rangeRateKmS / SpeedOfLightKmS);

    /// <summary>Promień strefy widoczności sferycznie [°].</summary>
    public static double FootprintRadiusDeg(double altKm)
        => altKm <= 0 ? 0 : Math.Acos(MeanRadiusKm / (MeanRadiusKm + altKm)) / Deg;

    /// <summary>Punkt docelowy: odległość kątowa + azymut -> lat, lon.</summary>
    public static void Destination(double latDeg, double lonDeg, double distDeg, double bearingDeg,
                                   out double lat2, out double lon2)
    {
        // Great-circle direct problem on a sphere: from a start point, an angular distance and a
        // bearing clockwise from north, it returns the end point. The Asin argument is clamped
        // against rounding.
        double la1 = latDeg * Deg, lo1 = lonDeg * Deg, d = distDeg * Deg, az = bearingDeg * Deg;
        double s = Math.Sin(la1) * Math.Cos(d) + Math.Cos(la1) * Math.Sin(d) * Math.Cos(az);
        double la = Math.Asin(Math.Max(-1, Math.Min(1, s)));
        double lo = lo1 + Math.Atan2(Math.Sin(az) * Math.Sin(d) * Math.Cos(la1),
                                     Math.Cos(d) - Math.Sin(la1) * Math.Sin(la));
        lat2 = la / Deg;
        // For example, 190° gives (730 % 360) − 180 = −170°, and −190° gives 170°.
        lon2 = ((lo / Deg + 540) % 360) - 180;         // -180..180
    }
}
