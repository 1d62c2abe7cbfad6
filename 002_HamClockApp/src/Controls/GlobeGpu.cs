/*
 * Renders a globe view in two Avalonia custom draw operations that draw straight onto the
 * SkiaSharp canvas obtained through a lease. SpaceDrawOperation paints the space background, stars
 * and halo, and records in GlobeGpu.Gpu whether the lease carries a GPU context.
 * GlobeDrawOperation takes an immutable GlobeGpuFrame, turns its values into uniforms for the
 * lazily compiled SkSL effect in GlobeGpu, and draws the shaded disk and an outline.
 * GlobeGpuTexture supplies the map image for whichever GRContext the lease has. The globe is not
 * drawn at all if the effect fails to compile.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using HamClock.Core.Infrastructure;
using SkiaSharp;

namespace HamClock.App.Controls;

/// <summary>Dane pojedynczej klatki shadera kuli - geometria, położenie Słońca, noc,
/// motyw i tekstura mapy. Record: porównywanie po wartościach.</summary>
internal sealed record GlobeGpuFrame(
    Rect Bounds,
    double Cx, double Cy, double R, double Px,
    double Lat0, double Lon0,
    float SunX, float SunY, float SunZ,
    bool Night, double NightMax,
    bool Light, GlobeGpuTexture Texture);

/// <summary>Tło kosmosu (gradient, gwiazdy, nimb wokół kuli) rysowane bezpośrednio
/// przez SkiaSharp.</summary>
internal sealed class SpaceDrawOperation : ICustomDrawOperation
{
    public SpaceDrawOperation(Rect bounds, double cx, double cy, double r,
        Color spaceTop, Color space, Color rim, SKPoint[][] stars)
    {
        Bounds = bounds; _cx = cx; _cy = cy; _r = r;
        _spaceTop = spaceTop; _space = space; _rim = rim; _stars = stars;
    }

    public Rect Bounds { get; }

    public bool HitTest(Point p) => false;

    /// <summary>
    /// Operations compare equal only when they are the same instance, even when every constructor
    /// argument is identical.
    /// </summary>
    public bool Equals(ICustomDrawOperation? other) => ReferenceEquals(this, other);

    public void Dispose()
    {
    }

    /// <summary>Kolor + nieprzezroczystość (0..255) -> kolor natywny SkiaSharp.</summary>
    private static SKColor Sk(Color c, byte a) => new(c.R, c.G, c.B, a);

    public void Render(ImmediateDrawingContext context)
    {
        var leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
        if (leaseFeature is null) return;
        using var lease = leaseFeature.Lease();
        var canvas = lease.SkCanvas;
        // Written on every background render from the current lease, so the flag follows the
        // latest render context; it is volatile so reads on other threads see the newest value.
        GlobeGpu.Gpu = lease.GrContext is not null;

        // Kosmos: pionowy gradient tła, gwiazdy, nimb wokół kuli.
        var rect = new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height);
        using (var bg = new SKPaint())
        {
            bg.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(0, rect.Height),
                new[] { Sk(_spaceTop, 255), Sk(_space, 255) },
                SKShaderTileMode.Clamp);
            canvas.DrawRect(rect, bg);
        }

        // Gwiazdy: grupy punktów według jasności - im wyższy indeks grupy,
        // tym jaśniejsze i większe punkty.
        using (var ink = new SKPaint { Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Square,
                   IsAntialias = false })
        {
            for (int k = 0; k < _stars.Length; k++)
            {
                var pts = _stars[k];
                if (pts is null || pts.Length == 0) continue;
                // Alpha grows with the group index: k=0 gives round(0.5/8*255)=16 and k=7 gives
                // round(7.5/8*255)=239, which spreads eight groups over the byte range.
                ink.Color = new SKColor(255, 255, 255, (byte)Math.Round((k + 0.5) / 8.0 * 255));
                ink.StrokeWidth = k >= 5 ? 1.6f : 1.1f; // jaśniejsze gwiazdy nieco większe
                canvas.DrawPoints(SKPointMode.Points, pts, ink);
            }
        }

        // Nimb do R*1.12: alfa 0/110/28/0 po promieniu - przejście od
        // półprzejrzystego do przezroczystego, bez linii krawędzi.
        float outer = (float)(_r * 1.12), mid = (float)(_r / outer);
        // mid is the sphere edge as a fraction of the halo radius, 1/1.12≈0.893, so the stops sit
        // at 0, 0.893, 0.946 and 1. The halo is fully transparent inside the disk, peaks at alpha
        // 110 on the sphere edge, and fades to 0 at 1.12R.
        using var halo = new SKPaint { IsAntialias = true };
        halo.Shader = SKShader.CreateRadialGradient(
            new SKPoint((float)_cx, (float)_cy), outer,
            new[] { Sk(_rim, 0), Sk(_rim, 110), Sk(_rim, 28), Sk(_rim, 0) },
            new[] { 0f, mid, (mid + 1) / 2f, 1f },
            SKShaderTileMode.Clamp);
        canvas.DrawCircle((float)_cx, (float)_cy, outer, halo);
    }

    private readonly double _cx, _cy, _r;
    private readonly Color _spaceTop, _space, _rim;
    private readonly SKPoint[][] _stars;
}

/// <summary>Rysowanie kuli ziemskiej shaderem RuntimeEffect (tekstura mapy, Słońce,
/// noc, podświetlenie krawędzi) oraz cienka obwódka. Bez efektu albo bez feature
/// SkiaSharp nic nie jest rysowane.</summary>
internal sealed class GlobeDrawOperation : ICustomDrawOperation
{
    public GlobeDrawOperation(GlobeGpuFrame f, Color rimColor)
    {
        _f = f; _rimColor = rimColor;
        Bounds = _f.Bounds;
    }

    public Rect Bounds { get; }

    public bool HitTest(Point p) => false;

    public bool Equals(ICustomDrawOperation? other) => ReferenceEquals(this, other);

    public void Dispose()
    {
    }

    /// <summary>
    /// The shader builder is static and shared by every instance. Uniforms are set on it and then
    /// Build is called, so the lock keeps two renders from overwriting each other's uniforms in
    /// between. _logged makes the backend message appear once per process.
    /// </summary>
    private static readonly Lock BuilderLock = new();
    private static SKRuntimeShaderBuilder? _builder;
    private static bool _logged;

    public void Render(ImmediateDrawingContext context)
    {
        var effect = GlobeGpu.Effect;
        if (effect is null) return; // bez efektu kula nie jest rysowana
        var leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
        if (leaseFeature is null) return;
        // Pomiar czasu rysowania kuli na wątku renderowania
        long t0 = RenderStats.Start();
        // The whole draw runs under the lock, and the timing is stopped in finally so it is
        // recorded even if drawing throws.
        using (BuilderLock.EnterScope()) try { RenderCore(context, effect, leaseFeature); } finally { RenderStats.Stop("wątek renderowania: tarcza", t0); }
    }

    private void RenderCore(ImmediateDrawingContext context, SKRuntimeEffect effect, ISkiaSharpApiLeaseFeature leaseFeature)
    {
        using var lease = leaseFeature.Lease();
        GpuTrash.Drain(lease.GrContext); // czyszczenie zasobów GPU na wątku renderowania

        // Shader RuntimeEffect kuli + obwódka.
        var canvas = lease.SkCanvas;
        if (!_logged)
        {
            _logged = true;
            var gr = lease.GrContext;
            Log.Add("Glob: " + (gr is not null
                ? "karta graficzna (Skia " + gr.Backend.ToString() + ")"
                : "bez kontekstu GPU - shader w Skia na procesorze"));
        }
        // The image is requested for the lease's context, which is null on the CPU path. The same
        // frame texture can therefore serve both paths.
        var tex = _f.Texture.ImageFor(lease.GrContext);
        // Filtr liniowy; długość geograficzna zawija się (Repeat), szerokość nie (Clamp).
        using var itex = tex.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Clamp,
            new SKSamplingOptions(SKFilterMode.Linear));
        // The builder is created on the first render from the effect seen then and reused
        // afterwards; the effect comes from a Lazy, so it is the same object on every call.
        var b = _builder ??= new SKRuntimeShaderBuilder(effect);
        b.Children["tex"] = itex;
        b.Uniforms["center"] = new[] { (float)_f.Cx, (float)_f.Cy };
        b.Uniforms["radius"] = (float)_f.R;
        b.Uniforms["px"] = (float)_f.Px;
        // The view centre is converted from degrees to radians. The sine and cosine of the
        // latitude are precomputed so the shader can rotate each point without recomputing them
        // per pixel.
        double lat0 = _f.Lat0 * Math.PI / 180, lon0 = _f.Lon0 * Math.PI / 180;
        b.Uniforms["sinLat0"] = (float)Math.Sin(lat0);
        b.Uniforms["cosLat0"] = (float)Math.Cos(lat0);
        b.Uniforms["lon0"] = (float)lon0;
        // The texture is square (Size×Size), so one width value scales both uv axes into pixel
        // coordinates, which is what tex.eval expects.
        b.Uniforms["texSize"] = (float)tex.Width;
        b.Uniforms["sun"] = new[] { _f.SunX, _f.SunY, _f.SunZ };
        b.Uniforms["night"] = _f.Night ? 1f : 0f;
        b.Uniforms["nightMax"] = (float)_f.NightMax;
        // Podświetlenie krawędzi: słabsze przy Light.
        b.Uniforms["rimA1"] = (_f.Light ? 70 : 110) / 255f;
        b.Uniforms["rimA2"] = (_f.Light ? 90 : 140) / 255f;
        using var shader = b.Build();
        {
            // The rectangle reaches 2 px past the radius because the shader's antialiased coverage
            // stays above zero up to about half a pixel outside R. Pixels further out return
            // transparent.
            var disk = new SKRect((float)_f.Cx - (float)(_f.R + 2 * _f.Px),
                (float)_f.Cy - (float)(_f.R + 2 * _f.Px),
                (float)_f.Cx + (float)(_f.R + 2 * _f.Px),
                (float)_f.Cy + (float)(_f.R + 2 * _f.Px));
            using (var paint = new SKPaint { Shader = shader })
                canvas.DrawRect(disk, paint);
            // Cienka obwódka kuli w kolorze krawędzi
            using var ring = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.2f, Color = new SKColor(_rimColor.R, _rimColor.G, _rimColor.B, 140) };
            canvas.DrawCircle((float)_f.Cx, (float)_f.Cy, (float)_f.R, ring);
        }
    }

    private readonly GlobeGpuFrame _f;
    private readonly Color _rimColor;
}

/// <summary>Shader kuli w SkSL (te same wzory co ścieżka procesorowa GlobeTextureView:
/// rzut ortograficzny, tekstura Merkatora, cieniowanie, noc, krawędź atmosfery, pokrycie brzegu).
/// <see cref="Gpu"/> ustawia każde rysowanie tła: czy wątek renderowania ma kontekst GPU.</summary>
internal static class GlobeGpu
{
    /// <summary>
    /// The effect is compiled once on first access. A failed compile is logged and the null result
    /// stays cached, so it is not retried.
    /// </summary>
    private static readonly Lazy<SKRuntimeEffect?> Lazy = new(() =>
    {
        var e = SKRuntimeEffect.CreateShader(Sksl, out var errors);
        if (e is null) Log.Add("Glob: shader SkSL - " + errors);
        return e;
    });

    public static SKRuntimeEffect? Effect => Lazy.Value;

    public static volatile bool Gpu;

    /// <summary>
    /// q is the point relative to the unit disk with y pointing up. cov is 0.5 exactly on the edge
    /// and reaches 0 half a pixel outside it. Edge pixels are projected onto the circle, tilted by
    /// lat0 into g, and mapped to Mercator y as atanh(z) clamped to ±π, with longitude wrapping via
    /// fract. Night darkens by t = sun depression in degrees /12, smoothed: at 6° below the horizon
    /// t=0.5 and the blend is 0.5·nightMax. Rim is 0 up to d=0.62, rises linearly to rimA1 at 0.97,
    /// then to rimA2 at 1. The output is premultiplied by cov.
    /// </summary>
    private const string Sksl = """
        uniform shader tex;
        uniform float2 center;
        uniform float radius;
        uniform float px;
        uniform float sinLat0;
        uniform float cosLat0;
        uniform float lon0;
        uniform float texSize;
        uniform float3 sun;
        uniform float night;
        uniform float nightMax;
        uniform float rimA1;
        uniform float rimA2;

        half4 main(float2 p) {
            float2 q = (p - center) / radius;
            q.y = -q.y;
            float d = length(q);
            float cov = clamp((1.0 - d) * radius / px + 0.5, 0.0, 1.0);
            if (cov <= 0.0) return half4(0.0);
            float2 u = d > 1.0 ? q / d : q;
            float dx = sqrt(max(0.0, 1.0 - dot(u, u)));
            float3 g = float3(-sinLat0 * u.y + cosLat0 * dx, u.x, cosLat0 * u.y + sinLat0 * dx);
            float s = clamp(g.z, -0.99999, 0.99999);
            float merc = clamp(0.5 * log((1.0 + s) / (1.0 - s)), -3.14159265, 3.14159265);
            float lon = atan(g.y, g.x) + lon0;
            float2 uv = float2(fract(lon / 6.28318531 + 0.5) * texSize, (3.14159265 - merc) / 6.28318531 * texSize);
            float3 c = float3(tex.eval(uv).rgb);
            c *= 1.04 - 0.14 * min(1.0, length(q - float2(-0.28, 0.4)) / 1.6);
            if (night > 0.5) {
                float cl = cos(lon0);
                float sl = sin(lon0);
                float3 sv = float3(sun.x * cl + sun.y * sl, -sun.x * sl + sun.y * cl, sun.z);
                float t = clamp(-asin(clamp(dot(g, sv), -1.0, 1.0)) * 57.2957795 / 12.0, 0.0, 1.0);
                c = mix(c, float3(0.0, 4.0, 14.0) / 255.0, nightMax * t * t * (3.0 - 2.0 * t));
            }
            float rim = d <= 0.62 ? 0.0 : d <= 0.97 ? (d - 0.62) / 0.35 * rimA1 : rimA1 + (rimA2 - rimA1) * min(1.0, (d - 0.97) / 0.03);
            c = mix(c, float3(2.0, 6.0, 14.0) / 255.0, rim);
            return half4(half3(c * cov), half(cov));
        }
        """;
}

/// <summary>Tekstura kuli (<see cref="GlobeTexture"/>) jako obraz Skia; na GPU przesyłana raz na kontekst.</summary>
internal sealed class GlobeGpuTexture(GlobeTexture tex)
{
    /// <summary>
    /// The map pixels are copied into an SKImage once per instance. The reinterpreted bytes are
    /// read as premultiplied BGRA, with a row stride of Size*4 bytes.
    /// </summary>
    private readonly GpuImage _image = new(SKImage.FromPixelCopy(
        new SKImageInfo(tex.Size, tex.Size, SKColorType.Bgra8888, SKAlphaType.Premul),
        System.Runtime.InteropServices.MemoryMarshal.AsBytes(tex.Px.AsSpan()), tex.Size * 4));

    /// <summary>
    /// Delegates to GpuImage with the lease's context; on the CPU path that context is null.
    /// </summary>
    public SKImage ImageFor(GRContext? ctx) => _image.For(ctx);
}
