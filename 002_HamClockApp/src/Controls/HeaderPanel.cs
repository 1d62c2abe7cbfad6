using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace HamClock.App.Controls;

/// <summary>
/// The header bar layout. Children: 0=logo 1=clocks 2=spots 3=spacewx. Logo, spots and spacewx
/// take their desired widths; the clocks get what is left (a 300 px minimum decides the mode).
///
/// Mode 0 — all four share one row, spots and spacewx flush with the right edge.
/// Mode 1 — logo, clocks and spots share the first row; spacewx is centered on a second row.
/// Mode 2 — logo and clocks share the first row; spots and spacewx sit side by side, centered
/// on a second row.
/// Mode 3 — logo and clocks share the first row; spots and spacewx are each centered on a row
/// of their own.
///
/// Every child is centered vertically within its row.
/// </summary>
public sealed class HeaderPanel : Panel
{
    /// <summary>
    /// MinClocks is the narrowest width the clocks may get when choosing a mode. RowGap is only
    /// added below row 1 when a later row has a non-zero height.
    /// </summary>
    const double MinClocks = 300, RowGap = 4;  // vertical gap between rows

    int _mode;
    double _row1, _row2, _row3;

    /// <summary>
    /// Sets _mode, _clocksWidth and the three row heights. ArrangeOverride reuses them, so it
    /// depends on this pass having run first.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count < 4)
            return base.MeasureOverride(availableSize);
        var logo = Children[0];
        var clocks = Children[1];
        var spots = Children[2];
        var wx = Children[3];
        var huge = new Size(double.PositiveInfinity, double.PositiveInfinity);
        logo.Measure(huge);
        spots.Measure(huge);
        wx.Measure(huge);
        double logoW = logo.DesiredSize.Width, spW = spots.DesiredSize.Width, wxW = wx.DesiredSize.Width;
        // With unbounded width the panel asks for exactly what mode 0 needs, so it always lays out
        // as one row.
        double total = double.IsFinite(availableSize.Width) ? availableSize.Width : logoW + MinClocks + spW + wxW;
        // Mode 0 when all four fit with the minimum clocks width, mode 1 when spots still fits
        // beside the clocks, mode 2 when spots and spacewx fit side by side, mode 3 otherwise.
        _mode = logoW + MinClocks + spW + wxW <= total ? 0 :
                logoW + MinClocks + spW <= total ? 1 :
                spW + wxW <= total ? 2 : 3;
        // Example: total 1000, logo 200, spots 400, spacewx 300. Mode 0 needs 1200 and mode 1
        // needs 900, so mode 1 is chosen and the clocks get 1000 − 200 − 400 = 400. In modes 2 and
        // 3 this can fall below MinClocks, and it is floored at 0.
        _clocksWidth = Math.Max(0, _mode switch
        {
            0 => total - logoW - spW - wxW,
            1 => total - logoW - spW,
            _ => total - logoW,
        });
        clocks.Measure(new Size(_clocksWidth, double.PositiveInfinity));
        double logoH = logo.DesiredSize.Height, ckH = clocks.DesiredSize.Height, spH = spots.DesiredSize.Height, wxH = wx.DesiredSize.Height;
        // Row 1 counts spots only in modes 0 and 1, and spacewx only in mode 0, which are the
        // modes that keep them on the first row.
        _row1 = Math.Max(Math.Max(logoH, ckH), Math.Max(_mode < 2 ? spH : 0, _mode == 0 ? wxH : 0));
        _row2 = _mode switch { 1 => wxH, 2 => Math.Max(spH, wxH), 3 => spH, _ => 0 };
        _row3 = _mode == 3 ? wxH : 0;
        double height = _row1 + (_row2 > 0 ? RowGap + _row2 : 0) + (_row3 > 0 ? RowGap + _row3 : 0);
        return new Size(total, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count < 4)
            return base.ArrangeOverride(finalSize);
        var logo = Children[0];
        var clocks = Children[1];
        var spots = Children[2];
        var wx = Children[3];
        // The final width may differ from the measured one. It moves the right-aligned and
        // centered children, but the mode and clocks width stay as measured.
        double total = finalSize.Width;
        double logoW = logo.DesiredSize.Width, spW = spots.DesiredSize.Width, wxW = wx.DesiredSize.Width;
        ArrangeCentered(logo, 0, 0, logoW, _row1);
        double row2Top = _row1 + RowGap;
        switch (_mode)
        {
            case 0:      // one row: spots and spacewx at the right edge.
                ArrangeCentered(clocks, logoW, 0, _clocksWidth, _row1);
                ArrangeCentered(spots, total - wxW - spW, 0, spW, _row1);
                ArrangeCentered(wx, total - wxW, 0, wxW, _row1);
                break;
            case 1:      // spots at the right edge, spacewx centered below.
                ArrangeCentered(clocks, logoW, 0, _clocksWidth, _row1);
                ArrangeCentered(spots, total - spW, 0, spW, _row1);
                // Centering is floored at x = 0, so a child wider than the panel overflows on the
                // right rather than the left.
                ArrangeCentered(wx, Math.Max(0, (total - wxW) / 2), row2Top, wxW, _row2);
                break;
            case 2:      // spots and spacewx side by side, centered below.
                ArrangeCentered(clocks, logoW, 0, _clocksWidth, _row1);
                double x = Math.Max(0, (total - spW - wxW) / 2);
                ArrangeCentered(spots, x, row2Top, spW, _row2);
                ArrangeCentered(wx, x + spW, row2Top, wxW, _row2);
                break;
            default:     // spots and spacewx each centered on its own row.
                ArrangeCentered(clocks, logoW, 0, _clocksWidth, _row1);
                ArrangeCentered(spots, Math.Max(0, (total - spW) / 2), row2Top, spW, _row2);
                ArrangeCentered(wx, Math.Max(0, (total - wxW) / 2), row2Top + _row2 + RowGap, wxW, _row3);
                break;
        }
        return finalSize;
    }

    /// <summary>
    /// The child is offset by half the spare row height and clipped to the row height. Negative
    /// widths become 0.
    /// </summary>
    internal static void ArrangeCentered(Control x, double left, double top, double width, double row) =>
        x.Arrange(new Rect(left, top + Math.Max(0, (row - x.DesiredSize.Height) / 2), Math.Max(0, width),
                           Math.Min(row, x.DesiredSize.Height)));

    double _clocksWidth;
}
