namespace HamClock.Core.DalvoBex;

using System.Globalization;
using HamClock.Core.Spots;

/// <summary>
/// Pojedynczy QSO z logBook.csv.
/// </summary>
public sealed record LoggedQso(
    DateTime TimeUtc,
    string   Call,
    string   Band,
    string   Mode,
    long     FrequencyHz,
    string   TheirGrid,
    string   MyGrid,
    int      Dxcc,
    bool     Confirmed)
{
    /// <summary>
    /// Computed on every access, not stored, so the index classifies each QSO on each pass.
    /// </summary>
    public SpotModeClass ModeClass => SpotModes.Classify(Mode);

    /// <summary>Klucz QSO (czas - znak - pasmo - tryb) do pomijania duplikatów.</summary>
    internal string Key =>
        string.Concat(
            TimeUtc.ToString("s", CultureInfo.InvariantCulture),
            "|",
            Call,
            "|",
            Band,
            "|",
            Mode);
}
