/*
 * Builds the display-ready row objects that the app's lists, filters and panels bind to. Each row
 * class takes domain data in its constructor, such as a cluster spot, a decode, a logged QSO, a
 * contest or a satellite, and works out its formatted strings and brushes once. Fmt holds the
 * shared formatting, which covers the invariant culture, frequencies, ages, distances, and the
 * worked-status badge with its tooltip. After construction, only BandChip's IsOn and SpotRow's Age
 * can change, and SpotRow's Age changes through UpdateAge, which raises PropertyChanged.
 */
using Avalonia.Media;
using HamClock.Core;
using HamClock.Core.Activity;
using HamClock.Core.Dxcc;
using HamClock.Core.Psk;
using HamClock.Core.DalvoBex;
using HamClock.Core.Satellites;
using HamClock.Core.Spots;
using HamClock.Core.WsjtX;
using System;
using System.ComponentModel;
using System.Linq;
using HamClock.Core.Infrastructure;

namespace HamClock.App.ViewModels;

/// <summary>Formatting helpers shared by the lists.</summary>
internal static class Fmt
{
    /// <summary>
    /// All numbers and times are formatted with the invariant culture, so the output does not
    /// depend on the machine's locale.
    /// </summary>
    public static readonly System.Globalization.CultureInfo Ic = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Zero or negative frequencies give an empty cell, and commas used for grouping become spaces.
    /// For example, 14_074_000 Hz becomes 14074.0, which formats as "14,074.0" and is shown as "14
    /// 074.0".
    /// </summary>
    public static string Khz(long hz) => hz <= 0 ? "" : (hz / 1_000.0).ToString("#,0.0", Ic).Replace(',', ' ');
    /// <summary>
    /// Zero or negative frequencies give an empty string. For example, 7_074_000 Hz gives "7.074".
    /// </summary>
    public static string Mhz(long hz) => hz <= 0 ? "" : (hz / 1_000_000.0).ToString("0.000", Ic);
    /// <summary>
    /// Picks the coarsest unit that fits the elapsed time: "now" for under a minute, minutes for
    /// under an hour, hours with two-digit minutes for under a day, and whole days after that.
    /// </summary>
    public static string Age(DateTime utc, DateTime now)
    {
        // A default timestamp, or one before the year 2000, is treated as unset and shows nothing.
        if (utc == default || utc.Year < 2000) return "";
        var a = now - utc;
        // A timestamp later than now has a negative span, so it also lands here and shows as
        // "now".
        if (a.TotalMinutes < 1) return Lang.getText("Rows", "AgeNow", "now");
        if (a.TotalHours < 1) return Minutes((int)a.TotalMinutes);
        // The hours come from the total span and the minutes from the minute component. For
        // example, 2 h 5 min gives "2 h 05".
        if (a.TotalDays < 1) return Lang.formatText("Rows", "AgeHours", "{0} h {1}", (int)a.TotalHours, a.Minutes.ToString("00", Ic));
        return Lang.formatText("Rows", "AgeDays", "{0} d", (int)a.TotalDays);
    }
    public static string Minutes(int minutes) => Lang.formatText("Rows", "Minutes", "{0} min", minutes);
    /// <summary>
    /// Rounds to a whole number and uses spaces to separate thousands. For example, 1234.6 km gives
    /// "1 235 km", and with miles set it gives 767.1 mi, shown as "767 mi".
    /// </summary>
    public static string Distance(double km, bool miles) =>
        miles ? (km * 0.621371).ToString("#,0", Ic).Replace(',', ' ') + " mi"
              : km.ToString("#,0", Ic).Replace(',', ' ') + " km";

    public static readonly IBrush NewDxccBrush = new SolidColorBrush(Controls.WorldMapColors.NewDxcc);
    public static readonly IBrush NewBandBrush = new SolidColorBrush(Controls.WorldMapColors.NewBand);
    public static readonly IBrush NewModeBrush = new SolidColorBrush(Controls.WorldMapColors.NewMode);
    public static readonly IBrush WorkedBrush = new SolidColorBrush(Color.Parse("#3A4654"));
    public static readonly IBrush TransparentBrush = Brushes.Transparent;

