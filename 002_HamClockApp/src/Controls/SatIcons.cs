/*
 * Builds four schematic satellite shapes once, in the static constructor, and draws them on
 * demand. Each shape is split across four parallel geometry arrays, with coordinates in a square
 * from -1 to 1 measured in half-sizes. Draw pushes one transform that scales by the half-size,
 * rotates and moves the shape to its point. It then paints struts, panels, panel lines and body in
 * that order.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using HamClock.Core.Satellites;

namespace HamClock.App.Controls;

/// <summary>
/// Small schematic satellite icons for the map. Each kind has a body, solar panels,
/// panel lines and struts, built once in a unit square (coordinates in units of the
/// icon's half-size) and shared by every visible icon; <see cref="Draw"/> scales,
/// rotates and places them.
/// </summary>
public static class SatIcons
{
    /// <summary>
    /// Half-size in pixels for each kind; every kind other than Station, Geo and Heo gets 8.5.
    /// </summary>
    public static double HalfSize(SatIconKind k) => k switch
    {
        SatIconKind.Station => 12,
        SatIconKind.Geo => 10.5,
        SatIconKind.Heo => 10,
        _ => 8.5,
    };

    /// <summary>
    /// Slot i of each of the four arrays holds one part of shape i. Draw reads slot (int)k, so a
    /// kind whose integer value lies outside 0–3 has no shape.
    /// </summary>
    private static readonly Geometry[] Body = new Geometry[4];

    private static readonly Geometry[] Panels = new Geometry[4];

    private static readonly Geometry[] Lines = new Geometry[4];

    private static readonly Geometry[] Struts = new Geometry[4];

    /// <summary>
    /// Rotates the point (u, w) about the origin by a radians. For example, (0.95, 0) at 90°
    /// becomes (0, 0.95).
    /// </summary>
    private static Point Rot(double u, double w, double a)
    {
        return new Point(u * Math.Cos(a) - w * Math.Sin(a), u * Math.Sin(a) + w * Math.Cos(a));
    }

    /// <summary>
    /// Each rectangle becomes its own closed, filled figure within one geometry, so a single
    /// DrawGeometry call fills and outlines them all.
    /// </summary>
    private static Geometry Rects(params (double X, double Y, double W, double H)[] rects)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();

        foreach (var (x, y, w, h) in rects)
        {
            ctx.BeginFigure(new Point(x, y), true);
            ctx.LineTo(new Point(x + w, y));
            ctx.LineTo(new Point(x + w, y + h));
            ctx.LineTo(new Point(x, y + h));
            ctx.EndFigure(true);
        }

        return geometry;
    }

    // Separate open sub-paths, one line each.
    private static Geometry Segments(params (double X, double Y, double X2, double Y2)[] lines)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();

        foreach (var (x, y, x2, y2) in lines)
        {
            ctx.BeginFigure(new Point(x, y), false);
            ctx.LineTo(new Point(x2, y2));
            ctx.EndFigure(false);
        }

        return geometry;
    }

    private static readonly IImmutableBrush BodyBrush =
        new ImmutableSolidColorBrush(Color.FromArgb(0xF0, 0xE8, 0xEE, 0xF4));

    private static readonly IImmutableBrush PanelBrush =
        new ImmutableSolidColorBrush(Color.FromArgb(0xF0, 0x2E, 0x6B, 0xD6));

    private static readonly Color OutlineColor = Color.FromArgb(0xE6, 0x16, 0x1E, 0x28);

    private static readonly Color PanelLineColor = Color.FromArgb(0xDC, 0xA7, 0xC6, 0xF7);

    static SatIcons()
    {
        // 0: ISS. A square box with a panel above and below it.
        Body[0] = Rects((-0.30, -0.30, 0.60, 0.60));
        Panels[0] = Rects((-0.24, 0.40, 0.48, 0.58), (-0.24, -0.98, 0.48, 0.58));
        Lines[0] = Segments((0, 0.40, 0, 0.98), (0, -0.40, 0, -0.98));
        Struts[0] = Segments((0, 0.30, 0, 0.40), (0, -0.30, 0, -0.40), (0.30, 0, 0.72, 0));

        // 1: Hubble. Ductwork plus two solar panels.
        Body[1] = Rects(
            (-0.07, -0.92, 0.14, 1.84),     // optical duct
            (-0.50, -0.10, 1.00, 0.20),     // focal-plane bar
            (-0.26, -0.38, 0.16, 0.20),     // upper aft canister
            (-0.26, 0.18, 0.16, 0.20));     // lower aft canister

        var panels = new System.Collections.Generic.List<(double, double, double, double)>();

        // Each y value yields one panel right of the duct (x 0.10 to 0.72) and a mirrored one left
        // of it, giving eight rectangles in all.
        foreach (var yc in new[] { 0.56, 0.78, -0.70, -0.92 })
        {
            panels.Add((0.10, yc, 0.62, 0.14));
            panels.Add((-0.72, yc, 0.62, 0.14));
        }

        Panels[1] = Rects(panels.ToArray());
        // Each line runs down the centre of a panel column, at x = 0.10 + 0.62 / 2 = 0.41, and
        // crosses both panels in that column.
        Lines[1] = Segments(
            (0.41, 0.50, 0.41, 1.00), (-0.41, 0.50, -0.41, 1.00),
            (0.41, -0.50, 0.41, -1.00), (-0.41, -0.50, -0.41, -1.00));
        // An empty geometry still fills slot 1, so Draw can draw it without a null check; Hubble
        // simply shows no struts.
        Struts[1] = Segments();

        // 2: GOES. A box with a round instrument beside it.
        var goes = new GeometryGroup();
        goes.Children.Add(Rects((-0.26, -0.30, 0.52, 0.60)));
        // The ellipse spans x 0.23 to 0.45 and overlaps the box edge at 0.26. The side strut below
        // ends at 0.45, the ellipse's far rim.
        goes.Children.Add(new EllipseGeometry(new Rect(0.34 - 0.11, -0.26, 0.22, 0.52)));
        Body[2] = goes;

        Panels[2] = Rects((-0.17, 0.38, 0.34, 0.62), (-0.17, -1.00, 0.34, 0.62));
        // Lines at y ±0.59 and ±0.79 split each 0.62-tall panel, which starts at ±0.38, into rough
        // thirds.
        Lines[2] = Segments((-0.17, 0.59, 0.17, 0.59), (-0.17, 0.79, 0.17, 0.79), (-0.17, -0.59, 0.17, -0.59), (-0.17, -0.79, 0.17, -0.79));

        Struts[2] = Segments(
            (0.26, 0, 0.45, 0), (0, 0.30, 0, 0.38), (0, -0.30, 0, -0.38));

        // 3: a small round body with three panels 120° apart.
        Body[3] = new EllipseGeometry(new Rect(-0.30, -0.30, 0.60, 0.60));

        var panel = new StreamGeometry();
        var panelLines = new System.Collections.Generic.List<(double, double, double, double)>();
        using (var ctx = panel.Open())
        {
            for (var i = 0; i < 3; i++)
            {
                // The panels point at 90°, 210° and 330°. Each runs from radius 0.25, inside the
                // 0.30 body that hides that end, out to radius 0.95.
                var baseAngle = (90 + (120 * i)) * Math.PI / 180;

                ctx.BeginFigure(Rot(0.25, -0.17, baseAngle), true);
                ctx.LineTo(Rot(0.95, -0.17, baseAngle));
                ctx.LineTo(Rot(0.95, 0.17, baseAngle));
                ctx.LineTo(Rot(0.25, 0.17, baseAngle));
                ctx.EndFigure(true);

                // The divider crosses each panel at radius 0.60, the midpoint of 0.25 and 0.95.
                var p1 = Rot(0.60, -0.17, baseAngle);
                var p2 = Rot(0.60, 0.17, baseAngle);
                panelLines.Add((p1.X, p1.Y, p2.X, p2.Y));
            }
        }

        Panels[3] = panel;
        Lines[3] = Segments(panelLines.ToArray());
        Struts[3] = Segments((0.30, 0, 0.62, 0));
    }

    public static void Draw(DrawingContext ctx, SatIconKind k, Point at, double angleDeg, double half)
    {
        var i = (int)k;
        // Stroke width is given in icon units and the transform scales it by half, so outlines
        // come out one pixel wide. For example, half 12 gives a stroke of 1/12 unit, which becomes
        // 1 px.
        var stroke = 1.0 / half;
        var outlinePen = new Pen(new SolidColorBrush(OutlineColor), stroke);
        var linesPen = new Pen(new SolidColorBrush(PanelLineColor), stroke);
        // Avalonia applies these matrices left to right. The unit shape is scaled first, then
        // rotated by angleDeg about its own centre, then moved to at.
        var matrix =
            Matrix.CreateScale(half, half) *
            Matrix.CreateRotation(angleDeg * Math.PI / 180) *
            Matrix.CreateTranslation(at.X, at.Y);

        using (ctx.PushTransform(matrix))
        {
            // Drawn back to front: struts and panels come first, so the body, painted last, covers
            // the points where they meet it.
            ctx.DrawGeometry(null, outlinePen, Struts[i]);
            ctx.DrawGeometry(PanelBrush, outlinePen, Panels[i]);
            ctx.DrawGeometry(null, linesPen, Lines[i]);
            ctx.DrawGeometry(BodyBrush, outlinePen, Body[i]);
        }
    }
}
