using System.Globalization;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// Inputs of one VOACAP run. Record equality doubles as the cache key.
public sealed record VoacapRequest(double MyLat, double MyLon, double TheirLat, double TheirLon,
    int Year, int Month, double Ssn, double PowerW, double SnrDbHz,
    double AntGainDbi = 0, int Noise = 153)
{
    /// Stable cache key.
    public string Key => string.Format(CultureInfo.InvariantCulture, "{0:0.00}|{1:0.00}|{2:0.00}|{3:0.00}|{4}-{5}|{6:0}|{7:0.###}|{8:0.#}|{9:0.##}|{10}", [MyLat, MyLon, TheirLat, TheirLon, Year, Month, Ssn, PowerW, SnrDbHz, AntGainDbi, Noise]);

    /// VOACAP_LIST channel line: "<name> <rx-lat> <rx-lon> <tx-lat> <tx-lon> <yr> <mo> <ssn> <power> <snr> <gain> <noise>" (rx = me).
    internal string ToLine(string id) => string.Format(CultureInfo.InvariantCulture,
        "{0} {1:0.###} {2:0.###} {3:0.###} {4:0.###} {5} {6} {7:0.#} {8:0.###} {9:0.#} {10:0.##} {11}",
        [id, MyLat, MyLon, TheirLat, TheirLon, Year, Month, Math.Max(0, Ssn), PowerW, SnrDbHz, Math.Clamp(AntGainDbi, -20, 40), Noise]);
}

/// VOACAP result for the 9 HF bands (80…10 m) over 24 UTC hours.
public sealed class VoacapPrediction
{
    public static readonly string[] BandNames = ["80", "60", "40", "30", "20", "17", "15", "12", "10"];
    public static readonly double[] BandMHz = [3.6, 5.3, 7.1, 10.1, 14.1, 18.1, 21.2, 24.9, 28.2];
    private static readonly (int lo, int hi)[] BandKhz = [(3500, 4000), (5060, 5450), (7000, 7300), (10100, 10150), (14000, 14350), (18068, 18168), (21000, 21450), (24890, 24990), (28000, 29700)];

    /// ARRL overall reliability 0…1, [band, utcHour].
    private readonly double[,] _rel = new double[BandNames.Length, 24];
    /// Predicted MUF in MHz per UTC hour.
    private readonly double[] _muf = new double[24];

    /// <summary>
    /// CreatedUtc marks construction, before parsing or sampling fills the tables.
    /// </summary>
    private VoacapPrediction(VoacapRequest request) { Request = request; CreatedUtc = DateTime.UtcNow; }

    public static int BandCount => BandNames.Length;
    public VoacapRequest Request { get; }
    public DateTime CreatedUtc { get; }
    /// Wall-clock time the run took (engine execution); set after the run completes.
    public TimeSpan Elapsed { get; internal set; }

    /// Reliability of one band at a UTC hour (0…1).
    public double Rel(int band, int hourUtc) => _rel[band, ((hourUtc % 24) + 24) % 24];
    /// Predicted MUF (MHz) at a UTC hour.
    public double Muf(int hourUtc) => _muf[((hourUtc % 24) + 24) % 24];

    /// Band index for a frequency in Hz, or −1.
    public static int BandIndexOf(long hz)
    {
        // Integer division truncates, so 3,999,999 Hz counts as 3999 kHz; band edges are
        // inclusive.
        var kHz = hz / 1000;
        for (var i = 0; i < BandKhz.Length; i++)
            if (kHz >= BandKhz[i].lo && kHz <= BandKhz[i].hi) return i;
        return -1;
    }

    /// Best band at a UTC hour (highest reliability ≥ minRel), or −1.
    public int BestBand(int hourUtc, double minRel = 0.1)
    {
        // Starting at minRel means bands below the threshold are never picked; with >= a later
        // (higher) band wins a tie.
        var best = -1; var bestRel = minRel;
        for (var b = 0; b < BandCount; b++)
        {
            var r = Rel(b, hourUtc);
            if (r >= bestRel) { best = b; bestRel = r; }
        }
        return best;
    }

