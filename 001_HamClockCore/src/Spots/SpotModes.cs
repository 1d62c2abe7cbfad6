using System;
using System.Collections.Generic;
using HamClock.Core.Rig;

namespace HamClock.Core.Spots;

/// <summary>
/// Classifies the PSKReporter / SOTAWatch / WWFF "mode" string into mode classes.
/// Unrecognised non-empty modes become <see cref="SpotModeClass.Data"/>.
/// </summary>
public static class SpotModes
{
    public static SpotModeClass Classify(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return SpotModeClass.Unknown;
        string m = mode.Trim().ToUpperInvariant();
        if (m is "?" or "-" or "OTHER" or "UNKNOWN") return SpotModeClass.Unknown;

        // Prefix match, so any mode starting with CW (CW-R, CWR) counts as CW.
        if (m.StartsWith("CW", StringComparison.Ordinal)) return SpotModeClass.Cw;
        if (m is "SSB" or "USB" or "LSB" or "AM" or "PHONE" or "PH") return SpotModeClass.Phone;
        if (m is "FM" or "DV" or "NFM" or "DMR" or "M17" or "DSTAR" or "D-STAR" or "FUSION" or "C4FM") return SpotModeClass.Fm;
        // Any non-empty mode not matched above, including FT8 and RTTY, falls through to Data.
        return SpotModeClass.Data;
    }

    public static string Name(SpotModeClass c) => c switch
    {
        SpotModeClass.Cw => "CW",
        SpotModeClass.Phone => "SSB",
        SpotModeClass.Data => "DATA",
        SpotModeClass.Fm => "FM",
        _ => ""
    };

    /// <summary>
    /// Rig mode for a spot — CW depends on whether the dial is below 10 MHz, SSB
    /// picks LSB below 10 MHz (spots around 5.3 MHz read USB), data maps to USB with
    /// the data flag, digital voice reads NFM and other FM spots read FM.
    /// <c>null</c> for unclassifiable modes — the caller keeps the VFO mode.
    /// </summary>
    public static (RigMode Mode, bool Data)? ToRadioMode(Spot spot) => ToRadioMode(spot.Mode, spot.FrequencyHz);

    public static (RigMode Mode, bool Data)? ToRadioMode(string? mode, long f)
    {
        string m = (mode ?? "").Trim().ToUpperInvariant();
        // Classify sees the already trimmed, upper-cased string, so the AM/LSB/USB guards below
        // compare against the same form; a null or blank mode reaches Unknown and returns null.
        return Classify(m) switch
        {
            SpotModeClass.Cw => (f > 0 && f < 10_000_000 ? RigMode.CW : RigMode.CWR, false),
            SpotModeClass.Phone when m == "AM" => (RigMode.AM, false),
            SpotModeClass.Phone when m == "LSB" => (RigMode.LSB, false),
            SpotModeClass.Phone when m == "USB" => (RigMode.USB, false),
            SpotModeClass.Phone => (f < 10_000_000 && (f < 5_250_000 || f > 5_450_000) ? RigMode.LSB : RigMode.USB, false),
            SpotModeClass.Fm => (m is "DV" or "DSTAR" or "D-STAR" ? RigMode.DV : RigMode.FM, false),
            SpotModeClass.Data => (RigMode.USB, true),
            _ => null
        };
    }

    /// <summary>
    /// The operating mode appears as its own word in the spot comment
    /// ("sig POTA in CW", "up 2 unusual SSB PH DX 3.3K"). Word-match ordered so the
    /// first listed mode wins; <c>""</c> when none is present.
    /// </summary>
    public static string FromComment(string? comment)
    {
        if (string.IsNullOrWhiteSpace(comment)) return "";
        var words = new HashSet<string>(StringComparer.Ordinal);
        int start = -1;
        string u = comment.ToUpperInvariant();
        // Runs one past the end so a word that reaches the last character is still closed and
        // added.
        for (int i = 0; i <= u.Length; i++)
        {
            bool tok = i < u.Length && (char.IsAsciiLetterOrDigit(u[i]) || u[i] == '-');
            if (tok && start < 0) start = i;
            else if (!tok && start >= 0)
            {
                // Trimming '-' lets "-CW-" match CW while D-STAR keeps its inner hyphen; a run of
                // only hyphens adds an empty word, which matches no listed mode.
                words.Add(u[start..i].Trim('-'));
                start = -1;
            }
        }
        // The order of CommentModes decides the result when a comment carries several modes: "SSB
        // ... CW" returns SSB whichever comes first in the text.
        foreach (string m in CommentModes)
            if (words.Contains(m))
                return m switch { "PH" or "PHONE" or "VOICE" or "PHONES" or "VOI" => "SSB", "DSTAR" => "D-STAR", "DIGITAL" => "DIGI", _ => m };
        return "";
    }

    /// <summary>
    /// List order is match priority; SSB and CW are checked before the digital and voice synonyms.
    /// </summary>
    static readonly string[] CommentModes =
        { "SSB", "CW", "FT8", "FT4", "FT2", "RTTY", "PSK31", "PSK63", "JT65", "JT9",
          "C4FM", "D-STAR", "DSTAR", "SSTV", "AMTOR", "HELL", "OLIVIA", "DMR",
          "JS8", "FM", "AM", "PH", "PHONES", "PHONE", "DIGI", "DIGITAL", "VOICE", "VOI", "USB", "LSB", "MSK144", "Q65", "VARAC" };

