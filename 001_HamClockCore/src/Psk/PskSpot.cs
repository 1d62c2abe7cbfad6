namespace HamClock.Core.Psk;

/// <summary>
/// Jeden odbiór z PSKReportera: kto nadawał (sc/sl), kto odebrał (rc/rl), na jakiej częstotliwości,
/// jakim trybem i z jakim SNR. <see cref="OtherCall"/>/<see cref="OtherGrid"/> to druga strona
/// względem mojego znaku.
/// </summary>
public sealed record PskSpot(
    PskDirection Direction,
    DateTime TimeUtc,
    string SenderCall, string SenderGrid,
    string ReceiverCall, string ReceiverGrid,
    long FrequencyHz, string Mode,
    int Snr, string Band)
{
    /// <summary>Mnie słyszał odbiorca; ja słyszałem nadawcę.</summary>
    public string OtherCall => Direction == PskDirection.HeardMe ? ReceiverCall : SenderCall;

    public string OtherGrid => Direction == PskDirection.HeardMe ? ReceiverGrid : SenderGrid;
}
