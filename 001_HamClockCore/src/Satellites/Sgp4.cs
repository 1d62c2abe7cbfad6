/*
 * Propagates a satellite from its TLE mean elements to a TEME position and velocity at any UTC
 * instant. The constructor does all setup once: it converts the TLE angles to radians, recovers
 * the un-Kozai mean motion and derives the drag and secular-rate coefficients. For orbits with a
 * period of 225 minutes or more it also builds the Sun and Moon terms through the Lsc helper, plus
 * resonance coefficients when the mean motion falls in a resonance band. Propagate applies secular
 * drift, calls DeepSecular and DeepPeriodic for deep orbits, solves Kepler's equation and adds
 * short-period terms. All fields are readonly and each call restarts from the epoch, so calls
 * share no mutable state.
 */
namespace HamClock.Core.Satellites;

/// <summary>
/// Model SGP4 z częścią głęboką SDP4 (Hoots, Roehrich, Spacetrack Report #3; poprawki wg Vallado
/// i in., "Revisiting Spacetrack Report #3", 2006), stałe WGS-72. Wynik w układzie TEME.
/// Obiekt nie zmienia stanu przy propagacji, więc można go używać z wielu wątków.
/// </summary>
public sealed class Sgp4
{
    // WGS-72 - stałe, z którymi liczone są elementy TLE.
    private const double Re = 6378.135, Mu = 398600.8, J2 = 0.001082616, J3 = -0.00000253881,
                         J4 = -0.00000165597, J3oJ2 = J3 / J2;
    /// <summary>
    /// Xke equals 60·sqrt(Mu/Re³), the mean-motion unit in Earth radii and minutes; VKmS turns a
    /// velocity in Earth radii per canonical time unit (1/Xke minutes) into km/s.
    /// </summary>
    private static readonly double Xke = 60.0 / Math.Sqrt(Re * Re * Re / Mu);
    private static readonly double VKmS = Re * Xke / 60.0;
    private const double TwoPi = 2 * Math.PI, X2o3 = 2.0 / 3.0, Deg = Math.PI / 180;
    /// <summary>Obrót Ziemi [rad/min].</summary>
    private const double Rptim = 4.37526908801129966e-3;

    /// <summary>
    /// After the constructor, the angles are in radians and _no holds the un-Kozai mean motion in
    /// rad/min, not the raw TLE value.
    /// </summary>
    private readonly DateTime _epoch;
    private readonly double _ecco, _inclo, _nodeo, _argpo, _mo, _no, _bstar;

    // Część przyziemna.
    private readonly bool _simple, _deep;
    /// <summary>
    /// Near-Earth coefficients fixed at construction; _d2.._d4 and _t3cof.._t5cof stay zero
    /// whenever _simple is true, so Propagate skips them.
    /// </summary>
    private readonly double _con41, _x1mth2, _x7thm1, _cc1, _cc4, _cc5, _d2, _d3, _d4, _delmo, _eta,
                            _mdot, _argpdot, _nodedot, _omgcof, _xmcof, _nodecf, _t2cof, _t3cof, _t4cof,
                            _t5cof, _xlcof, _aycof, _sinmao;

    // Część głęboka: okresowe zaburzenia Słońca [0] i Księżyca [1], dryfy wiekowe, rezonans.
    private readonly Body[] _bodies = [];
    /// <summary>
    /// _gsto is the sidereal angle at epoch from SatGeo.Gmst; the d*dt fields are the summed Sun
    /// and Moon secular rates per minute, applied linearly in DeepSecular.
    /// </summary>
    private readonly double _gsto, _dedt, _didt, _dmdt, _domdt, _dnodt;
    private readonly int _irez;   // 0 brak, 1 doba (GEO), 2 pół doby (Mołnia)
    /// <summary>
    /// The _d22xx.._d54xx terms are used only when _irez is 2 and _del1.._del3 only when it is 1;
    /// _xlamo and _xfact serve both cases.
    /// </summary>
    private readonly double _d2201, _d2211, _d3210, _d3222, _d4410, _d4422, _d5220, _d5232, _d5421, _d5433,
                            _del1, _del2, _del3, _xfact, _xlamo;

    /// <summary>Współczynniki okresowych zaburzeń od jednego ciała (Słońce albo Księżyc).</summary>
    private sealed record Body(double Zm0, double Zn, double Ze, double E2, double E3, double I2, double I3,
                               double L2, double L3, double L4, double Gh2, double Gh3, double Gh4,
                               double H2, double H3);

