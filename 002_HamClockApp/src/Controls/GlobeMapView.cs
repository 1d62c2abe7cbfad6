using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using HamClock.App.ViewModels;
using HamClock.Core.Geo;
using HamClock.Core.Propagation;
using SkiaSharp;

namespace HamClock.App.Controls;

/// <summary>
/// Globe (orthographic) view, centred on DE until dragged or <see cref="CenterOn"/> moves it.
/// Space and stars through SpaceDrawOperation; the sphere through GlobeDrawOperation's shader
/// where the render thread has a GPU context, else composed on the CPU by GlobeTextureView.
/// The texture (GlobeTexture, with grid and country names) is built in the background.
/// </summary>
public sealed class GlobeMapView : WorldMapBase
{
    const double Deg = Math.PI / 180;
    readonly GlobeTextureView _view = new();
    double _lat0, _lon0;
    bool _moved;
    GlobeTexture? _tex;
    GlobeGpuTexture? _gpuTex;
    GlobeTextureKey _want;
    CancellationTokenSource? _build;
    WriteableBitmap? _frame;
    (WorldMapStyle, uint[])? _lut;
    (Size, SKPoint[][])? _stars;
    IDisposable? _spin;

    double R => Math.Min(Bounds.Width, Bounds.Height) / 2 * 0.9 * Zoom;

    Point C => new(Bounds.Width / 2, Bounds.Height / 2);

    protected override bool OverlayGrid => false;

    protected override double WorldWidth => 2 * Math.PI * R;

    /// <summary>Turns the globe to (<paramref name="lat"/>, <paramref name="lon"/>); a positive <paramref name="zoom"/> sets the zoom too.</summary>
    public void CenterOn(double lat, double lon, double zoom)
    {
        (_lat0, _lon0, _moved) = (Math.Clamp(lat, -90, 90), lon - 360 * Math.Floor((lon + 180) / 360), true);
        if (zoom > 0) SetZoom(zoom);
        ViewChanged();
    }

    protected override bool Project(double lat, double lon, out Point p)
    {
        double f0 = _lat0 * Deg, f = lat * Deg, dl = (lon - _lon0) * Deg;
        double cosc = Math.Sin(f0) * Math.Sin(f) + Math.Cos(f0) * Math.Cos(f) * Math.Cos(dl);
        double x = Math.Cos(f) * Math.Sin(dl), y = Math.Cos(f0) * Math.Sin(f) - Math.Sin(f0) * Math.Cos(f) * Math.Cos(dl);
        p = C + new Vector(x * R, -y * R);
        return cosc >= 0;
    }

    protected override bool Unproject(Point p, out double lat, out double lon)
    {
        var d = (p - C) / R;
        double x = d.X, y = -d.Y, rho = Math.Sqrt(x * x + y * y), f0 = _lat0 * Deg;
        (lat, lon) = (_lat0, _lon0);
        if (rho > 1) return false;
        if (rho < 1e-12) return true;
        double c = Math.Asin(rho), sc = Math.Sin(c), cc = Math.Cos(c);
        lat = Math.Asin(Math.Clamp(cc * Math.Sin(f0) + y * sc * Math.Cos(f0) / rho, -1, 1)) / Deg;
        lon = _lon0 + Math.Atan2(x * sc, rho * Math.Cos(f0) * cc - y * Math.Sin(f0) * sc) / Deg;
        lon -= 360 * Math.Floor((lon + 180) / 360);
        return true;
    }

    protected override void Pan(Vector d)
    {
        _lon0 -= d.X / R / Deg;
        _lon0 -= 360 * Math.Floor((_lon0 + 180) / 360);
        _lat0 = Math.Clamp(_lat0 + d.Y / R / Deg, -85, 85);
        _moved = true;
    }

    protected override void ResetPan()
    {
        _moved = false;
        OnVmChanged(nameof(MainViewModel.Home));
    }

    protected override void OnVmChanged(string? name)
    {
        if (name is null or nameof(MainViewModel.Home) && !_moved) (_lat0, _lon0) = Vm?.Home is { } h ? (h.Lat, h.Lon) : (0, 0);
        if (name is null or nameof(MainViewModel.GlobeRotate))
        {
            _spin?.Dispose();
            _spin = Vm?.GlobeRotate == true ? DispatcherTimer.Run(Spin, TimeSpan.FromMilliseconds(50)) : null;
        }
    }

    /// <summary>Slow turn eastward while GlobeRotate is on and the view is shown.</summary>
    bool Spin()
    {
        if (!IsEffectivelyVisible) return true;
        _lon0 += 0.25;
        _lon0 -= 360 * Math.Floor((_lon0 + 180) / 360);
        InvalidateVisual();
        return true;
    }

