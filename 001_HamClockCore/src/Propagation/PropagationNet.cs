/*
 * Provides the shared network plumbing for the propagation services: one lazily built HttpClient
 * with decompression, a 20-second timeout and an identifying User-Agent, a cache directory under
 * the application root, a helper that writes files through a temporary file, and a mapping of
 * request exceptions to short status texts for logs and errors. The two records hold parsed band
 * and VHF entries, and BandCondition maps a frequency to its band group.
 */
using System.Net;
using System.Net.Http;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Propagation;

/// <summary>
/// Wspólny klient HTTP i katalog cache dla usług propagacji.
/// Cache w podkatalogu CACHE pod AppPaths.Root.
/// </summary>
public static class PropagationNet
{
    /// <summary>
    /// Lazy builds the client on the first read of Http and, in its default thread-safe mode, only
    /// once, so every caller shares one client.
    /// </summary>
    private static readonly Lazy<HttpClient> HttpLazy = new(CreateClient);
    public static HttpClient Http => HttpLazy.Value;

    public static string CacheDir
    {
        get
        {
            string dir = Path.Combine(AppPaths.Root, "CACHE");
            try
            {
                // Errors are swallowed so the path is still returned; a missing or unwritable
                // directory only shows up when a later file write fails and is logged.
                Directory.CreateDirectory(dir);
            }
            catch
            {
            }

            return dir;
        }
    }

    public static string UserAgent =>
        "DORRARO-HamClock/" + (typeof(PropagationNet).Assembly.GetName().Version?.ToString(4) ?? "0") +
        " (+https://dalvobex.com/ham-clock/)";

    private static HttpClient CreateClient()
    {
        var handler = NetPolicy.Gate(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });
        var c = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return c;
    }

    internal static void WriteAtomic(string path, byte[] data)
    {
        try
        {
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            // The target is replaced only after the whole payload reached the .tmp file, so an
            // interrupted write leaves the previous file in place; any failure is logged, not
            // thrown.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Add($"Zapis {Path.GetFileName(path)} nieudany: {ex.Message}");
        }
    }

    internal static string Describe(Exception ex) => ex switch
    {
        TaskCanceledException => "przekroczony czas oczekiwania",
        HttpRequestException { StatusCode: not null } h => $"HTTP {(int)h.StatusCode!.Value}",
        HttpRequestException => "brak połączenia",
        _ => ex.Message,
    };
}

/// <summary>Jakość pasma dla pory doby (HamQSL "cond").</summary>
public sealed record BandCondition(string Name, BandQuality Day, BandQuality Night)
{
    /// <summary>Czy częstotliwość (Hz) należy do grupy pasm wg HamQSL.</summary>
    public bool Contains(long hz)
    {
        // Example: 14,074,000 Hz gives 14.074 MHz, which lies in 10.1–14.4, so only the "30m-20m"
        // group matches; any other group name returns false.
        double mhz = hz / 1e6;
        return Name switch
        {
            "80m-40m" => mhz is >= 3.5 and < 7.4,
            "30m-20m" => mhz is >= 10.1 and < 14.4,
            "17m-15m" => mhz is >= 18.0 and < 21.5,
            "12m-10m" => mhz is >= 24.8 and < 29.8,
            _ => false,
        };
    }
}

public sealed record VhfCondition(string Name, string Location, string Value);
