namespace HamClock.Core.Satellites;

/// <summary>Transponder satelity z transponders.csv / satellites_user.csv [Hz].</summary>
public sealed class Transponder
{
    public int Norad { get; init; }
    public string Description { get; init; } = "";
    public long UpLow { get; init; }
    public long UpHigh { get; init; }
    public long DownLow { get; init; }
    public long DownHigh { get; init; }
    public string Mode { get; init; } = "";
    public string UpMode { get; init; } = "";
    public bool Invert { get; init; }
    public double Ctcss { get; init; }
    /// <summary>Wiersz z pliku użytkownika.</summary>
    public bool User { get; init; }

    public bool HasUplink => UpLow > 0;
    /// <summary>Transponder liniowy: pasmo, a nie jedna częstotliwość.</summary>
    public bool Linear => DownHigh > DownLow;
    public double DownCenter => (DownLow + DownHigh) / 2.0;
    public double UpCenter => (UpLow + UpHigh) / 2.0;

    /// <summary>Tryb AMSAT z pasm: góra/dół, np. «V/U», «S/X»; sam dół bez uplinku; pusty dla pasm spoza tabeli.</summary>
    public string SatMode
    {
        get
        {
            string down = Band(DownLow);
            if (!HasUplink) return down;
            string up = Band(UpLow);
            return up.Length > 0 && down.Length > 0 ? up + "/" + down : "";
        }
    }

    private static string Band(long hz) => (hz / 1_000_000) switch
    {
        >= 21 and < 22 => "H",
        >= 28 and < 30 => "A",
        >= 144 and < 148 => "V",
        >= 420 and < 450 => "U",
        >= 1240 and < 1300 => "L",
        >= 2400 and < 2450 => "S",
        >= 5650 and < 5925 => "C",
        >= 10000 and < 10500 => "X",
        >= 24000 and < 24250 => "K",
        _ => "",
    };
}
