using System.Globalization;

namespace HamClock.Core.Satellites;

/// <summary>
/// Elementy orbitalne z zestawu TLE (dwie linie, opcjonalnie z linią nazwy).
/// Kąty w stopniach, ruch średni w obrotach na dobę.
/// </summary>
public sealed record Tle(string Name, int Norad, DateTime EpochUtc, double InclinationDeg, double RaanDeg,
                         double Eccentricity, double ArgPerigeeDeg, double MeanAnomalyDeg,
                         double MeanMotionRevDay, double BStar)
{
    /// <summary>Okres obiegu [min].</summary>
    public double PeriodMin => MeanMotionRevDay > 0 ? 1440.0 / MeanMotionRevDay : 0;

    /// <summary>
    /// Wszystkie poprawne zestawy z tekstu (CelesTrak, Space-Track «0 NAZWA», same dwie linie).
    /// Zestawy z błędną sumą kontrolną lub różnymi numerami NORAD w liniach są pomijane.
    /// </summary>
    public static IReadOnlyList<Tle> ParseFile(string text)
    {
        var list = new List<Tle>();
        var lines = text.Split('\n').Select(l => l.Trim()).ToArray();
        string? name = null;
        for (int i = 0; i < lines.Length; i++)
        {
            var l = lines[i];
            if (l.StartsWith("1 ") && i + 1 < lines.Length && lines[i + 1].StartsWith("2 "))
            {
                if (Parse(name, l, lines[++i]) is { } t) list.Add(t);
                name = null;
            }
            else if (l.Length > 0)
                name = l.StartsWith("0 ") ? l[2..].Trim() : l;
        }
        return list;
    }

    private static Tle? Parse(string? name, string l1, string l2)
    {
        if (l1.Length < 69 || l2.Length < 69 || !ChecksumOk(l1) || !ChecksumOk(l2)) return null;
        try
        {
            int norad = int.Parse(l1[2..7], CultureInfo.InvariantCulture);
            if (norad != int.Parse(l2[2..7], CultureInfo.InvariantCulture)) return null;
            // Rok dwucyfrowy: 57-99 to XX wiek, 00-56 to XXI (pierwszy sztuczny satelita, 1957).
            int yy = int.Parse(l1[18..20], CultureInfo.InvariantCulture);
            double day = Num(l1, 20, 32);
            var epoch = new DateTime(yy < 57 ? 2000 + yy : 1900 + yy, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddTicks((long)Math.Round((day - 1) * TimeSpan.TicksPerDay));
            return new Tle(string.IsNullOrEmpty(name) ? norad.ToString(CultureInfo.InvariantCulture) : name,
                norad, epoch, Num(l2, 8, 16), Num(l2, 17, 25), Num("0." + l2[26..33], 0, 9),
                Num(l2, 34, 42), Num(l2, 43, 51), Num(l2, 52, 63), Implied(l1[53..61]));
        }
        catch (FormatException) { return null; }
    }

    private static double Num(string l, int from, int to)
        => double.Parse(l[from..to], NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>Pole z domniemanym przecinkiem i wykładnikiem: « 28098-4» = 0.28098e-4.</summary>
    private static double Implied(string f)
    {
        f = f.Trim();
        if (f.Length < 3) return 0;
        string m = f[..^2];
        string sign = m[0] is '-' or '+' ? m[..1] : "";
        return double.Parse(sign + "0." + m[sign.Length..], NumberStyles.Float, CultureInfo.InvariantCulture)
               * Math.Pow(10, int.Parse(f[^2..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
    }

    /// <summary>Kolumna 69: suma cyfr kolumn 1-68 (minus liczy się jako 1) modulo 10.</summary>
    private static bool ChecksumOk(string l)
    {
        int sum = 0;
        foreach (char c in l.AsSpan(0, 68))
            sum += c == '-' ? 1 : char.IsAsciiDigit(c) ? c - '0' : 0;
        return l[68] - '0' == sum % 10;
    }
}
