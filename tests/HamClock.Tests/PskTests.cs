/*
 * Integration tests for PskReporterService against a local mosquitto broker. The fixture starts
 * the broker on a free loopback port once for the test class. Each test publishes a JSON spot on a
 * pskr/filter topic and waits for SpotReceived. The spot time is fixed once per run, so the
 * expected timestamp matches the published one.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using HamClock.Core.Psk;

namespace HamClock.Tests;

/// <summary>A mosquitto broker of the tests' own on a free port of 127.0.0.1.</summary>
public sealed class MosquittoFixture : IDisposable
{
    public int Port { get; }
    private readonly Process _broker;

    public MosquittoFixture()
    {
        // A listener on port 0 finds a free port, which is released again before mosquitto binds
        // it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        _broker = Process.Start(new ProcessStartInfo("mosquitto", $"-p {Port}") { RedirectStandardError = true })!;
        // Tries a TCP connect up to 50 times at 100 ms intervals, about five seconds, and returns
        // on the first success.
        for (var i = 0; i < 50; i++)
            try { using var c = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        // Reached only when no connect succeeded.
        throw new InvalidOperationException("mosquitto did not start");
    }

    public void Publish(string topic, string payload)
        => Process.Start("mosquitto_pub", ["-h", "127.0.0.1", "-p", Port.ToString(), "-t", topic, "-m", payload])!.WaitForExit();

    /// <summary>
    /// Stops the broker when xUnit disposes the class fixture.
    /// </summary>
    public void Dispose() => _broker.Kill();
}

public class PskTests(MosquittoFixture broker) : IClassFixture<MosquittoFixture>
{
    /// <summary>
    /// Seconds since 1970, taken once and used both in the payload and in the expected TimeUtc.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static string Spot(string sc, string rc)
        => $$"""{"sc":"{{sc}}","sl":"JO90","rc":"{{rc}}","rl":"IO91","f":14074000,"md":"FT8","rp":-12,"b":"20m","t":{{Now}}}""";

    private async Task<PskReporterService> StartAsync(TaskCompletionSource<PskSpot> got)
    {
        var psk = new PskReporterService { BrokerHost = "127.0.0.1", BrokerPort = broker.Port };
        psk.SpotReceived += s => got.TrySetResult(s);
        await psk.StartAsync("SP1ABC");
        // Waits up to 100 × 50 ms for the connection before anything is published, since the
        // broker does not keep non-retained messages for later subscribers.
        for (var i = 0; i < 100 && !psk.IsConnected; i++)
            await Task.Delay(50, TestContext.Current.CancellationToken);
        Assert.True(psk.IsConnected);
        return psk;
    }

    [Theory]
    [InlineData("SP1ABC", "DL1XYZ", PskDirection.HeardMe, "DL1XYZ")]
    [InlineData("DL1XYZ", "SP1ABC", PskDirection.IHeard, "DL1XYZ")]
    public async Task SpotFromBrokerArrivesWithItsDirection(string sc, string rc, PskDirection dir, string other)
    {
        var got = new TaskCompletionSource<PskSpot>();
        await using var psk = await StartAsync(got);
        // Own call SP1ABC as sender gives HeardMe and as receiver gives IHeard; OtherCall is the
        // far station in both cases.
        broker.Publish($"pskr/filter/v2/20m/FT8/{sc}/{rc}/JO90/IO91/269/223", Spot(sc, rc));
        var s = await got.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken);
        Assert.Equal((dir, other, 14074000L, -12, DateTime.UnixEpoch.AddSeconds(Now)), (s.Direction, s.OtherCall, s.FrequencyHz, s.Snr, s.TimeUtc));
    }

    [Fact]
    public async Task MalformedPayloadIsSkipped()
    {
        var got = new TaskCompletionSource<PskSpot>();
        await using var psk = await StartAsync(got);
        const string topic = "pskr/filter/v2/20m/FT8/SP1ABC/DL1XYZ/JO90/IO91/269/223";
        // The bad payload goes first on the same topic, so a single stored spot shows that it was
        // skipped rather than stored.
        broker.Publish(topic, "{not json");
        broker.Publish(topic, Spot("SP1ABC", "DL1XYZ"));
        await got.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken);
        Assert.Single(psk.Snapshot());
    }
}