    public static IBrush Brush(Color c, double a = 1) => new SolidColorBrush(c, a);

    /// <summary>
    /// Any status not listed here, such as Unknown, gives an empty tooltip.
    /// </summary>
    public static string BadgeTip(WorkedStatus s) => s switch
    {
        WorkedStatus.NewDxcc => Lang.getText("Rows", "TipNew", "NEW - new DXCC entity: not in the Rig and Log logbook yet"),
        WorkedStatus.NewBand => Lang.getText("Rows", "TipBand", "BAND - entity worked, but not on this band"),
        WorkedStatus.NewMode => Lang.getText("Rows", "TipMode", "MODE - entity worked on this band, but not in this mode (CW / phone / data)"),
        WorkedStatus.WorkedCall => Lang.getText("Rows", "TipWkd", "WKD - this callsign is already in the logbook on this band"),
        _ => ""
    };

    /// <summary>
    /// Returns the badge label with its background and foreground brushes. Unlisted statuses give
    /// empty text with transparent brushes, and the rows' HasBadge checks that empty text to hide
    /// the badge.
    /// </summary>
    public static (string Text, IBrush Background, IBrush Foreground) Badge(WorkedStatus s) => s switch
    {
        WorkedStatus.NewDxcc => ("NEW", NewDxccBrush, Brushes.White),
        WorkedStatus.NewBand => ("BAND", NewBandBrush, Brushes.Black),
        WorkedStatus.NewMode => ("MODE", NewModeBrush, Brushes.Black),
        WorkedStatus.WorkedCall => ("WKD", WorkedBrush, new SolidColorBrush(Color.Parse("#AEB9C6"))),
        _ => ("", TransparentBrush, TransparentBrush)
    };
}

/// <summary>One row of the DX-cluster spot list.</summary>
public sealed class SpotRow : INotifyPropertyChanged
{
    /// <summary>
    /// Raised only by UpdateAge, because every other property of the row is fixed at construction.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public SpotRow(Spot spot, DxccEntity? entity, WorkedStatus status, double? km, double? bearing, bool miles, DateTime now)
    {
        Spot = spot;
        Entity = entity;
        Status = status;
        // The spot time is shown only when its year is after 2000, so unset timestamps give an
        // empty cell.
        Time = spot.TimeUtc.Year > 2000 ? spot.TimeUtc.ToString("HH:mm", Fmt.Ic) : "";
        Freq = Fmt.Khz(spot.FrequencyHz);
        Call = spot.Activator;
        Mode = spot.Mode;
        Spotter = spot.Spotter;
        Age = Fmt.Age(spot.TimeUtc, now);
        Flag = entity?.FlagCode;
        Country = entity?.DisplayName ?? "";
        Band = HamClock.Core.Bands.NameOf(spot.FrequencyHz);
        // The band brush is worked out from the raw frequency. The band name on the line above
        // comes from the same value.
        BandBrush = new SolidColorBrush(Controls.WorldMapColors.ForFrequency(spot.FrequencyHz));
        Reference = spot.Reference;
        ReferenceName = spot.ReferenceName;
        Comment = spot.Comments;
        // A missing distance or bearing gives an empty cell. The bearing is rounded to whole
        // degrees.
        Distance = km is double k ? Fmt.Distance(k, miles) : "";
        Bearing = bearing is double b ? b.ToString("0", Fmt.Ic) + "°" : "";
        var (badge, bg, fg) = Fmt.Badge(status);
        BadgeText = badge;
        BadgeBackground = bg;
        BadgeForeground = fg;
        BadgeTip = Fmt.BadgeTip(status);
        // Info joins only the country and the comment that are not blank. Tooltip adds the
        // reference name and the distance, so blank parts leave no dangling separators.
        Info = string.Join(" · ", new[] { Country, spot.Comments }.Where(x => !string.IsNullOrWhiteSpace(x)));
        Tooltip = string.Join("  ·  ", new[] { Country, spot.Comments, spot.ReferenceName, Distance }.Where(x => !string.IsNullOrWhiteSpace(x)));
        ProgramBrush = new SolidColorBrush(Controls.WorldMapColors.ForProgram(spot.Program));
    }