    /// <summary>
    /// Throws ArgumentException for non-positive mean motion or eccentricity outside [0,1), which
    /// keeps the fractional powers and square roots below finite.
    /// </summary>
    public Sgp4(Tle tle)
    {
        _epoch = tle.EpochUtc;
        _ecco = tle.Eccentricity;
        _inclo = tle.InclinationDeg * Deg;
        _nodeo = tle.RaanDeg * Deg;
        _argpo = tle.ArgPerigeeDeg * Deg;
        _mo = tle.MeanAnomalyDeg * Deg;
        _bstar = tle.BStar;
        // Revolutions per day times 2π over 1440 minutes gives rad/min; for example 15 rev/day
        // gives about 0.0654 rad/min.
        double noKozai = tle.MeanMotionRevDay * TwoPi / 1440.0;
        if (noKozai <= 0 || _ecco < 0 || _ecco >= 1)
            throw new ArgumentException($"TLE {tle.Norad}: niepoprawne elementy");

        // --- initl: ruch średni "un-Kozai" i wielkości pomocnicze ---
        double eccsq = _ecco * _ecco, omeosq = 1 - eccsq, rteosq = Math.Sqrt(omeosq);
        double cosio = Math.Cos(_inclo), cosio2 = cosio * cosio, sinio = Math.Sin(_inclo);
        // Semi-major axis in Earth radii from a = (Xke/n)^(2/3); with n = 0.0654 and Xke ≈ 0.07437
        // this is about 1.089, roughly 570 km up.
        double ak = Math.Pow(Xke / noKozai, X2o3);
        double d1 = 0.75 * J2 * (3 * cosio2 - 1) / (rteosq * omeosq);
        // Two passes of the J2 correction: del is first estimated from ak, then refined from adel,
        // and the mean motion is divided by 1 + del.
        double del = d1 / (ak * ak);
        double adel = ak * (1 - del * del - del * (1.0 / 3.0 + 134 * del * del / 81));
        del = d1 / (adel * adel);
        _no = noKozai / (1 + del);
        double ao = Math.Pow(Xke / _no, X2o3);
        // po is the semi-latus rectum and rp the perigee radius, both in Earth radii.
        double po = ao * omeosq, posq = po * po, rp = ao * (1 - _ecco);
        double con42 = 1 - 5 * cosio2;
        _con41 = -con42 - cosio2 - cosio2;
        _gsto = SatGeo.Gmst(_epoch);

        // --- sgp4init: opór atmosfery i dryfy wiekowe ---
        _simple = rp < 220 / Re + 1;
        double sfour = 78 / Re + 1, qzms24 = Math.Pow((120 - 78) / Re, 4);
        // Perigee altitude in km; for example rp = 1.02 gives about 127.6 km.
        double perige = (rp - 1) * Re;
        // Dla perygeum poniżej 156 km zmienia się parametr gęstości atmosfery s.
        if (perige < 156)
        {
            // The density parameter becomes perigee minus 78 km, or 20 km below 98 km; with 127.6
            // km it is 49.6 km, then qzms24 uses (120 − 49.6)/Re and sfour is converted to Earth
            // radii plus one.
            sfour = perige < 98 ? 20 : perige - 78;
            qzms24 = Math.Pow((120 - sfour) / Re, 4);
            sfour = sfour / Re + 1;
        }
        double pinvsq = 1 / posq, tsi = 1 / (ao - sfour);
        // eta is a·e/(a − s), reused by every drag coefficient below.
        _eta = ao * _ecco * tsi;
        double etasq = _eta * _eta, eeta = _ecco * _eta, psisq = Math.Abs(1 - etasq);
        double coef = qzms24 * Math.Pow(tsi, 4), coef1 = coef / Math.Pow(psisq, 3.5);
        double cc2 = coef1 * _no * (ao * (1 + 1.5 * etasq + eeta * (4 + etasq))
                     + 0.375 * J2 * tsi / psisq * _con41 * (8 + 3 * etasq * (8 + etasq)));
        _cc1 = _bstar * cc2;
        // cc3 and, below, _xmcof are zero for e ≤ 1e-4 because they divide by e or by e·eta.
        double cc3 = _ecco > 1e-4 ? -2 * coef * tsi * J3oJ2 * _no * sinio / _ecco : 0;
        _x1mth2 = 1 - cosio2;
        _cc4 = 2 * _no * coef1 * ao * omeosq * (_eta * (2 + 0.5 * etasq) + _ecco * (0.5 + 2 * etasq)
               - J2 * tsi / (ao * psisq) * (-3 * _con41 * (1 - 2 * eeta + etasq * (1.5 - 0.5 * eeta))
               + 0.75 * _x1mth2 * (2 * etasq - eeta * (1 + etasq)) * Math.Cos(2 * _argpo)));
        _cc5 = 2 * coef1 * ao * omeosq * (1 + 2.75 * (etasq + eeta) + eeta * etasq);
        double cosio4 = cosio2 * cosio2;
        double temp1 = 1.5 * J2 * pinvsq * _no, temp2 = 0.5 * temp1 * J2 * pinvsq;
        double temp3 = -0.46875 * J4 * pinvsq * pinvsq * _no;
        _mdot = _no + 0.5 * temp1 * rteosq * _con41 + 0.0625 * temp2 * rteosq * (13 - 78 * cosio2 + 137 * cosio4);
        _argpdot = -0.5 * temp1 * con42 + 0.0625 * temp2 * (7 - 114 * cosio2 + 395 * cosio4)
                   + temp3 * (3 - 36 * cosio2 + 49 * cosio4);
        double xhdot1 = -temp1 * cosio;
        _nodedot = xhdot1 + (0.5 * temp2 * (4 - 19 * cosio2) + 2 * temp3 * (3 - 7 * cosio2)) * cosio;
        double xpidot = _argpdot + _nodedot;
        _omgcof = _bstar * cc3 * Math.Cos(_argpo);
        _xmcof = _ecco > 1e-4 ? -X2o3 * coef * _bstar / eeta : 0;
        _nodecf = 3.5 * omeosq * xhdot1 * _cc1;
        _t2cof = 1.5 * _cc1;
        _xlcof = XlCof(sinio, cosio);
        _aycof = -0.5 * J3oJ2 * sinio;
        // _delmo and _sinmao hold epoch values so that delm and the sin(mm) term in Propagate
        // start at zero at t = 0.
        _delmo = Math.Pow(1 + _eta * Math.Cos(_mo), 3);
        _sinmao = Math.Sin(_mo);
        _x7thm1 = 7 * cosio2 - 1;

        // The period 2π/n in minutes picks the model: n = 0.0654 gives about 96 minutes
        // (near-Earth), while a geostationary n of about 0.004375 gives about 1436 minutes (deep).
        if (TwoPi / _no >= 225)
        {
            // --- dscom + dsinit: orbita głęboka (okres >= 225 min) ---
            _deep = true;
            // Deep orbits force _simple, so the higher-order drag block at the end is never
            // computed for them.
            _simple = true;
            double day = SatGeo.JulianDate(_epoch) - 2433281.5 + 18261.5;   // dni od JD 2415020 (1899-12-31 12h)
            // xnodce, gam and zx depend only on day and set the frame passed to the second Lsc;
            // the first Lsc gets fixed frame values.
            double xnodce = (4.5236020 - 9.2422029e-4 * day) % TwoPi;
            double stem = Math.Sin(xnodce), ctem = Math.Cos(xnodce);
            double zcosil = 0.91375164 - 0.03568096 * ctem, zsinil = Math.Sqrt(1 - zcosil * zcosil);
            double zsinhl = 0.089683511 * stem / zsinil, zcoshl = Math.Sqrt(1 - zsinhl * zsinhl);
            double gam = 5.8351514 + 0.0019443680 * day;
            double zx = gam + Math.Atan2(0.39785416 * stem / zsinil, zcoshl * ctem + 0.91744867 * zsinhl * stem) - xnodce;
            double snodm = Math.Sin(_nodeo), cnodm = Math.Cos(_nodeo);

            // Each Lsc takes a frame as cosines and sines plus a body constant; Periodics then
            // gets an angle at epoch, its rate per minute and the ze used in zf = zm +
            // 2·ze·sin(zm).
            var sun = new Lsc(this, 0.1945905, -0.98088458, 0.91744867, 0.39785416, cnodm, snodm, 2.9864797e-6);
            var moon = new Lsc(this, Math.Cos(zx), Math.Sin(zx), zcosil, zsinil,
                               zcoshl * cnodm + zsinhl * snodm, snodm * zcoshl - cnodm * zsinhl, 4.7968065e-7);
            _bodies = [sun.Periodics(6.2565837 + 0.017201977 * day, 1.19459e-5, 0.01675),
                       moon.Periodics(4.7199672 + 0.22997150 * day - gam, 1.5835218e-4, 0.05490)];
            // Rates gets the same zn as the matching Periodics call, and the two bodies' rates are
            // summed element by element.
            sun.Rates(1.19459e-5, out var de, out var di, out var dm, out var dom, out var dnod);
            moon.Rates(1.5835218e-4, out var de2, out var di2, out var dm2, out var dom2, out var dnod2);
            _dedt = de + de2; _didt = di + di2; _dmdt = dm + dm2; _domdt = dom + dom2; _dnodt = dnod + dnod2;

            // Rezonans geopotencjału: orbity dobowe (GEO) i półdobowe o dużym mimośrodzie.
            if (_no > 0.0034906585 && _no < 0.0052359877) _irez = 1;
            if (_no >= 8.26e-3 && _no <= 9.24e-3 && _ecco >= 0.5) _irez = 2;
            // Sidereal angle at epoch reduced modulo 2π; both resonance angles below subtract it.
            double theta = _gsto % TwoPi;
            // aonv is 1/a in Earth radii, since (n/Xke)^(2/3) is the inverse of the semi-major
            // axis.
            double aonv = Math.Pow(_no / Xke, X2o3);
            double sinim = sinio, cosim = cosio;
            if (_irez == 2)
            {
                double cosisq = cosim * cosim, em = _ecco, emsq = eccsq, eoc = em * emsq;
                // The g coefficients are eccentricity polynomials with branches at e = 0.65, 0.715
                // and 0.7; this branch runs only for e ≥ 0.5.
                double g201 = -0.306 - (em - 0.64) * 0.440, g211, g310, g322, g410, g422, g520, g521, g532, g533;
                if (em <= 0.65)
                {
                    g211 = 3.616 - 13.2470 * em + 16.2900 * emsq;
                    g310 = -19.302 + 117.3900 * em - 228.4190 * emsq + 156.5910 * eoc;
                    g322 = -18.9068 + 109.7927 * em - 214.6334 * emsq + 146.5816 * eoc;
                    g410 = -41.122 + 242.6940 * em - 471.0940 * emsq + 313.9530 * eoc;
                    g422 = -146.407 + 841.8800 * em - 1629.014 * emsq + 1083.4350 * eoc;
                    g520 = -532.114 + 3017.977 * em - 5740.032 * emsq + 3708.2760 * eoc;
                }
                else
                {
                    g211 = -72.099 + 331.819 * em - 508.738 * emsq + 266.724 * eoc;
                    g310 = -346.844 + 1582.851 * em - 2415.925 * emsq + 1246.113 * eoc;
                    g322 = -342.585 + 1554.908 * em - 2366.899 * emsq + 1215.972 * eoc;
                    g410 = -1052.797 + 4758.686 * em - 7193.992 * emsq + 3651.957 * eoc;
                    g422 = -3581.690 + 16178.110 * em - 24462.770 * emsq + 12422.520 * eoc;
                    g520 = em > 0.715 ? -5149.66 + 29936.92 * em - 54087.36 * emsq + 31324.56 * eoc
                                      : 1464.74 - 4664.75 * em + 3763.64 * emsq;
                }
                if (em < 0.7)
                {
                    g533 = -919.22770 + 4988.6100 * em - 9064.7700 * emsq + 5542.21 * eoc;
                    g521 = -822.71072 + 4568.6173 * em - 8491.4146 * emsq + 5337.524 * eoc;
                    g532 = -853.66600 + 4690.2500 * em - 8624.7700 * emsq + 5341.4 * eoc;
                }
                else
                {
                    g533 = -37995.780 + 161616.52 * em - 229838.20 * emsq + 109377.94 * eoc;
                    g521 = -51752.104 + 218913.95 * em - 309468.16 * emsq + 146349.42 * eoc;
                    g532 = -40023.880 + 170470.89 * em - 242699.48 * emsq + 115605.82 * eoc;
                }
                double sini2 = sinim * sinim;
                double f220 = 0.75 * (1 + 2 * cosim + cosisq);
                double f221 = 1.5 * sini2;
                double f321 = 1.875 * sinim * (1 - 2 * cosim - 3 * cosisq);
                double f322 = -1.875 * sinim * (1 + 2 * cosim - 3 * cosisq);
                double f441 = 35 * sini2 * f220;
                double f442 = 39.3750 * sini2 * sini2;
                double f522 = 9.84375 * sinim * (sini2 * (1 - 2 * cosim - 5 * cosisq)
                              + 0.33333333 * (-2 + 4 * cosim + 6 * cosisq));
                double f523 = sinim * (4.92187512 * sini2 * (-2 - 4 * cosim + 10 * cosisq)
                              + 6.56250012 * (1 + 2 * cosim - 3 * cosisq));
                double f542 = 29.53125 * sinim * (2 - 8 * cosim + cosisq * (-12 + 8 * cosim + 10 * cosisq));
                double f543 = 29.53125 * sinim * (-2 - 8 * cosim + cosisq * (12 + 8 * cosim - 10 * cosisq));
                // t1 starts at 3n²/a² and gains one factor of aonv before each later group (32x,
                // 44x, then 52x and 54x), each group scaled by its own constant.
                double t1 = 3 * _no * _no * aonv * aonv, t = t1 * 1.7891679e-6;
                _d2201 = t * f220 * g201;
                _d2211 = t * f221 * g211;
                t1 *= aonv; t = t1 * 3.7393792e-7;
                _d3210 = t * f321 * g310;
                _d3222 = t * f322 * g322;
                t1 *= aonv; t = 2 * t1 * 7.3636953e-9;
                _d4410 = t * f441 * g410;
                _d4422 = t * f442 * g422;
                t1 *= aonv; t = t1 * 1.1428639e-7;
                _d5220 = t * f522 * g520;
                _d5232 = t * f523 * g532;
                t = 2 * t1 * 2.1765803e-9;
                _d5421 = t * f542 * g521;
                _d5433 = t * f543 * g533;
                // Half-day resonance angle M + 2Ω − 2θ; _xfact is chosen so that _no + _xfact is
                // that angle's rate, and DeepSecular inverts this relation to rebuild the mean
                // anomaly.
                _xlamo = (_mo + _nodeo + _nodeo - theta - theta) % TwoPi;
                _xfact = _mdot + _dmdt + 2 * (_nodedot + _dnodt - Rptim) - _no;
            }
            else if (_irez == 1)
            {
                double emsq = eccsq;
                double g200 = 1 + emsq * (-2.5 + 0.8125 * emsq), g310 = 1 + 2 * emsq;
                double g300 = 1 + emsq * (-6 + 6.60937 * emsq);
                double f220 = 0.75 * (1 + cosim) * (1 + cosim);
                double f311 = 0.9375 * sinim * sinim * (1 + 3 * cosim) - 0.75 * (1 + cosim);
                double f330 = 1.875 * Math.Pow(1 + cosim, 3);
                double d = 3 * _no * _no * aonv * aonv;
                _del2 = 2 * d * f220 * g200 * 1.7891679e-6;
                _del3 = 3 * d * f330 * g300 * 2.2123015e-7 * aonv;
                _del1 = d * f311 * g310 * 2.1460748e-6 * aonv;
                // One-day resonance angle M + Ω + ω − θ, inverted the same way in DeepSecular.
                _xlamo = (_mo + _nodeo + _argpo - theta) % TwoPi;
                _xfact = _mdot + xpidot - Rptim + _dmdt + _domdt + _dnodt - _no;
            }
        }

        // Reached only by near-Earth orbits with perigee at or above 220 km; these terms extend
        // tempa and templ in Propagate to t⁴ and t⁵.
        if (!_simple)
        {
            double cc1sq = _cc1 * _cc1;
            _d2 = 4 * ao * tsi * cc1sq;
            double temp = _d2 * tsi * _cc1 / 3;
            _d3 = (17 * ao + sfour) * temp;
            _d4 = 0.5 * temp * ao * tsi * (221 * ao + 31 * sfour) * _cc1;
            _t3cof = _d2 + 2 * cc1sq;
            _t4cof = 0.25 * (3 * _d3 + _cc1 * (12 * _d2 + 10 * cc1sq));
            _t5cof = 0.2 * (3 * _d4 + 12 * _cc1 * _d3 + 6 * _d2 * _d2 + 15 * cc1sq * (2 * _d2 + cc1sq));
        }
    }

