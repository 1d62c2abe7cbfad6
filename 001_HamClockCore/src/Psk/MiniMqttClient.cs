using System.Buffers;
using MQTTnet;
using MQTTnet.Formatter;

namespace HamClock.Core.Psk;

/// <summary>
/// Mały klient MQTT 3.1.1 tylko do odbioru (QoS 0) — tyle, ile potrzebuje <see cref="PskReporterService"/>.
/// Pod spodem MQTTnet: połączenie, subskrypcje i pingi keep-alive robi biblioteka.
/// </summary>
public sealed class MiniMqttClient : IAsyncDisposable
{
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public MiniMqttClient()
    {
        _client.ApplicationMessageReceivedAsync += e =>
        {
            var p = e.ApplicationMessage.Payload;
            MessageReceived?.Invoke(e.ApplicationMessage.Topic, p.IsSingleSegment ? p.First : p.ToArray());
            return Task.CompletedTask;
        };
        _client.DisconnectedAsync += _ =>
        {
            _closed.TrySetResult();
            return Task.CompletedTask;
        };
    }

    /// <summary>Co ile sekund serwer ma od nas usłyszeć PINGREQ.</summary>
    public int KeepAliveSeconds { get; set; } = 60;

    /// <summary>Wiadomość z subskrybowanego topiku — z wątku sieciowego.</summary>
    public event Action<string, ReadOnlyMemory<byte>>? MessageReceived;

    public Task ConnectAsync(string host, int port, string clientId, CancellationToken ct)
        => _client.ConnectAsync(new MqttClientOptionsBuilder()
            .WithTcpServer(host, port)
            .WithClientId(clientId)
            .WithProtocolVersion(MqttProtocolVersion.V311)
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(KeepAliveSeconds))
            .Build(), ct);

    public Task SubscribeAsync(string[] topics, CancellationToken ct)
    {
        var b = new MqttClientSubscribeOptionsBuilder();
        foreach (var t in topics)
            b.WithTopicFilter(t);
        return _client.SubscribeAsync(b.Build(), ct);
    }

    /// <summary>Czeka, aż połączenie się skończy (rozłączenie przez serwer/sieć albo anulowanie).</summary>
    public Task RunAsync(CancellationToken ct) => _closed.Task.WaitAsync(ct);

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
