/*
 * Immutable pair of latitude and longitude values with value-based equality.
 */
namespace HamClock.App.Controls;
public sealed record GeoPoint(double Lat, double Lon);
