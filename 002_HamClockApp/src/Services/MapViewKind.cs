/*
 * Declares the three map view kinds as an enum: flat, azimuthal and globe.
 */
namespace HamClock.App.Services;

public enum MapViewKind
{
    Flat,
    Azimuthal,
    Globe,
}
