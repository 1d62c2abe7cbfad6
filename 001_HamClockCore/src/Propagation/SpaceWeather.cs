using System.Globalization;

namespace HamClock.Core.Propagation;

/// <summary>Punkt serii miarowej (czas UTC, wartość).</summary>
public readonly record struct TimedValue(DateTime TimeUtc, double Value);

/// <summary>Skale NOAA Space Weather (R, S, G).</summary>
public sealed record NoaaScales(int R, int S, int G);

/// <summary>
/// Pogoda kosmiczna: serie Kp, strumienia 10,7 cm i X-ray, wiatr słoneczny,
/// pole IMF oraz skale NOAA.
/// </summary>
public sealed class SpaceWeather
{
    public IReadOnlyList<TimedValue> Kp { get; init; } = Array.Empty<TimedValue>();
    public IReadOnlyList<TimedValue> Flux { get; init; } = Array.Empty<TimedValue>();

    /// <summary>Seria strumienia X-ray (W/m²); bieżąca wartość = ostatni pomiar.</summary>
    public IReadOnlyList<TimedValue> XRay { get; init; } = Array.Empty<TimedValue>();

    /// <summary>
    /// Each "now" value is the last element, so these series are expected in time order; an empty
    /// series gives null.
    /// </summary>
    public double? KpNow => Kp.Count > 0 ? Kp[^1].Value : null;
    public double? FluxNow => Flux.Count > 0 ? Flux[^1].Value : null;
    public double? XRayNow => XRay.Count > 0 ? XRay[^1].Value : null;

    /// <summary>Prędkość wiatru słonecznego.</summary>
    public double? SolarWindSpeed { get; init; }

    /// <summary>Składowa Bz pola IMF.</summary>
    public double? Bz { get; init; }

    /// <summary>IMF Bt = wielkość |B|.</summary>
    public double? Bt { get; init; }

    public NoaaScales? Scales { get; init; }

    public DateTime FetchedUtc { get; init; }

    /// <summary>Strumień (W/m²) → klasa NOAA A/B/C/M/X z mantysą, np. B1.0, X1.6.</summary>
    public static string XRayClass(double? flux)
    {
        // Zero, negative or missing flux yields an empty class rather than "A0.0".
        if (flux is null or <= 0)
        {
            return "";
        }

        char klasa;
        double prog;
        // Cases are tested from the highest threshold down, so the first match is the correct
        // decade. Anything below 1e-7 is class A.
        switch (flux.Value)
        {
            case >= 1e-4:
                klasa = 'X';
                prog = 1e-4;
                break;
            case >= 1e-5:
                klasa = 'M';
                prog = 1e-5;
                break;
            case >= 1e-6:
                klasa = 'C';
                prog = 1e-6;
                break;
            case >= 1e-7:
                klasa = 'B';
                prog = 1e-7;
                break;
            default:
                klasa = 'A';
                prog = 1e-8;
                break;
        }

        // The mantissa is flux divided by the class threshold, for example 1.6e-4 / 1e-4 = "X1.6".
        // Rounding can still print "10.0" just below a boundary.
        return klasa + (flux.Value / prog).ToString("0.0", CultureInfo.InvariantCulture);
    }
}