    public Spot Spot { get; }
    public DxccEntity? Entity { get; }
    public WorkedStatus Status { get; }
    public string Time { get; }
    public string Freq { get; }
    public string Call { get; }
    public string Mode { get; }
    public string Spotter { get; }
    public string Age { get; private set; }
    /// <summary>
    /// Replaces the displayed age without rebuilding the row. When the text is unchanged, it
    /// returns early and raises no event.
    /// </summary>
    public void UpdateAge(string age)
    {
        if (age == Age) return;
        Age = age;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Age)));
    }

    /// <summary>True when the other instance carries everything the row shows.</summary>
    public bool SameView(SpotRow o) => Spot.Key == o.Spot.Key
        && Time == o.Time && Freq == o.Freq && Mode == o.Mode && Status == o.Status
        && Info == o.Info && Tooltip == o.Tooltip && Reference == o.Reference
        && ReferenceName == o.ReferenceName && IsRalDx == o.IsRalDx && Flag == o.Flag;
    public string? Flag { get; }
    public string Country { get; }
    public string Band { get; }
    public IBrush BandBrush { get; }
    public IBrush ProgramBrush { get; }
    public string Reference { get; }
    public string ReferenceName { get; }
    public string Comment { get; }
    public string Info { get; }
    public string Distance { get; }
    public string Bearing { get; }
    public string BadgeText { get; }
    public string BadgeTip { get; }
    public IBrush BadgeBackground { get; }
    public IBrush BadgeForeground { get; }
    public bool HasBadge => BadgeText.Length > 0;
    public string Tooltip { get; }

    /// <summary>
    /// Alpha 96 out of 255 keeps the tint semi-transparent, so the row text stays readable.
    /// </summary>
    private static readonly IBrush RalDxBrush = new SolidColorBrush(Color.FromArgb(96, 46, 196, 255));

    /// <summary>The spotted station is in the Rig and Log QSO window right now: tint the row.</summary>
    public bool IsRalDx { get; init; }
    /// <summary>
    /// Read on demand from IsRalDx. Because IsRalDx is init-only, the value is fixed once the row
    /// has been created.
    /// </summary>
    public IBrush RowBackground => IsRalDx ? RalDxBrush : Brushes.Transparent;
    /// <summary>
    /// The QSO-window note goes in front of the normal tooltip rather than replacing it.
    /// </summary>
    public string RowTooltip => IsRalDx
        ? Lang.getText("DalvoBex", "RalDxRow", "station in the Rig and Log QSO window") + "  ·  " + Tooltip
        : Tooltip;
}

/// <summary>One row of the decode list.</summary>
public sealed class DecodeRow
{
    public DecodeRow(WsjtxDecode d, WsjtxText text, DxccEntity? entity, WorkedStatus status, long dialHz, string myCall, bool miles, double? km)
    {
        Decode = d;
        Text = text;
        Entity = entity;
        Status = status;
        // Formats the decode time as hhmmss. TotalHours % 24 keeps the hour within one day, so
        // 13:05:30 gives "130530". A missing time gives an empty cell.
        Time = d.Time is { } t ? $"{(int)t.TotalHours % 24:00}{t.Minutes:00}{t.Seconds:00}" : "";
        // The format puts a plus sign on positive values, a minus on negative ones and no sign on
        // zero. So 5 gives "+5", -12 gives "-12" and 0 gives "0".
        Snr = d.Snr.ToString("+0;-0;0", Fmt.Ic);
        Dt = d.DeltaTime.ToString("0.0", Fmt.Ic);
        Df = d.DeltaFrequency.ToString(Fmt.Ic);
        Message = d.Message;
        Flag = entity?.FlagCode;
        Country = entity?.DisplayName ?? "";
        // The absolute frequency is the dial frequency plus the audio offset. For example,
        // 14_074_000 + 1_500 gives 14_075_500. It is 0 when the dial frequency is not known.
        FrequencyHz = dialHz > 0 ? dialHz + d.DeltaFrequency : 0;
        IsCq = text.IsCq;
        IsToMe = text.IsTo(myCall);
        var (badge, bg, fg) = Fmt.Badge(status);
        BadgeText = badge;
        BadgeBackground = bg;
        BadgeForeground = fg;
        BadgeTip = Fmt.BadgeTip(status);
        Distance = km is double k ? Fmt.Distance(k, miles) : "";
        // A message addressed to myCall takes priority over a CQ, so a CQ that also names me is
        // coloured as addressed to me.
        RowBrush = IsToMe ? new SolidColorBrush(Color.Parse("#4A1620"))
                 : IsCq ? new SolidColorBrush(Color.Parse("#0F2E1C")) : Fmt.TransparentBrush;
        MessageBrush = IsToMe ? new SolidColorBrush(Color.Parse("#FF8A95"))
                     : IsCq ? new SolidColorBrush(Color.Parse("#7CF0A8")) : new SolidColorBrush(Color.Parse("#D6DEE7"));
    }

