using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using HamClock.App.Services;
using HamClock.Core.Activity;
using HamClock.Core.Rig;
using HamClock.Core.Spots;
using HamClock.Core.WsjtX;

namespace HamClock.Tests;

/// <summary>Network jobs against small peers of the tests' own on 127.0.0.1 (free ports).</summary>
public class ServiceTests
{
    /// <summary>
    /// Upper bound for the waits in this class.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Port 0 gets a free port from the OS, and the listener stays open for the test to accept on.
    /// </summary>
    static (TcpListener, int) Listen()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return (l, ((IPEndPoint)l.LocalEndpoint).Port);
    }

    static Task Write(Stream s, string text) => s.WriteAsync(Encoding.UTF8.GetBytes(text)).AsTask();

    [Fact]
    public async Task ClusterClientLogsInAndDeliversSpots()
    {
        var (listener, port) = Listen();
        var client = new DxClusterClient(new DxClusterNode { Host = "127.0.0.1", Port = port, Enabled = true }, () => "sp5abc");
        // RunContinuationsAsynchronously keeps the test's continuation from running inside the
        // client's TrySetResult call.
        var spot = new TaskCompletionSource<Spot>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.SpotReceived += (_, s) => spot.TrySetResult(s);
        client.Start();
        try
        {
            using var peer = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
            var s = peer.GetStream();
            var r = new StreamReader(s, Encoding.Latin1);
            await Write(s, "login: ");
            // The client must answer the login prompt with the call upper-cased, then ask for the
            // last 100 spots.
            Assert.Equal("SP5ABC", await r.ReadLineAsync().WaitAsync(Wait));
            Assert.Equal("SH/DX 100", await r.ReadLineAsync().WaitAsync(Wait));
            // In this spot line the spotter follows "DX de", then the frequency 14025.0 kHz (14
            // 025 000 Hz), then the DX call.
            await Write(s, "DX de SP5XYZ:    14025.0  DL1ABC       CW 599                         1234Z\r\n");
            var got = await spot.Task.WaitAsync(Wait);
            Assert.Equal(("DL1ABC", 14_025_000L, "SP5XYZ"), (got.Activator, got.FrequencyHz, got.Spotter));
        }
        finally
        {
            // The client is stopped before the listener, whether the test passed or failed.
            await client.StopAsync();
            listener.Stop();
        }
    }

    [Fact]
    public async Task RigctldStateIsReadAndTuneSendsModeAndFrequency()
    {
        var (listener, port) = Listen();
        var sets = new ConcurrentQueue<string>();
        _ = Task.Run(async () =>
        {
            // rigctld with one dummy rig: f/m/t read it, F/M set it and answer RPRT 0.
            using var peer = await listener.AcceptTcpClientAsync();
            var s = peer.GetStream();
            var r = new StreamReader(s, Encoding.ASCII);
            string hz = "14074000", mode = "PKTUSB";
            while (await r.ReadLineAsync() is { } cmd)
            {
                var p = cmd.Split(' ');
                if (p[0] is "F" or "M") sets.Enqueue(cmd);
                if (p[0] == "F") hz = p[1];
                if (p[0] == "M") mode = p[1];
                // f answers the frequency, m the mode and passband 2400, t a PTT of 0; every other
                // command gets RPRT 0.
                await Write(s, p[0] switch { "f" => hz + "\n", "m" => mode + "\n2400\n", "t" => "0\n", _ => "RPRT 0\n" });
            }
        });
        var rig = new RigctldClient("127.0.0.1", port) { PollInterval = TimeSpan.FromMilliseconds(50) };
        await rig.StartAsync();
        try
        {
            // Polls until the first state read lands, for at most about five seconds.
            for (int i = 0; i < 100 && rig.State.FrequencyHz == 0; i++) await Task.Delay(50);
            // PKTUSB is read as USB with the data flag set.
            Assert.Equal((14_074_000L, RigMode.USB, true), (rig.State.FrequencyHz, rig.State.Mode, rig.State.Data));
            Assert.True(await rig.TuneAsync(7_030_000, RigMode.CW, false));
            // Tune sends the mode first, with passband 0, then the frequency, which the peer
            // records in arrival order.
            Assert.Equal(["M CW 0", "F 7030000"], sets);
            // A poll running across the tune may show the old frequency for one round.
            for (int i = 0; i < 100 && rig.State.FrequencyHz != 7_030_000; i++) await Task.Delay(50);
            Assert.Equal((7_030_000L, RigMode.CW), (rig.State.FrequencyHz, rig.State.Mode));
        }
        finally
        {
            await rig.StopAsync();
            listener.Stop();
        }
    }

    [Fact]
    public async Task WsjtxReplyAndHaltTxGoBackToTheSender()
    {
        int port;
        // Binds a UDP socket to port 0 only to learn a free port, then releases it for the
        // service.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        await using var svc = new WsjtxService();
        var heard = new TaskCompletionSource<WsjtxDecode>(TaskCreationOptions.RunContinuationsAsynchronously);
        svc.MessageReceived += (_, m) => { if (m is WsjtxDecode d) heard.TrySetResult(d); };
        // An empty multicast group with LoopbackOnly set keeps the service on unicast loopback.
        await svc.StartAsync(new WsjtxSettings { Port = port, MulticastGroup = "", LoopbackOnly = true });
        // StatusText is shown as the failure message if the service did not start.
        Assert.True(svc.IsRunning, svc.StatusText);
        using var wsjtx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The same Decode datagram as in the core parser test, sent from its own socket so that
        // the replies come back to it.
        var packet = new WsjtxWriter().WriteUInt32(0xADBCCBDA).WriteUInt32(2).WriteUInt32((uint)WsjtxMessageType.Decode)
            .WriteUtf8("WSJT-X").WriteBool(true).WriteQTime(TimeSpan.FromHours(12.5)).WriteInt32(-12).WriteDouble(0.3)
            .WriteUInt32(1234).WriteUtf8("~").WriteUtf8("CQ DL1XYZ JO62").ToArray();
        wsjtx.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
        var decode = await heard.Task.WaitAsync(Wait);
        // Reply and HaltTx go to the endpoint the decode came from, which here is the wsjtx
        // socket.
        Assert.True(svc.Reply(decode));
        Assert.True(svc.HaltTx());
        foreach (var expected in new[] { WsjtxMessageType.Reply, WsjtxMessageType.HaltTx })
        {
            var got = (await wsjtx.ReceiveAsync().WaitAsync(Wait)).Buffer;
            // TryPeek reads only the type and id. The loop expects the two replies in the order
            // they were sent.
            Assert.True(WsjtxProtocol.TryPeek(got, out var type, out var id));
            Assert.Equal((expected, "WSJT-X"), (type, id));
            // The Reply carries the decoded text, so its UTF-8 bytes contain it.
            if (type == WsjtxMessageType.Reply) Assert.Contains("CQ DL1XYZ JO62", Encoding.UTF8.GetString(got));
        }
    }

    [Theory]
    [InlineData(0, true, "Clear sky", "☀")]
    [InlineData(0, false, "Clear sky", "☾")]
    [InlineData(2, false, "Partly cloudy", "☁")]
    [InlineData(57, true, "Freezing drizzle", "🌧")]
    [InlineData(86, true, "Snow showers", "❄")]
    [InlineData(99, true, "Thunderstorm with hail", "⛈")]
    [InlineData(4, true, "", "·")]
    public void WeatherCodeGivesTextAndIcon(int code, bool day, string text, string icon)
    {
        // Only code and day vary between cases; an unmapped code such as 4 gives empty text and a
        // dot.
        var w = new WeatherNow(52, 21, 10, 50, code, 5, 270, 1013, day, "Europe/Warsaw", 3600, DateTime.UtcNow);
        Assert.Equal((text, icon), (w.Description, w.Icon));
    }

    [Fact]
    public async Task RigAndLogPairsProvesItsKeyAndPassesCommands()
    {
        var (listener, port) = Listen();
        var got = new BlockingCollection<string>();
        var peers = new List<TcpClient>();
        // Takes the next recorded event, or after the wait a marker string that fails the
        // assertion readably.
        string Next() => got.TryTake(out var x, Wait) ? x : "(nothing)";
        DalvoBexTcpLink Link(byte[]? key)
        {
            // Commands from the logger are recorded as command|argument, and KeyReceived records
            // the key as KEY|hex.
            var link = new DalvoBexTcpLink("127.0.0.1", port, "HC-TEST", key, (c, a) => got.Add(c + "|" + a));
            link.KeyReceived += k => got.Add("KEY|" + k);
            link.Start();
            return link;
        }
        // One session of the logger: its HELLO in KEY mode, the client's HELLO back, then the answers.
        async Task<string> Session(byte[] nonce, params string[] answers)
        {
            var peer = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
            peers.Add(peer);
            var s = peer.GetStream();
            // The logger's HELLO carries its name, protocol 2, a version, the hex nonce and the
            // KEY mode.
            await Write(s, $"HELLO\tDORRARO-DALVOBEX\t2\t9.9\t{Convert.ToHexString(nonce)}\tKEY\n");
            // The client's HELLO has its id in field 4 and its proof in field 5, which the session
            // returns.
            var hello = (await new StreamReader(s).ReadLineAsync().WaitAsync(Wait))!.Split('\t');
            Assert.Equal(("HELLO", "DORRARO-HAMCLOCK", "2", "HC-TEST"), (hello[0], hello[1], hello[2], hello[4]));
            foreach (var a in answers) await Write(s, a + "\n");
            return hello[5];
        }
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(16);
        try
        {
            // No key yet: the proof is "-", the logger asks for approval and hands out a key.
            using (Link(null))
            {
                // Without a key the proof is "-". After WAIT and PAIRED the client reports the
                // base64 key as lower-case hex, and QSO_ADDED passes through as a command.
                Assert.Equal("-", await Session(nonce, "WAIT\tAPPROVAL", "PAIRED\t" + Convert.ToBase64String(key), "OK\tHELLO", "QSO_ADDED\t2026-05-10 12:00:00;K1ABC"));
                Assert.Equal("KEY|" + Convert.ToHexString(key).ToLowerInvariant(), Next());
                Assert.Equal("QSO_ADDED|2026-05-10 12:00:00;K1ABC", Next());
            }
            // Next start with the stored key: HMAC-SHA256(key, nonce + "HELLO" + client id).
            using (Link(key))
            {
                // The proof is HMAC-SHA256 over the nonce bytes followed by UTF-8 "HELLO" and the
                // id "HC-TEST", in lower-case hex.
                var proof = HMACSHA256.HashData(key, nonce.Concat(Encoding.UTF8.GetBytes("HELLOHC-TEST")).ToArray());
                Assert.Equal(Convert.ToHexString(proof).ToLowerInvariant(), await Session(nonce, "OK\tHELLO", "RIG\tCAT;1;14074000;20m;USB;100;0"));
                Assert.Equal("RIG|CAT;1;14074000;20m;USB;100;0", Next());
            }
            // A key the logger no longer knows: ERR AUTH clears it.
            using (Link(new byte[32]))
            {
                // A stored key still yields a proof rather than "-", and the cleared key is
                // reported with nothing after the bar.
                Assert.NotEqual("-", await Session(nonce, "ERR\tAUTH"));
                Assert.Equal("KEY|", Next());
            }
            // A GET still open when the link drops is sent again when the next session lists the file.
            using (Link(key))
                for (int i = 0; i < 2; i++)
                {
                    // CONFIG lists the TLE file, so the client sends GET for it. Closing the peer
                    // without answering leaves that GET open, and the second round expects it
                    // again.
                    await Session(nonce, "OK\tHELLO", "CONFIG\tSAT/amateur.tle:1:0");
                    Assert.Equal("GET\tSAT/amateur.tle", await new StreamReader(peers[^1].GetStream()).ReadLineAsync().WaitAsync(Wait));
                    peers[^1].Dispose();
                }
        }
        finally
        {
            // Disposes the peers of all sessions, including those that no using block closed.
            peers.ForEach(p => p.Dispose());
            listener.Stop();
        }
    }
}

