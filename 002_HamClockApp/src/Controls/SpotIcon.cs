/*
 * Draws a small vector icon for a spot source, activity program or operating mode, and maps
 * sources, program names and modes to glyphs and accent colours. Render takes a glyph from Kind,
 * then Program, then Mode. It resolves one main colour from Foreground or from the glyph's own
 * colour. It then paints that glyph's layers from the nested Glyphs table; each layer is authored
 * on a 24-unit square and scaled to fit the control. Static caches keyed by colour and thickness
 * share brushes and pens across all instances and frames.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using HamClock.Core.Spots;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace HamClock.App.Controls;

public sealed class SpotIcon : Control
{
    /// <summary>
    /// Explicit glyph; left at None, the control falls back to Program and then Mode (see
    /// EffectiveGlyph).
    /// </summary>
    public static readonly StyledProperty<SpotGlyph> KindProperty =
        AvaloniaProperty.Register<SpotIcon, SpotGlyph>(nameof(Kind));

    public static readonly StyledProperty<string?> ProgramProperty =
        AvaloniaProperty.Register<SpotIcon, string?>(nameof(Program));

    public static readonly StyledProperty<string?> ModeProperty =
        AvaloniaProperty.Register<SpotIcon, string?>(nameof(Mode));

    /// <summary>
    /// A solid brush only supplies the main colour from which every layer shade is derived; any
    /// other brush type paints plain Main layers directly.
    /// </summary>
    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<SpotIcon, IBrush?>(nameof(Foreground));

    /// <summary>
    /// When true, a translucent rounded square is drawn behind the art and the art shrinks to 66%
    /// of the side.
    /// </summary>
    public static readonly StyledProperty<bool> TileProperty =
        AvaloniaProperty.Register<SpotIcon, bool>(nameof(Tile));

    /// <summary>
    /// Rotation in degrees about the glyph centre, applied in grid space so the pivot stays mid-art
    /// at any size.
    /// </summary>
    public static readonly StyledProperty<double> AngleProperty =
        AvaloniaProperty.Register<SpotIcon, double>(nameof(Angle));

    public SpotGlyph Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public string? Program { get => GetValue(ProgramProperty); set => SetValue(ProgramProperty, value); }
    public string? Mode { get => GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public bool Tile { get => GetValue(TileProperty); set => SetValue(TileProperty, value); }
    public double Angle { get => GetValue(AngleProperty); set => SetValue(AngleProperty, value); }

    static SpotIcon()
    {
        // Changing any of these invalidates the visual so Render runs again; otherwise a new Kind
        // or Angle would not show until something else redrew the control.
        AffectsRender<SpotIcon>(KindProperty, ProgramProperty, ModeProperty, ForegroundProperty, TileProperty, AngleProperty);
    }

    /// <summary>
    /// Matching trims and ignores case, so " pota " gives Pota; null, empty or unknown names all
    /// fall to the generic Program glyph.
    /// </summary>
    public static SpotGlyph GlyphForProgram(string? program) => program?.Trim().ToUpperInvariant() switch
    {
        "POTA" => SpotGlyph.Pota,
        "SOTA" => SpotGlyph.Sota,
        "WWFF" => SpotGlyph.Wwff,
        "LLOTA" => SpotGlyph.Llota,
        "DX" => SpotGlyph.Dx,
        _ => SpotGlyph.Program
    };

    /// <summary>
    /// DxSummit shares the Dx globe, while DxHeat and Telnet have their own glyphs; unlisted
    /// sources fall back to Program.
    /// </summary>
    public static SpotGlyph GlyphForSource(SpotSourceKind source) => source switch
    {
        SpotSourceKind.Pota => SpotGlyph.Pota,
        SpotSourceKind.Sota => SpotGlyph.Sota,
        SpotSourceKind.Wwff => SpotGlyph.Wwff,
        SpotSourceKind.Llota => SpotGlyph.Llota,
        SpotSourceKind.DxSummit => SpotGlyph.Dx,
        SpotSourceKind.DxHeat => SpotGlyph.Heat,
        SpotSourceKind.Telnet => SpotGlyph.Telnet,
        _ => SpotGlyph.Program
    };

    /// <summary>Accent colour of a spot source (dots and domain headers).</summary>
    public static Color SourceColor(SpotSourceKind source) => source switch
    {
        SpotSourceKind.Pota => PotaColor,
        SpotSourceKind.Sota => SotaColor,
        SpotSourceKind.Wwff => WwffColor,
        SpotSourceKind.Llota => LlotaColor,
        SpotSourceKind.DxSummit => DxColor,
        SpotSourceKind.DxHeat => HeatColor,
        SpotSourceKind.Telnet => TelnetColor,
        _ => OtherProgramColor
    };

    /// <summary>
    /// Mode text is classified by SpotModes.Classify; any class not listed here yields the generic
    /// Mode glyph.
    /// </summary>
    public static SpotGlyph GlyphForMode(string? mode) => SpotModes.Classify(mode) switch
    {
        SpotModeClass.Cw => SpotGlyph.Cw,
        SpotModeClass.Phone => SpotGlyph.Phone,
        SpotModeClass.Data => SpotGlyph.Data,
        SpotModeClass.Fm => SpotGlyph.Fm,
        _ => SpotGlyph.Mode
    };

    /// <summary>
    /// Shared by the source, program and glyph colour lookups, so a source's dot and its icon use
    /// the same colour.
    /// </summary>
    public static readonly Color PotaColor = Color.Parse("#38E07B");
    public static readonly Color SotaColor = Color.Parse("#FF9F2E");
    public static readonly Color WwffColor = Color.Parse("#FFD54F");
    public static readonly Color OtherProgramColor = Color.Parse("#9BB0C4");
    public static readonly Color DxColor = Color.Parse("#B388FF");
    public static readonly Color LlotaColor = Color.Parse("#2EC4FF");
    public static readonly Color HeatColor = Color.Parse("#FF7AA2");
    public static readonly Color TelnetColor = Color.Parse("#8C9EFF");

    /// <summary>
    /// Goes through the glyph, so a program name and its icon share a colour and unknown names get
    /// OtherProgramColor.
    /// </summary>
    public static Color ProgramColor(string? program) => ColorOf(GlyphForProgram(program));

    /// <summary>
    /// Colour used when Foreground is not a solid brush; glyphs without a case here, such as Search
    /// and Bearing, get the final default.
    /// </summary>
    public static Color ColorOf(SpotGlyph glyph) => glyph switch
    {
        SpotGlyph.Pota => PotaColor,
        SpotGlyph.Sota => SotaColor,
        SpotGlyph.Wwff => WwffColor,
        SpotGlyph.Program => OtherProgramColor,
        SpotGlyph.All => Color.Parse("#C9D3DE"),
        SpotGlyph.Cw => Color.Parse("#E9C46A"),
        SpotGlyph.Phone => Color.Parse("#8FD3FF"),
        SpotGlyph.Data => Color.Parse("#B9A2FF"),
        SpotGlyph.Fm => Color.Parse("#7EE0B5"),
        SpotGlyph.Refresh => Color.Parse("#C9D3DE"),
        SpotGlyph.Tuned => Palette.AccentCyan,
        SpotGlyph.Dx => DxColor,
        SpotGlyph.Llota => LlotaColor,
        SpotGlyph.Heat => HeatColor,
        SpotGlyph.Telnet => TelnetColor,
        SpotGlyph.Gear or SpotGlyph.Plus => Color.Parse("#C9D3DE"),
        SpotGlyph.Trash => Color.Parse("#FF8A8A"),
        _ => Color.Parse("#7D8A99")
    };

    /// <summary>
    /// A non-null Program wins even when it maps to the generic Program glyph, so Mode is consulted
    /// only when Program is null.
    /// </summary>
    private SpotGlyph EffectiveGlyph()
    {
        if (Kind != SpotGlyph.None) return Kind;
        if (Program is not null) return GlyphForProgram(Program);
        if (Mode is not null) return GlyphForMode(Mode);
        return SpotGlyph.None;
    }

    /// <summary>
    /// Asks for at most 16x16, shrinking to the space offered; with unbounded space the result is
    /// 16x16.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Min(16, availableSize.Width), Math.Min(16, availableSize.Height));

    public override void Render(DrawingContext ctx)
    {
        var glyph = EffectiveGlyph();
        // Nothing is drawn for None, and drawing is skipped when the shorter side is under 2
        // units.
        if (glyph == SpotGlyph.None) return;
        double side = Math.Min(Bounds.Width, Bounds.Height);
        if (side < 2.0) return;

        var brush = Foreground;
        // A solid Foreground replaces the glyph colour; any other brush leaves main at the glyph
        // colour for the derived shades.
        var main = brush is ISolidColorBrush s ? s.Color : ColorOf(glyph);
        double art = side;
        if (Tile)
        {
            // The tile is a square centred in the bounds and inset by half a unit so its 1-unit
            // border stays inside the edges.
            var slot = new Rect((Bounds.Width - side) / 2, (Bounds.Height - side) / 2, side, side).Deflate(0.5);
            // Corner radius scales with size: side 16 gives 4.16, rounded to 4.
            double tr = Math.Round(side * 0.26);
            ctx.DrawRectangle(Brush(WithAlpha(main, 36)), Pen(WithAlpha(main, 112), 1), slot, tr, tr);
            // For side 16 the art becomes 10.56 units wide inside the tile.
            art = side * 0.66;
        }

        // Paths use a 24x24 grid, so cw is device units per grid step; art 10.56 gives 0.44.
        double cw = art / 24.0;
        // Points are scaled first and then shifted, centring the art square even when the control
        // is wider than tall.
        var m = Matrix.CreateScale(cw, cw) *
                Matrix.CreateTranslation((Bounds.Width - art) / 2, (Bounds.Height - art) / 2);
        if (Angle != 0)
            m = Matrix.CreateRotation(Angle * Math.PI / 180.0, new Point(12, 12)) * m;
        using var t = ctx.PushTransform(m);

        // Layers draw in array order, so later layers such as Light highlights or Cut lines paint
        // over earlier ones.
        foreach (var layer in Glyphs.Get(glyph))
        {
            // A layer's Fixed colour beats its Paint; Light mixes 62% toward white, Dim keeps the
            // hue at alpha 106, and Cut uses one constant colour that ignores main.
            var color = layer.Fixed ?? layer.Paint switch
            {
                Paint.Light => Blend(main, Colors.White, 0.62),
                Paint.Dim => WithAlpha(main, 106),
                Paint.Cut => Color.FromArgb(216, 11, 15, 20),
                _ => main
            };
            // A non-solid Foreground is used as is only for Main layers without a Fixed colour;
            // all other layers keep their computed colours.
            bool mono = brush is not null && brush is not ISolidColorBrush && layer.Paint == Paint.Main && layer.Fixed is null;
            if (layer.Stroke > 0)
            {
                // Round caps and joins apply both to cached pens and to pens built around a custom
                // brush.
                IPen p = mono ? new Pen(brush!, layer.Stroke, null, PenLineCap.Round, PenLineJoin.Round) : Pen(color, layer.Stroke);
                ctx.DrawGeometry(null, p, layer.Geometry);
            }
            else ctx.DrawGeometry(mono ? brush! : Brush(color), null, layer.Geometry);
        }
    }

    /// <summary>
    /// Keyed by packed ARGB, so the same RGB at different alphas gets separate brushes; entries are
    /// only added, one per distinct colour.
    /// </summary>
    private static readonly Dictionary<uint, IImmutableBrush> BrushCache = new();
    /// <summary>
    /// Keyed by colour and thickness together because an ImmutablePen fixes both.
    /// </summary>
    private static readonly Dictionary<(uint color, double thickness), ImmutablePen> PenCache = new();

    private static IImmutableBrush Brush(Color c)
    {
        uint key = c.ToUInt32();
        if (!BrushCache.TryGetValue(key, out var b))
            BrushCache[key] = b = new ImmutableSolidColorBrush(c);
        return b;
    }

    private static ImmutablePen Pen(Color c, double thickness)
    {
        var key = (c.ToUInt32(), thickness);
        // The new pen reuses the cached brush for the same colour.
        if (!PenCache.TryGetValue(key, out var p))
            PenCache[key] = p = new ImmutablePen(Brush(c), thickness, null, PenLineCap.Round, PenLineJoin.Round);
        return p;
    }

    /// <summary>
    /// Replaces the alpha rather than scaling it, so a translucent main colour still ends up
    /// exactly a/255 opaque.
    /// </summary>
    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);
    /// <summary>
    /// Per-channel linear mix that keeps a's alpha; the cast truncates, e.g. R 100 toward 255 at t
    /// 0.62 gives 100 + 155 * 0.62 = 196.1, stored as 196.
    /// </summary>
    private static Color Blend(Color a, Color b, double t) =>
        Color.FromArgb(a.A,
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));

    private enum Paint { Main, Light, Dim, Cut }

    /// <summary>
    /// Stroke 0 means a filled shape; a positive value draws an outline of that width in grid
    /// units.
    /// </summary>
    private sealed record Layer(Geometry Geometry, Paint Paint, double Stroke = 0, Color? Fixed = null);

    private static class Glyphs
    {
        /// <summary>
        /// Glyphs without an entry, including None, yield an empty array, so Render draws nothing
        /// for them.
        /// </summary>
        public static Layer[] Get(SpotGlyph glyph) => Map.TryGetValue(glyph, out var layers) ? layers : [];

        /// <summary>
        /// F builds a filled layer and S a stroked layer of the given width; both parse the path
        /// once here.
        /// </summary>
        private static Layer F(string path, Paint p = Paint.Main) => new(StreamGeometry.Parse(path), p);
        private static Layer S(string path, double width, Paint p = Paint.Main) => new(StreamGeometry.Parse(path), p, width);

        /// <summary>
        /// Draws the circle as two half arcs, top to bottom and back, since one arc whose start and
        /// end coincide draws nothing; Circle(12,12,7) gives "M12,5 A7,7 0 0 1 12,19 A7,7 0 0 1
        /// 12,5 Z".
        /// </summary>
        private static string Circle(double cx, double cy, double r)
        {
            // Invariant culture keeps '.' as the decimal separator; a locale using commas would
            // corrupt the path syntax.
            string F(double v) => v.ToString(CultureInfo.InvariantCulture);
            return $"M{F(cx)},{F(cy - r)} A{F(r)},{F(r)} 0 0 1 {F(cx)},{F(cy + r)} A{F(r)},{F(r)} 0 0 1 {F(cx)},{F(cy - r)} Z";
        }

        /// <summary>
        /// Built once on first use of Glyphs; every control shares the same parsed geometries.
        /// </summary>
        private static readonly Dictionary<SpotGlyph, Layer[]> Map = Build();

        /// <summary>
        /// A leading "F0" selects even-odd fill, so the inner circle in Program and Gear cuts a
        /// hole instead of filling solid.
        /// </summary>
        private static Dictionary<SpotGlyph, Layer[]> Build() => new()
        {
            [SpotGlyph.Pota] = [F("M12,1.5 L17.6,8.2 L15.2,8.2 L19.8,13.8 L17,13.8 L21.5,19.6 L13.6,19.6 L13.6,23 L10.4,23 L10.4,19.6 L2.5,19.6 L7,13.8 L4.2,13.8 L8.8,8.2 L6.4,8.2 Z")],
            [SpotGlyph.Sota] = [F("M1,21.5 L8.8,6.2 L12.7,13.2 L16.3,9.4 L23,21.5 Z"),
                F("M8.8,6.2 L12.03,12 L10.9,11 L9.6,12.6 L8.3,11.1 L7,12.3 L5.84,12 Z", Paint.Light),
                F("M16.3,9.4 L17.52,11.6 L16.7,11.1 L15.9,12 L15.1,11.2 L14.22,11.6 Z", Paint.Light)],
            [SpotGlyph.Wwff] = [F("M4.5,19.5 C3.2,11 8.6,4.2 20.5,3.5 C19.8,15.4 13,20.8 4.5,19.5 Z"),
                S("M5.4,18.6 L2,22", 1.9),
                S("M6.4,17.6 L16.6,7.4", 1.3, Paint.Cut),
                S("M10.2,13.8 L9.9,10.4 M10.2,13.8 L13.6,14.1 M13.4,10.6 L13.2,7.8 M13.4,10.6 L16.2,10.8", 1.0, Paint.Cut)],
            [SpotGlyph.Program] = [F("F0 M12,22.5 C12,22.5 4.5,15.2 4.5,9.6 A7.5,7.5 0 0 1 19.5,9.6 C19.5,15.2 12,22.5 12,22.5 Z " + Circle(12, 9.6, 2.9))],
            // Trio of rings = all three managed programs at once (filter menu, tape pill).
            [SpotGlyph.All] = [
                new(StreamGeometry.Parse(Circle(12, 7, 4.4)), Paint.Main, 0, PotaColor),
                new(StreamGeometry.Parse(Circle(6.9, 16, 4.4)), Paint.Main, 0, SotaColor),
                new(StreamGeometry.Parse(Circle(17.1, 16, 4.4)), Paint.Main, 0, WwffColor)],
            // Morse "CW": dash, dot, dash.
            [SpotGlyph.Cw] = [F("M1.8,10.2 H6.6 A1.8,1.8 0 0 1 6.6,13.8 H1.8 A1.8,1.8 0 0 1 1.8,10.2 Z " +
                Circle(12, 12, 1.8) +
                " M17.4,10.2 H22.2 A1.8,1.8 0 0 1 22.2,13.8 H17.4 A1.8,1.8 0 0 1 17.4,10.2 Z")],
            // SSB: microphone mic + stand.
            [SpotGlyph.Phone] = [F("M12,2.5 A3.6,3.6 0 0 1 15.6,6.1 V11.4 A3.6,3.6 0 0 1 8.4,11.4 V6.1 A3.6,3.6 0 0 1 12,2.5 Z"),
                S("M5.6,10.6 A6.4,6.4 0 0 0 18.4,10.6", 1.8),
                S("M12,17.2 V20.8 M8.4,21.2 H15.6", 1.8)],
            // FT8/digital: square-wave trace.
            [SpotGlyph.Data] = [S("M1.5,15.5 H5 V8.5 H9.5 V15.5 H14 V8.5 H18.5 V15.5 H22.5", 1.9)],
            // FM: antenna mast with signal arcs.
            [SpotGlyph.Fm] = [S("M12,11.5 V21.5", 1.9), F(Circle(12, 9.2, 2.1)),
                S("M8.61,5.81 A4.8,4.8 0 0 0 8.61,12.59 M15.39,5.81 A4.8,4.8 0 0 1 15.39,12.59", 1.7),
                S("M6.06,3.26 A8.4,8.4 0 0 0 6.06,15.14 M17.94,3.26 A8.4,8.4 0 0 1 17.94,15.14", 1.7, Paint.Dim)],
            [SpotGlyph.Mode] = [S(Circle(12, 12, 7), 1.8), F(Circle(12, 12, 2.2))],
            [SpotGlyph.Search] = [S(Circle(10.2, 10.2, 6.2), 2.1), S("M14.8,14.8 L20.5,20.5", 2.6)],
            // Flat refresh loop + solid head.
            [SpotGlyph.Refresh] = [S(
                "M18.5,8.25 A7.5,7.5 0 1 1 10.06,4.76", 2.1),
                F("M13.34,3.88 L9.31,1.96 L10.81,7.56 Z")],
            [SpotGlyph.Bearing] = [F("M12,1.2 L19.2,11 L4.8,11 Z"), S("M12,10 V22.2", 3.6)],
            [SpotGlyph.Tuned] = [F(Circle(12, 12, 7.5), Paint.Dim), F(Circle(12, 12, 4))],
            // Globe with equator, two latitude lines and a meridian.
            [SpotGlyph.Dx] = [S(Circle(12, 12, 9), 1.8), S("M12,3 A4.2,9 0 0 1 12,21 A4.2,9 0 0 1 12,3 Z", 1.4), S("M3,12 H21", 1.4),
                S("M4.6,7.4 H19.4 M4.6,16.6 H19.4", 1.2, Paint.Dim)],
            // Three flowing wave lines.
            [SpotGlyph.Llota] = [S("M1.5,7.5 Q4.1,5 6.75,7.5 T12,7.5 T17.25,7.5 T22.5,7.5", 1.9),
                S("M1.5,12.5 Q4.1,10 6.75,12.5 T12,12.5 T17.25,12.5 T22.5,12.5", 1.9),
                S("M1.5,17.5 Q4.1,15 6.75,17.5 T12,17.5 T17.25,17.5 T22.5,17.5", 1.9, Paint.Dim)],
            // Flame - band heatmap and DX-peak markers.
            [SpotGlyph.Heat] = [F("M12,2 C12.8,5.6 18,8.4 18,14 C18,18.2 15.3,21.5 12,21.5 C8.7,21.5 6,18.2 6,14.5 C6,11.6 7.6,9.6 9,8.2 C9.2,10.4 10.2,11.6 11.4,12.2 C10.8,8.8 11,5 12,2 Z"),
                F("M12,13.2 C13.6,14.8 14.7,16.3 14.7,18 A2.7,2.7 0 0 1 9.3,18 C9.3,16.5 10.5,15.1 12,13.2 Z", Paint.Light)],
            // Terminal window: frame + prompt chevron + cursor.
            [SpotGlyph.Telnet] = [S("M3.5,5 H20.5 A1.8,1.8 0 0 1 22.3,6.8 V17.2 A1.8,1.8 0 0 1 20.5,19 H3.5 A1.8,1.8 0 0 1 1.7,17.2 V6.8 A1.8,1.8 0 0 1 3.5,5 Z", 1.6),
                S("M6,9.5 L9.5,12 L6,14.5", 1.9), S("M11.5,15 H16.5", 1.9)],
            // Gear: solid teeth ring + center hole.
            [SpotGlyph.Gear] = [F(GearPath(12, 12, 7.1, 10.2, 8, 3.2))],
            [SpotGlyph.Plus] = [S("M12,4.5 V19.5 M4.5,12 H19.5", 2.3)],
            [SpotGlyph.Trash] = [S("M4.5,6.8 H19.5 M9.6,6.8 V4.6 H14.4 V6.8", 1.7),
                S("M6.6,6.8 L7.6,20 H16.4 L17.4,6.8 M10.2,10 V16.8 M13.8,10 V16.8", 1.7)],
        };

        /// <summary>Round-bottomed gear: one trapezoidal tooth per step around the ring.</summary>
        private static string GearPath(double cx, double cy, double rIn, double rOut, int teeth, double hole)
        {
            var ic = CultureInfo.InvariantCulture;
            // The "F0 " prefix is three characters long; the loop uses that length to tell the
            // first point, which needs M, from the rest.
            var b = new StringBuilder("F0 ");
            // Eight teeth give 45 degrees per tooth.
            double step = 360.0 / teeth;
            for (int i = 0; i < teeth; i++)
            {
                double c = i * step;
                // Each tooth adds four points: inner radius at -0.31 step, outer at -0.19, outer
                // at +0.19, inner at +0.31. With 45 degrees these are ±13.95 inner and ±8.55
                // outer. Straight segments join one tooth's last point to the next tooth's first.
                foreach (var (r, off) in new[] { (rIn, -step * 0.31), (rOut, -step * 0.19), (rOut, step * 0.19), (rIn, step * 0.31) })
                {
                    // Subtracting 90 puts tooth 0 at the top, because y grows downward and -90
                    // degrees points straight up.
                    double a = (c + off - 90) * Math.PI / 180.0;
                    // The builder's length is 3 only before the first point is appended.
                    b.Append(b.Length == 3 ? "M" : " L")
                     .Append((cx + r * Math.Cos(a)).ToString("0.###", ic)).Append(',')
                     .Append((cy + r * Math.Sin(a)).ToString("0.###", ic));
                }
            }
            // Closes the toothed outline, then adds the hole as a separate subfigure that the
            // even-odd rule leaves empty.
            b.Append(" Z ").Append(Circle(cx, cy, hole));
            return b.ToString();
        }
    }
}