    protected override unsafe void RenderMap(DrawingContext ctx, WorldMapStyle s)
    {
        double sc = Scaling, r = R;
        var c = C;
        ctx.Custom(new SpaceDrawOperation(new Rect(Bounds.Size), c.X, c.Y, r, s.SpaceTop, s.Space, s.Rim, Stars(s)));
        if (Vm is not { } vm) return;
        int t = GlobeTexture.SizeFor(2 * r, 2 * r, sc);
        EnsureTexture(new GlobeTextureKey(t > 2048 ? 4096 : t > 1024 ? 2048 : 1024, sc, vm.MapStyle, vm.ShowGrid, vm.ShowCountries));
        if (_tex is not { } tex)
        {
            ctx.DrawEllipse(new SolidColorBrush(WorldTexture.Mix(s.OceanTop, s.OceanBottom)), null, c, r, r);
            return;
        }
        var (sunLat, sunLon) = SunCalc.SubsolarPoint(vm.MapTime);
        float sx = (float)(Math.Cos(sunLat * Deg) * Math.Cos(sunLon * Deg)), sy = (float)(Math.Cos(sunLat * Deg) * Math.Sin(sunLon * Deg)), sz = (float)Math.Sin(sunLat * Deg);
        if (GlobeGpu.Gpu && GlobeGpu.Effect is not null)
        {
            _gpuTex ??= new GlobeGpuTexture(tex);
            ctx.Custom(new GlobeDrawOperation(new GlobeGpuFrame(new Rect(Bounds.Size), c.X, c.Y, r, 1 / sc, _lat0, _lon0,
                sx, sy, sz, vm.ShowNight, s.NightMax, s.IsLight, _gpuTex), s.Rim));
            return;
        }
        int w = (int)Math.Ceiling(Bounds.Width * sc), h = (int)Math.Ceiling(Bounds.Height * sc);
        if (_frame is null || _frame.PixelSize != new PixelSize(w, h))
        {
            _frame?.Dispose();
            _frame = new WriteableBitmap(new PixelSize(w, h), new Vector(96 * sc, 96 * sc), PixelFormat.Bgra8888, AlphaFormat.Premul);
        }
        if (_lut is not { } lut || lut.Item1 != s) _lut = lut = (s, NightLut(s));
        using (var fb = _frame.Lock())
        {
            new Span<byte>((void*)fb.Address, fb.RowBytes * h).Clear();
            _view.Prepare(w, h, r * sc, c.X * sc, c.Y * sc, _lat0, tex.Size, s.IsLight);
            _view.Compose(fb.Address, fb.RowBytes, w, tex, _lon0, sx, sy, sz, vm.ShowNight ? lut.Item2 : null!);
        }
        ctx.DrawImage(_frame, new Rect(Bounds.Size));
        ctx.DrawEllipse(null, new Pen(new SolidColorBrush(s.Rim, 140 / 255.0), 1.2), c, r, r);
    }

    /// <summary>Starts a background build when the wanted texture changed; the old one is drawn meanwhile.</summary>
    void EnsureTexture(GlobeTextureKey key)
    {
        if (_want == key || MapData.Default is not { } map) return;
        _want = key;
        _build?.Cancel();
        var cts = _build = new CancellationTokenSource();
        Task.Run(() => GlobeTexture.Build(key, map, MapLabels.All, GlobeTexture.Typeface(), cts.Token), cts.Token)
            .ContinueWith(b =>
            {
                if (b.IsCompletedSuccessfully)
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (cts.IsCancellationRequested) return;
                        (_tex, _gpuTex) = (b.Result, null);
                        InvalidateVisual();
                    });
            }, TaskScheduler.Default);
    }

    /// <summary>Eight groups of random stars, dim to bright, for the current size; none for the styles without stars.</summary>
    SKPoint[][] Stars(WorldMapStyle s)
    {
        if (!s.Stars) return [];
        if (_stars is { } st && st.Item1 == Bounds.Size) return st.Item2;
        var rnd = new Random(7);
        int n = (int)(Bounds.Width * Bounds.Height / 1500 / 8);
        var groups = Enumerable.Range(0, 8).Select(_ => Enumerable.Range(0, n)
            .Select(_ => new SKPoint((float)(rnd.NextDouble() * Bounds.Width), (float)(rnd.NextDouble() * Bounds.Height))).ToArray()).ToArray();
        _stars = (Bounds.Size, groups);
        return groups;
    }
}
