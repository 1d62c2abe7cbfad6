using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using HamClock.App.Services;
using HamClock.App.ViewModels;
using HamClock.Core.DalvoBex;
using HamClock.Core.Infrastructure;
using HamClock.Core.Spots;
using HamClock.Core.WsjtX;

namespace HamClock.Tests;

/// <summary>
/// Tests that switch the process-wide NetPolicy.Offline on run alone, after the parallel ones, so
/// no test that serves HTTP on 127.0.0.1 sees its requests refused meanwhile.
/// </summary>
[CollectionDefinition("Offline", DisableParallelization = true)]
public sealed class OfflineCollection;

/// <summary>Jobs of the main view model that run without a window (offline: nothing leaves the machine).</summary>
[Collection("Offline")]
public class ViewModelTests
{
    static MainViewModel NewViewModel()
    {
        NetPolicy.Offline = true;
        return new MainViewModel();
    }

    static object? Call(MainViewModel vm, string method, params object?[] args) =>
        typeof(MainViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args);

    /// <summary>Spots as a cluster client hands them over (its SpotReceived handler).</summary>
    static void ClusterSpots(MainViewModel vm, params string[] lines)
    {
        var now = DateTime.UtcNow;
        foreach (var line in lines)
            Call(vm, "OnClusterSpot", null, DxSpotParser.TryParse($"DX de SP5XYZ:  {line}  {now:HHmm}Z", "node", now));
    }

    static string[] ClusterCalls(MainViewModel vm)
    {
        Call(vm, "RebuildSpots", DateTime.UtcNow);
        return [.. vm.ClusterRows.Select(r => r.Call).Order()];
    }

    static void PumpUntil(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    [AvaloniaFact]
    public void ClusterSpotsAreFilteredByBandModeAndSearch()
    {
        var vm = NewViewModel();
        foreach (var chip in vm.BandChips) chip.IsOn = false;
        ClusterSpots(vm, "14025.0  DL1ABC  CW 599", "7150.0  JA1XYZ  SSB 59", "14074.0  K1ABC  FT8 -12 dB");
        Assert.Equal(["DL1ABC", "JA1XYZ", "K1ABC"], ClusterCalls(vm));
        vm.ModeCw = false;
        Assert.Equal(["JA1XYZ", "K1ABC"], ClusterCalls(vm));
        vm.BandChips.Single(c => c.Name == "20m").IsOn = true;
        Assert.Equal(["K1ABC"], ClusterCalls(vm));
        vm.ModeCw = true;
        vm.ClusterSearch = "dl1";
        Assert.Equal(["DL1ABC"], ClusterCalls(vm));
        vm.BandChips.Single(c => c.Name == "20m").IsOn = false;
    }

    [AvaloniaFact]
    public void QsoInTheLogbookMarksTheSpotWorkedAndOnlyNewHidesIt()
    {
        var vm = NewViewModel();
        foreach (var chip in vm.BandChips) chip.IsOn = false;
        var log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logBook.csv");
        // time;call;...;kHz (12);band (13);mode (14)
        File.WriteAllText(log, "2026-01-10 12:00:00;DL1ABC" + new string(';', 11) + "14025.000;20m;CW\n");
        vm.InstanceCommand("LOGBOOK", log);
        PumpUntil(() => vm.HasLogbook);
        ClusterSpots(vm, "14025.0  DL1ABC  CW 599", "14020.0  JA1XYZ  CW 599");
        ClusterCalls(vm);
        var dl = vm.ClusterRows.Single(r => r.Call == "DL1ABC");
        Assert.Equal((WorkedStatus.WorkedCall, "WKD"), (dl.Status, dl.BadgeText));
        Assert.Equal(WorkedStatus.NewDxcc, vm.ClusterRows.Single(r => r.Call == "JA1XYZ").Status);
        vm.OnlyNew = true;
        Assert.Equal(["JA1XYZ"], ClusterCalls(vm));
    }

    [AvaloniaFact]
    public void WsjtxDecodeReachesTheDecodeList()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var s = new AppSettings { WsjtxEnabled = true, WsjtxMode = "PORT", WsjtxPort = port, WsjtxMulticast = "", WsjtxForward = "" };
        s.Save();
        var vm = NewViewModel();
        new AppSettings { WsjtxMode = "AUTO" }.Save();
        PumpUntil(() => vm.WsjtxListen.Length > 0);
        var packet = new WsjtxWriter().WriteUInt32(0xADBCCBDA).WriteUInt32(2).WriteUInt32((uint)WsjtxMessageType.Decode)
            .WriteUtf8("WSJT-X").WriteBool(true).WriteQTime(TimeSpan.FromHours(12.5)).WriteInt32(-12).WriteDouble(0.3)
            .WriteUInt32(1234).WriteUtf8("~").WriteUtf8("CQ DL1XYZ JO62").ToArray();
        using var udp = new UdpClient();
        udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
        PumpUntil(() => vm.Decodes.Count > 0);
        var row = Assert.Single(vm.Decodes);
        Assert.Equal(("CQ DL1XYZ JO62", "-12", true), (row.Message, row.Snr, row.IsCq));
    }

    [AvaloniaFact]
    public void DxTargetShowsBearingDistanceAndZones()
    {
        var vm = NewViewModel();
        vm.ApplyStation("SP5ABC", "KO02");
        vm.SelectTarget(new DxTarget("JA1XYZ", 35.5, 139.0, "PM95", 14_025_000, "CW", "map", true));
        var b = Regex.Match(vm.DxBearing, @"^SP (\d+)° · LP (\d+)°$");
        Assert.True(b.Success, vm.DxBearing);
        int sp = int.Parse(b.Groups[1].Value);
        Assert.InRange(sp, 35, 55);
        Assert.Equal((sp + 180) % 360, int.Parse(b.Groups[2].Value));
        var d = Regex.Match(vm.DxDistance.Replace(" ", ""), @"^SP(\d+)km·LP(\d+)km$");
        Assert.True(d.Success, vm.DxDistance);
        Assert.InRange(int.Parse(d.Groups[1].Value), 8000, 9500);
        Assert.InRange(int.Parse(d.Groups[1].Value) + int.Parse(d.Groups[2].Value), 40029, 40031);
        Assert.Equal("CQ 25 · ITU 45 · AS", vm.DxZones);
    }
}
