// Stand-in for the real ElfroVoacap library (VOACAP HF point-to-point prediction), which no
// package registry serves. It keeps only the members HamClock's VoacapWorker calls and uses a
// simple physical model: foF2 from sunspot number and solar zenith angle at the control points,
// MUF = foF2 x M-factor of the hop, D-layer absorption, free-space loss along the ray path,
// man-made noise, and reliability from the MUF and SNR margins.
namespace ElfroVoacap;

/// <summary>Antenna with the same gain in every direction.</summary>
public sealed record VoacapAntenna(double GainDbi)
{
    public static VoacapAntenna ConstantGain(double gainDbi) => new(gainDbi);
    public static VoacapAntenna Isotropic(double gainDbi) => new(gainDbi);
}

/// <summary>Inputs of one point-to-point run.</summary>
public sealed class VoacapRequest
{
    public double TxLatitude { get; init; }
    public double TxLongitude { get; init; }
    public double RxLatitude { get; init; }
    public double RxLongitude { get; init; }
    public int Year { get; init; }
    public int Month { get; init; }
    /// <summary>Smoothed sunspot number.</summary>
    public double Ssn { get; init; }
    public double TxPowerWatts { get; init; }
    /// <summary>Required SNR in dB·Hz.</summary>
    public double RequiredSnr { get; init; }
    /// <summary>Man-made noise at 3 MHz, -dBW in 1 Hz (145 residential, 153 rural).</summary>
    public double ManMadeNoise { get; init; } = 153;
    public VoacapAntenna TxAntenna { get; init; } = VoacapAntenna.Isotropic(0);
    public VoacapAntenna RxAntenna { get; init; } = VoacapAntenna.Isotropic(0);
    /// <summary>Frequencies in MHz.</summary>
    public IReadOnlyList<double> Frequencies { get; init; } = [];
}

/// <summary>Result for one frequency at one hour.</summary>
public sealed record VoacapFrequencyResult(double FrequencyMHz, double Reliability, double Snr);

/// <summary>One UTC hour: the path MUF and a result per requested frequency, in request order.</summary>
public sealed record VoacapHour(int UtcHour, double Muf, IReadOnlyList<VoacapFrequencyResult> Frequencies);

/// <summary>The 24 hours of a run, UTC 0..23 in order.</summary>
public sealed record VoacapResult(IReadOnlyList<VoacapHour> Hours);

public static class Voacap
{
    const double EarthKm = 6371, LayerKm = 300, MaxHopKm = 3500;
    const double SnrSpreadDb = 8, MufSpread = 0.15;

    /// <summary>Runs the prediction. Pure function of its input, so safe to call from many threads.</summary>
    public static VoacapResult Predict(VoacapRequest r)
    {
        var dist = Distance(r.TxLatitude, r.TxLongitude, r.RxLatitude, r.RxLongitude);
        var hops = Math.Max(1, (int)Math.Ceiling(dist / MaxHopKm));
        var hopKm = dist / hops;
        var m = MFactor(hopKm);
        // Ray path: up to the layer and down again, once per hop.
        var rayKm = hops * 2 * Math.Sqrt(hopKm * hopKm / 4 + LayerKm * LayerKm);
        // One control point for a single hop (the midpoint), else one hop-half in from each end.
        double[] at = hops == 1 ? [0.5] : [hopKm / 2 / dist, 1 - hopKm / 2 / dist];
        var points = at.Select(f => Along(r.TxLatitude, r.TxLongitude, r.RxLatitude, r.RxLongitude, f)).ToArray();
        var decl = -23.44 * Math.Cos(2 * Math.PI / 365 * ((r.Month - 1) * 30.5 + 15 + 10)) * Math.PI / 180;
        var ssn = Math.Max(0, r.Ssn);
        var hours = new VoacapHour[24];
        for (var h = 0; h < 24; h++)
        {
            // The lowest MUF of the control points limits the path; absorption takes their mean sun.
            double muf = double.MaxValue, sun = 0;
            foreach (var (lat, lon) in points)
            {
                var cosZ = CosZenith(lat, lon, decl, h);
                muf = Math.Min(muf, FoF2(ssn, cosZ) * m);
                sun += Math.Pow(Math.Max(0.02, cosZ), 1.3) / points.Length;
            }
            var freqs = new VoacapFrequencyResult[r.Frequencies.Count];
            for (var i = 0; i < freqs.Length; i++)
            {
                var f = r.Frequencies[i];
                var absorption = hops * 650 * (1 + 0.0037 * ssn) * sun / Math.Pow(f + 1.4, 2);
                var freeSpace = 32.45 + 20 * Math.Log10(f) + 20 * Math.Log10(rayKm);
                var overMuf = f > muf ? 30 * (f / muf - 1) : 0;
                var signal = 10 * Math.Log10(r.TxPowerWatts) + r.TxAntenna.GainDbi + r.RxAntenna.GainDbi
                    - freeSpace - absorption - 2 * (hops - 1) - overMuf;
                // Man-made noise falls by 27.7 dB per decade above 3 MHz.
                var noise = -r.ManMadeNoise - 27.7 * Math.Log10(f / 3);
                var snr = signal - noise;
                var rel = Normal((muf - f) / (MufSpread * muf)) * Normal((snr - r.RequiredSnr) / SnrSpreadDb);
                freqs[i] = new VoacapFrequencyResult(f, rel, snr);
            }
            hours[h] = new VoacapHour(h, muf, freqs);
        }
        return new VoacapResult(hours);
    }

