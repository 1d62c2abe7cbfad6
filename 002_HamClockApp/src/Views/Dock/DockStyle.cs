/*
 * Holds the dock's shared brushes as static immutable instances, each parsed once from a hex
 * string, so panels, tabs and drop zones reuse the same objects.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace HamClock.App.Views.Dock;

/// <summary>Kolory doku: akcenty paneli, karty, strefy upuszczania.</summary>
internal static class DockStyle
{
    public static readonly IBrush Amber = Brush("#FFC14D");
    public static readonly IBrush Green = Brush("#38E07B");
    public static readonly IBrush Cyan = Brush("#2EC4FF");
    public static readonly IBrush Grip = Brush("#4A5868");
    public static readonly IBrush Icon = Brush("#9FB0C2");
    public static readonly IBrush TabText = Brush("#7D8A99");
    public static readonly IBrush TabHover = Brush("#C2CDD8");
    public static readonly IBrush TabSelected = Brush("#E8EEF4");
    /// <summary>
    /// In the eight-digit form alpha comes first, so TabDrop is Amber's colour made partly
    /// transparent.
    /// </summary>
    public static readonly IBrush TabDrop = Brush("#40FFC14D");
    public static readonly IBrush GhostBack = Brush("#E6182430");
    /// <summary>
    /// Drop, DropHot and DropBorder share Cyan's colour, with alpha rising in that order.
    /// </summary>
    public static readonly IBrush Drop = Brush("#282EC4FF");
    public static readonly IBrush DropHot = Brush("#702EC4FF");
    public static readonly IBrush DropBorder = Brush("#902EC4FF");
    public static readonly IBrush DropText = Brush("#CFE9F7");
    public static readonly IBrush FloatHeader = Brush("#121A22");

    /// <summary>
    /// Color.Parse throws on a malformed string, which would fail this class's static
    /// initialisation.
    /// </summary>
    private static IBrush Brush(string color) => new ImmutableSolidColorBrush(Color.Parse(color));
}
