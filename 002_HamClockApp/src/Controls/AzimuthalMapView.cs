using Avalonia;
using Avalonia.Media;

namespace HamClock.App.Controls;

/// <summary>
/// Azimuthal equidistant map centred on DE: straight lines from the centre are great circles,
/// the distance from the centre is the distance from DE, and the rim is DE's antipode.
/// Zoom scales about the centre, drag moves the disc.
/// </summary>
public sealed class AzimuthalMapView : WorldMapBase
{
    const double Deg = Math.PI / 180;
    Vector _off;

    /// <summary>Radius of the disc (the antipode) in DIPs.</summary>
    double R => Math.Min(Bounds.Width, Bounds.Height) / 2 * 0.97 * Zoom;

    Point C => new Point(Bounds.Width / 2, Bounds.Height / 2) + _off;

    (double Lat, double Lon) De => Vm?.Home is { } h ? (h.Lat, h.Lon) : (0, 0);

    protected override double WorldWidth => 2 * R;

    protected override bool Project(double lat, double lon, out Point p)
    {
        var (lat0, lon0) = De;
        double f0 = lat0 * Deg, f = lat * Deg, dl = (lon - lon0) * Deg;
        double cosc = Math.Clamp(Math.Sin(f0) * Math.Sin(f) + Math.Cos(f0) * Math.Cos(f) * Math.Cos(dl), -1, 1);
        double c = Math.Acos(cosc), k = c < 1e-9 ? 1 : c / Math.Sin(c);
        double x = k * Math.Cos(f) * Math.Sin(dl);
        double y = k * (Math.Cos(f0) * Math.Sin(f) - Math.Sin(f0) * Math.Cos(f) * Math.Cos(dl));
        double s = R / Math.PI;
        p = C + new Vector(x * s, -y * s);
        return true;
    }

    protected override bool Unproject(Point p, out double lat, out double lon)
    {
        var (lat0, lon0) = De;
        var d = (p - C) / (R / Math.PI);
        double x = d.X, y = -d.Y, rho = Math.Sqrt(x * x + y * y);
        if (rho < 1e-12) { (lat, lon) = (lat0, lon0); return true; }
        var (sf0, cf0) = Math.SinCos(lat0 * Deg);
        var (sc, cc) = Math.SinCos(rho);
        lat = Math.Asin(Math.Clamp(cc * sf0 + y * sc * cf0 / rho, -1, 1)) / Deg;
        lon = lon0 + Math.Atan2(x * sc, rho * cf0 * cc - y * sf0 * sc) / Deg;
        lon -= 360 * Math.Floor((lon + 180) / 360);
        return rho <= Math.PI;
    }

    protected override void Pan(Vector d) => _off += d;

    protected override void ResetPan() => _off = default;

    protected override void RenderMap(DrawingContext ctx, WorldMapStyle s)
    {
        DrawRaster(ctx, s);
        ctx.DrawEllipse(null, new Pen(new SolidColorBrush(s.Rim, 0.55), 1.2), C, R, R);
    }
}
