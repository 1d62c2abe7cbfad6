/*
 * Renders one dock slot as a bordered panel: a header row above a body that shows the selected
 * item's content. The header holds a drag grip, either a single title or a row of tabs, an
 * optional extra control and a menu button. Refresh rebuilds the header and swaps the body and
 * extra controls to match the slot's current items, while the flyout menu recomputes its entries
 * each time it opens. Pointer presses on the header select the item under the pointer and capture
 * the mouse. Movement past a small threshold hands the drag to the manager through BeginDrag and
 * UpdateDrag, then EndDrag or CancelDrag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using HamClock.Core.Infrastructure;
using Shapes = Avalonia.Controls.Shapes;

namespace HamClock.App.Views.Dock;

/// <summary>
/// Panel doku: belka z tytułem albo zakładkami i obszar treści.
/// </summary>
internal sealed class DockHost : Border
{
    /// <summary>
    /// The slot whose items, selection and zone this panel shows; the manager performs every move,
    /// selection and drag requested from here.
    /// </summary>
    private readonly DockSlot _slot;
    private readonly DockManager _mgr;

    /// <summary>
    /// Styles written for Border also match this subclass, because Avalonia picks styles by this
    /// key rather than by the runtime type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    private readonly Grid _header;
    private readonly WrapPanel _tabs = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _extra = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _menuButton;
    /// <summary>
    /// Holds only the selected item's content, replaced in Refresh and cleared in Release.
    /// </summary>
    private readonly Decorator _body = new();
    /// <summary>
    /// Menu entries are created once; UpdateMenu changes only their headers and visibility.
    /// </summary>
    private readonly MenuItem _miLeft, _miRight, _miBottom, _miUp, _miDown, _miSplit, _miFloat, _miHide;
    private readonly Separator _sepMove;

    /// <summary>
    /// Press state: the item pressed on the header, where it was pressed in header coordinates, and
    /// whether movement has crossed the drag threshold. It is cleared on release or when capture is
    /// lost.
    /// </summary>
    private DockItem? _pressItem;
    private Point _pressAt;
    private bool _dragging;

    public DockHost(DockSlot slot, DockManager mgr)
    {
        _slot = slot;
        _mgr = mgr;
        Classes.Add("panel");
        Margin = new Thickness(0);
        Padding = new Thickness(8, 4, 8, 7);

        // Uchwyt z kropek na belce: czytelne miejsce do przeciągania.
        var grip = new Shapes.Path
        {
            Data = Geometry.Parse("M0,0 h2 v2 h-2 Z M4,0 h2 v2 h-2 Z M0,4 h2 v2 h-2 Z M4,4 h2 v2 h-2 Z M0,8 h2 v2 h-2 Z M4,8 h2 v2 h-2 Z"),
            Fill = DockStyle.Grip,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            IsHitTestVisible = false
        };
        // The Left and Right headers stay as set here, while the Bottom header is replaced by the
        // manager's MoveText every time the menu opens.
        _miLeft = Item(Lang.getText("Dock", "MoveLeft", "Move to the left column"), () => _mgr.MoveSelected(_slot, DockZone.Left));
        _miRight = Item(Lang.getText("Dock", "MoveRight", "Move to the right column"), () => _mgr.MoveSelected(_slot, DockZone.Right));
        _miBottom = Item(Lang.getText("Dock", "MoveBottom", "Move under the map"), () => _mgr.MoveSelected(_slot, DockZone.Bottom));
        _miUp = Item("", () => _mgr.Shift(_slot, -1));    // nazwę ustawiamy w UpdateMenu
        _miDown = Item("", () => _mgr.Shift(_slot, 1));
        _miSplit = Item(Lang.getText("Dock", "SplitTab", "Split this tab off"), () => _mgr.SplitOff(_slot));
        // Float/Hide działają na wybranej karcie w grupie.
        _miFloat = Item(Lang.getText("Dock", "Float", "Separate window (e.g. on a second monitor)"),
            () => { var s = _slot.Selected; if (s != null) _mgr.Float(s); });
        // Float and Hide read the selection at click time rather than at construction, and do
        // nothing when the slot has no selected item.
        _miHide = Item(Lang.getText("Dock", "Hide", "Hide (bring it back with the Panels button at the top right)"),
            () => { var s = _slot.Selected; if (s != null) _mgr.Hide(s); });

        // Separates the zone moves from the shift and split group; UpdateMenu hides it when
        // nothing in that group is visible.
        _sepMove = new Separator();
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        foreach (var item in new Control[] { _miLeft, _miRight, _miBottom, _sepMove, _miUp, _miDown, _miSplit, new Separator(), _miFloat, _miHide })
            menu.Items.Add(item);
        // Recomputing on every opening keeps labels and visibility matched to the slot's state at
        // that moment, including after moves made by dragging.
        menu.Opening += (_, _) => UpdateMenu();

        _menuButton = new Button
        {
            Content = DockIcons.Menu(),
            Width = 24,
            Height = 20,
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Flyout = menu
        };
        ToolTip.SetTip(_menuButton, Lang.getText("Dock", "MenuTip", "Move the panel: to the other column, under the map, to a separate window; hide it. You can also drag it by the title."));

        // Belkę przeciąga się za cały pasek, nie tylko za tytuł.
        _header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Background = Brushes.Transparent,        // chwyt na całej szerokości belki
            MinHeight = 22,
            Margin = new Thickness(0, 0, 0, 4)
        };
        _header.Children.Add(grip);
        Grid.SetColumn(_tabs, 1);
        _header.Children.Add(_tabs);
        Grid.SetColumn(_extra, 2);
        _header.Children.Add(_extra);
        Grid.SetColumn(_menuButton, 3);
        _header.Children.Add(_menuButton);
        // Pressed, Moved and Released form the drag sequence. The capture taken on press keeps
        // moves and the release arriving here even after the pointer leaves the header.
        _header.PointerPressed += OnHeaderPressed;
        _header.PointerMoved += OnHeaderMoved;
        _header.PointerReleased += OnHeaderReleased;
        // Clearing the press state here makes later pointer moves do nothing until a new press.
        _header.PointerCaptureLost += (_, _) =>
        {
            if (Log.DebugMode) Log.Add($"[DBG] Dok: utrata przechwycenia myszy (przeciąganie: {_dragging})");
            // Utrata myszy w trakcie przeciągania: przeciąganie jest anulowane.
            if (_dragging) _mgr.CancelDrag();
            _pressItem = null;
            _dragging = false;
            _header.Cursor = null;
        };

        // The header takes its natural height in the first row and the body fills the rest.
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        content.Children.Add(_header);
        Grid.SetRow(_body, 1);
        content.Children.Add(_body);
        Child = content;
    }

    internal DockSlot Slot => _slot;

    /// <summary>
    /// Wraps an action as a menu entry that runs it on every click.
    /// </summary>
    private static MenuItem Item(string header, Action click)
    {
        var mi = new MenuItem { Header = header };
        mi.Click += (_, _) => click();
        return mi;
    }

    private void UpdateMenu()
    {
        var zone = _slot.Zone;
        // More than one item switches the header from a single title to tabs and enables the
        // per-tab menu wording.
        var multi = _slot.Items.Count > 1;
        // Zone entries are hidden for the zone the slot already occupies, so a Left slot offers
        // only Right and Bottom.
        _miLeft.IsVisible = zone != DockZone.Left;
        _miRight.IsVisible = zone != DockZone.Right;
        _miBottom.IsVisible = zone != DockZone.Bottom;               // już jest na dole
        _miBottom.Header = _mgr.MoveText(DockZone.Bottom);
        // Empty text when nothing is selected, so the formatted headers still get an argument.
        var sel = _slot.Selected?.Short ?? "";
        _miFloat.Header = multi ? Lang.formatText("Dock", "FloatTab", "“{0}” in a separate window (e.g. on a second monitor)", sel)
                                : Lang.getText("Dock", "Float", "Separate window (e.g. on a second monitor)");
        _miHide.Header = multi ? Lang.formatText("Dock", "HideTab", "Hide “{0}” (bring it back with the Panels button at the top right)", sel)
                               : Lang.getText("Dock", "Hide", "Hide (bring it back with the Panels button at the top right)");
        // Up shows only when pos > 0 and Down only when pos < posCount - 1. For pos 0 of 3, Up is
        // hidden and Down shown; for 0 of 1, both are hidden.
        var (pos, posCount) = _mgr.PositionOf(_slot);
        // Na dole układ jest poziomy, więc ruch jest w lewo / w prawo.
        var onBottom = zone == DockZone.Bottom;
        _miUp.Header = onBottom ? Lang.getText("Dock", "ShiftLeft", "◀ One place to the left")
                                : Lang.getText("Dock", "ShiftUp", "▲ One place up");
        _miDown.Header = onBottom ? Lang.getText("Dock", "ShiftRight", "▶ One place to the right")
                                  : Lang.getText("Dock", "ShiftDown", "▼ One place down");
        _miUp.IsVisible = pos > 0;
        _miDown.IsVisible = pos < posCount - 1;
        _miSplit.IsVisible = multi;                                 // wydzielanie ma sens tylko przy kilku kartach
        _sepMove.IsVisible = _miUp.IsVisible || _miDown.IsVisible || _miSplit.IsVisible;
    }

    /// <summary>
    /// Rebuilds the header on each call, then swaps the body and extra controls only when the
    /// selected item's controls differ from those already shown.
    /// </summary>
    public void Refresh()
    {
        var multi = _slot.Items.Count > 1;

        // Tabs are recreated on every call, so selection styling and hover handlers come straight
        // from MakeTab's selected flag. With no items, the header keeps only the grip and the menu
        // button.
        _tabs.Children.Clear();
        if (multi)
        {
            foreach (var it in _slot.Items)
                _tabs.Children.Add(MakeTab(it, it == _slot.Selected));
        }
        else if (_slot.Selected is { } only)
        {
            var tb = new TextBlock { Text = only.Title, Foreground = only.Accent, TextTrimming = TextTrimming.CharacterEllipsis };
            tb.Classes.Add("ptitle");
            var grab = Lang.getText("Dock", "TitleTip", "Drag by the title to move the panel: to the other column, under the map, to a separate window or onto another panel's title (tabs)");
            // The item's own tip, when present, goes above the drag hint on a separate line.
            ToolTip.SetTip(tb, only.Tip is { } t ? t + Environment.NewLine + grab : grab);
            _tabs.Children.Add(tb);
        }

        var sel = _slot.Selected;
        // The reference check avoids detaching and reattaching content that this host already
        // shows.
        if (!ReferenceEquals(_body.Child, sel?.Content))
        {
            if (sel != null) DockManager.DetachControl(sel.Content);   // najpierw odpięcie od poprzedniego rodzica
            _body.Child = sel?.Content;
        }

        if (!ReferenceEquals(_extra.Content, sel?.Extra))
        {
            if (sel?.Extra != null) DockManager.DetachControl(sel.Extra);
            _extra.Content = sel?.Extra;
            // The 6-pixel left gap appears only with an extra control, so an empty column adds no
            // space.
            _extra.Margin = sel?.Extra != null ? new Thickness(6, 0, 0, 0) : default;
        }

        // Requests a new layout pass, since the header and body may have changed size.
        InvalidateMeasure();
    }

    /// <summary>Usuwa zawartość z panelu.</summary>
    public void Release()
    {
        // Clearing both leaves the controls without this host as their parent, so another host can
        // take them.
        _body.Child = null;
        _extra.Content = null;
    }

    /// <summary>Prostokąt belki w przestrzeni podanego elementu.</summary>
    public Rect? HeaderRect(Visual relativeTo)
    {
        if (!IsEffectivelyVisible || Bounds.Width <= 0) return null;
        // TranslatePoint yields null when the two visuals share no common tree; that null is
        // passed on to the caller.
        var p = _header.TranslatePoint(default, relativeTo);
        return p is { } pt ? new Rect(pt, _header.Bounds.Size) : null;
    }

    /// <summary>Prostokąt panelu w przestrzeni podanego elementu.</summary>
    public Rect? RectIn(Visual relativeTo)
    {
        if (!IsEffectivelyVisible || Bounds.Width <= 0) return null;
        var p = this.TranslatePoint(default, relativeTo);
        return p is { } pt ? new Rect(pt, Bounds.Size) : null;
    }

    /// <summary>
    /// The Tag holds the item so TabAt can find it from a pointer press. The selected tab gets a
    /// 2-pixel underline in the item's accent colour.
    /// </summary>
    private Control MakeTab(DockItem it, bool selected)
    {
        var text = new TextBlock
        {
            Text = it.Short,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = selected ? DockStyle.TabSelected : DockStyle.TabText
        };
        var tab = new Border
        {
            Tag = it,
            Padding = new Thickness(4, 1, 4, 2),
            Margin = new Thickness(0, 0, 1, 0),
            Background = Brushes.Transparent,       // przezroczyste tło łapie mysz na całej karcie
            BorderBrush = selected ? it.Accent : Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = text
        };
        // Nieaktywna karta reaguje na najechanie myszą. Aktywna zostaje w stanie domyślnym.
        if (!selected)
        {
            // Hover colours are attached only to unselected tabs; after a selection change,
            // Refresh rebuilds the tabs with their new roles.
            tab.PointerEntered += (_, _) => text.Foreground = DockStyle.TabHover;
            tab.PointerExited += (_, _) => text.Foreground = DockStyle.TabText;
        }
        var tip = Lang.formatText("Dock", "TabTip", "{0}: click to show; drag to move (to the other column, under the map, to a separate window, onto another panel)", it.Short);
        ToolTip.SetTip(tab, it.Tip is { } full ? full + Environment.NewLine + tip : tip);
        return tab;
    }

    /// <summary>
    /// Walks up the visual parents from the event source, stopping at the header, and reports
    /// whether the container was passed. A press on the icon inside the menu button therefore
    /// counts as within the button.
    /// </summary>
    private bool IsWithin(object? source, Visual container)
    {
        for (Visual? v = source as Visual; v != null && !ReferenceEquals(v, _header); v = v.GetVisualParent())
        {
            if (ReferenceEquals(v, container)) return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the same upward walk but returns the first tab Border found. Presses on the grip or on
    /// empty header space return null.
    /// </summary>
    private DockItem? TabAt(object? source)
    {
        for (Visual? v = source as Visual; v != null && !ReferenceEquals(v, _header); v = v.GetVisualParent())
        {
            if (v is Border { Tag: DockItem it }) return it;
        }
        return null;
    }

    private void OnHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a press; other buttons leave the state untouched.
        if (!e.GetCurrentPoint(_header).Properties.IsLeftButtonPressed) return;
        // Presses on the menu button or on the extra control are left to those controls.
        if (IsWithin(e.Source, _menuButton) || IsWithin(e.Source, _extra)) return;
        var item = TabAt(e.Source) ?? _slot.Selected;       // naciśnięcie na karcie = przeciąganie jak za tytuł
        if (item == null) return;
        // An unselected tab is selected at once, so a click without a drag acts as a tab switch.
        if (!ReferenceEquals(item, _slot.Selected)) _mgr.Select(_slot, item);
        _pressItem = item;
        _pressAt = e.GetPosition(_header);
        _dragging = false;
        e.Pointer.Capture(_header);                         // ciągłe śledzenie, nawet po wyjściu poza belkę
        if (Log.DebugMode) Log.Add($"[DBG] Dok: naciśnięcie belki {item.Id}");
        // Marking the event handled stops the press from reaching handlers further up.
        e.Handled = true;
    }

    private void OnHeaderMoved(object? sender, PointerEventArgs e)
    {
        if (_pressItem == null) return;
        var p = e.GetPosition(_header);
        if (!_dragging)
        {
            // A drag starts only after the pointer moves at least 7 pixels on either axis. From a
            // press at (10,5), a move to (15,9) stays a click, while a move to (18,5) starts the
            // drag.
            if (Math.Abs(p.X - _pressAt.X) < 7 && Math.Abs(p.Y - _pressAt.Y) < 7) return;
            _dragging = true;
            _header.Cursor = new Cursor(StandardCursorType.SizeAll);
            if (Log.DebugMode) Log.Add($"[DBG] Dok: przeciąganie {_pressItem.Id}");
            _mgr.BeginDrag(_pressItem);
        }
        // The threshold uses header coordinates, but positions sent to the manager are taken
        // relative to its Overlay.
        _mgr.UpdateDrag(e.GetPosition(_mgr.Overlay));
    }

    private void OnHeaderReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The flag is copied and all state is cleared before capture is released. The capture-lost
        // handler that releasing can raise then finds no drag and does not call CancelDrag ahead
        // of EndDrag.
        bool dragging = _dragging;
        var p = e.GetPosition(_mgr.Overlay);
        _pressItem = null;
        _dragging = false;
        _header.Cursor = null;
        e.Pointer.Capture(null);
        if (Log.DebugMode) Log.Add($"[DBG] Dok: puszczenie (przeciąganie: {dragging}) w {p}");
        // A release that never crossed the threshold ends no drag; the press already performed any
        // tab selection.
        if (dragging) _mgr.EndDrag(p);
    }
}
