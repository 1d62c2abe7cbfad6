using Avalonia.Media;

namespace HamClock.App.Controls;

/// <summary>Shared colours and typefaces of the hand-drawn controls (dark theme).</summary>
public static class Palette
{
    public static readonly Color Text = Color.Parse("#E2E9F0");
    public static readonly Color TextDim = Color.Parse("#8A9AAB");
    public static readonly Color Accent = Color.Parse("#FF9F2E");
    public static readonly Color AccentCyan = Color.Parse("#2EC4FF");

    /// <summary>The application's default font (Inter, set by WithInterFont).</summary>
    public static readonly Typeface Ui = new(FontFamily.Default);
    public static readonly Typeface UiBold = new(FontFamily.Default, FontStyle.Normal, FontWeight.Bold);
    public static readonly Typeface Mono = new("Cascadia Code,Consolas,Menlo,monospace");
}
