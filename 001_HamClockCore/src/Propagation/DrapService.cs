/*
 * Downloads the absorption grid as text, decodes it as UTF-8, parses it with DrapGrid.Parse and
 * keeps the result in Current. The raw bytes are saved to a cache file only after a successful
 * parse, and LoadCached can restore Current from that copy. NextRefreshUtc moves to
 * RefreshInterval after a success and RetryInterval after a failure. A failure leaves Current
 * unchanged and records LastError.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>Pobieranie mapy D-RAP z SWPC, z kopią na dysku.</summary>
public sealed class DrapService
{
    /// <summary>Aktualna mapa D-RAP w formie tekstowej.</summary>
    public const string Url = "https://services.swpc.noaa.gov/text/drap_global_frequencies.txt";

    /// <summary>Normalny odstęp między pobraniami.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);

    /// <summary>Odstęp do ponownej próby po porażce.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(3);

    private static string CacheFile => Path.Combine(PropagationNet.CacheDir, "drap_global_frequencies.txt");

    /// <summary>Aktualna mapa, z ostatniego udanego pobrania.</summary>
    public DrapGrid? Current { get; private set; }

    /// <summary>
    /// MinValue means the first check finds a fetch already due.
    /// </summary>
    public DateTime NextRefreshUtc { get; private set; } = DateTime.MinValue;
    public DateTime? FetchedUtc { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Ostatnia mapa z dysku, do pierwszego pobrania.</summary>
    public DrapGrid? LoadCached()
    {
        try
        {
            var f = CacheFile;
            if (!File.Exists(f))
                return null;
            var m = DrapGrid.Parse(File.ReadAllText(f));
            Current = m;
            // Write time of the file, so an old copy makes the next refresh due at once.
            FetchedUtc = File.GetLastWriteTimeUtc(f);
            NextRefreshUtc = FetchedUtc.Value + RefreshInterval;
            return m;
        }
        catch (Exception ex)
        {
            Log.Add("D-RAP - uszkodzona kopia: " + ex.Message);
            return null;
        }
    }

    public async Task<DrapGrid?> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var body = await PropagationNet.Http.GetByteArrayAsync(Url, ct).ConfigureAwait(false);
            var parsed = DrapGrid.Parse(Encoding.UTF8.GetString(body));
            Current = parsed;
            FetchedUtc = DateTime.UtcNow;
            NextRefreshUtc = FetchedUtc.Value + RefreshInterval;
            LastError = null;
            // Stores the undecoded bytes, which LoadCached reads back as text.
            PropagationNet.WriteAtomic(CacheFile, body);
            return parsed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; timeouts are treated as failures.
            throw;
        }
        catch (Exception ex)
        {
            LastError = PropagationNet.Describe(ex);
            // The shorter retry delay applies until the next success restores RefreshInterval.
            NextRefreshUtc = DateTime.UtcNow + RetryInterval;
            Log.Add("D-RAP - błąd pobierania: " + LastError);
            return null;
        }
    }
}
