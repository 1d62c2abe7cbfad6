/*
 * Answers VOACAP propagation requests that arrive one per line on stdin. Run opens stdout as UTF-8
 * without a byte order mark and hands both streams to a Session. The Session's reader thread acts
 * on CANCEL lines at once and queues every other line for the main thread, which handles one
 * request at a time. Point-to-point requests are answered directly. AREA requests reuse a small
 * most-recent-first cache of whole 24-hour grids or compute a new grid in parallel, sending
 * progress lines along the way. All output goes through one lock, and a failed write stops further
 * output and cancels any running grid.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using ElfroVoacap;

namespace HamClock.Core.Propagation;

/// <summary>
/// Headless VOACAP prediction worker. It reads requests from stdin and writes
/// replies to stdout, one UTF-8 text line per message, "\n" terminated. The
/// first token of every message is the request id, cut to 63 characters.
///
///   -> "&lt;id&gt; txLat txLon rxLat rxLon year month ssn pwrW snr [txGain noise]"
///   &lt;- "&lt;id&gt; OK muf... rel..." hourly MUF (0.1 MHz), then per hour the
///      reliability of each band (0.01).
///   -> "&lt;id&gt; AREA lat lon year month ssn pwrW snr gain noise freqMHz hour step latMin latMax"
///   &lt;- "&lt;id&gt; OK rows cols latMin -180 step rel... snr... muf..." for the
///      requested hour; rows run south to north, columns west to east.
///      A point that could not be computed is "NaN".
///   &lt;- "&lt;id&gt; PROGRESS &lt;done&gt; &lt;total&gt;"
///   &lt;- "&lt;id&gt; ERR &lt;text&gt;"
///   -> "&lt;id&gt; CANCEL" cancels a running or queued AREA request.
/// </summary>
public static class VoacapWorker
{
    public const string Argument = "--voacap-worker";
    public const string ReadyLine = "* READY ElfroVoacap";

    /// <summary>
    /// Minimum time between two PROGRESS lines of the same grid.
    /// </summary>
    const int ProgressMs = 250;
    const int MaxAreaPoints = 200000;
    /// <summary>
    /// Cache limits: at most three grids, and older grids are dropped once the running point total
    /// passes MaxCachedPoints; the newest grid is kept whatever its size.
    /// </summary>
    const int AreaCacheSize = 3;
    const int MaxCachedPoints = 120_000;
    static readonly CultureInfo Ic = CultureInfo.InvariantCulture;

    public static int Run()
    {
        // AutoFlush is off because Send flushes after each whole line.
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        { NewLine = "\n", AutoFlush = false };
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), true);
        return new Session(output).Run(input);
    }

    /// <summary>
    /// Reads the tokens after the id into v until the first token that does not parse, so only that
    /// leading run counts. count is 1 plus the parsed values and must be 10 (nine values) or 12
    /// (with gain and noise). Values past the eleventh are never read.
    /// </summary>
    static string PointToPoint(string id, string[] t)
    {
        var v = new double[11];
        var count = 1;
        for (var i = 0; i < v.Length && i + 1 < t.Length; i++)
        {
            // Indices 4 and 5 are year and month and must be integers. The assignment inside the
            // pattern stores the integer and always matches, so ok depends only on TryParse.
            var ok = i is 4 or 5
                ? int.TryParse(t[i + 1], NumberStyles.AllowLeadingSign, Ic, out var integer) && (v[i] = integer) is var _
                : double.TryParse(t[i + 1], NumberStyles.Float, Ic, out v[i]);
            if (!ok) break;
            count++;
        }
        if (count is not (10 or 12)) return id + " ERR bad request";

        // With nine values the transmit gain defaults to 0 and the man-made noise to 153.
        double txGain = count == 12 ? v[9] : 0, noise = count == 12 ? v[10] : 153;
        var month = (int)v[5];
        // Only month, gain and noise are range-checked here; coordinates, SSN, power and SNR go to
        // Predict as parsed.
        if (month is < 1 or > 12 || txGain is < -20 or > 40 || noise is < 100 or > 200)
            return id + " ERR bad request";
        try
        {
            var r = Voacap.Predict(new ElfroVoacap.VoacapRequest
            {
                TxLatitude = v[0], TxLongitude = v[1], RxLatitude = v[2], RxLongitude = v[3],
                Year = (int)v[4], Month = month, Ssn = v[6], TxPowerWatts = v[7],
                RequiredSnr = v[8], ManMadeNoise = noise,
                TxAntenna = VoacapAntenna.ConstantGain(txGain), RxAntenna = VoacapAntenna.Isotropic(0),
                Frequencies = VoacapPrediction.BandMHz
            });
            var b = new StringBuilder(id.Length + 4 + 120 + 1080).Append(id);
            b.Append(" OK");
            // One MUF per returned hour, then reliabilities in hour-major order, with every
            // frequency of hour 0 before hour 1.
            foreach (VoacapHour h in r.Hours) b.Append(' ').Append(Math.Round(h.Muf, 1, MidpointRounding.ToEven).ToString("F1", Ic));
            foreach (var h in r.Hours) foreach (VoacapFrequencyResult f in h.Frequencies) b.Append(' ').Append(Math.Round(f.Reliability, 2, MidpointRounding.ToEven).ToString("F2", Ic));
            return b.ToString();
        }
        catch (Exception x) { return id + " ERR " + OneLine(x.Message); }
    }

    /// <summary>
    /// Drops a leading byte order mark, then splits on any run of whitespace.
    /// </summary>
    static string[] Split(string line) => line.TrimStart('\uFEFF')
        .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// Keeps an error text from breaking the one-line-per-message protocol.
    /// </summary>
    static string OneLine(string s) => s.Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Record value equality makes this the cache key in FindGrid. Lon is stored normalised, so
    /// requests for 190 and -170 share a grid.
    /// </summary>
    sealed record GridSpec(double Lat, double Lon, int Year, int Month, double Ssn,
        double PowerW, double Snr, double Gain, double Noise, double FreqMHz, double Step,
        double LatMin, double LatMax);

    /// <summary>
    /// Holds all 24 hours for every point, so any hour of a cached grid can be answered without
    /// recomputing. Point index i is row * Cols + col.
    /// </summary>
    sealed class Grid
    {
        public GridSpec Spec { get; }
        public int Rows { get; }
        public int Cols { get; }
        // [24][rows*cols]: hour (0..23) -> points south to north, west to east
        public float[][] Rel { get; } = new float[24][];
        public float[][] Snr { get; } = new float[24][];
        public float[][] Muf { get; } = new float[24][];

        public Grid(GridSpec spec, int rows, int cols)
        {
            Spec = spec;
            Rows = rows;
            Cols = cols;
            for (var h = 0; h < 24; h++)
            {
                Rel[h] = new float[rows * cols];
                Snr[h] = new float[rows * cols];
                Muf[h] = new float[rows * cols];
            }
        }
    }

    sealed class Session
    {
        const int ExitAfterEofMs = 30_000;
        readonly object _outSync = new(), _cancelSync = new();
        /// <summary>
        /// Ids cancelled before their AREA request started. The set is capped at 1000 entries, and
        /// later cancels are dropped.
        /// </summary>
        readonly HashSet<string> _cancelled = [];
        readonly List<Grid> _grids = [];
        /// <summary>
        /// Id and token source of the grid being computed, set and cleared under _cancelSync.
        /// </summary>
        string? _areaId;
        CancellationTokenSource? _areaCts;
        /// <summary>
        /// Set by whichever thread fails a write, including parallel workers, and read by the main
        /// loop without a lock.
        /// </summary>
        volatile bool _broken;
        TextWriter output;

        public Session(TextWriter output) => this.output = output;

        public int Run(TextReader input)
        {
            var queue = new BlockingCollection<string>();
            Send("* READY ElfroVoacap 16.1207W");
            // Reads on its own thread so a CANCEL reaches Cancel while the main thread is inside
            // ComputeGrid.
            new Thread(() => Read(input, queue)) { IsBackground = true, Name = "VOACAP stdin" }.Start();
            foreach (var line in queue.GetConsumingEnumerable())
            {
                if (_broken) break;
                try { Handle(line); }
                catch (Exception x) { Console.Error.WriteLine("VOACAP worker: " + x.GetType().Name + ": " + x.Message); }
            }
            // Exit code 2 means stdout failed, 0 means stdin ended normally.
            return _broken ? 2 : 0;
        }

        void Read(TextReader input, BlockingCollection<string> queue)
        {
            try
            {
                for (string? line; (line = input.ReadLine()) != null;)
                {
                    var t = Split(line);
                    // The id is cut to 63 characters exactly as in Handle, so it matches the id of
                    // the request it cancels.
                    if (t.Length == 2 && t[1] == "CANCEL")
                        Cancel(t[0].Length > 63 ? t[0][..63] : t[0]);
                    else queue.Add(line);
                }
            }
            catch (Exception x) { Console.Error.WriteLine("VOACAP worker stdin: " + x.Message); }
            finally { queue.CompleteAdding(); }
            // The service only waits briefly while closing the helper. This
            // keeps a detached worker from remaining after its parent exits.
            Thread.Sleep(ExitAfterEofMs);
            // Runs 30 seconds after stdin ends or fails, whatever the main thread is doing.
            Environment.Exit(3);
        }

        /// <summary>
        /// A null id cancels whatever grid is running. An id that is not the running one is
        /// remembered, so a queued AREA request with that id is refused when it starts.
        /// </summary>
        void Cancel(string? id)
        {
            lock (_cancelSync)
            {
                if (_areaCts != null && (id == null || id == _areaId)) _areaCts.Cancel();
                else if (id != null && _cancelled.Count < 1000) _cancelled.Add(id);
            }
        }

        /// <summary>
        /// Cancel runs after _outSync is released, so the two locks are never held together.
        /// </summary>
        void Send(string line)
        {
            var broken = false;
            lock (_outSync)
            {
                if (_broken) return;
                try { output.WriteLine(line); output.Flush(); }
                catch (IOException) { broken = _broken = true; } // browser/service gone: stop computing
            }
            if (broken) Cancel(null);
        }

        void Handle(string line)
        {
            var t = Split(line);
            // A blank line has no id to echo, so the reply uses "?".
            if (t.Length == 0) { Send("? ERR bad request"); return; }
            var id = t[0].Length > 63 ? t[0][..63] : t[0];
            if (t.Length > 1 && t[1] == "AREA") { Area(id, t); return; }
            Send(VoacapWorker.PointToPoint(id, t));
        }

        void Area(string id, string[] t)
        {
            bool cancelled;
            // Remove both checks for a cancel and consumes it, so a later request reusing the id
            // runs normally.
            lock (_cancelSync) cancelled = _cancelled.Remove(id);
            if (cancelled) { Send(id + " ERR cancelled"); return; }

            if (!TryParseArea(t, out var spec, out var hour, out var why)) { Send(id + " ERR " + why); return; }
            // ComputeGrid returns null only after it has already sent an ERR line.
            var grid = FindGrid(spec) ?? ComputeGrid(id, spec);
            if (grid != null)
                Send(Answer(id, grid, hour));
        }

        static bool TryParseArea(string[] t, out GridSpec spec, out int hour, out string why)
        {
            spec = null!;
            hour = 0;
            why = "bad request";
            // Exactly the id, "AREA" and 14 numbers; NaN and infinity are rejected below.
            if (t.Length != 16) return false;
            Span<double> v = stackalloc double[14];
            for (var i = 0; i < 14; i++)
                if (!double.TryParse(t[i + 2], NumberStyles.Float, Ic, out v[i]) || !double.IsFinite(v[i])) return false;
            var (lat, lon, month) = (v[0], v[1], (int)v[3]);
            var year = (int)v[2]; hour = (int)v[10];
            var (ssn, pwr, gain, noise, freq, step, latMin, latMax) = (v[4], v[5], v[7], v[8], v[9], v[11], v[12], v[13]);
            // Month and hour must be whole numbers: 3.5 becomes 3 and fails the comparison. Year
            // is truncated without this check. Longitude may be within ±360 because Lon180 folds
            // it.
            if (month is < 1 or > 12 || month != v[3] || hour is < 0 or > 23 || hour != v[10]
                || Math.Abs(lat) > 90 || Math.Abs(lon) > 360
                || ssn < 0 || pwr <= 0 || gain is < -20 or > 40 || noise is < 100 or > 200
                || freq is < 1 or > 30 || step is < 1 or > 45 || latMin < -90 || latMax > 90 || latMin > latMax)
                return false;
            var rows = Rows(latMin, latMax, step);
            var cols = Cols(step);
            if ((long)rows * cols > MaxAreaPoints) { why = "too many points"; return false; }
            // v[6] is the required SNR.
            spec = new GridSpec(lat, Lon180(lon), year, month, ssn, pwr, v[6], gain,
                noise, freq, step, latMin, latMax);
            return true;
        }

        /// <summary>
        /// Counts latitudes from latMin upward, including latMin. For -90..90 with step 7, 180/7 =
        /// 25.71 gives 26 rows, and the last row is at 85. The epsilon keeps an exact multiple from
        /// losing a row to rounding.
        /// </summary>
        static int Rows(double latMin, double latMax, double step) => (int)Math.Floor((latMax - latMin) / step + 1e-9) + 1;
        /// <summary>
        /// Columns start at -180 and cover the full circle. Step 5 gives 72 columns, and step 7
        /// gives ceil(51.43) = 52, ending at 177.
        /// </summary>
        static int Cols(double step) => (int)Math.Ceiling(360 / step - 1e-9);
        /// <summary>
        /// Folds into [-180, 180): 190 becomes 190 - 360 * floor(1.03) = -170, and 180 becomes
        /// -180.
        /// </summary>
        static double Lon180(double lon) => lon - 360 * Math.Floor((lon + 180) / 360);

        /// <summary>
        /// A hit is moved to the front, so Remember drops the least recently used grids first.
        /// </summary>
        Grid? FindGrid(GridSpec spec)
        {
            var i = _grids.FindIndex(g => g.Spec == spec);
            if (i < 0) return null;
            var g = _grids[i];
            if (i > 0) { _grids.RemoveAt(i); _grids.Insert(0, g); }
            return g;
        }

        /// <summary>
        /// Inserts at the front, then cuts the list at the first index that is 3 or more, or past
        /// the first where the total exceeds the limit. With two grids of 65,160 points, the total
        /// 130,320 cuts at index 1, leaving only the new grid.
        /// </summary>
        void Remember(Grid grid)
        {
            _grids.Insert(0, grid);
            var points = 0;
            for (var i = 0; i < _grids.Count; i++)
            {
                points += _grids[i].Rows * _grids[i].Cols;
                if (i >= AreaCacheSize || (i > 0 && points > MaxCachedPoints))
                {
                    _grids.RemoveRange(i, _grids.Count - i);
                    break;
                }
            }
        }

        Grid? ComputeGrid(string id, GridSpec s)
        {
            var rows = Rows(s.LatMin, s.LatMax, s.Step);
            var cols = Cols(s.Step);
            var count = rows * cols;
            var grid = new Grid(s, rows, cols);
            var txAnt = VoacapAntenna.ConstantGain(s.Gain);
            var rxAnt = VoacapAntenna.Isotropic(0);
            var freqs = new[] { s.FreqMHz };
            using var cts = new CancellationTokenSource();
            // Publishes the token so Cancel from the reader thread can stop this computation.
            lock (_cancelSync) { _areaId = id; _areaCts = cts; }
            var done = 0;
            var failed = 0;
            string? firstError = null;
            var next = Environment.TickCount64 + ProgressMs;
            Send(string.Create(Ic, $"{id} PROGRESS 0 {count}"));
            try
            {
                var options = new ParallelOptions { CancellationToken = cts.Token,
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
                Parallel.For(0, count, options, i =>
                {
                    try
                    {
                        foreach (var h in Voacap.Predict(new ElfroVoacap.VoacapRequest
                        {
                            TxLatitude = s.Lat, TxLongitude = s.Lon,
                            RxLatitude = s.LatMin + i / cols * s.Step, RxLongitude = Lon180(-180 + i % cols * s.Step),
                            Year = s.Year, Month = s.Month, Ssn = s.Ssn, TxPowerWatts = s.PowerW,
                            RequiredSnr = s.Snr, ManMadeNoise = s.Noise,
                            TxAntenna = txAnt, RxAntenna = rxAnt, Frequencies = freqs
                        }).Hours)
                        {
                            // Only one frequency was requested, so only index 0 exists.
                            var f = h.Frequencies[0];
                            // Hours are stored by UtcHour; an hour Predict does not return stays
                            // 0.
                            grid.Rel[h.UtcHour][i] = (float)f.Reliability;
                            grid.Snr[h.UtcHour][i] = (float)f.Snr;
                            grid.Muf[h.UtcHour][i] = (float)h.Muf;
                        }
                    }
                    catch (Exception x)
                    {
                        // A failed point is NaN in every hour, which Answer prints as "NaN".
                        for (var h = 0; h < 24; h++) grid.Rel[h][i] = grid.Snr[h][i] = grid.Muf[h][i] = float.NaN;
                        // Only the message of the first failure is kept, for the all-failed reply.
                        if (Interlocked.Increment(ref failed) == 1) firstError = x.Message;
                    }
                    Interlocked.Increment(ref done);
                    var now = Environment.TickCount64;
                    var mine = Interlocked.Read(ref next);
                    // When several threads pass the deadline together, only the one whose
                    // CompareExchange succeeds sends the line and moves the deadline forward.
                    if (now >= mine && Interlocked.CompareExchange(ref next, now + ProgressMs, mine) == mine)
                        Send(string.Create(Ic, $"{id} PROGRESS {Volatile.Read(ref done)} {count}"));
                });
            }
            catch (OperationCanceledException) { Send(id + " ERR cancelled"); return null; }
            finally { lock (_cancelSync) { _areaId = null; _areaCts = null; } }
            // A grid with some failed points is still answered and cached; only a grid where every
            // point failed is an error.
            if (failed == count) { Send(id + " ERR " + OneLine(firstError ?? "no result")); return null; }
            Remember(grid);
            return grid;
        }

        /// <summary>
        /// Writes the header, then the three blocks for one hour. Reliability uses up to two
        /// decimals with trailing zeros dropped, so 0.50 becomes "0.5". SNR is rounded to an
        /// integer away from zero, and MUF uses up to one decimal.
        /// </summary>
        static string Answer(string id, Grid g, int hour)
        {
            var points = g.Rows * g.Cols;
            var b = new StringBuilder(id.Length + 48 + points * 13);
            b.Append(id).Append(" OK ").Append(g.Rows.ToString(Ic)).Append(' ')
                .Append(g.Cols.ToString(Ic)).Append(' ')
                .Append(g.Spec.LatMin.ToString("0.###", Ic)).Append(" -180 ")
                .Append(g.Spec.Step.ToString("0.###", Ic));
            foreach (var v in g.Rel[hour]) b.Append(' ').Append(float.IsNaN(v) ? "NaN" : Math.Round(v, 2, MidpointRounding.ToEven).ToString("0.##", Ic));
            foreach (var v in g.Snr[hour]) b.Append(' ').Append(float.IsNaN(v) ? "NaN" : ((int)Math.Round(v, MidpointRounding.AwayFromZero)).ToString(Ic));
            foreach (var v in g.Muf[hour]) b.Append(' ').Append(float.IsNaN(v) ? "NaN" : Math.Round(v, 1, MidpointRounding.ToEven).ToString("0.#", Ic));
            return b.ToString();
        }
    }
}
