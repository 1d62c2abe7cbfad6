using Avalonia;
using Avalonia.Controls;

namespace HamClock.App.Views.Dock;

/// <summary>
/// Strefa doku: grupy jedna pod drugą (na dole obok siebie), długość dzielona wg Weight, między
/// grupami belki do zmiany podziału.
/// </summary>
internal sealed class DockZonePanel : Panel
{
    private const double MinGroup = 60;
    private readonly List<DockHost> _hosts = new();
    private readonly List<DockSplitter> _splits = new();

    public DockZonePanel(DockZone zone) => Zone = zone;

    public DockZone Zone { get; }
    /// <summary>Called when a drag of a bar between groups ends.</summary>
    public Action? Resized { get; set; }
    public bool HasHosts => _hosts.Count > 0;
    private bool Across => Zone == DockZone.Bottom;

    public void Clear()
    {
        Children.Clear();
        _hosts.Clear();
        _splits.Clear();
    }

    public void SetHosts(List<DockHost> hosts)
    {
        Clear();
        for (int i = 0; i < hosts.Count; i++)
        {
            if (i > 0)
            {
                // The bar between groups k and k+1 moves length from one to the other; both sizes
                // are taken at the start of the drag.
                int k = i - 1;
                double a = 0, b = 0;
                var s = new DockSplitter(!Across)
                {
                    Started = () => { a = LengthOf(_hosts[k]); b = LengthOf(_hosts[k + 1]); },
                    Completed = () => Resized?.Invoke(),
                };
                s.Moved = d => Shift(k, a, b, d);
                _splits.Add(s);
                Children.Add(s);
            }
            _hosts.Add(hosts[i]);
            Children.Add(hosts[i]);
        }
        InvalidateMeasure();
    }

    private double LengthOf(Control c) => Across ? c.Bounds.Width : c.Bounds.Height;

    private void Shift(int k, double a, double b, double d)
    {
        if (k + 1 >= _hosts.Count || a + b <= 2 * MinGroup) return;
        d = Math.Clamp(d, MinGroup - a, b - MinGroup);
        DockSlot s1 = _hosts[k].Slot, s2 = _hosts[k + 1].Slot;
        // The pair keeps its total weight; only the split between the two changes.
        var w = s1.Weight + s2.Weight;
        s1.Weight = w * (a + d) / (a + b);
        s2.Weight = w - s1.Weight;
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = new Size(double.IsFinite(availableSize.Width) ? availableSize.Width : 0,
                            double.IsFinite(availableSize.Height) ? availableSize.Height : 0);
        Lay(size, false);
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Lay(finalSize, true);
        return finalSize;
    }

    private void Lay(Size size, bool arrange)
    {
        double len = Across ? size.Width : size.Height, cross = Across ? size.Height : size.Width;
        double free = Math.Max(0, len - DockBody.Split * _splits.Count);
        double sum = _hosts.Sum(h => h.Slot.Weight);
        double pos = 0;
        for (int i = 0; i < _hosts.Count; i++)
        {
            if (i > 0)
            {
                Put(_splits[i - 1], pos, DockBody.Split, cross, arrange);
                pos += DockBody.Split;
            }
            // The last group takes what is left, so rounding never leaves a gap at the end.
            var l = i == _hosts.Count - 1 ? Math.Max(0, len - pos) : Math.Round(free * _hosts[i].Slot.Weight / sum);
            Put(_hosts[i], pos, l, cross, arrange);
            pos += l;
        }
    }

    private void Put(Control c, double pos, double len, double cross, bool arrange)
    {
        var r = Across ? new Rect(pos, 0, len, cross) : new Rect(0, pos, cross, len);
        if (arrange) c.Arrange(r); else c.Measure(r.Size);
    }
}
