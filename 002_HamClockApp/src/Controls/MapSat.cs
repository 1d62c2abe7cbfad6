using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using HamClock.Core.Satellites;
namespace HamClock.App.Controls;

/// <summary>One satellite to draw: identity plus its live state and ground track.</summary>
public sealed record MapSat(
    int Norad,
    string Name,
    double Lat,
    double Lon,
    double AltKm,
    double FootprintDeg,
    bool Visible,
    double ElDeg,
    OrbitClass Class,
    SatIconKind Kind,
    IReadOnlyList<MapSatPoint> Trail,
    double NextLat,
    double NextLon,
    bool Selected,
    double AzDeg = 0,
    bool DalvoBex = false);