    /// <summary>
    /// Near an inclination of 180° the divisor 1 + cos i would reach zero, so it is replaced by
    /// 1.5e-12.
    /// </summary>
    private static double XlCof(double sini, double cosi)
        => -0.25 * J3oJ2 * sini * (3 + 5 * cosi) / (Math.Abs(cosi + 1) > 1.5e-12 ? 1 + cosi : 1.5e-12);

    /// <summary>
    /// Pozycja [km] i prędkość [km/s] w TEME; false, gdy model się rozbiega
    /// (mimośród poza zakresem, satelita już spadł).
    /// </summary>
    public bool Propagate(DateTime utc, out Vec3 rTemeKm, out Vec3 vTemeKmS)
    {
        // Every false return leaves both outputs as zero vectors.
        rTemeKm = vTemeKmS = default;
        // Minutes since epoch, negative for instants before it.
        double t = (utc - _epoch).TotalMinutes;

        // Wiekowe: grawitacja i opór.
        double xmdf = _mo + _mdot * t, argpdf = _argpo + _argpdot * t, nodedf = _nodeo + _nodedot * t;
        double argpm = argpdf, mm = xmdf, t2 = t * t;
        double nodem = nodedf + _nodecf * t2;
        // tempa scales the semi-major axis down with drag, tempe lowers eccentricity and templ
        // adds to mean anomaly; at t = 0 they are 1, 0 and 0.
        double tempa = 1 - _cc1 * t, tempe = _bstar * _cc4 * t, templ = _t2cof * t2;
        if (!_simple)
        {
            double delomg = _omgcof * t;
            double delm = _xmcof * (Math.Pow(1 + _eta * Math.Cos(xmdf), 3) - _delmo);
            mm = xmdf + delomg + delm;
            argpm = argpdf - delomg - delm;
            double t3 = t2 * t, t4 = t3 * t;
            tempa -= _d2 * t2 + _d3 * t3 + _d4 * t4;
            tempe += _bstar * _cc5 * (Math.Sin(mm) - _sinmao);
            templ += _t3cof * t3 + t4 * (_t4cof + t * _t5cof);
        }
        double nm = _no, em = _ecco, inclm = _inclo;
        // Adds the Sun and Moon secular drifts in place and, for resonant orbits, replaces nm and
        // mm with the integrated values.
        if (_deep) DeepSecular(t, ref em, ref argpm, ref inclm, ref mm, ref nodem, ref nm);

        // A non-positive mean motion would make the fractional power below meaningless, so the
        // model gives up.
        if (nm <= 0) return false;
        // Drag-decayed semi-major axis; nm is then recomputed from it so both stay consistent.
        double am = Math.Pow(Xke / nm, X2o3) * tempa * tempa;
        nm = Xke / Math.Pow(am, 1.5);
        em -= tempe;
        // Eccentricity down to −0.001 is tolerated and raised to 1e-6 so later divisions stay
        // finite.
        if (em >= 1 || em < -0.001) return false;
        if (em < 1e-6) em = 1e-6;
        mm += _no * templ;
        // The mean longitude is reduced with node and perigee, then mm is rebuilt from them; C# %
        // keeps the sign, so these lie in (−2π, 2π).
        double xlm = mm + argpm + nodem;
        nodem %= TwoPi;
        argpm %= TwoPi;
        xlm %= TwoPi;
        mm = (xlm - argpm - nodem) % TwoPi;

        // Okresowe zaburzenia Słońca i Księżyca.
        double ep = em, xincp = inclm, argpp = argpm, nodep = nodem, mp = mm;
        double sinip = Math.Sin(inclm), cosip = Math.Cos(inclm);
        // Local copies let the deep branch recompute inclination-dependent terms for the perturbed
        // inclination without touching readonly fields.
        double con41 = _con41, x1mth2 = _x1mth2, x7thm1 = _x7thm1, xlcof = _xlcof, aycof = _aycof;
        if (_deep)
        {
            DeepPeriodic(t, ref ep, ref xincp, ref nodep, ref argpp, ref mp);
            // A negative inclination after the periodic terms is turned positive with the node
            // shifted by π and the perigee by −π, describing the same orbit.
            if (xincp < 0)
            {
                xincp = -xincp;
                nodep += Math.PI;
                argpp -= Math.PI;
            }
            if (ep < 0 || ep > 1) return false;
            sinip = Math.Sin(xincp);
            cosip = Math.Cos(xincp);
            aycof = -0.5 * J3oJ2 * sinip;
            xlcof = XlCof(sinip, cosip);
            double cosisq = cosip * cosip;
            con41 = 3 * cosisq - 1;
            x1mth2 = 1 - cosisq;
            x7thm1 = 7 * cosisq - 1;
        }

        // Długookresowe.
        double axnl = ep * Math.Cos(argpp);
        double temp = 1 / (am * (1 - ep * ep));
        double aynl = ep * Math.Sin(argpp) + temp * aycof;
        double xl = mp + argpp + nodep + temp * xlcof * axnl;

        // Równanie Keplera (z ograniczeniem kroku).
        double u = (xl - nodep) % TwoPi, eo1 = u, sineo1 = 0, coseo1 = 1, tem5 = 9999.9;
        for (int k = 0; Math.Abs(tem5) >= 1e-12 && k < 10; k++)
        {
            sineo1 = Math.Sin(eo1);
            coseo1 = Math.Cos(eo1);
            tem5 = (u - aynl * coseo1 + axnl * sineo1 - eo1) / (1 - coseo1 * axnl - sineo1 * aynl);
            tem5 = Math.Clamp(tem5, -0.95, 0.95);
            eo1 += tem5;
        }

        // Krótkookresowe.
        double ecose = axnl * coseo1 + aynl * sineo1, esine = axnl * sineo1 - aynl * coseo1;
        // el2 is the squared eccentricity of the corrected elements and pl the semi-latus rectum;
        // a negative pl means no valid orbit.
        double el2 = axnl * axnl + aynl * aynl, pl = am * (1 - el2);
        if (pl < 0) return false;
        double rl = am * (1 - ecose);
        double rdotl = Math.Sqrt(am) * esine / rl, rvdotl = Math.Sqrt(pl) / rl;
        double betal = Math.Sqrt(1 - el2);
        temp = esine / (1 + betal);
        double sinu = am / rl * (sineo1 - aynl - axnl * temp);
        double cosu = am / rl * (coseo1 - axnl + aynl * temp);
        double su = Math.Atan2(sinu, cosu);
        // Double-angle identities from sinu and cosu, which saves two trigonometric calls.
        double sin2u = (cosu + cosu) * sinu, cos2u = 1 - 2 * sinu * sinu;
        temp = 1 / pl;
        double temp1 = 0.5 * J2 * temp, temp2 = temp1 * temp;
        double mrt = rl * (1 - 1.5 * temp2 * betal * con41) + 0.5 * temp1 * x1mth2 * cos2u;
        su -= 0.25 * temp2 * x7thm1 * sin2u;
        double xnode = nodep + 1.5 * temp2 * cosip * sin2u;
        double xinc = xincp + 1.5 * temp2 * cosip * sinip * cos2u;
        double mvt = rdotl - nm * temp1 * x1mth2 * sin2u / Xke;
        double rvdot = rvdotl + nm * temp1 * (x1mth2 * cos2u + 1.5 * con41) / Xke;
        // mrt is the radius in Earth radii, so values under 1 lie inside the Earth.
        if (mrt < 1) return false;    // pod powierzchnią Ziemi

        double sinsu = Math.Sin(su), cossu = Math.Cos(su), snod = Math.Sin(xnode), cnod = Math.Cos(xnode);
        double sini = Math.Sin(xinc), cosi = Math.Cos(xinc);
        // u is the unit position vector and v the unit along-track vector; position scales by Re
        // and velocity by VKmS.
        double xmx = -snod * cosi, xmy = cnod * cosi;
        double ux = xmx * sinsu + cnod * cossu, uy = xmy * sinsu + snod * cossu, uz = sini * sinsu;
        double vx = xmx * cossu - cnod * sinsu, vy = xmy * cossu - snod * sinsu, vz = sini * cossu;
        rTemeKm = new Vec3(mrt * ux * Re, mrt * uy * Re, mrt * uz * Re);
        vTemeKmS = new Vec3((mvt * ux + rvdot * vx) * VKmS, (mvt * uy + rvdot * vy) * VKmS, (mvt * uz + rvdot * vz) * VKmS);
        return true;
    }