/// <summary>Single instance: runs with the tests that own the process-wide switches.</summary>
[Collection("Offline")]
public class InstanceLinkTests
{
    [Fact]
    public void SecondStartHandsItsCommandsToTheRunningOne()
    {
        // A random instance name keeps this test from reaching any other running instance.
        var name = "test" + Guid.NewGuid().ToString("N")[..8];
        var got = new BlockingCollection<string>();
        try
        {
            // The first start with this name finds no running instance, so it stays.
            Assert.False(InstanceLink.ShouldExit(["--instance", name]));
            InstanceLink.SetCommandHandler((c, a) => got.Add(c + " " + a));
            // The handler is set before StartServer, so commands reaching the server are recorded.
            InstanceLink.StartServer();
            // A second start with the same name forwards its options and must exit.
            Assert.True(InstanceLink.ShouldExit(["--instance", name, "--connect", "127.0.0.1:52250", "--logbook", "log.adi"]));
            var lines = Enumerable.Range(0, 3).Select(_ => got.TryTake(out var x, 5000) ? x : "(nothing)").ToArray();
            // The options arrive as CONNECT with the address, LOGBOOK with the path made absolute,
            // and a final SHOW with no argument.
            Assert.Equal(["CONNECT 127.0.0.1:52250", "LOGBOOK " + Path.GetFullPath("log.adi"), "SHOW "], lines);
        }
        finally
        {
            // Clears the --connect/--logbook values the view-model tests would read.
            InstanceLink.ShouldExit(["--multi"]);
        }
    }
}