    public WsjtxDecode Decode { get; }
    public WsjtxText Text { get; }
    public DxccEntity? Entity { get; }
    public WorkedStatus Status { get; }
    public string Time { get; }
    public string Snr { get; }
    public string Dt { get; }
    public string Df { get; }
    public string Message { get; }
    public string? Flag { get; }
    public string Country { get; }
    public long FrequencyHz { get; }
    public bool IsCq { get; }
    public bool IsToMe { get; }
    public string BadgeText { get; }
    public string BadgeTip { get; }
    public IBrush BadgeBackground { get; }
    public IBrush BadgeForeground { get; }
    public bool HasBadge => BadgeText.Length > 0;
    public string Distance { get; }
    public IBrush RowBrush { get; }
    public IBrush MessageBrush { get; }
}

/// <summary>One row of the PSK-Reporter list.</summary>
public sealed class PskRow
{
    public PskRow(PskSpot s, string distance, string age, string? flag)
    {
        Spot = s;
        Call = s.OtherCall;
        // The locator is cut to at most six characters.
        Grid = s.OtherGrid.Length > 6 ? s.OtherGrid[..6] : s.OtherGrid;
        Band = s.Band;
        Mode = s.Mode;
        Snr = s.Snr.ToString("+0;-0;0", Fmt.Ic) + " dB";
        Distance = distance;
        Age = age;
        Flag = flag;
        BandBrush = new SolidColorBrush(Controls.WorldMapColors.ForFrequency(s.FrequencyHz));
    }

    public PskSpot Spot { get; }
    public string Call { get; }
    public string Grid { get; }
    public string Band { get; }
    public string Mode { get; }
    public string Snr { get; }
    public string Distance { get; }
    public string Age { get; }
    public string? Flag { get; }
    public IBrush BandBrush { get; }
}

/// <summary>One row of the QSO list.</summary>
public sealed class QsoRow
{
    public QsoRow(LoggedQso q, DateTime nowUtc)
    {
        Qso = q;
        // QSOs from the current UTC date show only the time, and older ones get a day.month
        // prefix.
        Time = q.TimeUtc.Date == nowUtc.Date ? q.TimeUtc.ToString("HH:mm", Fmt.Ic) : q.TimeUtc.ToString("dd.MM HH:mm", Fmt.Ic);
        // A positive DXCC number is looked up directly. Otherwise the entity is found from the
        // callsign.
        var entity = q.Dxcc > 0 ? DxccDatabase.Shared.Get(q.Dxcc) : DxccDatabase.Shared.Lookup(q.Call);
        Flag = entity?.FlagCode;
        Info = string.Join(" · ", new[] { entity?.DisplayName ?? "", q.TheirGrid }.Where(s => s.Length > 0));
        // A known frequency decides the colour, and the band table is used only when the frequency
        // is 0. If neither gives a colour, the generic Other colour is used.
        var band = q.FrequencyHz > 0 ? null : Bands.Get(q.Band);
        var c = q.FrequencyHz > 0 ? Controls.WorldMapColors.ForFrequency(q.FrequencyHz)
              : band is not null ? Color.Parse(band.Color) : Controls.WorldMapColors.Other;
        BandBrush = new SolidColorBrush(c);
        // The tooltip always holds the full UTC date and time. The frequency and the confirmed
        // note are appended only when present.
        Tooltip = "QSO " + q.TimeUtc.ToString("yyyy-MM-dd HH:mm", Fmt.Ic) + " UTC"
                + (q.FrequencyHz > 0 ? " · " + Fmt.Khz(q.FrequencyHz) + " kHz" : "")
                + (q.Confirmed ? " · " + Lang.getText("DalvoBex", "Confirmed", "confirmed") : "");
    }

