using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace HamClock.App.Views.Dock;

/// <summary>
/// Belka do zmiany rozmiaru. Poziomą (horizontal) przeciąga się w pionie. Moved dostaje łączne
/// przesunięcie od początku przeciągania.
/// </summary>
internal sealed class DockSplitter : Border
{
    private readonly bool _horizontal;
    private Point? _from;

    public DockSplitter(bool horizontal)
    {
        _horizontal = horizontal;
        // A transparent background makes the whole bar hit-testable.
        Background = Brushes.Transparent;
        Cursor = new Cursor(horizontal ? StandardCursorType.SizeNorthSouth : StandardCursorType.SizeWestEast);
    }

    public Action? Started { get; set; }
    public Action<double>? Moved { get; set; }
    public Action? Completed { get; set; }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Positions are taken in window coordinates, since the bar itself moves during the drag.
        _from = e.GetPosition(null);
        e.Pointer.Capture(this);
        Started?.Invoke();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_from is not { } from) return;
        var p = e.GetPosition(null);
        Moved?.Invoke(_horizontal ? p.Y - from.Y : p.X - from.X);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (_from == null) return;
        _from = null;
        e.Pointer.Capture(null);
        Completed?.Invoke();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        // A lost capture ends the drag where it stands.
        if (_from == null) return;
        _from = null;
        Completed?.Invoke();
    }
}
