/*
 * Pairs a catalog satellite with its subpoint, altitude, footprint radius and look angles.
 */
namespace HamClock.Core.Satellites;

public sealed record SatPosition(
    Satellite Satellite,
    double Lat,
    double Lon,
    double AltKm,
    double FootprintDeg,
    SatLook Look);
