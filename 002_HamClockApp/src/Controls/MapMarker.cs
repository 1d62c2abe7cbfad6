namespace HamClock.App.Controls;

/// <summary>A labelled geographic marker (DX station/alert).</summary>
public sealed record MapMarker(double Lat, double Lon, string Label);
