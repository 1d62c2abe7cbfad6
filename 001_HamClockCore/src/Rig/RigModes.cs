namespace HamClock.Core.Rig;

/// <summary>
/// Tłumaczenie trybów na nazwy Hamlib i z powrotem.
/// </summary>
public static class RigModes
{
    /// <summary>Nazwa Hamlib dla trybu. Pusty napis = „nie ruszaj trybu” (tryb nieznany).</summary>
    public static string ToHamlib(RigMode mode, bool data) => mode switch
    {
        RigMode.USB => data ? "PKTUSB" : "USB",
        RigMode.LSB => data ? "PKTLSB" : "LSB",
        RigMode.AM => "AM",
        RigMode.CW => "CW",
        RigMode.CWR => "CWR",
        RigMode.RTTY => "RTTY",
        RigMode.RTTYR => "RTTYR",
        RigMode.FM => data ? "PKTFM" : "FM",
        RigMode.DV => "DSTAR",
        _ => "",
    };

    /// <summary>
    /// Odczytana nazwa trybu. Warianty nazw DATA są normalizowane tutaj, żeby pozostałe
    /// warstwy widziały jednolite <c>Data=true</c>.
    /// </summary>
    public static (RigMode mode, bool data) FromName(string name) =>
        (name ?? "").Trim().ToUpperInvariant() switch
        {
            "USB" => (RigMode.USB, false),
            "LSB" => (RigMode.LSB, false),
            "D-U" or "PKTUSB" or "DATA-U" or "USB-D" or "USBD" or "DIGU" or "USB-DATA" => (RigMode.USB, true),
            "D-L" or "DATA-L" or "PKTLSB" or "LSB-D" or "DIGL" or "LSBD" or "LSB-DATA" => (RigMode.LSB, true),
            "AMS" or "SAM" or "AM" => (RigMode.AM, false),
            // akceptujemy warianty nazw CW; ToHamlib wysyła tylko CW/CWR
            "CWU" or "CW-U" or "CW" => (RigMode.CW, false),
            "CWR" or "CWL" or "CW-R" or "CW-L" => (RigMode.CWR, false),
            "FSK" or "RTTY" => (RigMode.RTTY, false),
            "RTTY-R" or "RTTYR" or "FSK-R" => (RigMode.RTTYR, false),
            "NFM" or "WFM" or "FM" => (RigMode.FM, false),
            "PKTFM" or "FM-D" or "DATA-FM" => (RigMode.FM, true),
            "D-STAR" or "DSTAR" or "DV" => (RigMode.DV, false),
            _ => (RigMode.Unknown, false),
        };

    /// <summary>Nazwa trybu do wyświetlenia (z przyrostkiem -D dla DATA).</summary>
    public static string Label(RigMode mode, bool data) =>
        mode == RigMode.Unknown ? "" :
        data && (mode is RigMode.USB or RigMode.LSB or RigMode.FM) ? mode + "-D" : mode.ToString();
}
