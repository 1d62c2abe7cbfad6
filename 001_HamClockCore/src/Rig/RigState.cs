namespace HamClock.Core.Rig;

/// <summary>
/// Znormalizowany stan transceivera wspólny dla wszystkich warstw aplikacji.
/// </summary>
/// <param name="FrequencyHz">Częstotliwość w hercach; ≤0 = nieznana</param>
/// <param name="Mode">emisja</param>
/// <param name="Data">true = tryb DATA</param>
/// <param name="Transmitting">radio nadaje (PTT aktywny)</param>
/// <param name="Source">skąd stan pochodzi, np. "rigctld 127.0.0.1:4532"</param>
public sealed record RigState(
    long FrequencyHz,
    RigMode Mode,
    bool Data,
    bool Transmitting,
    string Source)
{
    public string ModeLabel => RigModes.Label(Mode, Data);

    /// <summary>pasmo radioamatorskie dla częstotliwości</summary>
    public string Band => Bands.NameOf(FrequencyHz);

    /// <summary>
    /// Zero or negative means the frequency is unknown.
    /// </summary>
    public bool HasFrequency => FrequencyHz > 0;

    /// <summary>
    /// Shared value for "no data". SetStatus compares against it to clear the state on disconnect.
    /// </summary>
    public static readonly RigState None = new(0, RigMode.Unknown, false, false, "");
}
