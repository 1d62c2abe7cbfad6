/*
 * Draws an equirectangular world map into a packed BGRA pixel array, caches the result, and offers
 * helpers to sample and blend those pixels. On a cache miss, Get uses Build to turn the land, lake
 * and border layers from MapData into geometry. It fills and strokes that geometry on an offscreen
 * bitmap, then copies the bitmap row by row into a uint array and stores it under its key. Sample,
 * Over and Scale work on the returned array, where each uint holds four 8-bit channels.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Rendering.Utilities;
using Avalonia.Threading;
using HamClock.Core.Geo;
using HamClock.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HamClock.App.Controls;

internal static class WorldTexture
{
    /// <summary>
    /// Entries are never removed, so each distinct style, width, detail level and ocean combination
    /// keeps its pixel array for the life of the process.
    /// </summary>
    static readonly Dictionary<(WorldMapStyleKind kind, int width, int lod, bool ocean), (uint[] px, int w, int h)> Cache = [];

    public static unsafe (uint[] px, int w, int h)? Get(WorldMapStyleKind kind, int width, int lod, bool ocean)
    {
        if (Cache.TryGetValue((kind, width, lod, ocean), out var hit))
        {
            return hit;
        }

        // With no map data, null is returned without caching, so a later call tries again.
        var data = MapData.Default;
        if (data is null)
        {
            return null;
        }

        var s = WorldMapStyle.Get(kind);
        var w = width;
        // Height is half the width, and f is pixels per degree: width 1440 gives 720 rows and f =
        // 4.
        var h = width / 2;
        var f = w / 360.0;
        using var src = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
        using (var ctx = src.CreateDrawingContext(true))
        {
            if (ocean)
            {
                ctx.FillRectangle(new SolidColorBrush(Mix(s.OceanTop, s.OceanBottom)), new Rect(0, 0, w, h));
            }

            // Build negates latitude, so scaling by f and shifting by (180f, 90f) puts longitude
            // -180 at x = 0 and latitude 90 at y = 0; with f = 4, longitude 0 and latitude 0 land
            // at (720, 360).
            using (ctx.PushTransform(Matrix.CreateScale(f, f) * Matrix.CreateTranslation(180 * f, 90 * f)))
            {
                var (land, landLines) = Build(data.GetBest(MapLayerKind.Land, lod), true);
                var (lake, lakeLines) = Build(data.GetBest(MapLayerKind.Lakes, lod), true);
                var (_, border) = Build(data.GetBest(MapLayerKind.Borders, lod), false);

                if (land is not null) ctx.DrawGeometry(new SolidColorBrush(s.Land), null, land);
                if (lake is not null) ctx.DrawGeometry(new SolidColorBrush(s.Lake), null, lake);
                if (border is not null)
                {
                    // Pen widths are divided by f because the pen is scaled by the transform,
                    // which keeps strokes about 1.3 and 1.7 pixels wide at any texture width.
                    ctx.DrawGeometry(null, new Pen(new SolidColorBrush(s.Border, Math.Min(1, s.BorderAlpha * 1.3)), 1.3 / f), border);
                }

                var coast = new Pen(new SolidColorBrush(s.Coast), 1.7 / f);
                if (landLines is not null) ctx.DrawGeometry(null, coast, landLines);
                if (lakeLines is not null) ctx.DrawGeometry(null, coast, lakeLines);
            }
        }

        var px = new uint[w * h];
        using (var wb = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul))
        {
            using (var fb = wb.Lock())
            {
                src.CopyPixels(fb);
                for (int y = 0; y < h; y++)
                {
                    // Rows are copied one at a time because RowBytes may be larger than w * 4.
                    var row = new ReadOnlySpan<uint>((void*)(fb.Address + y * fb.RowBytes), w);
                    row.CopyTo(px.AsSpan(y * w, w));
                }
            }
        }

        Cache[(kind, width, lod, ocean)] = (px, w, h);
        return (px, w, h);
    }

    /// <summary>
    /// Averages each channel and gives an opaque colour, e.g. red 10 and 30 give 20.
    /// </summary>
    public static Color Mix(Color a, Color b) => Color.FromRgb((byte)((a.R + b.R) / 2), (byte)((a.G + b.G) / 2), (byte)((a.B + b.B) / 2));

    // Scene-space (center-origin, y↓) geometry: polygons filled,
    // outlines pen-stroked, seam cuts taken from the per-vertex flags.
    static (StreamGeometry? polygons, StreamGeometry? polylines) Build(MapLayer? layer, bool polygons)
    {
        if (layer is null) return (null, null);
        // Only polygon layers get a filled geometry, while the outline geometry is always built.
        var pg = polygons ? new StreamGeometry() : null;
        var pl = new StreamGeometry();
        var pc = pg?.Open();
        pc?.SetFillRule(FillRule.EvenOdd);
        using var lc = pl.Open();

        foreach (var f in layer.Features)
        {
            var rings = f.Rings;
            var seams = f.Seams;
            for (int r = 0; r < rings.Count; r++)
            {
                var v = rings[r];
                int n = v.Length / 2;
                if (n < 2) continue;

                if (pc is not null && n >= 3)
                {
                    pc.BeginFigure(new Point(v[0], -v[1]), true);
                    for (int i = 1; i < n; i++) pc.LineTo(new Point(v[2 * i], -v[2 * i + 1]), true);
                    pc.EndFigure(true);
                }

                // Polygon rings stroke n segments, including the closing edge back to vertex 0,
                // while polylines stroke n - 1. A seam flag on vertex p skips the edge p to p+1
                // and ends the current figure, so cut edges are filled but not outlined.
                var seam = polygons ? seams[r] : null;
                bool open = false;
                int segs = polygons ? n : n - 1;
                for (int j = 0; j < segs; j++)
                {
                    int p = j, q = (j + 1) % n;
                    if (seam is not null && seam[p])
                    {
                        if (open) lc.EndFigure(false);
                        open = false;
                        continue;
                    }

                    if (!open)
                    {
                        lc.BeginFigure(new Point(v[2 * p], -v[2 * p + 1]), false);
                        open = true;
                    }

                    lc.LineTo(new Point(v[2 * q], -v[2 * q + 1]), true);
                }

                if (open) lc.EndFigure(false);
            }
        }

        // The fill context has no using, so it is closed here before its geometry is returned.
        pc?.Dispose();
        return (pg, pl);
    }

    public static uint Sample(uint[] px, int w, int h, float u, float v)
    {
        // Subtracting 0.5 aligns coordinates with pixel centres: u = 10.75 gives x0 = 10 and fx =
        // 0.25.
        u -= 0.5f; v -= 0.5f;
        int x0 = (int)MathF.Floor(u), y0 = (int)MathF.Floor(v);
        float fx = u - x0, fy = v - y0;
        int x1 = x0 + 1, y1 = y0 + 1;
        // x wraps with a modulo that also handles negatives, so x0 = -1 becomes w - 1, while y is
        // clamped at the poles.
        x0 = ((x0 % w) + w) % w; x1 = ((x1 % w) + w) % w;
        y0 = Math.Clamp(y0, 0, h - 1); y1 = Math.Clamp(y1, 0, h - 1);
        uint a = px[y0 * w + x0], b = px[y0 * w + x1], c = px[y1 * w + x0], d = px[y1 * w + x1];
        return Lerp(Lerp(a, b, fx), Lerp(c, d, fx), fy);
    }

    // per-channel linear lerp of BGRA u32
    static uint Lerp(uint a, uint b, float t)
    {
        if (a == b) return a;
        // t is turned into a fraction of 256, and all four channels, alpha included, are blended.
        int q = (int)(t * 256);
        uint r = 0;
        for (int s = 0; s < 32; s += 8)
        {
            int ca = (int)((a >> s) & 255), cb = (int)((b >> s) & 255);
            r |= (uint)((ca + (((cb - ca) * q) >> 8)) << s);
        }
        return r;
    }

    public static uint Over(uint top, uint under)
    {
        // Source-over blending for premultiplied colours: under is scaled by (255 - alpha) / 255
        // with rounding and added to top, with each channel capped at 255.
        uint a = top >> 24;
        if (a == 0) return under;
        if (a == 255) return top;
        uint ia = 255 - a, r = 0;
        for (int s = 0; s < 32; s += 8)
        {
            uint ct = (top >> s) & 255, cu = (under >> s) & 255;
            r |= (uint)Math.Min(255, ct + ((cu * ia + 127) / 255)) << s;
        }
        return r;
    }

    public static uint Scale(uint c, float k)
    {
        uint r = 0;
        // Every channel, alpha included, is multiplied by k and truncated.
        for (int s = 0; s < 32; s += 8) r |= (uint)((float)((c >> s) & 255) * k) << s;
        return r;
    }
}
