namespace HamClock.App.Controls;

/// <summary>Satellite footprint row.</summary>
public readonly record struct MapSatPoint(double Lat, double Lon, double AltKm, bool Visible);
