/*
 * Fetches current conditions at a coordinate from Open-Meteo's forecast endpoint and turns them
 * into an immutable WeatherNow record. WeatherService.GetAsync rounds the coordinates to form a
 * cache key and returns a cached record younger than MaxAge. Otherwise it builds a query URL,
 * reads the "current" object through Num, which turns missing or non-numeric fields into 0, and
 * stores the result. A Lock guards the shared dictionary, and the HTTP call runs outside it.
 * WeatherCodes maps the record's WMO code to localized text and a single glyph, exposed as
 * Description and Icon.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace HamClock.Core.Activity;

/// <summary>
/// Current weather at a point — temperature, humidity, wind, and condition.
///
/// From Open-Meteo's free, keyless API: the model output at the requested
/// coordinates, cached here for 15 minutes.
/// </summary>
public sealed record WeatherNow(
    double Lat,
    double Lon,
    double TemperatureC,
    int HumidityPct,
    int WeatherCode,
    double WindKmh,
    int WindDirDeg,
    double PressureHpa,
    bool IsDay,
    string TimeZone,
    int UtcOffsetSeconds,
    DateTime FetchedUtc)
{
    /// <summary>Local time at the point (UTC plus its offset).</summary>
    public DateTime LocalTime(DateTime utc) => utc.AddSeconds(UtcOffsetSeconds);

    /// <summary>
    /// Codes with no exact match, such as 4 or 52, give an empty string here.
    /// </summary>
    public string Description => WeatherCodes.Describe(WeatherCode);
    /// <summary>
    /// The day/night choice only affects codes 0, 1 and 2; all other codes get the same glyph at
    /// any hour.
    /// </summary>
    public string Icon => WeatherCodes.Icon(WeatherCode, IsDay);
}

/// <summary>WMO weather-interpretation codes (WW), as Open-Meteo reports them.</summary>
public static class WeatherCodes
{
    /// <summary>
    /// Each arm matches exact code values only, and anything unmatched falls to the empty-string
    /// arm.
    /// </summary>
    public static string Describe(int code) => code switch
    {
        0 => HamClock.Core.Infrastructure.Lang.getText("Weather", "Clear", "Clear sky"),
        1 => HamClock.Core.Infrastructure.Lang.getText("Weather", "MainlyClear", "Mainly clear"),
        2 => HamClock.Core.Infrastructure.Lang.getText("Weather", "PartlyCloudy", "Partly cloudy"),
        3 => HamClock.Core.Infrastructure.Lang.getText("Weather", "Overcast", "Overcast"),
        45 or 48 => HamClock.Core.Infrastructure.Lang.getText("Weather", "Fog", "Fog"),
        51 or 53 or 55 => HamClock.Core.Infrastructure.Lang.getText("Weather", "Drizzle", "Drizzle"),
        56 or 57 => HamClock.Core.Infrastructure.Lang.getText("Weather", "FreezingDrizzle", "Freezing drizzle"),
        61 => HamClock.Core.Infrastructure.Lang.getText("Weather", "LightRain", "Light rain"),
        63 => HamClock.Core.Infrastructure.Lang.getText("Weather", "Rain", "Rain"),
        65 => HamClock.Core.Infrastructure.Lang.getText("Weather", "HeavyRain", "Heavy rain"),
        66 or 67 => HamClock.Core.Infrastructure.Lang.getText("Weather", "FreezingRain", "Freezing rain"),
        71 => HamClock.Core.Infrastructure.Lang.getText("Weather", "LightSnow", "Light snow"),
        73 => HamClock.Core.Infrastructure.Lang.getText("Weather", "Snow", "Snow"),
        75 => HamClock.Core.Infrastructure.Lang.getText("Weather", "HeavySnow", "Heavy snow"),
        77 => HamClock.Core.Infrastructure.Lang.getText("Weather", "SnowGrains", "Snow grains"),
        80 or 81 => HamClock.Core.Infrastructure.Lang.getText("Weather", "RainShowers", "Rain showers"),
        82 => HamClock.Core.Infrastructure.Lang.getText("Weather", "ViolentShowers", "Violent rain showers"),
        85 or 86 => HamClock.Core.Infrastructure.Lang.getText("Weather", "SnowShowers", "Snow showers"),
        95 => HamClock.Core.Infrastructure.Lang.getText("Weather", "Thunderstorm", "Thunderstorm"),
        96 or 99 => HamClock.Core.Infrastructure.Lang.getText("Weather", "ThunderstormHail", "Thunderstorm with hail"),
        _ => "",
    };

    /// <summary>One-glyph icon for a condition.</summary>
    public static string Icon(int code, bool day) => code switch
    {
        0 => day ? "☀" : "☾",          // clear sun / clear moon
        1 or 2 => day ? "⛅" : "☁",     // partly cloudy
        3 => "☁",                       // overcast
        45 or 48 => "🌫",               // fog
        >= 51 and <= 57 => "🌧",        // drizzle / freezing drizzle
        >= 61 and <= 67 => "🌧",        // rain / freezing rain
        >= 71 and <= 77 => "❄",         // snow
        >= 80 and <= 82 => "🌧",        // rain showers
        >= 85 and <= 86 => "❄",         // snow showers
        >= 95 => "⛈",                  // thunderstorm
        _ => "·",
    };
}

/// <summary>
/// Reads the current weather at a point from Open-Meteo.
/// </summary>
public sealed class WeatherService
{
    /// <summary>
    /// A cached entry is reused only while its age, measured from FetchedUtc, is strictly below
    /// this.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Keyed by coordinates rounded to one decimal, and emptied all at once when it grows past 64
    /// entries.
    /// </summary>
    private readonly Dictionary<string, WeatherNow> _cache = [];
    private readonly Lock _sync = new();

    /// <summary>Current conditions there, or null if unavailable.</summary>
    public async Task<WeatherNow?> GetAsync(double lat, double lon, CancellationToken ct = default)
    {
        // Invariant culture keeps '.' as the separator in every locale, so 51.47, -0.12 becomes
        // "51.5|-0.1". Points within about 0.1 degree share one entry, and the returned record
        // keeps the Lat/Lon of whichever call fetched it.
        string key = string.Create(CultureInfo.InvariantCulture, $"{lat:0.0}|{lon:0.0}");
        lock (_sync)
        {
            // A stale or missing entry falls through to a fetch. The lock is released before the
            // network call, so two concurrent callers for one key may both fetch, and the later
            // write wins.
            if (_cache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.FetchedUtc < MaxAge)
                return hit;
        }

        // The URL carries up to three decimals, which is finer than the cache key. timezone=auto
        // makes the response include timezone and utc_offset_seconds for the point, and
        // wind_speed_unit=kmh matches WindKmh.
        string url = string.Create(CultureInfo.InvariantCulture,
                     $"https://api.open-meteo.com/v1/forecast?latitude={lat:0.###}&longitude={lon:0.###}" +
                     $"&current=temperature_2m,relative_humidity_2m,weather_code,wind_speed_10m,wind_direction_10m,pressure_msl,is_day" +
                     $"&timezone=auto&wind_speed_unit=kmh");
        try
        {
            // ct cancels the download; a cancellation it requests is rethrown rather than logged.
            var data = await Propagation.PropagationNet.Http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            // GetProperty throws if "current" is absent; the general catch turns that into a null
            // result.
            var c = root.GetProperty("current");

            // The int casts truncate toward zero, so humidity 87.9 becomes 87 and direction 359.6
            // becomes 359. is_day is reported as 0 or 1, and 1 maps to true.
            var wx = new WeatherNow(
                lat, lon,
                Num(c, "temperature_2m"),
                (int)Num(c, "relative_humidity_2m"),
                (int)Num(c, "weather_code"),
                Num(c, "wind_speed_10m"),
                (int)Num(c, "wind_direction_10m"),
                Num(c, "pressure_msl"),
                Num(c, "is_day") > 0,
                root.TryGetProperty("timezone", out var tz) ? tz.GetString() ?? "" : "",
                (int)Num(root, "utc_offset_seconds"),
                DateTime.UtcNow);

            lock (_sync)
            {
                // The check runs before insertion, so the dictionary holds at most 65 entries.
                // Adding a 66th key, or refreshing any key while 65 are present, first empties it.
                if (_cache.Count > 64) _cache.Clear();
                _cache[key] = wx;
            }
            return wx;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // HTTP errors, malformed JSON and cancellations not requested through ct end here.
            // Nothing is cached on failure, so the next call tries again.
            Infrastructure.Log.Add("Open-Meteo: " + Propagation.PropagationNet.Describe(ex));
            return null;
        }
    }

    /// <summary>
    /// Returns 0 when the field is missing, null, non-numeric or outside double range. A null
    /// weather_code therefore reads as 0 and is described as clear sky.
    /// </summary>
    private static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)
            ? d : 0;
}
