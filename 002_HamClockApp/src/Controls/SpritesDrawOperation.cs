/*
 * Turns map-point marker styles into cells of one shared atlas image and draws them through the
 * Skia lease. MarkerSprites.Get hands out cell ids as styles appear, and Image rebuilds the atlas
 * bitmap when new cells were added or the scaling changed. SpritesDrawOperation pairs those ids,
 * through CellRect, with per-sprite transforms and colours for a single DrawAtlas call. Atlas
 * textures retired during a rebuild are freed by GpuTrash.Drain at the start of the next sprite
 * draw. HairlinesDrawOperation separately strokes a caller-built path.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using HamClock.Core;
using SkiaSharp;

namespace HamClock.App.Controls;

/// <summary>Sprite atlas of map-point markers. A cell is added for every new style; the atlas
/// image is redrawn when cells were added or the scaling changed.</summary>
internal sealed class MarkerSprites
{
    const int Cols = 16;
    const double CellDipSize = 30;

    /// <summary>
    /// Style key to cell id; the radius is stored in quarter units, so nearby radii share one cell.
    /// </summary>
    readonly Dictionary<(MapPointKind, uint, int, uint, bool), int> _index = [];
    /// <summary>
    /// Cell definitions in id order; a cell's id is its index here and its slot in the atlas grid.
    /// </summary>
    readonly List<(MapPointKind, Color, double, Color?, bool)> _defs = [];
    double _scaling;
    GpuImage? _image;
    bool _dirty;

    public int CellPx { get; private set; }
    public double CellDip => CellPx / _scaling;

    /// <summary>Sprite Id for a dot's style (color × class × ring × outline), registering a new cell as needed.</summary>
    public int Get(MapPointKind kind, Color fill, double r, Color? ring, bool outline, double scaling)
    {
        // A new scaling clears every cell, so the next ids start again at 0 and ids returned
        // before the change no longer match the atlas.
        if (Math.Abs(scaling - _scaling) > 1e-6)
        {
            _index.Clear();
            _defs.Clear();
            _scaling = scaling;
            // Cells are square, 30 DIPs in device pixels: at scaling 1.5 that is ceil(45) = 45 px.
            CellPx = (int)Math.Ceiling(CellDipSize * scaling);
            _dirty = true;
        }
        (MapPointKind, uint, int, uint, bool) key = (kind, fill.ToUInt32(), (int)Math.Round(r * 4), ring?.ToUInt32() ?? 0, outline);
        if (_index.TryGetValue(key, out int id)) return id;
        id = _defs.Count;
        // The radius is snapped to the same quarter step as the key: r = 2.6 gives Round(10.4) =
        // 10, so the cell is drawn at 2.5.
        _defs.Add((kind, fill, Math.Round(r * 4) / 4, ring, outline));
        _index[key] = id;
        _dirty = true;
        return id;
    }

    public SKRect CellRect(int i)
    {
        // Cells fill rows of 16 left to right: id 17 lands in column 1, row 1.
        int cx = i % Cols, cy = i / Cols;
        return SKRect.Create(cx * CellPx, cy * CellPx, CellPx, CellPx);
    }

    public GpuImage? Image
    {
        get
        {
            // The atlas is rebuilt only after Get added cells or the scaling changed; otherwise
            // the cached image and its GPU texture are reused.
            if (!_dirty && _image != null) return _image;
            if (_defs.Count == 0) return null;
            // Rows are rounded up, so 17 cells need 2 rows of 16.
            int rows = (_defs.Count + Cols - 1) / Cols;
            using var surface = SKSurface.Create(new SKImageInfo(Cols * CellPx, rows * CellPx, SKColorType.Bgra8888, SKAlphaType.Premul));
            var c = surface.Canvas;
            c.Clear(SKColors.Transparent);
            float s = (float)_scaling;
            using var shape = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
            for (int i = 0; i < _defs.Count; i++)
            {
                var (kind, fill, r, ring, outline) = _defs[i];
                var cell = CellRect(i);
                float cx = cell.MidX, cy = cell.MidY;
                float rr = (float)r * s;
                // The ring is drawn first, 3.5 DIPs outside the shape's radius, so it encircles
                // the marker.
                if (ring is { } color)
                {
                    stroke.Color = new SKColor(color.R, color.G, color.B, color.A);
                    stroke.StrokeWidth = 1.6f * s;
                    c.DrawCircle(cx, cy, rr + 3.5f * s, stroke);
                }
                using var path = Shape(kind, cx, cy, rr);
                // Fill is drawn opaque; DrawAtlas multiplies each cell by the caller's per-sprite
                // colour.
                shape.Color = new SKColor(fill.R, fill.G, fill.B, 255);
                c.DrawPath(path, shape);
                // The dark outline strokes the same path after the fill so it sits on top of the
                // shape's edge.
                if (outline)
                {
                    stroke.Color = new SKColor(5, 8, 12);
                    stroke.StrokeWidth = 1.1f * s;
                    c.DrawPath(path, stroke);
                }
            }
            // The old image's texture is only queued here; it is disposed at the next draw lease.
            _image?.Retire();
            _image = new GpuImage(surface.Snapshot());
            _dirty = false;
            return _image;
        }
    }

    /// <summary>Class shapes: ▲ activation, ■ PSK, ◆ QSO, ★ DX-pedition, small • WSJT-X,
    /// • default.</summary>
    static SKPath Shape(MapPointKind kind, float x, float y, float r)
    {
        var p = new SKPath();
        switch (kind)
        {
            case MapPointKind.Activation:
                // Triangle with its apex h above the center and its base 0.7h below it.
                float h = r * 1.35f;
                p.MoveTo(x, y - h);
                p.LineTo(x + h * 0.95f, y + h * 0.7f);
                p.LineTo(x - h * 0.95f, y + h * 0.7f);
                p.Close();
                break;
            case MapPointKind.Psk:
                p.AddRoundRect(SKRect.Create(x - r * 0.8f, y - r * 0.8f, r * 1.6f, r * 1.6f), 1f, 1f);
                break;
            case MapPointKind.Qso:
                p.MoveTo(x, y - r);
                p.LineTo(x + r, y);
                p.LineTo(x, y + r);
                p.LineTo(x - r, y);
                p.Close();
                break;
            case MapPointKind.Dxpedition:  // 5-point pentagram
                float ro = r * 1.7f, ri = r * 0.72f;
                // Ten vertices alternate outer and inner radius, 36 degrees apart, starting
                // straight up.
                for (int i = 0; i < 10; i++)
                {
                    double a = -Math.PI / 2 + i * Math.PI / 5;
                    float rr2 = i % 2 == 0 ? ro : ri;
                    float px = x + (float)Math.Cos(a) * rr2, py = y + (float)Math.Sin(a) * rr2;
                    if (i == 0) p.MoveTo(px, py); else p.LineTo(px, py);
                }
                p.Close();
                break;
            case MapPointKind.Wsjtx:
                p.AddCircle(x, y, r * 0.8f);
                break;
            default:
                p.AddCircle(x, y, r);
                break;
        }
        return p;
    }
}

/// <summary>Draws atlas cells in a single DrawAtlas call; each sprite's transform and colour
/// (modulating the cell) come from the caller.</summary>
internal sealed class SpritesDrawOperation : ICustomDrawOperation
{
    GpuImage _atlas;
    SKRect[] _cells;
    SKRotationScaleMatrix[] _xforms;
    SKColor[] _alphas;

    public SpritesDrawOperation(Rect bounds, GpuImage atlas, SKRect[] cells, SKRotationScaleMatrix[] xforms, SKColor[] alphas)
    {
        _atlas = atlas;
        _cells = cells;
        _xforms = xforms;
        _alphas = alphas;
        Bounds = bounds;
    }

    public Rect Bounds { get; }
    public bool HitTest(Point p) => false;
    public bool Equals(ICustomDrawOperation? other) => ReferenceEquals(this, other);
    public void Dispose() { }

    public void Render(ImmediateDrawingContext context)
    {
        // Without the Skia lease feature nothing is drawn.
        if (_cells.Length == 0) return;
        if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } leaseFeature) return;
        using var lease = leaseFeature.Lease();
        // Textures retired since the last frame are freed while this lease's GPU context is held;
        // without a GPU context the atlas falls back to its raster image.
        GpuTrash.Drain(lease.GrContext);
        var gpu = _atlas.For(lease.GrContext);
        using var paint = new SKPaint { IsAntialias = true };
        // Modulate multiplies each cell by its colour, so the colour's alpha fades that sprite.
        lease.SkCanvas.DrawAtlas(gpu, _cells, _xforms, _alphas, SKBlendMode.Modulate,
            new SKSamplingOptions(SKFilterMode.Linear), paint);
    }
}

/// <summary>Strokes a prepared path through the Skia lease.</summary>
internal sealed class HairlinesDrawOperation : ICustomDrawOperation
{
    SKPath _path;
    SKColor _color;
    float _width;

    public HairlinesDrawOperation(Rect bounds, SKPath path, SKColor color, float width = 0)
    {
        _path = path;
        _color = color;
        _width = width;
        Bounds = bounds;
    }

    public Rect Bounds { get; }
    public bool HitTest(Point p) => false;
    public bool Equals(ICustomDrawOperation? other) => ReferenceEquals(this, other);
    public void Dispose() { }

    public void Render(ImmediateDrawingContext context)
    {
        if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } leaseFeature) return;
        using var lease = leaseFeature.Lease();
        // A width of 0 strokes Skia hairlines, one device pixel wide at any transform.
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = _width, StrokeJoin = SKStrokeJoin.Bevel, Color = _color };
        lease.SkCanvas.DrawPath(_path, paint);
    }
}