    /// <summary>
    /// dspace: dryfy wiekowe od Słońca i Księżyca oraz rezonans, całkowany krokami 720 min
    /// zawsze od epoki (bez stanu między wywołaniami).
    /// </summary>
    private void DeepSecular(double t, ref double em, ref double argpm, ref double inclm, ref double mm,
                             ref double nodem, ref double nm)
    {
        // Phase constants of the resonance terms, and step, the 720-minute integration step.
        const double fasx2 = 0.13130908, fasx4 = 2.8843198, fasx6 = 0.37448087, g22 = 5.7686396,
                     g32 = 0.95240898, g44 = 1.8014998, g52 = 1.0508330, g54 = 4.4108898, step = 720.0;
        // Sidereal angle at t, advanced by Rptim per minute from _gsto.
        double theta = (_gsto + t * Rptim) % TwoPi;
        em += _dedt * t;
        inclm += _didt * t;
        argpm += _domdt * t;
        nodem += _dnodt * t;
        mm += _dmdt * t;
        // Orbits with no resonance get only the linear drifts above.
        if (_irez == 0) return;

        // Each call integrates from the epoch with xni = _no and xli = _xlamo, stepping toward t;
        // for t = 2000 it steps to 720 and 1440, then finishes the last 560 minutes with a Taylor
        // term, so cost grows with |t|.
        double xni = _no, xli = _xlamo, atime = 0, delt = t > 0 ? step : -step;
        double xndt, xldot, xnddt;
        while (true)
        {
            if (_irez != 2)
            {
                xndt = _del1 * Math.Sin(xli - fasx2) + _del2 * Math.Sin(2 * (xli - fasx4))
                       + _del3 * Math.Sin(3 * (xli - fasx6));
                xldot = xni + _xfact;
                xnddt = (_del1 * Math.Cos(xli - fasx2) + 2 * _del2 * Math.Cos(2 * (xli - fasx4))
                         + 3 * _del3 * Math.Cos(3 * (xli - fasx6))) * xldot;
            }
            else
            {
                double xomi = _argpo + _argpdot * atime, x2omi = xomi + xomi, x2li = xli + xli;
                xndt = _d2201 * Math.Sin(x2omi + xli - g22) + _d2211 * Math.Sin(xli - g22)
                       + _d3210 * Math.Sin(xomi + xli - g32) + _d3222 * Math.Sin(-xomi + xli - g32)
                       + _d4410 * Math.Sin(x2omi + x2li - g44) + _d4422 * Math.Sin(x2li - g44)
                       + _d5220 * Math.Sin(xomi + xli - g52) + _d5232 * Math.Sin(-xomi + xli - g52)
                       + _d5421 * Math.Sin(xomi + x2li - g54) + _d5433 * Math.Sin(-xomi + x2li - g54);
                xldot = xni + _xfact;
                xnddt = (_d2201 * Math.Cos(x2omi + xli - g22) + _d2211 * Math.Cos(xli - g22)
                         + _d3210 * Math.Cos(xomi + xli - g32) + _d3222 * Math.Cos(-xomi + xli - g32)
                         + _d5220 * Math.Cos(xomi + xli - g52) + _d5232 * Math.Cos(-xomi + xli - g52)
                         + 2 * (_d4410 * Math.Cos(x2omi + x2li - g44) + _d4422 * Math.Cos(x2li - g44)
                                + _d5421 * Math.Cos(xomi + x2li - g54) + _d5433 * Math.Cos(-xomi + x2li - g54))) * xldot;
            }
            // The loop breaks after the derivatives are evaluated at atime, so the final partial
            // step reuses them.
            if (Math.Abs(t - atime) < step) break;
            // Second-order Taylor steps; step² is used for both directions because (−step)² equals
            // step².
            xli += xldot * delt + xndt * step * step / 2;
            xni += xndt * delt + xnddt * step * step / 2;
            atime += delt;
        }
        double ft = t - atime;
        nm = xni + xndt * ft + xnddt * ft * ft * 0.5;
        double xl = xli + xldot * ft + xndt * ft * ft * 0.5;
        // Inverts the resonance angle: xl − 2Ω + 2θ for the half-day case, xl − Ω − ω + θ for the
        // one-day case.
        mm = _irez != 1 ? xl - 2 * nodem + 2 * theta : xl - nodem - argpm + theta;
    }

