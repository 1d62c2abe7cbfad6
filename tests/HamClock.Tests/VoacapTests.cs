/*
 * Checks that the VOACAP engine computes point and area predictions in a worker process and
 * returns the same numbers as calling the library in process with equal inputs. The worker is this
 * test executable started again with the worker argument, which the module initializer turns into
 * a worker run. Each await is capped at thirty seconds.
 */
using System.Runtime.CompilerServices;
using ElfroVoacap;
using HamClock.Core.Propagation;
using VoacapRequest = HamClock.Core.Propagation.VoacapRequest;

namespace HamClock.Tests;

/// <summary>
/// The engine starts "the program itself" with --voacap-worker. Under the tests that program is
/// the test executable, so it answers that argument the way HamClock's Program.Main does.
/// </summary>
static class VoacapWorkerHost
{
    [ModuleInitializer]
    internal static void Run()
    {
        // Module initializers run when the assembly loads. The argument is present only in the
        // worker process, which then exits with the worker's result before any test code runs.
        if (Environment.GetCommandLineArgs().Contains(VoacapWorker.Argument)) Environment.Exit(VoacapWorker.Run());
    }
}

public class VoacapTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    static VoacapEngine NewEngine() => new(Path.GetTempPath()) { Backend = VoacapBackend.Managed };

    /// <summary>
    /// Builds a library request with the same transmitter, receiver, year, month, Ssn, power and
    /// SNR that the positional engine requests below use, so the results can be compared.
    /// </summary>
    static ElfroVoacap.VoacapRequest Direct(double txLat, double txLon, double rxLat, double rxLon, double[] mhz) => new()
    {
        TxLatitude = txLat, TxLongitude = txLon, RxLatitude = rxLat, RxLongitude = rxLon, Year = 2026, Month = 12,
        Ssn = 120, TxPowerWatts = 100, RequiredSnr = 38, ManMadeNoise = 153,
        TxAntenna = VoacapAntenna.ConstantGain(0), RxAntenna = VoacapAntenna.Isotropic(0), Frequencies = mhz
    };

    [Fact]
    public async Task Point_prediction_comes_from_the_worker_process_band_by_hour()
    {
        using var engine = NewEngine();
        var p = await engine.PredictAsync(new VoacapRequest(52.23, 21.01, 40.71, -74.01, 2026, 12, 120, 100, 38)).WaitAsync(Wait);

        Assert.NotNull(p);
        Assert.True(engine.IsManaged);
        Assert.Equal(VoacapEngineState.Ready, engine.State);
        // DE transmits: the same path computed in process must match hour by hour and band by band.
        var lib = Voacap.Predict(Direct(52.23, 21.01, 40.71, -74.01, VoacapPrediction.BandMHz));
        for (var h = 0; h < 24; h++)
        {
            Assert.Equal(lib.Hours[h].Muf, p.Muf(h), 0.051);
            for (var b = 0; b < VoacapPrediction.BandCount; b++)
                Assert.Equal(lib.Hours[h].Frequencies[b].Reliability, p.Rel(b, h), 0.0051);
        }
    }

    [Fact]
    public async Task Malformed_request_is_answered_with_an_error_and_the_engine_stays_up()
    {
        using var engine = NewEngine();
        // Month 13 is refused with null and a LastError, yet the same engine stays Ready and
        // answers the next valid request.
        var p = await engine.PredictAsync(new VoacapRequest(52.23, 21.01, 40.71, -74.01, 2026, 13, 120, 100, 38)).WaitAsync(Wait);

        Assert.Null(p);
        Assert.Equal("bad request", engine.LastError);
        Assert.Equal(VoacapEngineState.Ready, engine.State);
        Assert.NotNull(await engine.PredictAsync(new VoacapRequest(52.23, 21.01, 40.71, -74.01, 2026, 12, 120, 100, 38)).WaitAsync(Wait));
    }

    [Fact]
    public async Task Area_map_comes_from_the_worker_south_to_north_west_to_east()
    {
        using var engine = NewEngine();
        var reports = new List<double>();
        var progress = new Progress<double>(v => { lock (reports) reports.Add(v); });
        // The grid is 17 rows by 36 columns at 10-degree steps from 80S and 180W. 40N gives row
        // (40 + 80) / 10 = 12 and 70W gives column (-70 + 180) / 10 = 11, so the flat index is 12
        // * 36 + 11 = 443.
        var a = await engine.PredictAreaAsync(new VoacapAreaRequest(52.23, 21.01, 2026, 12, 120, 100, 38, 14.1, 15), progress: progress).WaitAsync(Wait);

        Assert.NotNull(a);
        Assert.Equal((17, 36, -80.0, -180.0, 10.0), (a.Rows, a.Cols, a.Lat0, a.Lon0, a.Step));
        // Node at 40N 70W: row 12 from the south, column 11 from the west.
        var f = Voacap.Predict(Direct(52.23, 21.01, 40, -70, [14.1])).Hours[15].Frequencies[0];
        var i = 12 * a.Cols + 11;
        Assert.Equal(f.Reliability, a.Rel[i], 0.0051);
        Assert.Equal(Math.Round(f.Snr, MidpointRounding.AwayFromZero), a.Snr[i]);
        // Progress<T> posts its callbacks asynchronously, so the short delay lets the reports
        // arrive, and the lock guards the list against them.
        await Task.Delay(100);
        lock (reports) Assert.Contains(0.0, reports);
    }
}