    public LoggedQso Qso { get; }
    public string Time { get; }
    public string Call => Qso.Call;
    public string Band => Qso.Band;
    public string Mode => Qso.Mode;
    public string Info { get; }
    public string? Flag { get; }
    public bool Confirmed => Qso.Confirmed;
    public IBrush BandBrush { get; }
    public string Tooltip { get; }
}

/// <summary>One row of the contest list.</summary>
public sealed class ContestRow
{
    public ContestRow(Contest c, DateTime now)
    {
        Contest = c;
        Name = c.Name;
        // Only "Digital" and "Mixed" are translated, and other mode strings are shown as they are.
        // The colour below still matches on the raw c.Mode.
        Mode = c.Mode switch
        {
            "Digital" => Lang.getText("Rows", "ModeDigital", "Digital"),
            "Mixed" => Lang.getText("Rows", "ModeMixed", "Mixed"),
            _ => c.Mode
        };
        IsLive = c.IsLive(now);
        // A live contest shows how much time is left. One starting today shows only its start
        // time. Anything else shows a date and time with a Z suffix.
        When = c.IsLive(now) ? Lang.formatText("Rows", "ContestLive", "live, {0} left", Left(c.EndUtc - now))
            : c.StartUtc.Date == now.Date ? Lang.formatText("Rows", "ContestToday", "today {0}", c.StartUtc.ToString("HH:mm", Fmt.Ic) + "Z")
            : c.StartUtc.ToString("dd.MM HH:mm", Fmt.Ic) + "Z";
        var color = c.Mode switch { "CW" => "#FFD84D", "SSB" => "#FF9F2E", "RTTY" or "Digital" => "#2EC4FF", _ => "#B388FF" };
        ModeBrush = new SolidColorBrush(Color.Parse(color));
    }

    public Contest Contest { get; }
    public string Name { get; }
    public string Mode { get; }
    public bool IsLive { get; }
    public string When { get; }
    public IBrush ModeBrush { get; }

    /// <summary>
    /// Spans of at least one hour show hours and minutes, so 90 min gives "1 h 30 min". Shorter
    /// spans are clamped to at least 1 min, so 20 seconds left gives "1 min" rather than "0 min".
    /// </summary>
    private static string Left(TimeSpan t) => t.TotalHours >= 1
        ? Lang.formatText("Rows", "HoursMinutes", "{0} h {1} min", (int)t.TotalHours, t.Minutes.ToString("00", Fmt.Ic))
        : Fmt.Minutes(Math.Max(1, (int)t.TotalMinutes));
}

/// <summary>One row of the DXpedition list.</summary>
public sealed class DxpeditionRow
{
    public DxpeditionRow(Dxpedition d, DateTime now, DxccEntity? entity, WorkedStatus status)
    {
        Dxpedition = d;
        Call = d.Call;
        // The display name from the DXCC database is preferred, and the DXpedition's own entity
        // text is the fallback.
        Entity = entity?.DisplayName ?? d.Entity;
        Flag = entity?.FlagCode;
        IsActive = d.IsActive(now);
        When = IsActive ? Lang.formatText("Rows", "DxpedNow", "now · until {0}", d.EndUtc.ToString("dd.MM", Fmt.Ic))
                        : Lang.formatText("Rows", "DxpedFrom", "from {0}", d.StartUtc.ToString("dd.MM", Fmt.Ic));
        Info = d.Info;
        Qsl = d.Qsl;
        // Only a new DXCC gets a badge here. Every other status is mapped to Unknown, which gives
        // empty text, so HasBadge is false.
        var (badge, bg, fg) = Fmt.Badge(status == WorkedStatus.NewDxcc ? status : WorkedStatus.Unknown);
        BadgeText = badge;
        BadgeBackground = bg;
        BadgeForeground = fg;
        BadgeTip = Fmt.BadgeTip(status == WorkedStatus.NewDxcc ? status : WorkedStatus.Unknown);
    }

