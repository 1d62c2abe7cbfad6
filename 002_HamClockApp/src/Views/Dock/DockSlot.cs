namespace HamClock.App.Views.Dock;

/// <summary>
/// Grupa zakładek w jednej strefie; Weight dzieli długość strefy między grupy.
/// </summary>
public sealed class DockSlot
{
    public DockZone Zone { get; set; }
    public double Weight { get; set; } = 1;
    public List<DockItem> Items { get; } = new();
    public DockItem? Selected { get; set; }
    /// <summary>The host is made once per slot by DockManager.Rebuild and reused.</summary>
    internal DockHost? Host { get; set; }
}
