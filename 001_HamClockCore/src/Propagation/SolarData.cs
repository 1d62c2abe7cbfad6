/*
 * Turns the solar-conditions XML into an immutable SolarData snapshot: Parse loads the stream with
 * DTD processing prohibited, FromDocument reads the solardata fields through local text and number
 * helpers, and merges the per-time band entries into BandCondition records. Malformed XML or a
 * missing solardata element throws. A missing or unreadable value becomes null or an empty string.
 * XRayLevel turns the raw X-ray class text into a number usable for ordering or scaling.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace HamClock.Core.Propagation;

/// <summary>
/// Dane pomiarowe propagacji z hamqsl.com.
/// Czysta transformacja: XML → wartości.
/// </summary>
public sealed class SolarData
{
    public string UpdatedText { get; init; } = "";
    public DateTime? UpdatedUtc { get; init; }
    public double? SolarFlux { get; init; }
    public double? AIndex { get; init; }
    public double? KIndex { get; init; }
    /// <summary>Surowa klasa XRAY "B9.9".</summary>
    public string XRay { get; init; } = "";
    public double? Sunspots { get; init; }
    public double? HeliumLine { get; init; }
    public double? ProtonFlux { get; init; }
    public double? ElectronFlux { get; init; }
    public double? Aurora { get; init; }
    public double? AuroraLatitude { get; init; }
    public double? SolarWind { get; init; }
    public double? MagneticField { get; init; }
    public string GeomagField { get; init; } = "";
    public string SignalNoise { get; init; } = "";
    public string Muf { get; init; } = "";
    public IReadOnlyList<BandCondition> Bands { get; init; } = Array.Empty<BandCondition>();
    public IReadOnlyList<VhfCondition> Vhf { get; init; } = Array.Empty<VhfCondition>();

    /// <summary>XRAY jako liczba porządkowa: indeks klasy (A=0 … X=4) plus mantysa/10.</summary>
    public double? XRayLevel
    {
        get
        {
            string x = XRay.Trim().ToUpperInvariant();
            if (x.Length < 2)
            {
                return null;
            }

            int klasa = "ABCMX".IndexOf(x[0]);
            if (klasa < 0 || !double.TryParse(x[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out double mantissa))
            {
                return null;
            }

            // Example: "c3.2" becomes "C3.2", class index 2 and mantissa 3.2, giving 2.32; "X12"
            // has its mantissa clamped to 9.99, giving 4.999, so a level never reaches the next
            // class index. A single letter has no mantissa and returns null earlier.
            return klasa + Math.Clamp(mantissa, 0, 9.99) / 10.0;
        }
    }

    public static SolarData Parse(Stream s)
    {
        // A document containing a DTD throws XmlException instead of being processed, and with no
        // resolver set no external resource is fetched.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
        };
        using var reader = XmlReader.Create(s, settings);
        return FromDocument(XDocument.Load(reader));
    }

    public static SolarData Parse(string xml)
    {
        using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml));
        return Parse(ms);
    }

    private static SolarData FromDocument(XDocument doc)
    {
        // Everything sits in a solardata child of the root element; without it the parse fails
        // with FormatException, which SolarService catches and logs.
        var root = doc.Root?.Element("solardata")
            ?? throw new FormatException("brak elementu solardata");

        string Str(string name) => root.Element(name)?.Value.Trim() ?? "";
        double? Num(string name) => ParseNum(Str(name));

        var bands = new List<BandCondition>();
        var cond = root.Element("calculatedconditions");
        if (cond is not null)
        {
            // Pory hamqsl: band × czas (day/night); grupy BandCondition to łączą.
            var names = new List<string>();
            var day = new Dictionary<string, BandQuality>();
            var night = new Dictionary<string, BandQuality>();
            foreach (var e in cond.Elements("band"))
            {
                var name = (string?)e.Attribute("name") ?? "";
                if (name.Length == 0)
                {
                    continue;
                }

                // The names list keeps the order of first appearance, so Bands follows document
                // order even though day and night values come from separate elements.
                if (!names.Contains(name))
                {
                    names.Add(name);
                }

                var q = ParseQuality(e.Value);
                // Only a time attribute equal to "night" in any case goes to the night table; a
                // missing or other value counts as day. A repeated name and time pair overwrites
                // the earlier one, so the last element wins.
                if (string.Equals((string?)e.Attribute("time"), "night", StringComparison.OrdinalIgnoreCase))
                {
                    night[name] = q;
                }
                else
                {
                    day[name] = q;
                }
            }

            foreach (var n in names)
            {
                // A group reported for only one time of day gets the enum's default value for the
                // other.
                bands.Add(new BandCondition(n,
                    day.GetValueOrDefault(n), night.GetValueOrDefault(n)));
            }
        }

        var vhf = new List<VhfCondition>();
        var vhfRoot = root.Element("calculatedvhfconditions");
        if (vhfRoot is not null)
        {
            foreach (var e in vhfRoot.Elements("phenomenon"))
            {
                vhf.Add(new VhfCondition(
                    (string?)e.Attribute("name") ?? "",
                    (string?)e.Attribute("location") ?? "",
                    e.Value.Trim()));
            }
        }

        var updated = Str("updated");
        // Each field is read independently, so one bad value does not affect the rest. Electron
        // flux is looked up under the tag "electonflux" first and under "electronflux" only if
        // that yields no number.
        return new SolarData
        {
            UpdatedText = updated,
            UpdatedUtc = ParseUpdated(updated),
            SolarFlux = Num("solarflux"),
            AIndex = Num("aindex"),
            KIndex = Num("kindex"),
            XRay = Str("xray"),
            Sunspots = Num("sunspots"),
            HeliumLine = Num("heliumline"),
            ProtonFlux = Num("protonflux"),
            ElectronFlux = Num("electonflux") ?? Num("electronflux"),
            Aurora = Num("aurora"),
            AuroraLatitude = Num("latdegree"),
            SolarWind = Num("solarwind"),
            MagneticField = Num("magneticfield"),
            GeomagField = Str("geomagfield"),
            SignalNoise = Str("signalnoise"),
            Muf = Str("muf"),
            Bands = bands,
            Vhf = vhf,
        };
    }

    private static double? ParseNum(string s)
    {
        // Commas become dots so "7,5" reads as 7.5 under the invariant culture; NaN and infinities
        // parse but fail the IsFinite check and also become null.
        s = s.Trim().Replace(',', '.');
        return s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            && double.IsFinite(v)
            ? v
            : null;
    }

    /// <summary>
    /// Anything other than the three quality words, including empty text, maps to Unknown.
    /// </summary>
    private static BandQuality ParseQuality(string s) => s.Trim().ToUpperInvariant() switch
    {
        "GOOD" => BandQuality.Good,
        "FAIR" => BandQuality.Fair,
        "POOR" => BandQuality.Poor,
        _ => BandQuality.Unknown,
    };

    private static DateTime? ParseUpdated(string s)
    {
        // Formaty hamqsl: "20 Nov 2018 1009 GMT". „GMT" traktujemy jako UTC.
        s = s.Replace("GMT", "", StringComparison.OrdinalIgnoreCase)
             .Replace("UTC", "", StringComparison.OrdinalIgnoreCase).Trim();
        // Once the zone suffix is removed, these accept one- or two-digit days with the time
        // written as four digits or with a colon.
        string[] formaty = { "d MMM yyyy HHmm", "dd MMM yyyy HHmm", "d MMM yyyy HH:mm", "dd MMM yyyy HH:mm" };
        // AssumeUniversal with AdjustToUniversal keeps the parsed clock time as UTC instead of
        // shifting it to local time; SpecifyKind then marks the result Utc.
        return DateTime.TryParseExact(s, formaty, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AllowWhiteSpaces,
            out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
            : null;
    }
}