    /// <summary>
    /// Critical frequency of F2 (MHz): a night value that sinks towards local midnight, rising from
    /// dawn twilight to a day value; both grow with SSN.
    /// </summary>
    static double FoF2(double ssn, double cosZenith)
    {
        double night = 2.5 + 0.015 * ssn, day = 5 + 0.05 * ssn;
        var sun = Math.Pow(Math.Clamp((cosZenith + 0.3) / 1.3, 0, 1), 0.8);
        return night * (1 + 0.2 * Math.Min(0, cosZenith)) + (day - night) * sun;
    }

    /// <summary>
    /// Secant of the incidence angle at the layer for a hop of the given ground length on a round
    /// Earth (about 3.3 for 3000 km, 1 straight up).
    /// </summary>
    static double MFactor(double hopKm)
    {
        var half = hopKm / 2 / EarthKm;
        var elev = Math.Atan2(Math.Cos(half) - EarthKm / (EarthKm + LayerKm), Math.Sin(half));
        var sinI = EarthKm * Math.Cos(elev) / (EarthKm + LayerKm);
        return 1 / Math.Sqrt(1 - sinI * sinI);
    }

    static double CosZenith(double latDeg, double lonDeg, double decl, int utcHour)
    {
        var lat = latDeg * Math.PI / 180;
        var hourAngle = (utcHour + lonDeg / 15 - 12) * 15 * Math.PI / 180;
        return Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle);
    }

    /// <summary>Standard normal distribution (logistic approximation).</summary>
    static double Normal(double z) => 1 / (1 + Math.Exp(-1.702 * z));

    static double Distance(double lat1, double lon1, double lat2, double lon2) => EarthKm * Angle(lat1, lon1, lat2, lon2);

    /// <summary>Central angle between two points (radians, haversine).</summary>
    static double Angle(double lat1, double lon1, double lat2, double lon2)
    {
        double p1 = lat1 * Math.PI / 180, p2 = lat2 * Math.PI / 180;
        double dp = p2 - p1, dl = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dp / 2) * Math.Sin(dp / 2) + Math.Cos(p1) * Math.Cos(p2) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
        return 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>The point a fraction f of the way along the great circle (degrees).</summary>
    static (double Lat, double Lon) Along(double lat1, double lon1, double lat2, double lon2, double f)
    {
        var d = Angle(lat1, lon1, lat2, lon2);
        if (d < 1e-9) return (lat1, lon1);
        double p1 = lat1 * Math.PI / 180, p2 = lat2 * Math.PI / 180, l1 = lon1 * Math.PI / 180, l2 = lon2 * Math.PI / 180;
        double a = Math.Sin((1 - f) * d) / Math.Sin(d), b = Math.Sin(f * d) / Math.Sin(d);
        double x = a * Math.Cos(p1) * Math.Cos(l1) + b * Math.Cos(p2) * Math.Cos(l2);
        double y = a * Math.Cos(p1) * Math.Sin(l1) + b * Math.Cos(p2) * Math.Sin(l2);
        double z = a * Math.Sin(p1) + b * Math.Sin(p2);
        return (Math.Atan2(z, Math.Sqrt(x * x + y * y)) * 180 / Math.PI, Math.Atan2(y, x) * 180 / Math.PI);
    }
}
