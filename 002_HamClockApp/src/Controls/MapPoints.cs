using Avalonia.Media;

namespace HamClock.App.Controls;

/// <summary>One geographic map dot.</summary>
public sealed record MapPoint(double Lat, double Lon, Color Color, MapPointKind Kind)
{
    /// <summary>Short text drawn with the dot; empty = none.</summary>
    public string Label { get; init; } = "";

    /// <summary>Title text for the dot, e.g. a callsign. Empty = none.</summary>
    public string Title { get; init; } = "";

    /// <summary>Chip text for the dot. Empty = none.</summary>
    public string Chip { get; init; } = "";

    /// <summary>Chip line 2. Empty = none.</summary>
    public string Line2 { get; init; } = "";

    /// <summary>Chip line 3 — see <see cref="Line2"/>. Empty = none.</summary>
    public string Line3 { get; init; } = "";

    /// <summary>Fade, 0..1. Default fully opaque.</summary>
    public double Alpha { get; init; } = 1.0;

    /// <summary>Optional ring colour around the dot. Null = none.</summary>
    public Color? Ring { get; init; }

    /// <summary>Marks the dot as a node of a path; default false.</summary>
    public bool Path { get; init; }

    /// <summary>Forces the dot's label visible; default false.</summary>
    public bool AlwaysLabel { get; init; }

    /// <summary>Per-point dot size. Default 1.</summary>
    public double Size { get; init; } = 1;

    /// <summary>Opaque payload carried with the dot. Null for points that only exist as map dots.</summary>
    public object? Payload { get; init; }

    /// <summary>Order stamp for the dot. Default 0.</summary>
    public long Order { get; init; }
}

