using Avalonia;
using Avalonia.Media;
using HamClock.Core.Geo;

namespace HamClock.App.Controls;

/// <summary>
/// Flat world map (MapProjection, equirectangular): the whole world fits the control at zoom 1,
/// longitude repeats sideways, drag pans and latitude stays within the poles.
/// </summary>
public sealed class FlatMapView : WorldMapBase
{
    const MapProjectionKind Kind = MapProjectionKind.Equirectangular;
    double _lon0, _y0;

    /// <summary>Pixels per degree of longitude.</summary>
    double K => Math.Min(Bounds.Width / 360, Bounds.Height / (2 * MapProjection.MaxY(Kind))) * Zoom;

    protected override double WorldWidth => 360 * K;

    protected override bool Project(double lat, double lon, out Point p)
    {
        double k = K, dl = lon - _lon0;
        dl -= 360 * Math.Floor((dl + 180) / 360);
        p = new Point(Bounds.Width / 2 + dl * k, Bounds.Height / 2 - (MapProjection.Y(Kind, lat) - _y0) * k);
        return true;
    }

    protected override bool Unproject(Point p, out double lat, out double lon)
    {
        double k = K, y = _y0 + (Bounds.Height / 2 - p.Y) / k;
        lon = _lon0 + (p.X - Bounds.Width / 2) / k;
        lon -= 360 * Math.Floor((lon + 180) / 360);
        lat = MapProjection.Lat(Kind, y);
        return Math.Abs(y) <= MapProjection.MaxY(Kind);
    }

    protected override void Pan(Vector d)
    {
        double k = K;
        _lon0 -= d.X / k;
        _lon0 -= 360 * Math.Floor((_lon0 + 180) / 360);
        // The map's top and bottom edges stay at or beyond the control's.
        double lim = Math.Max(0, MapProjection.MaxY(Kind) - Bounds.Height / 2 / k);
        _y0 = Math.Clamp(_y0 + d.Y / k, -lim, lim);
    }

    protected override void ResetPan() => _lon0 = _y0 = 0;

    protected override void RenderMap(DrawingContext ctx, WorldMapStyle s)
    {
        Pan(default);
        DrawRaster(ctx, s);
    }
}
