using System.Globalization;
using HamClock.Core.Dxcc;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.DalvoBex;

/// <summary>
/// The connected logbook: the semicolon-separated export file,
/// parsed into <see cref="LoggedQso"/>.
/// </summary>
public static class DalvoBexLogbook
{
    /// <summary>
    /// Parses a batch of semicolon-separated lines. Order is kept; rows that don't
    /// have a callsign and time are ignored. Empty fields are taken as "not set". Pure text-to-rows:
    /// no file access and no shared mutable state, so it runs on any thread.
    /// </summary>
    public static IReadOnlyList<LoggedQso> Parse(IEnumerable<string> lines)
    {
        var db = DxccDatabase.Shared;
        var list = new List<LoggedQso>();
        foreach (var line in lines)
        {
            // Shorter lines are skipped before the split.
            if (line.Length < 10) continue;                  // too short to even be a date plus a separator
            var c = line.Split(';');
            if (c.Length < 15) continue;                     // a row without mode and frequency is of no use to us
            var call = c[1].Trim().ToUpperInvariant();
            // Rows are dropped when the callsign has fewer than 3 characters or the time does not
            // parse.
            if (call.Length < 3 || !TryTime(c[0], out var t)) continue;

            var band = c[13].Trim().ToLowerInvariant();
            var mode = c[14].Trim().ToUpperInvariant();
            long qrg = ParseKhz(c[12]);
            // Example: an empty band with 14074000 in qrg takes the band name of that frequency.
            if (band.Length == 0 && qrg > 0) band = Bands.NameOf(qrg);   // no band given: name it from the frequency

            // A positive entity number in column 49 wins; otherwise the number comes from the
            // callsign lookup.
            int entity = c.Length > 49
                && int.TryParse(c[49], NumberStyles.Integer, CultureInfo.InvariantCulture, out int e) && e > 0
                ? e : db.LookupNumber(call);

            bool confirmed = false;
            if (c.Length > 26 && c[26].Length >= 3)          // a 'T' in letter 3, 4 or 5 counts as confirmed
                confirmed = c[26][2] == 'T' || (c[26].Length >= 4 && c[26][3] == 'T') || (c[26].Length >= 5 && c[26][4] == 'T');
            // Column 24 is consulted only when column 26 did not already mark the QSO confirmed.
            if (!confirmed && c.Length > 24 && c[24].Length >= 3)
            {
                char q = c[24][2];                           // Letter 3: C/Y = confirmed
                confirmed = q is 'C' or 'Y';
            }
            list.Add(new LoggedQso(t, call, band, mode, qrg, Col(c, 22), Col(c, 21), entity, confirmed));
        }
        return list;
    }

    private static string Col(string[] c, int i) => i < c.Length ? c[i].Trim() : "";

    /// <summary>
    /// Times are read as UTC; years up to 1900 are rejected as empty dates.
    /// </summary>
    private static bool TryTime(string s, out DateTime t)
        => DateTime.TryParseExact(s.Trim(), ["yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm"],
               CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)
            && t.Year > 1900;

    // "14074.000" in kHz; spaces and comma separators are tolerated.
    private static long ParseKhz(string s)
    {
        // Example: "14 074,000" becomes "14074.000", which gives 14074000.
        var norm = s.Replace(" ", "").Replace("\u00A0", "").Replace(',', '.').Trim();
        // Unparsable, zero or negative input yields 0, meaning no frequency.
        return norm.Length > 0 && double.TryParse(norm, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0
            ? (long)Math.Round(v * 1000.0) : 0;
    }

    // A single logbook line cut into fields, or null if that didn't work.
    public static LoggedQso? ParseLine(string line) => Parse(new[] { line }) is [{ } q] ? q : null;

    /// <summary>Reads the whole logbook file, retrying a few times while another writer holds it; an unfinished last line is left out.</summary>
    public static async Task<IReadOnlyList<LoggedQso>> ReadAsync(string path, CancellationToken ct)
    {
        // Up to 8 retries spaced 300 ms apart, about 2.4 s in all; after that, or when the file is
        // gone, the IOException is thrown to the caller.
        for (int attempt = 0; ; attempt++)
        {
            byte[] bytes;
            try { bytes = SharedFile.ReadAllBytes(path); }
            catch (IOException) when (attempt < 8 && File.Exists(path))
            {
                await Task.Delay(300, ct).ConfigureAwait(false);
                continue;
            }
            int length = bytes.Length;
            // The cut keeps everything up to the last newline; with no newline at all the length
            // becomes 0 and nothing is parsed.
            if (length > 0 && bytes[length - 1] != (byte)'\n')
                length = Array.LastIndexOf(bytes, (byte)'\n', length - 1) + 1;
            return Parse(SharedFile.Lines(bytes, length));
        }
    }
}
