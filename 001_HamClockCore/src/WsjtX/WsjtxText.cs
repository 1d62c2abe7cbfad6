using System.Text.RegularExpressions;
using HamClock.Core.Geo;

namespace HamClock.Core.WsjtX;

/// <summary>
/// WSJT-X message text parsing.
///
/// The Type 2 "Decode" message only exposes free text, not the PSKReporter tokens
/// (grid / SNR / DT), so standard messages are parsed here. For non-standard call
/// or locator messages wsjt-x puts the call in &lt;angle brackets&gt;, which are
/// removed by <see cref="CleanCall"/>.
/// </summary>
public sealed record WsjtxText(
    WsjtxTextKind Kind,
    string From, string To, string Grid, string Report, string CqModifier)
{
    /// <summary>Kind == Cq.</summary>
    public bool IsCq => Kind == WsjtxTextKind.Cq;

    // Grid locator, signal report and callsign patterns.
    private static readonly Regex GridRx = new("^[A-R]{2}[0-9]{2}([A-X]{2})?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A report is an optional R, a sign and exactly two digits, e.g. "-07" or "R+12"; "-7" and
    /// "+123" do not match.
    /// </summary>
    private static readonly Regex ReportRx = new(@"^R?[+-][0-9]{2}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// 3 to 13 letters, digits or slashes; the letter and digit mix is checked in LooksLikeCall.
    /// </summary>
    private static readonly Regex CallRx = new(@"^[A-Z0-9/]{3,13}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>An empty, <see cref="WsjtxTextKind.Other"/> message.</summary>
    public static readonly WsjtxText Empty = new(WsjtxTextKind.Other, "", "", "", "", "");

    /// <summary>Whether a message is to this callsign.</summary>
    public bool IsTo(string call) =>
        !string.IsNullOrEmpty(call) && To.Equals(call.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Parses a decoded message text.</summary>
    public static WsjtxText Parse(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return Empty;
        // Words are upper-cased here, so every comparison below uses upper-case literals; double
        // spaces leave no empty words.
        var w = message.Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length < 2)
            return Empty;

        if (w[0] is "CQ" or "QRZ" or "DE")
        {
            // CQ [modifier] call [locator]: a second word that is not a call is a modifier
            var callIndex = 1;
            var cqModifier = "";
            // With only two words the second is always taken as the call, so "CQ DX" gives Empty.
            if (w.Length >= 3 && !LooksLikeCall(w[1]))
            {
                cqModifier = w[1];
                callIndex = 2;
            }
            var call = CleanCall(w[callIndex]);
            // An empty call (from "<...>") is let through and gives a CQ with a blank From.
            if (!LooksLikeCall(call) && call.Length > 0)
                return Empty;
            var grid = callIndex + 1 < w.Length && IsGrid(w[callIndex + 1]) ? w[callIndex + 1] : "";
            return new WsjtxText(WsjtxTextKind.Cq, call, "", grid, "", cqModifier);
        }

        var to = CleanCall(w[0]);
        var from = CleanCall(w[1]);
        // && binds tighter than ||: an empty To is accepted, but From must always look like a
        // call.
        if (!LooksLikeCall(to) && to.Length > 0 || !LooksLikeCall(from))
            return Empty;
        if (w.Length == 2)
            return new WsjtxText(WsjtxTextKind.Other, from, to, "", "", "");
        var info = w[2];
        // RR73 also matches the grid pattern, so roger words are tested before any grid.
        if (info is "RRR" or "RR73" or "73")
            return new WsjtxText(WsjtxTextKind.Roger, from, to, "", info, "");
        if (ReportRx.IsMatch(info))
            return new WsjtxText(WsjtxTextKind.Report, from, to, "", info, "");
        // A locator after a lone R, e.g. "K1ABC W9XYZ R EN37", is kept with "R" as the report.
        if (info == "R" && w.Length > 3 && IsGrid(w[3]))
            return new WsjtxText(WsjtxTextKind.Grid, from, to, w[3], "R", ""); // R + locator
        if (IsGrid(info))
            return new WsjtxText(WsjtxTextKind.Grid, from, to, info, "", "");
        return new WsjtxText(WsjtxTextKind.Other, from, to, "", "", "");
    }

    /// <summary>Whether a word is a grid locator (RR73 is not).</summary>
    public static bool IsGrid(string s) =>
        s != "RR73" && GridRx.IsMatch(s) && Maidenhead.TryToLatLon(s, out _, out _);

    /// <summary>Removes the &lt;&gt; wrapper wsjt-x puts around some calls; "..." is an
    /// artifact of messages without a call and is removed too.</summary>
    private static string CleanCall(string s)
    {
        // Only a complete pair is stripped; "<K1ABC" stays as it is and then fails CallRx.
        if (s.StartsWith('<') && s.EndsWith('>'))
            s = s[1..^1];
        return s == "..." ? "" : s;
    }

    /// <summary>
    /// Decides between a CQ modifier and a call: "DX" or "POTA" have no digit, so they count as
    /// modifiers.
    /// </summary>
    public static bool LooksLikeCall(string s)
    {
        if (!CallRx.IsMatch(s))
        {
            return false;
        }

        // must have at least one digit and one letter
        var hasDigit = false;
        var hasLetter = false;
        foreach (var ch in s)
        {
            if (char.IsAsciiDigit(ch))
                hasDigit = true;
            else if (char.IsAsciiLetter(ch))
                hasLetter = true;
        }

        return hasDigit && hasLetter;
    }
}
