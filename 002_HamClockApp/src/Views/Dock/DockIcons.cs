/*
 * Builds the dock's small vector icons and a flat icon button. Left, Bottom and Right share one
 * outline drawn through Icon, each with a different filled region inside it, while Menu draws
 * three dots. Button wraps any icon in a 26x22 transparent button that runs the given action on
 * each click.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Shapes = Avalonia.Controls.Shapes;

namespace HamClock.App.Views.Dock;

/// <summary>
/// Ikony menu panelu: ramka 16x13 z wypełnioną strefą.
/// </summary>
internal static class DockIcons
{
    /// <summary>
    /// The outline runs from 0.5 to 15.5 across and 0.5 to 12.5 down, so its stroke of about one
    /// unit stays inside the 16x13 box.
    /// </summary>
    private const string Frame = "M0.5,0.5 H15.5 V12.5 H0.5 Z";

    /// <summary>Trzy kropki: ikona menu.</summary>
    public static Control Menu() => new Shapes.Path
    {
        Data = Geometry.Parse("M1,5 a1.6,1.6 0 1,0 3.2,0 a1.6,1.6 0 1,0 -3.2,0 Z M6.4,5 a1.6,1.6 0 1,0 3.2,0 a1.6,1.6 0 1,0 -3.2,0 Z M11.8,5 a1.6,1.6 0 1,0 3.2,0 a1.6,1.6 0 1,0 -3.2,0 Z"),
        Fill = DockStyle.Icon,
        Width = 16,
        Height = 10,
        IsHitTestVisible = false
    };

    /// <summary>Wypełniona lewa kolumna.</summary>
    public static Control Left() => Icon(Frame, "M1,1 H6 V12 H1 Z");

    /// <summary>Wypełniony pasek na dole.</summary>
    public static Control Bottom() => Icon(Frame, "M1,8 H15 V12 H1 Z");

    /// <summary>Wypełniona prawa kolumna.</summary>
    public static Control Right() => Icon(Frame, "M10,1 H15 V12 H10 Z");

    /// <summary>
    /// The outline is stroked and the region filled, layered in one Panel. Hit testing is off so
    /// clicks reach the surrounding button.
    /// </summary>
    private static Control Icon(string frame, string fill) => new Panel
    {
        Width = 16,
        Height = 13,
        IsHitTestVisible = false,
        Children =
        {
            new Shapes.Path { Data = Geometry.Parse(frame), Stroke = DockStyle.Icon, StrokeThickness = 1.1 },
            new Shapes.Path { Data = Geometry.Parse(fill), Fill = DockStyle.Icon }
        }
    };

    /// <summary>Przycisk z ikoną i opcjonalną podpowiedzią.</summary>
    public static Button Button(Control icon, string tip, Action click)
    {
        var b = new Button
        {
            Content = icon,
            Width = 26,
            Height = 22,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4)
        };
        // An empty tip leaves the button without a tooltip.
        if (tip.Length > 0) ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }
}
