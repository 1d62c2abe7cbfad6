/*
 * Holds one pass over an observer: rise, closest-approach and set times with their azimuths, peak
 * elevation and duration.
 */
namespace HamClock.Core.Satellites;

/// <summary>Przelot: AOS/TCA/LOS z azymutami i maksymalną elewacją.</summary>
public sealed class SatPass
{
    public DateTime Aos;
    public DateTime Tca;
    public DateTime Los;
    public double AosAzDeg, TcaAzDeg, LosAzDeg;
    public double MaxElDeg;
    public bool AlwaysVisible;
    public bool InProgress;

    public TimeSpan Duration => Los - Aos;
}