    public Dxpedition Dxpedition { get; }
    public string Call { get; }
    public string Entity { get; }
    public string? Flag { get; }
    public bool IsActive { get; }
    public string When { get; }
    public string Info { get; }
    public string Qsl { get; }
    public string BadgeText { get; }
    public string BadgeTip { get; }
    public IBrush BadgeBackground { get; }
    public IBrush BadgeForeground { get; }
    public bool HasBadge => BadgeText.Length > 0;
    /// <summary>
    /// A new brush is built on each read: green while active, grey otherwise.
    /// </summary>
    public IBrush WhenBrush => Fmt.Brush(IsActive ? Color.Parse("#38E07B") : Color.Parse("#7D8A99"));
}

/// <summary>One row of the satellite list.</summary>
public sealed class SatRow
{
    public SatRow(Satellite sat, string state, string detail, bool visible, bool dalvoBex)
    {
        Satellite = sat;
        // The star marks satellites flagged by the dalvoBex argument.
        Name = (dalvoBex ? "★ " : "") + sat.DisplayName;
        State = state;
        Detail = detail;
        Visible = visible;
        // Each transponder gives its SatMode followed by "linear" or its own mode, trimmed. Empty
        // entries and duplicates are dropped, and at most the first three are joined.
        Modes = string.Join(" · ",
            sat.Transponders.Select(t => (t.SatMode + " " + (t.Linear ? Lang.getText("Rows", "SatLinear", "linear") : t.Mode)).Trim())
                            .Where(x => x.Length > 0).Distinct().Take(3));
        // Green marks a visible satellite, and grey-blue marks all others.
        StateBrush = Fmt.Brush(visible ? Color.Parse("#38E07B") : Color.Parse("#9FB0C2"));
    }

    public Satellite Satellite { get; }
    public string Name { get; }
    public string State { get; }
    public string Detail { get; }
    public bool Visible { get; }
    public string Modes { get; }
    public bool HasModes => Modes.Length > 0;
    public IBrush StateBrush { get; }
}

/// <summary>One chip of the band filter.</summary>
public sealed partial class BandChip : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public BandChip(string name, Color color, bool on)
    {
        Name = name;
        Brush = new SolidColorBrush(color);
        // Sets the backing field directly, so creating the chip raises no change notification.
        _isOn = on;
    }
    public string Name { get; }
    public IBrush Brush { get; }
    /// <summary>
    /// The MVVM toolkit generates the IsOn property from this field, and it raises change
    /// notifications when toggled.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isOn;
}

/// <summary>One row of the band conditions table.</summary>
public sealed class BandConditionRow
{
    public BandConditionRow(string name, string day, IBrush dayBrush, string night, IBrush nightBrush)
    {
        Name = name;
        Day = day;
        DayBrush = dayBrush;
        Night = night;
        NightBrush = nightBrush;
    }
    public string Name { get; }
    public string Day { get; }
    public IBrush DayBrush { get; }
    public string Night { get; }
    public IBrush NightBrush { get; }
}

/// <summary>One bar of the Kp history.</summary>
public sealed class KpBar
{
    public KpBar(double kp, string label)
    {
        Kp = kp;
        // Scales Kp 0–9 onto a 34-unit bar, with a minimum height of 2 so that Kp 0 stays visible.
        // For example, Kp 4.5 gives a height of 17.
        Height = Math.Max(2, kp / 9.0 * 34);
        Label = label;
        // Colour thresholds: 7 or more is red, 5 or more is orange, 4 or more is yellow, and
        // anything lower is green.
        Brush = new SolidColorBrush(Color.Parse(
            kp >= 7 ? "#FF3B5C" : kp >= 5 ? "#FF9F2E" : kp >= 4 ? "#FFD84D" : "#38E07B"));
        Tip = label + "  Kp " + kp.ToString("0.0", Fmt.Ic);
    }
    public double Kp { get; }
    public double Height { get; }
    public string Label { get; }
    public IBrush Brush { get; }
    public string Tip { get; }
}

/// <summary>A transponder of the live panel: downlink and uplink in MHz.</summary>
public sealed record TransponderRow(string Title, string Down, string Up);
