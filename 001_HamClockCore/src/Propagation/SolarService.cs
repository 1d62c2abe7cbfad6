/*
 * Keeps the latest solar-conditions snapshot and its timing: LoadCached seeds Current from the
 * file saved by the last successful download, and RefreshAsync downloads and parses, then rewrites
 * that file only after parsing succeeded. NextRefreshUtc tells the caller when to refresh again,
 * 30 minutes after a success or 5 minutes after a failure, and a failed refresh keeps the previous
 * Current. Cancellation through the caller's token is rethrown; other errors are logged and
 * returned as null.
 */
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>
/// HamQSL solarxml.php (odświeżanie co 30 min, ponowienie po błędzie co 5 min)
/// + ostatnia kopia na dysku.
/// </summary>
public sealed class SolarService
{
    public const string Url = "https://www.hamqsl.com/solarxml.php";
    public const string BannerUrl = "https://www.hamqsl.com/solarbc.php";

    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);

    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    private static string CacheFile
    {
        get => Path.Combine(PropagationNet.CacheDir, "hamqsl_solar.xml");
    }

    public SolarData? Current { get; private set; }
    public DateTime? FetchedUtc { get; private set; }
    /// <summary>
    /// MinValue means a refresh is already due before anything has been loaded.
    /// </summary>
    public DateTime NextRefreshUtc { get; private set; } = DateTime.MinValue;
    public string? LastError { get; private set; }

    /// <summary>Wczytuje ostatnią kopię z dysku.</summary>
    public SolarData? LoadCached()
    {
        try
        {
            string file = CacheFile;
            if (!File.Exists(file))
            {
                return null;
            }

            using var fs = File.OpenRead(file);
            var data = SolarData.Parse(fs);
            Current = data;
            // The fetch time is taken from the file's last write time, so a copy older than 30
            // minutes gives a NextRefreshUtc already in the past.
            FetchedUtc = File.GetLastWriteTimeUtc(file);
            NextRefreshUtc = FetchedUtc.Value + RefreshInterval;
            return data;
        }
        catch (Exception ex)
        {
            Log.Add($"hamqsl - uszkodzona kopia: {ex.Message}");
            return null;
        }
    }

    public async Task<SolarData?> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            byte[] bytes = await PropagationNet.Http.GetByteArrayAsync(Url, ct).ConfigureAwait(false);
            using var ms = new MemoryStream(bytes);
            var data = SolarData.Parse(ms);
            Current = data;
            FetchedUtc = DateTime.UtcNow;
            NextRefreshUtc = FetchedUtc.Value + RefreshInterval;
            LastError = null;
            // The raw downloaded bytes are saved, and only after Parse accepted them, so a
            // response that fails to parse never replaces the cached copy.
            PropagationNet.WriteAtomic(CacheFile, bytes);
            return data;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation the caller requested propagates. An HttpClient timeout also
            // throws a cancellation exception, but with the token not cancelled it reaches the
            // general handler and is reported as a timeout.
            throw;
        }
        catch (Exception ex)
        {
            LastError = PropagationNet.Describe(ex);
            NextRefreshUtc = DateTime.UtcNow + RetryInterval;
            Log.Add($"hamqsl - błąd pobierania: {LastError}");
            return null;
        }
    }

    /// <summary>Pobiera bajty spod adresu (np. banneru); null przy błędzie.</summary>
    public static async Task<byte[]?> GetBytesAsync(string url, CancellationToken ct = default)
    {
        try
        {
            return await PropagationNet.Http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Add($"Pobieranie {url}: {PropagationNet.Describe(ex)}");
            return null;
        }
    }
}
