using System.Diagnostics;
using System.Net.Sockets;
using HamClock.Core.DalvoBex;

namespace HamClock.App.Services;

/// <summary>
/// Stan źródeł radia pokazywany w oknie ustawień: OmniRig (tylko Windows), HamlibStarter, rigctld.
/// </summary>
public static class RigSources
{
    /// <summary>Radia skonfigurowane w OmniRigu; konfiguracji OmniRiga nie czytamy - lista pusta.</summary>
    public static IReadOnlyList<OmniRigInfo> OmniRigRigs() => [];

    /// <summary>Czy OmniRig jest zarejestrowany (COM); poza Windows - nie.</summary>
    public static bool? OmniRigInstalled() =>
        OperatingSystem.IsWindows() && Type.GetTypeFromProgID("OmniRig.OmniRigX") is not null;

    public static bool? OmniRigRunning() => OperatingSystem.IsWindows() && ProcessRunning("OmniRig");

    public static bool? HamlibStarterRunning() => ProcessRunning("HamlibStarter");

    /// <summary>Czy pod adresem ktoś nasłuchuje (próba połączenia TCP, do 300 ms); null = zły adres.</summary>
    public static bool? IsListening(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || port is <= 0 or > 65535) return null;
        try
        {
            using var tcp = new TcpClient();
            return tcp.ConnectAsync(host, port).Wait(300) && tcp.Connected;
        }
        catch { return false; }
    }

    private static bool ProcessRunning(string name)
    {
        try
        {
            var procs = Process.GetProcessesByName(name);
            foreach (var p in procs) p.Dispose();
            return procs.Length > 0;
        }
        catch { return false; }
    }
}
