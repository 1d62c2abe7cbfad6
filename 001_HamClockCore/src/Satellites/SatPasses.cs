namespace HamClock.Core.Satellites;

/// <summary>
/// Przeloty nad stacją: przeszukanie co minutę, AOS/LOS dokładane bisekcją do sekundy,
/// TCA szukane w otoczeniu najwyższej próbki.
/// </summary>
public static class SatPasses
{
    private static readonly TimeSpan Step = TimeSpan.FromMinutes(1);

    /// <summary>Najbliższy przelot (także trwający) z maksymalną elewacją co najmniej minElDeg, w ciągu doby.</summary>
    public static SatPass? Next(Sgp4 sat, Observer obs, DateTime from, double minElDeg)
        => Find(sat, obs, from, TimeSpan.FromDays(1)).FirstOrDefault(p => p.MaxElDeg >= minElDeg);

    /// <summary>
    /// Wszystkie przeloty w oknie [from, from+span]. Przelot trwający w chwili from ma Aos = from
    /// i InProgress; nieskończony w oknie ma Los = koniec okna; widoczny przez całe okno
    /// (np. GEO) ma AlwaysVisible.
    /// </summary>
    public static List<SatPass> Find(Sgp4 sat, Observer obs, DateTime from, TimeSpan span)
    {
        var list = new List<SatPass>();
        DateTime end = from + span;
        SatPass? cur = null;
        DateTime prevT = from, maxT = from;
        double maxEl = double.MinValue;
        for (DateTime t = from; ; t += Step)
        {
            if (t > end) t = end;
            double el = SatGeo.Elevation(sat, obs, t);
            bool up = el > 0;
            if (up && cur is null)
            {
                cur = t == from ? new SatPass { Aos = from, InProgress = true } : new SatPass { Aos = Edge(sat, obs, prevT, t) };
                maxEl = double.MinValue;
            }
            if (up && el > maxEl) { maxEl = el; maxT = t; }
            if (cur is not null && (!up || t == end))
            {
                cur.Los = up ? end : Edge(sat, obs, prevT, t);
                cur.AlwaysVisible = up && cur.InProgress;
                Finish(sat, obs, cur, maxT);
                list.Add(cur);
                cur = null;
            }
            prevT = t;
            if (t == end) break;
        }
        return list;
    }

    /// <summary>Chwila przejścia przez horyzont między a i b (stany różne), z dokładnością do sekundy.</summary>
    private static DateTime Edge(Sgp4 sat, Observer obs, DateTime a, DateTime b)
    {
        bool upA = SatGeo.Elevation(sat, obs, a) > 0;
        while ((b - a).TotalSeconds > 1)
        {
            DateTime mid = a + (b - a) / 2;
            if (SatGeo.Elevation(sat, obs, mid) > 0 == upA) a = mid; else b = mid;
        }
        return upA ? a : b;
    }

    /// <summary>TCA w otoczeniu najwyższej próbki (podział na trzy, elewacja ma jedno maksimum), azymuty.</summary>
    private static void Finish(Sgp4 sat, Observer obs, SatPass p, DateTime best)
    {
        DateTime lo = best - Step < p.Aos ? p.Aos : best - Step, hi = best + Step > p.Los ? p.Los : best + Step;
        while ((hi - lo).TotalSeconds > 1)
        {
            DateTime m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
            if (SatGeo.Elevation(sat, obs, m1) < SatGeo.Elevation(sat, obs, m2)) lo = m1; else hi = m2;
        }
        p.Tca = lo + (hi - lo) / 2;
        var tca = SatGeo.Look(sat, obs, p.Tca);
        p.MaxElDeg = tca.ElDeg;
        p.TcaAzDeg = tca.AzDeg;
        p.AosAzDeg = SatGeo.Look(sat, obs, p.Aos).AzDeg;
        p.LosAzDeg = SatGeo.Look(sat, obs, p.Los).AzDeg;
    }
}
