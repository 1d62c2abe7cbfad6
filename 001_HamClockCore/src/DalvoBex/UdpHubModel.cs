namespace HamClock.Core.DalvoBex;

/// <summary>
/// Model konfiguracji huba UDP: port nasłuchu, adres i lista wyjść.
/// </summary>
public sealed record UdpHubConfig(
    int ListenPort,
    string IpAddress,
    IReadOnlyList<UdpHubOutput> Outputs)
{
    /// <summary>
    /// Pierwsze włączone wyjście HamClocka; gdy go nie ma — pierwsze włączone wyjście OpenHamClock.
    /// </summary>
    public UdpHubOutput? HamClockOutput => Outputs.FirstOrDefault(o => o.Enabled && o.Port > 0 &&
        o.Name.Contains("HamClock", StringComparison.OrdinalIgnoreCase) &&
        !o.Name.Contains("Open", StringComparison.OrdinalIgnoreCase))
        ?? Outputs.FirstOrDefault(o => o.Enabled && o.Port > 0 &&
            o.Name.Contains("OpenHamClock", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Jedno wyjście UDP huba.
/// </summary>
public sealed record UdpHubOutput(
    int Index,
    int Port,
    bool Enabled,
    bool AllowReply,
    string Name);
