/*
 * Draws a 24-column propagation heat map from a precomputed prediction, and also holds per-theme
 * colour sets for a satellite view. Changes to the styled properties trigger a redraw. Render
 * works out cell sizes from the current bounds, then paints the band rows, the MUF row, the
 * marked-band and current-hour outlines, the UTC clock row and the overlays, finishing with
 * DrawTip. DrawTip reads the pointer position that the pointer handlers store in _hover.
 * SatPalette turns ten packed ARGB values into orbit-class colours and a few named colours.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using HamClock.Core.Infrastructure;
using HamClock.Core.Propagation;
using HamClock.Core.Satellites;

namespace HamClock.App.Controls;

/// <summary>
/// The REL/MUF grid: one row per band plus a MUF row along the bottom,
/// 24 UTC-hour columns starting 12 hours back and wrapping round, and
/// below them the UTC clock row with the current-hour column boxed in white.
///
/// Pure rendering — every value already on VoacapPrediction. It never
/// recomputes; when Prediction is null the grid draws each cell in the
/// "no data" colour.
/// </summary>
public sealed class PropReliabilityGrid : Control
{
    /// <summary>
    /// Source of every cell value; Render and DrawTip only read Rel, Muf and BestBand from it.
    /// </summary>
    public static readonly StyledProperty<VoacapPrediction?> PredictionProperty =
        AvaloniaProperty.Register<PropReliabilityGrid, VoacapPrediction?>(nameof(Prediction));

    /// <summary>
    /// UTC hour shown in the fixed middle column; StartHour derives the first displayed column from
    /// it.
    /// </summary>
    public static readonly StyledProperty<int> CurrentHourProperty =
        AvaloniaProperty.Register<PropReliabilityGrid, int>(nameof(CurrentHour), 0);

    /// <summary>Band row to highlight; -1 for none.</summary>
    public static readonly StyledProperty<int> MarkedBandProperty =
        AvaloniaProperty.Register<PropReliabilityGrid, int>(nameof(MarkedBand), -1);

    /// <summary>Shown over the grid when there is no prediction (run failed).</summary>
    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<PropReliabilityGrid, string?>(nameof(Message));

    /// <summary>
    /// When true and no Message is set, a small status pill is drawn at the top right.
    /// </summary>
    public static readonly StyledProperty<bool> IsBusyProperty =
        AvaloniaProperty.Register<PropReliabilityGrid, bool>(nameof(IsBusy), false);

    // Reliability colour thresholds, lowest bucket first.
    private static readonly Color[] RelColors =
        [
            Color.FromRgb(74, 22, 22),   // < 0.10 dark red
            Color.FromRgb(196, 40, 28),  // < 0.25 red
            Color.FromRgb(240, 118, 26), // < 0.40 orange
            Color.FromRgb(246, 200, 40), // < 0.55 yellow
            Color.FromRgb(140, 198, 48), // < 0.70 chartreuse
            Color.FromRgb(52, 184, 52),  // >= 0.70 green
        ];

    /// <summary>
    /// Upper bounds matching RelColors by index; a value equal to a step falls into the next
    /// bucket, so 0.25 is orange, not red.
    /// </summary>
    private static readonly double[] RelSteps = [0.10, 0.25, 0.40, 0.55, 0.70];

    // Allocate the brushes once — Render() runs on every mouse move.
    private static readonly IImmutableBrush[] RelBrushes =
        [.. RelColors.Select(c => (IImmutableBrush)new ImmutableSolidColorBrush(c))];

    /// <summary>
    /// Cell fill used when there is no prediction.
    /// </summary>
    private static readonly IImmutableBrush EmptyBrush = new ImmutableSolidColorBrush(Color.Parse("#18212B"));
    /// <summary>
    /// Background for the MUF row cells, darker than the band cells.
    /// </summary>
    private static readonly IImmutableBrush MufCellBrush = new ImmutableSolidColorBrush(Color.Parse("#0C1218"));
    private static readonly IImmutableBrush DimBrush = new ImmutableSolidColorBrush(Palette.TextDim);
    private static readonly IImmutableBrush TextBrush = new ImmutableSolidColorBrush(Palette.Text);
    private static readonly IImmutableBrush AccentBrush = new ImmutableSolidColorBrush(Palette.Accent);
    private static readonly IImmutableBrush CyanBrush = new ImmutableSolidColorBrush(Palette.AccentCyan);
    private static readonly IImmutableBrush ShadeBrush = new ImmutableSolidColorBrush(Color.Parse("#0B0F14"), 0.72);
    private static readonly IImmutableBrush TipBrush = new ImmutableSolidColorBrush(Color.Parse("#0E141B"), 0.96);
    private static readonly IPen TipPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse("#2B3644")));

    private const double LabelW = 38;
    private const double AxisH = 18;

    /// <summary>
    /// Pointer position in control coordinates, or null once the pointer leaves; Render passes it
    /// on through DrawTip.
    /// </summary>
    private Point? _hover;

    static PropReliabilityGrid()
    {
        // Any change to these properties invalidates the visual; _hover is not a styled property,
        // so the pointer handlers call InvalidateVisual themselves.
        AffectsRender<PropReliabilityGrid>(PredictionProperty, CurrentHourProperty,
            MarkedBandProperty, MessageProperty, IsBusyProperty);
    }

    public VoacapPrediction? Prediction
    {
        get => GetValue(PredictionProperty);
        set => SetValue(PredictionProperty, value);
    }

    public int CurrentHour
    {
        get => GetValue(CurrentHourProperty);
        set => SetValue(CurrentHourProperty, value);
    }

    public int MarkedBand
    {
        get => GetValue(MarkedBandProperty);
        set => SetValue(MarkedBandProperty, value);
    }

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool IsBusy
    {
        get => GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    /// <summary>
    /// Walks the steps in order and returns the first bucket whose bound exceeds rel: 0.3 fails
    /// 0.10 and 0.25, passes 0.40, and gives orange. Anything at or above 0.70 falls through to
    /// green.
    /// </summary>
    public static Color RelColor(double rel)
    {
        for (var i = 0; i < RelSteps.Length; i++)
            if (rel < RelSteps[i]) return RelColors[i];
        return RelColors[^1];
    }

    /// <summary>
    /// Same bucket search as RelColor, but returns the cached brush so the 24-per-row cell loop
    /// allocates nothing.
    /// </summary>
    private static IImmutableBrush RelBrush(double rel)
    {
        for (var i = 0; i < RelSteps.Length; i++)
            if (rel < RelSteps[i]) return RelBrushes[i];
        return RelBrushes[^1];
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unconstrained width, as inside a horizontal stack, falls back to 480.
        var w = double.IsInfinity(availableSize.Width) ? 480 : availableSize.Width;
        // Rows are a little shorter than the columns are wide, kept between 15 and 28 px: at 480
        // wide, 440 / 24 × 0.92 ≈ 16.9. The extra row is for MUF, and AxisH + 4 leaves room for
        // the clock row.
        var rowH = Math.Clamp((w - LabelW - 2) / 24 * 0.92, 15, 28);
        return new Size(w, rowH * (VoacapPrediction.BandCount + 1) + AxisH + 4);
    }

    private (double cw, double rh, double x0) Layout()
    {
        // Column width and row height come from the arranged bounds, not from the measured size;
        // the minimums keep the rectangles positive in tiny layouts.
        var cw = Math.Max(2, (Bounds.Width - LabelW - 2) / 24);
        var rh = Math.Max(6, (Bounds.Height - AxisH - 4) / (VoacapPrediction.BandCount + 1));
        return (cw, rh, LabelW);
    }

    /// <summary>The displayed day starts 12 hours back so "now" sits
    /// in the middle of the row.</summary>
    private int StartHour => ((CurrentHour - 12) % 24 + 24) % 24;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        _hover = e.GetPosition(this);
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hover = null;
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        // Too small to lay out labels and cells, so nothing is drawn.
        if (Bounds.Width < 60 || Bounds.Height < 40) return;
        var p = Prediction;
        var (cw, rh, x0) = Layout();
        var bandCount = VoacapPrediction.BandCount;
        var start = StartHour;
        // Spacing between cells shrinks to 1 px once cells are narrower than 10 px.
        var gap = cw >= 10 ? 1.5 : 1;

        // ---- one row per band ---------------------------------------
        var labelSize = Math.Clamp(rh * 0.55, 9, 12.5);
        for (var b = 0; b < bandCount; b++)
        {
            var y = b * rh;
            var marked = b == MarkedBand;
            var label = new FormattedText(VoacapPrediction.BandNames[b] + "m",
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                marked ? Palette.UiBold : Palette.Ui, labelSize,
                marked ? AccentBrush : TextBrush);
            // Right-aligns the band label 6 px left of the grid and centres it vertically in its
            // row.
            ctx.DrawText(label, new Point(x0 - 6 - label.Width, y + (rh - label.Height) / 2));

            if (marked)
                ctx.DrawRectangle(AccentBrush, null,
                    new Rect(0, y + rh * .25, 3, rh * .5), 1.5, 1.5);

            for (var c = 0; c < 24; c++)
            {
                var r = new Rect(x0 + c * cw + gap / 2, y + gap / 2,
                    cw - gap, rh - gap);
                // null prediction (failed run) leaves the near-black no-data
                // colour.
                IImmutableBrush fill = p is null ? EmptyBrush : RelBrush(p.Rel(b, (start + c) % 24));
                // Rounded cells are inset by half the gap on each side, which leaves a full gap
                // between neighbours.
                ctx.DrawRectangle(fill, null, r, 2, 2);
            }
        }

        // ---- MUF row -------------------------------------------------
        var y2 = bandCount * rh;
        var mufLabel = new FormattedText("MUF", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Palette.UiBold, Math.Min(labelSize, 10.5), CyanBrush);
        ctx.DrawText(mufLabel, new Point(x0 - 6 - mufLabel.Width, y2 + (rh - mufLabel.Height) / 2 + 1));
        var mufSize = Math.Clamp(Math.Min(cw * 0.62, rh * 0.55), 7.5, 11.5);
        for (var c = 0; c < 24; c++)
        {
            // MUF cells sit 2 px lower and are 2 px shorter, which separates them visually from
            // the band rows.
            var r = new Rect(x0 + c * cw + gap / 2, y2 + gap / 2 + 2, cw - gap, rh - gap - 2);
            ctx.DrawRectangle(MufCellBrush, null, r, 2, 2);
            // Without a prediction the MUF row keeps its empty cells and draws no numbers.
            if (p is null) continue;
            var mhz = p.Muf((start + c) % 24);
            var t = new FormattedText(mhz.ToString("0", CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Palette.Mono, mufSize, c == 12 ? TextBrush : CyanBrush);
            // A number is only drawn if it fits the column (plus 1 px), so narrow layouts show
            // blank MUF cells instead of overlapping digits.
            if (t.Width <= cw + 1)
                ctx.DrawText(t, new Point(r.X + (r.Width - t.Width) / 2, r.Y + (r.Height - t.Height) / 2));
        }

        // ---- marked-band outline ---------------------------------------
        if (MarkedBand >= 0 && MarkedBand < bandCount)
        {
            // Outline spans all 24 columns of the marked band row, slightly outset.
            var rr = new Rect(x0 - 1, MarkedBand * rh - 0.5, 24 * cw + 2, rh + 1);
            ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Palette.Accent, 0.55), 1), rr, 3, 3);
        }

        // ---- current-hour box spanning bands + MUF ---------------------
        var nowX = x0 + 12 * cw;
        // The current-hour box covers every band row plus the MUF row; its left edge is always
        // column 12.
        var nowRect = new Rect(nowX - 1, -0.5, cw + 2, (bandCount + 1) * rh + 3);
        ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Colors.White, .9), 1.6), nowRect, 3, 3);

        // ---- UTC clock row: the current hour sits centred under its column --
        var clockY = (bandCount + 1) * rh + 4;
        // Label stride: 1 h when cells span 30 px+, else 2 h, else 3 h.
        var labelEvery = cw >= 30 ? 1 : cw >= 20 ? 2 : 3;

        var tail = new FormattedText("UTC", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Palette.Ui, 9.5, DimBrush);
        ctx.DrawText(tail, new Point(x0 - 6 - tail.Width, clockY + 1));

        // The current hour is drawn in a fixed column, highlighted.
        var now = new FormattedText(CurrentHour.ToString("00", CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Palette.UiBold, 11, AccentBrush);
        // X position that centres the bold current-hour numeral under column 12.
        var nowCx = nowX + cw / 2 - now.Width / 2;
        for (var c = 0; c < 24; c++)
        {
            var hh = (start + c) % 24;
            // Column 12 is skipped because its numeral is drawn separately after the loop.
            if (c == 12 || hh % labelEvery != 0) continue;
            var t = new FormattedText(hh.ToString("00", CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Palette.Ui, 10, DimBrush);
            var cx = x0 + c * cw + cw / 2 - t.Width / 2;
            // Skip labels that would overlap the highlighted numeral.
            if (cx + t.Width > nowCx - 3 && cx < nowCx + now.Width + 3) continue;
            ctx.DrawText(t, new Point(cx, clockY + 1));
        }
        ctx.DrawText(now, new Point(nowCx, clockY));

        // ---- overlays --------------------------------------------------
        var message = Message;
        // A message shades the band and MUF rows and returns early, so neither the busy pill nor
        // the hover tip is drawn under it.
        if (!string.IsNullOrEmpty(message))
        {
            var rect = new Rect(0, 0, Bounds.Width, (bandCount + 1) * rh + 2);
            ctx.FillRectangle(ShadeBrush, rect);
            var msg = new FormattedText(message, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Palette.UiBold, 13, TextBrush)
            { MaxTextWidth = Math.Max(40, Bounds.Width - 40), TextAlignment = TextAlignment.Center };
            ctx.DrawText(msg, new Point((Bounds.Width - msg.Width) / 2, (rect.Height - msg.Height) / 2));
            return;
        }
        else if (IsBusy)
        {
            var t = new FormattedText(Lang.getText("PropGrid", "Computing", "computing…"), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Palette.UiBold, 10, AccentBrush);
            // Pill sized to the text with 5 px horizontal padding, anchored 2 px from the
            // top-right corner.
            var pill = new Rect(Bounds.Width - t.Width - 12, 2, t.Width + 10, t.Height + 2);
            ctx.DrawRectangle(ShadeBrush, null, pill, 3, 3);
            ctx.DrawText(t, new Point(pill.X + 5, pill.Y + 1));
        }

        // ---- hover readout ---------------------------------------------
        DrawTip(ctx, p, cw, rh, x0, start);
    }

    private void DrawTip(DrawingContext ctx, VoacapPrediction? p, double cw, double rh, double x0, int start)
    {
        // No tip without a prediction or while the pointer is outside the control.
        if (p is null || _hover is not { } h) return;
        // Maps the pointer to a column and row; Floor makes positions left of the grid negative,
        // so the label area is rejected.
        var c = (int)Math.Floor((h.X - x0) / cw);
        var row = (int)Math.Floor(h.Y / rh);
        var bandCount = VoacapPrediction.BandCount;
        // Row equal to bandCount is the MUF row; the clock row and anything below it get no tip.
        if (c is < 0 or > 23 || row is < 0 || row > bandCount) return;
        var hour = (start + c) % 24;
        // Highlight uses the full cell, not the gap-inset rectangle drawn in Render.
        var cell = new Rect(x0 + c * cw, row * rh, cw, rh);
        ctx.DrawRectangle(null, new Pen(Brushes.White, 1.2), cell.Deflate(.5), 2, 2);

        string title;
        Color swatch;
        string sub;
        if (row < bandCount)
        {
            var rel = p.Rel(row, hour);
            swatch = RelColor(rel);
            title = $"{VoacapPrediction.BandNames[row]} m · {hour:00}:00 UTC";
            // Reliability is shown as a whole percent, so 0.634 becomes "63"; the MUF goes to one
            // decimal in invariant culture.
            sub = Lang.formatText("PropGrid", "Reliability", "reliability {0}%", (rel * 100).ToString("0", CultureInfo.InvariantCulture))
                + string.Create(CultureInfo.InvariantCulture, $"  ·  MUF {p.Muf(hour):0.0} MHz");
        }
        else
        {
            swatch = Palette.AccentCyan;
            title = $"MUF · {hour:00}:00 UTC";
            // A negative result leaves the best-band part off the subtitle.
            var best = p.BestBand(hour, 0.1);
            sub = string.Create(CultureInfo.InvariantCulture, $"{p.Muf(hour):0.0} MHz") +
                  (best >= 0 ? "  ·  " + Lang.formatText("PropGrid", "Best", "best {0} m", VoacapPrediction.BandNames[best]) : "");
        }

        var tFmt = new FormattedText(title, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Palette.UiBold, 12, TextBrush);
        var sFmt = new FormattedText(sub, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Palette.Ui, 11, DimBrush);
        // Box width fits the wider of the two lines plus padding for the colour swatch.
        var w = Math.Max(tFmt.Width, sFmt.Width) + 22;
        var hgt = tFmt.Height + sFmt.Height + 12;
        var x = h.X + 14;
        var y = h.Y + 16;
        // Flips the tip to the left of the pointer when it would overrun the right edge, and above
        // it when it would overrun the bottom; the clamps below keep it at least 2 px inside.
        if (x + w > Bounds.Width - 2) x = h.X - w - 10;
        if (y + hgt > Bounds.Height - 2) y = h.Y - hgt - 10;
        x = Math.Max(2, x);
        y = Math.Max(2, y);
        var box = new Rect(x, y, w, hgt);
        ctx.DrawRectangle(TipBrush, TipPen, box, 6, 6);
        ctx.DrawRectangle(new SolidColorBrush(swatch), null,
            new Rect(x + 6, y + 6, 3, hgt - 12), 1.5, 1.5);
        ctx.DrawText(tFmt, new Point(x + 14, y + 5));
        ctx.DrawText(sFmt, new Point(x + 14, y + 6 + tFmt.Height));
    }
}

/// <summary>Colours for the satellite view, one set per theme.</summary>
public sealed class SatPalette
{
    // Indexed by (int)OrbitClass.
    private readonly Color[] _class;

    /// <summary>
    /// Reads ten values in a fixed order: five orbit-class colours first, then Visible, Halo,
    /// LaserGlow, LaserCore and TrailVisible. A shorter array throws on index.
    /// </summary>
    private SatPalette(uint[] c)
    {
        _class =
        [
            Argb(c[0]), Argb(c[1]), Argb(c[2]), Argb(c[3]), Argb(c[4]),
        ];
        Visible = Argb(c[5]);
        Halo = Argb(c[6]);
        LaserGlow = Argb(c[7]);
        LaserCore = Argb(c[8]);
        TrailVisible = Argb(c[9]);
    }

    /// <summary>
    /// Avalonia reads the value as packed 0xAARRGGBB, so the top byte is alpha.
    /// </summary>
    private static Color Argb(uint v) => Color.FromUInt32(v);

    /// <summary>
    /// Casts the enum to an index into the five class colours; any value outside 0–4 throws.
    /// </summary>
    public Color Class(OrbitClass c) => _class[(int)c];

    public Color Visible { get; }
    public Color Halo { get; }
    /// <summary>The laser's outer (glow) stroke.</summary>
    public Color LaserGlow { get; }
    /// <summary>The laser's inner core stroke.</summary>
    public Color LaserCore { get; }
    public Color TrailVisible { get; }

    /// <summary>
    /// Dark theme values, in the slot order the constructor reads.
    /// </summary>
    public static readonly SatPalette Dark = new([
        0xFF3FE6FF, 0xFF7CFF6B, 0xFFC59BFF, 0xFFFF8A3D, 0xFFFF6FAE,
        0xFFFFF04D, 0x96000000, 0xFFFF2E4D, 0xFFFF7385, 0xFFFFA640,
    ]);

    /// <summary>
    /// Light theme values in the same slot order as Dark.
    /// </summary>
    public static readonly SatPalette Light = new([
        0xFF006E9E, 0xFF2F7A12, 0xFF7B3FD0, 0xFF6B4A12, 0xFFC8175D,
        0xFFFF6A00, 0x96FFFFFF, 0xFFFF4D6A, 0xFFE8002E, 0xFFD06A00,
    ]);
}
