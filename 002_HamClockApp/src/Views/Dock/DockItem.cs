using Avalonia.Controls;
using Avalonia.Media;

namespace HamClock.App.Views.Dock;

/// <summary>
/// Panel doku: treść, tytuł i miejsce w układzie (grupa, strefa domowa, okno odłączone).
/// </summary>
public sealed class DockItem
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Short { get; init; } = "";
    public Control Content { get; init; } = null!;
    public Control? Extra { get; init; }
    public IBrush Accent { get; init; } = DockStyle.Cyan;
    /// <summary>Natural-height content, wrapped in a ScrollViewer by DockManager.Add.</summary>
    public bool Natural { get; init; }
    public string? Tip { get; init; }

    /// <summary>The docked group, null while hidden or floating.</summary>
    public DockSlot? Slot { get; internal set; }
    /// <summary>The zone the panel returns to when shown again; panels outside a preset go right.</summary>
    public DockZone Home { get; internal set; } = DockZone.Right;
    public Window? FloatWindow { get; internal set; }
    /// <summary>Last geometry of the panel's own window, saved in LAYOUT/FLOAT.</summary>
    public FloatPlace? Place { get; internal set; }

    public bool IsShown => Slot != null || FloatWindow != null;
}
