using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using HamClock.Core.Infrastructure;

using System;
using System.Collections.Generic;

namespace HamClock.App.Controls;

/// <summary>
/// A satellite pass on an az/el sky plot: azimuth is the angle round the centre
/// (north up), elevation the radius, with the horizon at the rim and the zenith
/// in the middle. Track points carry azimuth in X and elevation in Y.
/// </summary>
public sealed class SkyPlot : Control
{
    public static readonly StyledProperty<IReadOnlyList<Point>?> TrackProperty =
        AvaloniaProperty.Register<SkyPlot, IReadOnlyList<Point>?>(nameof(Track));

    /// <summary>Current azimuth of the satellite, in degrees.</summary>
    public static readonly StyledProperty<double> SatAzProperty =
        AvaloniaProperty.Register<SkyPlot, double>(nameof(SatAz));

    /// <summary>
    /// Current elevation of the satellite, in degrees; a negative value (the
    /// default <c>-1</c>) hides the satellite marker.
    /// </summary>
    public static readonly StyledProperty<double> SatElProperty =
        AvaloniaProperty.Register<SkyPlot, double>(nameof(SatEl), -1.0);

    static SkyPlot()
    {
        AffectsRender<SkyPlot>(TrackProperty, SatAzProperty, SatElProperty);
    }

    public IReadOnlyList<Point>? Track
    {
        get => GetValue(TrackProperty);

        set => SetValue(TrackProperty, value);
    }

    public double SatAz
    {
        get => GetValue(SatAzProperty);

        set => SetValue(SatAzProperty, value);
    }

    public double SatEl
    {
        get => GetValue(SatElProperty);

        set => SetValue(SatElProperty, value);
    }

    private static readonly IPen GridPen = new Pen(
        new SolidColorBrush(Color.Parse("#3C4A58")));

    private static readonly IPen TrackPen = new Pen(
        new SolidColorBrush(Color.FromRgb(0x5A, 0xAA, 0xFF)), 1.8,
        lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);

    private static readonly IBrush SatBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xD2, 0x00));

    private static readonly IBrush AosBrush = new SolidColorBrush(Color.FromRgb(0x78, 0xDC, 0x5A));

    private static readonly IBrush LosBrush = new SolidColorBrush(Color.FromRgb(0xF0, 0x5A, 0x5A));

    private static readonly IBrush BackBrush = new SolidColorBrush(Color.Parse("#0B1118"));

    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#9FB0C2"));

    private static Point Project(Point c, double r, double azDeg, double elDeg)
    {
        // Radius grows as elevation falls: 90° lands in the centre, 0° on the rim, 45° at half
        // radius; values outside 0 to 90 are clamped.
        var rr = r * (90 - Math.Clamp(elDeg, 0, 90)) / 90;
        var t = azDeg * Math.PI / 180;
        // Azimuth runs clockwise from north; screen y grows downward, hence the minus for cos.
        return new Point(c.X + (rr * Math.Sin(t)), c.Y - (rr * Math.Cos(t)));
    }

    // Rings at 0°, 30° and 60° elevation, N/S/E/W labels, the pass track with its
    // AOS and LOS dots, and the satellite itself while it is above the horizon.
    public override void Render(DrawingContext ctx)
    {
        const double pad = 14, minRadius = 4;
        // Keeps room for the labels outside the rim, with a floor of 4 so a tiny control still
        // draws a circle.
        var r = Math.Max(minRadius, (Math.Min(Bounds.Width, Bounds.Height) / 2) - pad);
        var c = new Point(Bounds.Width / 2, Bounds.Height / 2);

        ctx.DrawEllipse(BackBrush, null, c, r, r);
        // Ring radii 1, 2/3 and 1/3 of r match elevations 0°, 30° and 60°.
        foreach (var f in new[] { 1.0, 2.0 / 3, 1.0 / 3 })
            ctx.DrawEllipse(null, GridPen, c, r * f, r * f);
        ctx.DrawLine(GridPen, new Point(c.X - r, c.Y), new Point(c.X + r, c.Y));
        ctx.DrawLine(GridPen, new Point(c.X, c.Y - r), new Point(c.X, c.Y + r));

        // Labels sit 8 beyond the rim, inside the 14 padding.
        var labelRadius = r + 8;
        foreach (var (label, dx, dy) in new[]
        {
            ("N", 0.0, -labelRadius), ("S", 0.0, labelRadius), ("E", labelRadius, 0.0), ("W", -labelRadius, 0.0),
        })
        {
            var text = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Palette.UiBold, 11, TextBrush);
            ctx.DrawText(text, new Point(c.X + dx - (text.Width / 2), c.Y + dy - (text.Height / 2)));
        }

        var track = Track;

        // A single point draws no line and no AOS or LOS dots.
        if (track is { Count: > 1 })
        {
            var geom = new StreamGeometry();
            using (var f = geom.Open())
            {
                f.BeginFigure(Project(c, r, track[0].X, track[0].Y), isFilled: false);

                for (var i = 1; i < track.Count; i++)
                    f.LineTo(Project(c, r, track[i].X, track[i].Y), isStroked: true);

                f.EndFigure(isClosed: false);
            }

            ctx.DrawGeometry(null, TrackPen, geom);
            // The first point is the rise and the last the set, so the track must be in time
            // order.
            ctx.DrawEllipse(AosBrush, null, Project(c, r, track[0].X, track[0].Y), 3.5, 3.5);
            ctx.DrawEllipse(LosBrush, null, Project(c, r, track[^1].X, track[^1].Y), 3.5, 3.5);
        }

        // A negative elevation, including the -1 default, hides the marker.
        if (SatEl >= 0)
            ctx.DrawEllipse(SatBrush, new Pen(Brushes.Black, 1), Project(c, r, SatAz, SatEl), 5, 5);
    }
}