    internal static VoacapPrediction? Parse(string s, VoacapRequest r)
    {
        var t = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var bands = BandCount;
        // The engine output is 24 MUF values first, then 24 rows of one reliability per band,
        // hour-major; any other token count is rejected.
        if (t.Length != 24 + 24 * bands) return null;
        var p = new VoacapPrediction(r);
        for (var h = 0; h < 24; h++)
        {
            // Any unparsable token discards the whole run rather than returning a partly filled
            // prediction.
            if (!double.TryParse(t[h], NumberStyles.Float, CultureInfo.InvariantCulture, out var muf)) return null;
            p._muf[h] = muf;
            for (var b = 0; b < bands; b++)
            {
                // Reliability for hour h and band b sits at 24 + h*bands + b, e.g. hour 2, band 4
                // with 9 bands is token 46.
                if (!double.TryParse(t[24 + h * bands + b], NumberStyles.Float, CultureInfo.InvariantCulture, out var rel)) return null;
                // Clamped to 0…1 so callers can rely on the documented range.
                p._rel[b, h] = Math.Clamp(rel, 0, 1);
            }
        }
        return p;
    }

    /// Idealised open-path sample so the UI can be exercised without the external engine (not real VOACAP).
    public static VoacapPrediction Sample(VoacapRequest r)
    {
        var p = new VoacapPrediction(r);
        for (var h = 0; h < 24; h++)
        {
            // MUF peaks at 26.5 MHz at 16 UTC and bottoms at 4.5 MHz at 04 UTC.
            var muf = 15.5 + 11 * Math.Cos(Math.PI * 2 * (h - 16) / 24);
            // The lower cutoff rises to 6.4 MHz around 13 UTC and stays at 3.2 MHz for the half of
            // the day where the cosine is negative.
            var lufBand = 3.2 + 3.2 * Math.Max(0, Math.Cos(Math.PI * 2 * (h - 13) / 24));
            p._muf[h] = Math.Round(muf, 1);
            for (var b = 0; b < BandCount; b++)
            {
                var f = BandMHz[b];
                double rel;
                if (f > muf) rel = 0.02;
                else if (f < lufBand) rel = 0.15;
                else { var d = (muf - f) / muf; rel = d < 0.05 ? 0.25 : d < 0.12 ? 0.40 : d < 0.20 ? 0.55 : d < 0.35 ? 0.70 : 0.90; if (f < lufBand * 1.3) rel = Math.Min(rel, 0.40); }
                p._rel[b, h] = rel;
            }
        }
        return p;
    }
}

public sealed record AntennaPreset(string Name, double GainDbi)
{
    public override string ToString() => Name;
}

public sealed record ModePreset(string Name, double SnrDbHz)
{
    public override string ToString() => Name;
}

public sealed record NoisePreset(string Name, int Value)
{
    public override string ToString() => Name;
}

/// Preset lists for VOACAP requests.
public static class VoacapPresets
{
    /// <summary>
    /// Preset gains are fed to VoacapRequest as AntGainDbi; ToLine clamps gain to −20…40 dBi.
    /// </summary>
    public static readonly AntennaPreset[] Antennas =
    [
        new(Lang.getText("VoacapPresets", "AntIsotropic", "Isotropic (0 dBi)"), 0), new(Lang.getText("VoacapPresets", "AntDipole", "Dipole (+2.15 dBi)"), 2.15), new(Lang.getText("VoacapPresets", "AntVertical14", "Vertical 1/4λ (+1.5 dBi)"), 1.5),
        new(Lang.getText("VoacapPresets", "AntVertical58", "Vertical 5/8λ (+3.2 dBi)"), 3.2), new(Lang.getText("VoacapPresets", "AntInvertedV", "Inverted V (+1.8 dBi)"), 1.8), new(Lang.getText("VoacapPresets", "AntOcfd", "OCFD / Windom (+2.5 dBi)"), 2.5),
        new("EFHW (+2 dBi)", 2), new("G5RV (+2 dBi)", 2), new(Lang.getText("VoacapPresets", "AntYagi2", "Yagi 2-el (+5.5 dBi)"), 5.5), new("Yagi 3-el (+8 dBi)", 8),
        new(Lang.getText("VoacapPresets", "AntYagi5", "Yagi 5-el (+10.5 dBi)"), 10.5), new("Hex Beam (+5 dBi)", 5), new("Cobweb (+4 dBi)", 4),
        new(Lang.getText("VoacapPresets", "AntMagLoop", "Magnetic loop (−1 dBi)"), -1), new(Lang.getText("VoacapPresets", "AntLongWire", "Long wire (+0.5 dBi)"), 0.5),
    ];
    /// <summary>
    /// The values are the required SNR in dB·Hz passed as SnrDbHz.
    /// </summary>
    public static readonly ModePreset[] Modes = [new("SSB", 38), new("CW", 24), new("DATA", 13)];
    public static readonly NoisePreset[] Noise = [new("Industrial (140)", 140), new("Residential (145)", 145), new("Rural (153)", 153), new("Remote, quiet (163)", 163)];
    public static readonly double[] PowersW = [0.5, 1, 2.5, 5, 10, 20, 50, 100];
}