    /// <summary>dpper: okresowe zaburzenia Słońca i Księżyca (zerowe w epoce); poprawka Lyddane'a dla i &lt; 0.2 rad.</summary>
    private void DeepPeriodic(double t, ref double ep, ref double inclp, ref double nodep, ref double argpp, ref double mp)
    {
        // Sums five perturbations (e, i, mean anomaly, perigee plus node, node) over both bodies.
        double pe = 0, pinc = 0, pl = 0, pgh = 0, ph = 0;
        foreach (var b in _bodies)
        {
            double zm = b.Zm0 + b.Zn * t, zf = zm + 2 * b.Ze * Math.Sin(zm), sinzf = Math.Sin(zf);
            double f2 = 0.5 * sinzf * sinzf - 0.25, f3 = -0.5 * sinzf * Math.Cos(zf);
            pe += b.E2 * f2 + b.E3 * f3;
            pinc += b.I2 * f2 + b.I3 * f3;
            pl += b.L2 * f2 + b.L3 * f3 + b.L4 * sinzf;
            pgh += b.Gh2 * f2 + b.Gh3 * f3 + b.Gh4 * sinzf;
            ph += b.H2 * f2 + b.H3 * f3;
        }
        inclp += pinc;
        ep += pe;
        double sinip = Math.Sin(inclp), cosip = Math.Cos(inclp);
        // At 0.2 rad (about 11.5°) or more, the node term is divided by sin i directly; below that
        // the division would blow up, so the node vector is perturbed instead.
        if (inclp >= 0.2)
        {
            ph /= sinip;
            argpp += pgh - cosip * ph;
            nodep += ph;
            mp += pl;
            return;
        }
        // Mała inklinacja: zaburzenia przez składowe wektora węzła.
        double sinop = Math.Sin(nodep), cosop = Math.Cos(nodep);
        // alfdp and betdp are perturbed components of sin i·sin Ω and sin i·cos Ω; Atan2 of them
        // gives the new node.
        double alfdp = sinip * sinop + ph * cosop + pinc * cosip * sinop;
        double betdp = sinip * cosop - ph * sinop + pinc * cosip * cosop;
        nodep %= TwoPi;
        double xls = mp + argpp + cosip * nodep + pl + pgh - pinc * nodep * sinip;
        double xnoh = nodep;
        nodep = Math.Atan2(alfdp, betdp);
        // Keeps the new node within π of the old one; for example old 6.2 and Atan2 giving −0.05
        // becomes about 6.233.
        if (Math.Abs(xnoh - nodep) > Math.PI) nodep += nodep < xnoh ? TwoPi : -TwoPi;
        mp += pl;
        // The perigee argument is rebuilt from the perturbed mean longitude xls so that node,
        // perigee and anomaly stay consistent.
        argpp = xls - mp - cosip * nodep;
    }

