/*
 * Lays out a map control, three dock zone panels, a placeholder, five drag splitters and an
 * overlay inside a single panel. Compute turns the current size, the orientation, the stored sizes
 * and which zones have hosts into rectangles. MeasureOverride and ArrangeOverride each recompute
 * them and then size or place every child. Splitter drags change the stored widths, bottom height
 * or map share through their Started and Moved callbacks, which share one _start field. The size
 * setters and drags invalidate measure so the next layout pass picks up the new values, and each
 * finished drag raises Resized.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using HamClock.Core.Infrastructure;

namespace HamClock.App.Views.Dock;

// A Control that lays out a MAP plus up to three zones (left, right,
// bottom).
//
// • The five splitters are always children; one whose rectangle is
//   empty is arranged to nothing.
internal sealed class DockBody : Panel
{
    public DockZonePanel Left   { get; }
    public DockZonePanel Right  { get; }
    public DockZonePanel Bottom { get; }
    public Control Placeholder { get; }
    public Panel Overlay { get; }
    public Action? Resized { get; set; }

    /// <summary>
    /// Thickness of every splitter; each zone that sits beside another one gives up this much space
    /// for the bar between them.
    /// </summary>
    public const double Split = 6;

    const double MinMap    = 220;
    const double MinCenter = 380;
    const double MinColumn = 170;
    const double MinBottom = 110;

    public double LeftWidth
    {
        get => _leftWidth;
        // Goes through SetSize, so the stored value is rounded and kept within 100..4000, and
        // setting an equal value does not trigger a new layout.
        set => SetSize(ref _leftWidth, value);
    }

    public double RightWidth
    {
        get => _rightWidth;
        set => SetSize(ref _rightWidth, value);
    }

    public double BottomHeight
    {
        get => _bottomHeight;
        set => SetSize(ref _bottomHeight, value);
    }

    public double MapShare
    {
        get => _mapShare;
        set
        {
            // Only stacked mode reads this: it is the fraction of the body height given to the
            // map, clamped to 0.15..0.9.
            _mapShare = Math.Clamp(value, 0.15, 0.9);
            InvalidateMeasure();
        }
    }

    public DockOrientation Orientation
    {
        get => _orientation;
        set
        {
            if (_orientation == value) return;
            _orientation = value;
            InvalidateMeasure();
        }
    }

    public Control? Map
    {
        get => _map;
        set
        {
            // Assigning the same control again is a no-op, so it is not removed and inserted
            // again.
            if (ReferenceEquals(_map, value)) return;
            if (_map != null) Children.Remove(_map);
            _map = value;
            if (_map != null)
            {
                // The map goes through DockManager.DetachControl before insertion, and it sits at
                // index 0 so it is drawn beneath the zones, splitters and overlay that follow it
                // in Children.
                DockManager.DetachControl(_map);
                Children.Insert(0, _map);
            }
            InvalidateMeasure();
        }
    }

    public DockBody(DockZonePanel left, DockZonePanel right, DockZonePanel bottom,
                    Control placeholder, Panel overlay)
    {
        Left = left;
        Right = right;
        Bottom = bottom;
        Placeholder = placeholder;
        Overlay = overlay;
        // Children whose minimum sizes add up to more than the body are cut off at its edges
        // instead of drawing outside it.
        ClipToBounds = true;
        Children.Add(left);
        Children.Add(right);
        Children.Add(bottom);
        Children.Add(placeholder);

        // Always present; their rectangles decide whether they matter.
        foreach (var s in new[] { _sLeft, _sRight, _sBottom, _sMap, _sCols })
        {
            Children.Add(s);
            s.Completed = () => Resized?.Invoke();
        }
        // Added last so it is drawn on top of every zone and splitter.
        Children.Add(overlay);
        var wTip = Lang.getText("Dock", "WidthTip", "Drag to change the width");
        var hTip = Lang.getText("Dock", "HeightTip", "Drag to change the height");
        ToolTip.SetTip(_sLeft, wTip);
        ToolTip.SetTip(_sRight, wTip);
        ToolTip.SetTip(_sCols, wTip);
        ToolTip.SetTip(_sBottom, hTip);
        ToolTip.SetTip(_sMap, hTip);
        // Each Started stores the extent at the start of the drag in the shared _start, and Moved
        // adds the total offset d to that base, so the size follows the pointer instead of adding
        // up small steps.
        _sLeft.Started = () => _start = LeftRect.Width;
        _sLeft.Moved = d => SetSize(ref _leftWidth, _start + d);
        _sRight.Started = () => _start = RightRect.Width;
        // The right column grows leftwards, so a positive d, dragging right, makes it narrower.
        _sRight.Moved = d => SetSize(ref _rightWidth, _start - d);
        _sCols.Started = () => _start = LeftRect.Width;
        _sCols.Moved = d => SetSize(ref _leftWidth, _start + d);
        _sBottom.Started = () => _start = BottomRect.Height;
        _sBottom.Moved = d =>
            SetSize(ref _bottomHeight, _orientation == DockOrientation.Portrait ? _start + d : _start - d);
        _sMap.Started = () => _start = MapRect.Height;
        _sMap.Moved = d =>
        {
            // Guards the division below; with H=800, _start=360 and d=40 the share becomes
            // 400/800=0.5.
            if (Bounds.Height <= 0) return;
            _mapShare = Math.Clamp((_start + d) / Bounds.Height, 0.15, 0.9);
            InvalidateMeasure();
        };
    }
    public Rect LeftRect { get; private set; }
    public Rect RightRect { get; private set; }
    public Rect BottomRect { get; private set; }
    public Rect MapRect { get; private set; }
    public Rect CenterRect { get; private set; }
    /// <summary>
    /// Example: 99.6 rounds to 100 and is kept, 4321 is clamped to 4000, and a value equal to the
    /// field changes nothing.
    /// </summary>
    void SetSize(ref double field, double value)
    {
        value = Math.Clamp(Math.Round(value), 100, 4000);
        if (field == value) return;
        field = value;
        InvalidateMeasure();
    }

    private void Compute(Size size)
    {
        double W = size.Width, H = size.Height;

        // A zone with no hosts counts as absent, so it gets no rectangle and no splitter.
        bool hasL = Left.HasHosts, hasR = Right.HasHosts, hasB = Bottom.HasHosts, hasMap = _map != null;

        // Every rectangle is reset on each pass, so a zone or splitter that is absent in this
        // layout ends up empty and is arranged to nothing.
        LeftRect = RightRect = BottomRect = MapRect = CenterRect = _placeholderRect = default;
        _sLeftRect = _sRightRect = _sBottomRect = _sMapRect = _sColsRect = default;
        if (W <= 0 || H <= 0) return;

        // ==================================================================
        // LANDSCAPE MODE: left and right zones are full-height columns, the
        // MAP fills the center with the bottom zone below it. Column widths
        // shrink proportionally when the window is too narrow.
        if (_orientation == DockOrientation.Landscape)
        {
            double leftW = hasL ? _leftWidth : 0, rightW = hasR ? _rightWidth : 0;
            // Space left for the two columns after keeping MinCenter for the map, or 260 when only
            // the bottom zone fills the center, and one Split per column.
            double avail = W - (hasMap ? MinCenter : hasB ? 260 : 0)
                             - (hasL ? Split : 0) - (hasR ? Split : 0);
            if (leftW + rightW > avail && leftW + rightW > 0)
            {
                // Example: W=900 with a map and both columns gives avail=900-380-12=508 and
                // f=508/720, so 310 becomes 218 and 410 becomes 289. The MinColumn floor can push
                // the sum past avail; centerWidth is then held at 0.
                double f = Math.Max(0, avail) / (leftW + rightW);
                if (hasL) leftW = Math.Max(MinColumn, Math.Floor(leftW * f));
                if (hasR) rightW = Math.Max(MinColumn, Math.Floor(rightW * f));
            }

            double lw = hasL ? leftW + Split : 0;
            var centerWidth = Math.Max(0, W - lw - (hasR ? rightW + Split : 0));
            if (hasL)
            {
                LeftRect = new Rect(0, 0, leftW, H);
                _sLeftRect = new Rect(leftW, 0, Split, H);
            }
            if (hasR)
            {
                RightRect = new Rect(W - rightW, 0, rightW, H);
                // The right splitter sits immediately to the left of the right column.
                _sRightRect = new Rect(W - rightW - Split, 0, Split, H);
            }

            CenterRect = new Rect(lw, 0, centerWidth, H);
            if (hasMap)
            {
                double bh = hasB
                    ? Math.Clamp(_bottomHeight, MinBottom, Math.Max(MinBottom, H - MinMap - Split))
                    : 0;
                MapRect = new Rect(lw, 0, centerWidth, Math.Max(0, H - (hasB ? bh + Split : 0)));
                if (hasB)
                {
                    BottomRect = new Rect(lw, H - bh, centerWidth, bh);
                    _sBottomRect = new Rect(lw, MapRect.Bottom, centerWidth, Split);
                }
            }
            else if (hasB)
            {
                // With no MAP present, the bottom zone takes the whole center.
                BottomRect = CenterRect;
            }
            else
            {
                // The placeholder gets the center only when neither the map nor the bottom zone
                // uses it.
                _placeholderRect = CenterRect;
            }
            return;
        }

        // --- STACKED mode: MAP on top, then the bottom zone, then the
        // left and right zones side by side in the remaining height ---
        bool columns = hasL || hasR;
        double stackTop = 0;
        if (hasMap)
        {
            double mh = (hasB || columns)
                ? Math.Clamp(Math.Round(_mapShare * H), MinMap, Math.Max(MinMap, H - 160))
                : H;
            MapRect = new Rect(0, 0, W, mh);
            stackTop = mh;
            if (hasB || columns)
            {
                _sMapRect = new Rect(0, stackTop, W, Split);
                stackTop += Split;
            }
        }
        if (hasB)
        {
            double bh = columns
                ? Math.Clamp(_bottomHeight, MinBottom, Math.Max(MinBottom, H - stackTop - 160 - Split))
                : H - stackTop;
            BottomRect = new Rect(0, stackTop, W, bh);
            stackTop += bh;
            if (columns)
            {
                _sBottomRect = new Rect(0, stackTop, W, Split);
                stackTop += Split;
            }
        }
        CenterRect = new Rect(0, stackTop, W, Math.Max(0, H - stackTop));

        if (columns)
        {
            var rowH = Math.Max(0, H - stackTop);
            if (hasL && hasR)
            {
                // The left width is clamped so the right column keeps at least MinColumn, and the
                // right column takes whatever width remains.
                var lw = Math.Clamp(_leftWidth, MinColumn, Math.Max(MinColumn, W - MinColumn - Split));
                LeftRect = new Rect(0, stackTop, lw, rowH);
                _sColsRect = new Rect(lw, stackTop, Split, rowH);
                RightRect = new Rect(lw + Split, stackTop, Math.Max(0, W - lw - Split), rowH);
            }
            else if (hasL)
                LeftRect = new Rect(0, stackTop, W, rowH);
            else
                RightRect = new Rect(0, stackTop, W, rowH);
        }
        else if (!hasMap && !hasB)
        {
            // Nothing docked at all: the whole body is the placeholder.
            _placeholderRect = new Rect(0, 0, W, H);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded available size (e.g. inside a scrolling ancestor) is
        // replaced by a fixed size.
        var size = new Size(
            double.IsFinite(availableSize.Width) ? availableSize.Width : 1200,
            double.IsFinite(availableSize.Height) ? availableSize.Height : 800);
        Compute(size);
        // The placeholder is only visible when it has a slot.
        var placeholderVisible = _placeholderRect.Width > 0;
        if (Placeholder.IsVisible != placeholderVisible) Placeholder.IsVisible = placeholderVisible;

        _map?.Measure(MapRect.Size);
        Left.Measure(LeftRect.Size);
        Right.Measure(RightRect.Size);
        Bottom.Measure(BottomRect.Size);
        Placeholder.Measure(_placeholderRect.Size);
        _sLeft.Measure(_sLeftRect.Size);
        _sRight.Measure(_sRightRect.Size);
        _sBottom.Measure(_sBottomRect.Size);
        _sMap.Measure(_sMapRect.Size);
        _sCols.Measure(_sColsRect.Size);
        // The overlay always covers the whole body, independent of the zone layout.
        Overlay.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Runs Compute again because the final size can differ from the size that was measured.
        Compute(finalSize);
        Place(_map, MapRect);
        Place(Left, LeftRect);
        Place(Right, RightRect);
        Place(Bottom, BottomRect);
        Place(Placeholder, _placeholderRect);
        Place(_sLeft, _sLeftRect);
        Place(_sRight, _sRightRect);
        Place(_sBottom, _sBottomRect);
        Place(_sMap, _sMapRect);
        Place(_sCols, _sColsRect);
        Overlay.Arrange(new Rect(finalSize));
        return finalSize;
    }

    private static void Place(Control c, Rect r)
        => c?.Arrange(r.Width > 0 && r.Height > 0 ? r : default);

    /// <summary>
    /// The flag is true for the two splitters that resize heights and false for the three that
    /// resize widths.
    /// </summary>
    private readonly DockSplitter _sLeft = new(false), _sRight = new(false), _sBottom = new(true), _sMap = new(true), _sCols = new(false);

    private double _leftWidth = 310;
    private double _rightWidth = 410;
    private double _bottomHeight = 300;
    private Rect _placeholderRect;
    private DockOrientation _orientation;
    private double _mapShare = 0.45;
    private Rect _sLeftRect, _sRightRect, _sBottomRect, _sMapRect, _sColsRect;
    private Control _map;
    /// <summary>
    /// Extent of the dragged zone or map at the moment the current drag began.
    /// </summary>
    private double _start;
}