    /// <summary>
    /// Normalize whatever a feed reports into a canonical mode word for display:
    /// <c>PH</c>/<c>PHONE</c>/<c>VOICE</c> become <c>SSB</c>, <c>DIGITAL</c> becomes
    /// <c>DIGI</c>, <c>-</c> and <c>?</c> count as blank, and a blank mode falls back
    /// to the frequency band plan.
    /// </summary>
    public static string Normalize(string? mode, long hz = 0)
    {
        string m = (mode ?? "").Trim().ToUpperInvariant();
        m = m switch
        {
            "PH" or "PHONE" or "VOICE" or "PHONES" or "VOI" => "SSB",
            "DIGITAL" or "DIGITALE" => "DIGI",
            "DSTAR" => "D-STAR",
            "-" or "?" => "",
            _ => m
        };
        // A mode that is blank after mapping ("-", "?", whitespace) falls back to the band plan;
        // with hz at its default of 0 that gives "".
        return m.Length > 0 ? m : FromFrequency(hz);
    }

    /// <summary>Band-plan guess for a frequency (Hz), e.g. 14074000 → FT8.</summary>
    public static string FromFrequency(long hz) => hz <= 0 ? "" : BandPlanMode(hz / 1000.0);

    /// <summary>
    /// Comment word first, band plan as fallback.
    /// </summary>
    public static string FromCommentOrFrequency(string? comment, long hz)
    {
        string tagged = FromComment(comment);
        return tagged.Length > 0 ? tagged : FromFrequency(hz);
    }

    /// <summary>
    /// IARU R1 band plan guess for a frequency in kHz; normal activity of each
    /// portion only.
    /// </summary>
    private static string BandPlanMode(double fk)
    {
        // Tolerance of ±1.5 kHz around a digital-mode dial frequency, e.g. Near(x, 14074) accepts
        // 14072.5 through 14075.5.
        bool Near(double f, double center) => f >= center - 1.5 && f <= center + 1.5;
        // 160 m
        if (Near(fk, 1810) || Near(fk, 1840) || Near(fk, 1908)) return "FT8";
        if (fk is >= 1810 and < 1840) return "CW";
        if (fk is >= 1840 and <= 2000) return "SSB";
        // 80 m
        if (fk is >= 3571.5 and <= 3576.5) return "FT8";
        if (fk is >= 3500 and <= 3600) return "CW";
        if (fk is > 3600 and <= 3800) return "SSB";
        // 60 m channels
        if (Near(fk, 5357)) return "FT8";
        if (fk is >= 5351.5 and < 5354) return "CW";
        if (fk is >= 5354 and < 5366) return "SSB";
        // The 5366–5366.5 slice is reached only because the SSB range above stops short of 5366.
        if (fk is >= 5366 and <= 5366.5) return "CW";
        if (Near(fk, 7047.5)) return "FT4";
        if (Near(fk, 7074)) return "FT8";
        if (fk is >= 7000 and < 7050) return "CW";
        if (fk is >= 7050 and < 7200) return "SSB";
        if (Near(fk, 10140)) return "FT4";
        // Near(10140) spans 10138.5–10141.5 and Near(10136) spans 10134.5–10137.5; they don't
        // overlap, so the FT4 check first has no effect on 10136.
        if (Near(fk, 10136)) return "FT8";
        if (fk is >= 10100 and <= 10150) return "CW";
        if (Near(fk, 14080)) return "FT4";
        if (Near(fk, 14074)) return "FT8";
        // The 14099–14101 gap, like those on 18, 21 and 24 MHz, returns no mode.
        if (fk is >= 14000 and <= 14099) return "CW";
        if (fk is >= 14101 and <= 14350) return "SSB";
        if (Near(fk, 18104)) return "FT4";
        if (Near(fk, 18100)) return "FT8";
        if (fk is >= 18068 and <= 18109) return "CW";
        if (fk is >= 18111 and <= 18168) return "SSB";
        if (Near(fk, 21140)) return "FT4";
        if (Near(fk, 21074)) return "FT8";
        if (fk is >= 21000 and <= 21149) return "CW";
        if (fk is >= 21151 and <= 21450) return "SSB";
        if (Near(fk, 24919)) return "FT4";
        if (Near(fk, 24915)) return "FT8";
        if (fk is >= 24890 and <= 24929) return "CW";
        if (fk is >= 24931 and <= 24990) return "SSB";
        if (Near(fk, 28180)) return "FT4";
        if (Near(fk, 28074)) return "FT8";
        if (fk is >= 28000 and <= 28190) return "CW";
        if (fk is >= 28225 and <= 29700) return "SSB";
        if (Near(fk, 50318)) return "FT4";
        if (Near(fk, 50313)) return "FT8";
        if (fk is >= 50000 and <= 50500) return "CW";
        if (fk is >= 50500 and <= 52000) return "SSB";
        if (Near(fk, 70100)) return "FT8";
        if (fk is >= 70000 and <= 70250) return "CW";
        if (fk is >= 70250 and <= 70300) return "FM";
        if (Near(fk, 144170)) return "FT4";
        if (Near(fk, 144174)) return "FT8";
        if (fk is >= 144000 and <= 144300) return "CW";
        if (fk is >= 144500 and <= 146000) return "FM";
        if (Near(fk, 432174)) return "FT8";
        if (fk is >= 432000 and <= 432491) return "CW";
        // Reached only for 432 MHz values above the CW slice, or elsewhere in 430–440 MHz, because
        // the CW check runs first.
        if (fk is >= 430000 and <= 440000) return "FM";
        if (fk is >= 1240500 and <= 1240750) return "CW";                        // 23 cm CW slice
        if (fk is >= 1240000 and <= 1300000) return "FM";
        // Frequencies outside every listed range give "", not a guess.
        return "";
    }
}