    /// <summary>dscom dla jednego ciała: wyrazy wspólne okresowych zaburzeń i dryfów wiekowych.</summary>
    private readonly struct Lsc
    {
        /// <summary>
        /// Besides the s and z terms, this stores e², the sine and cosine of inclination and the
        /// inclination itself for Rates.
        /// </summary>
        private readonly double _s1, _s2, _s3, _s4, _s5, _s6, _s7, _z1, _z2, _z3, _z11, _z12, _z13,
                                _z21, _z22, _z23, _z31, _z32, _z33, _emsq, _sinim, _cosim, _inclm;

        /// <summary>
        /// cc is the body constant; _s3 = cc/n feeds every other s term.
        /// </summary>
        public Lsc(Sgp4 s, double zcosg, double zsing, double zcosi, double zsini, double zcosh, double zsinh, double cc)
        {
            double sinim = Math.Sin(s._inclo), cosim = Math.Cos(s._inclo);
            double sinomm = Math.Sin(s._argpo), cosomm = Math.Cos(s._argpo);
            double em = s._ecco, emsq = em * em, betasq = 1 - emsq, rtemsq = Math.Sqrt(betasq);
            // a1..a10 project the body's frame onto the satellite's orbit plane, and x1..x8 rotate
            // them by the argument of perigee.
            double a1 = zcosg * zcosh + zsing * zcosi * zsinh;
            double a3 = -zsing * zcosh + zcosg * zcosi * zsinh;
            double a7 = -zcosg * zsinh + zsing * zcosi * zcosh;
            double a8 = zsing * zsini;
            double a9 = zsing * zsinh + zcosg * zcosi * zcosh;
            double a10 = zcosg * zsini;
            double a2 = cosim * a7 + sinim * a8, a4 = cosim * a9 + sinim * a10;
            double a5 = -sinim * a7 + cosim * a8, a6 = -sinim * a9 + cosim * a10;
            double x1 = a1 * cosomm + a2 * sinomm, x2 = a3 * cosomm + a4 * sinomm;
            double x3 = -a1 * sinomm + a2 * cosomm, x4 = -a3 * sinomm + a4 * cosomm;
            double x5 = a5 * sinomm, x6 = a6 * sinomm, x7 = a5 * cosomm, x8 = a6 * cosomm;
            _z31 = 12 * x1 * x1 - 3 * x3 * x3;
            _z32 = 24 * x1 * x2 - 6 * x3 * x4;
            _z33 = 12 * x2 * x2 - 3 * x4 * x4;
            _z1 = 2 * (3 * (a1 * a1 + a2 * a2) + _z31 * emsq) + betasq * _z31;
            _z2 = 2 * (6 * (a1 * a3 + a2 * a4) + _z32 * emsq) + betasq * _z32;
            _z3 = 2 * (3 * (a3 * a3 + a4 * a4) + _z33 * emsq) + betasq * _z33;
            _z11 = -6 * a1 * a5 + emsq * (-24 * x1 * x7 - 6 * x3 * x5);
            _z12 = -6 * (a1 * a6 + a3 * a5) + emsq * (-24 * (x2 * x7 + x1 * x8) - 6 * (x3 * x6 + x4 * x5));
            _z13 = -6 * a3 * a6 + emsq * (-24 * x2 * x8 - 6 * x4 * x6);
            _z21 = 6 * a2 * a5 + emsq * (24 * x1 * x5 - 6 * x3 * x7);
            _z22 = 6 * (a4 * a5 + a2 * a6) + emsq * (24 * (x2 * x5 + x1 * x6) - 6 * (x4 * x7 + x3 * x8));
            _z23 = 6 * a4 * a6 + emsq * (24 * x2 * x6 - 6 * x4 * x8);
            _s3 = cc / s._no;
            _s2 = -0.5 * _s3 / rtemsq;
            _s4 = _s3 * rtemsq;
            _s1 = -15 * em * _s4;
            _s5 = x1 * x3 + x2 * x4;
            _s6 = x2 * x3 + x1 * x4;
            _s7 = x2 * x4 - x1 * x3;
            _emsq = emsq; _sinim = sinim; _cosim = cosim; _inclm = s._inclo;
        }

        /// <summary>
        /// Packs the coefficients into a Body, with the epoch angle reduced modulo 2π, for
        /// DeepPeriodic to evaluate at any t.
        /// </summary>
        public Body Periodics(double zm0, double zn, double ze) => new(
            zm0 % TwoPi, zn, ze, 2 * _s1 * _s6, 2 * _s1 * _s7, 2 * _s2 * _z12, 2 * _s2 * (_z13 - _z11),
            -2 * _s3 * _z2, -2 * _s3 * (_z3 - _z1), -2 * _s3 * (-21 - 9 * _emsq) * ze,
            2 * _s4 * _z32, 2 * _s4 * (_z33 - _z31), -18 * _s4 * ze, -2 * _s2 * _z22, -2 * _s2 * (_z23 - _z21));

        /// <summary>dsinit: dryfy wiekowe mimośrodu, inklinacji, anomalii, perygeum i węzła.</summary>
        public void Rates(double zn, out double de, out double di, out double dm, out double dom, out double dnod)
        {
            de = _s1 * zn * _s5;
            di = _s2 * zn * (_z11 + _z13);
            dm = -zn * _s3 * (_z1 + _z3 - 14 - 6 * _emsq);
            double gh = _s4 * zn * (_z31 + _z33 - 6);
            double h = -zn * _s2 * (_z21 + _z23);
            // Przy inklinacji bliskiej 0° lub 180° dryf węzła jest nieokreślony.
            if (_inclm < 5.2359877e-2 || _inclm > Math.PI - 5.2359877e-2) h = 0;
            // When sin i is exactly zero the division is skipped, leaving h unchanged, which is
            // zero there because of the check above.
            if (_sinim != 0) h /= _sinim;
            dom = gh - _cosim * h;
            dnod = h;
        }
    }
}
