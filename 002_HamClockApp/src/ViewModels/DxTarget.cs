namespace HamClock.App.ViewModels;

/// <summary>
/// A DX target resolved from a callsign.
/// A resolved location + frequency for a callsign. <see cref="FrequencyHz"/> is the
/// frequency where the station was heard. Call/Lat/Lon/Grid/FrequencyHz/Mode stay first
/// so existing positional construction and deconstruction keep working.
/// </summary>
public sealed record DxTarget(string Call, double Lat, double Lon, string Grid, long FrequencyHz, string Mode, string Source, bool Precise,
    string Name = "", string Qth = "", int Dxcc = 0);
