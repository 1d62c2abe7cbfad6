/*
 * Keeps a window's panel layout as three anchored zones (left, right, bottom). Each zone holds an
 * ordered list of slots, where a slot is a tab group of items with one selected item and a
 * relative weight. Structural changes edit the _slots lists and then call Rebuild, which reuses or
 * creates one DockHost per slot, hands the hosts to the zone panels and raises Changed. Layouts
 * are stored per orientation and map-out mode in INI sections, and nothing is saved until SetMode
 * has run once. LoadFloats and later OpenPendingFloats restore separate windows. A drag runs
 * BeginDrag, then UpdateDrag, then EndDrag or CancelDrag, over an overlay canvas of drop strips, a
 * marker and a ghost label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using HamClock.Core.Infrastructure;

namespace HamClock.App.Views.Dock
{
    // Zarządzanie układem doków: strefy kotwicowe, grupy zakładek, wydzielanie do własnego okna.
    // Na dysk układ trafia przy zamknięciu programu (Save) i przy przełączeniu poziomo/pionowo.
    public sealed class DockManager
    {
        /// <summary>
        /// Creates the three zone panels and the body, and sends every resize to Changed. It then
        /// fills the overlay with one strip per zone, the separate-window target, the marker and
        /// the ghost, in that order.
        /// </summary>
        public DockManager(Window owner, IniFile ini, Control placeholder)
        {
            _owner = owner;
            _ini = ini;
            _zones = new Dictionary<DockZone, DockZonePanel>
            {
                [DockZone.Left]   = new DockZonePanel(DockZone.Left),
                [DockZone.Right]  = new DockZonePanel(DockZone.Right),
                [DockZone.Bottom] = new DockZonePanel(DockZone.Bottom)
            };
            // A zone resize does not go through Rebuild, so it has to report through OnChanged
            // itself.
            foreach (var zp in _zones.Values)
                zp.Resized = () => OnChanged();
            _body = new DockBody(_zones[DockZone.Left], _zones[DockZone.Right], _zones[DockZone.Bottom],
                placeholder, _overlay) { Resized = () => OnChanged() };

            // nakładka do przeciągania - ponad całym oknem (oprócz okien odłączonych)
            foreach (var z in Zones)
            {
                // The strips are keyed by zone. BeginDrag places and labels them, and UpdateDrag
                // recolours them.
                _strips[z] = NewTarget();
                _overlay.Children.Add(_strips[z]);
            }
            _floatTarget = NewTarget();
            SetText(_floatTarget, Lang.getText("Dock", "DropFloat", "SEPARATE WINDOW"));
            _overlay.Children.Add(_floatTarget);
            _markerText = new TextBlock
            {
                Text = Lang.getText("Dock", "DropTab", "+ TAB"), FontSize = 11, FontWeight = FontWeight.Bold,
                LetterSpacing = 1.2, Foreground = DockStyle.Amber,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            _marker = new Border { CornerRadius = new CornerRadius(3), IsVisible = false, Child = _markerText };
            _ghostText = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Brushes.White };
            _ghost = new Border
            {
                Background = DockStyle.GhostBack, BorderBrush = DockStyle.Amber, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 5),
                BoxShadow = BoxShadows.Parse("0 4 14 0 #99000000"), IsVisible = false, Child = _ghostText
            };
            // These are added after the strips, so the marker and the ghost draw on top of the
            // drop targets.
            _overlay.Children.Add(_marker);
            _overlay.Children.Add(_ghost);
        }

        /// <summary>
        /// Returns a rounded, bordered box whose only child is a centred, wrapping TextBlock.
        /// SetText depends on that child being the TextBlock.
        /// </summary>
        Border NewTarget()
        {
            var t = new Border
            {
                Background = DockStyle.Drop, BorderBrush = DockStyle.DropBorder, BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(9)
            };
            t.Child = new TextBlock
            {
                FontSize = 13, FontWeight = FontWeight.Bold, LetterSpacing = 1.4, Foreground = DockStyle.DropText,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6)
            };
            return t;
        }

        /// <summary>
        /// Does nothing when the border's child is not a TextBlock.
        /// </summary>
        static void SetText(Border b, string text)
        {
            if (b.Child is TextBlock t) t.Text = text;
        }

        public Control Body => _body;
        /// <summary>
        /// Holds every registered item in registration order. PlacePreset and LoadMode go through
        /// this order when they place leftover items.
        /// </summary>
        public List<DockItem> Items { get; } = new();
        public DockOrientation Orientation => _orientation;
        public bool MapOut => _mapOut;
        // wywoływane przy każdej zmianie układu
        public Action? Changed { get; set; }
        // nowe okno odłączonego panelu
        public Action<Window>? WindowCreated { get; set; }

        /// <summary>
        /// Passes straight through to the body, which decides where the map is drawn.
        /// </summary>
        public Control? Map
        {
            get => _body.Map;
            set => _body.Map = value;
        }
        // nakładka ze strefami na czas przeciągania
        internal Visual Overlay => _overlay;

        /// <summary>
        /// Fixes the order Left, Right, Bottom for building, saving and hit-testing. When drop
        /// strips overlap, the earlier zone in this order wins.
        /// </summary>
        static readonly DockZone[] Zones = { DockZone.Left, DockZone.Right, DockZone.Bottom };
        /// <summary>
        /// Raised by Rebuild, Select, Float and the resize callbacks.
        /// </summary>
        void OnChanged() => Changed?.Invoke();

        // rejestracja panelu - kontrolka treści nie może mieć już rodzica
        public DockItem Add(string id, string title, string shortTitle, Control content,
            IBrush? accent = null, Control? extra = null, bool natural = false, string? tip = null)
        {
            // Freeing the content and the extra control from any current parent lets a later host
            // or window adopt them. The new item has no slot, so it stays off screen until DockTo,
            // a preset or LoadMode places it.
            DetachControl(content);
            if (extra != null) DetachControl(extra);
            Control shown = content;
            // Content then holds the ScrollViewer, not the raw control. Later detaching, hosting
            // and floating move the wrapper together with what it contains.
            if (natural)
            {
                // panele o naturalnej wysokości przewijają się w całości
                shown = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            }
            // When no accent is given, Cyan is used. That accent also colours the title of a
            // separate window.
            var it = new DockItem { Id = id, Title = title, Short = shortTitle, Content = shown, Extra = extra,
                Accent = accent ?? DockStyle.Cyan, Natural = natural, Tip = tip };
            Items.Add(it);
            return it;
        }

        /// <summary>
        /// Matching ignores case, and if two items share an id the one registered first is
        /// returned.
        /// </summary>
        public DockItem? Find(string id) =>
            Items.FirstOrDefault(i => i.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

        // opis komendy dostosowany do miejsca docelowego (dolna strefa zmienia znaczenie, gdy mapa jest w osobnym oknie)
        internal string MoveText(DockZone zone) => zone switch
        {
            DockZone.Left => Lang.getText("Dock", "MoveLeft", "Move to the left column"),
            DockZone.Right => Lang.getText("Dock", "MoveRight", "Move to the right column"),
            _ => !_mapOut ? Lang.getText("Dock", "MoveBottom", "Move under the map") : _orientation == DockOrientation.Portrait ? Lang.getText("Dock", "MoveTop", "Move to the top (full width)") : Lang.getText("Dock", "MoveCenter", "Move to the middle (instead of the map)")
        };

        /// <summary>
        /// Makes the same three-way choice as MoveText, but for the captions on the drop strips.
        /// BeginDrag applies the captions on every drag, so they follow the current mode.
        /// </summary>
        string StripText(DockZone zone) => zone switch
        {
            DockZone.Left => Lang.getText("Dock", "DropLeft", "LEFT COLUMN"),
            DockZone.Right => Lang.getText("Dock", "DropRight", "RIGHT COLUMN"),
            _ => !_mapOut ? Lang.getText("Dock", "DropBottom", "UNDER THE MAP") : _orientation == DockOrientation.Portrait ? Lang.getText("Dock", "DropTop", "TOP - FULL WIDTH") : Lang.getText("Dock", "DropCenter", "MIDDLE")
        };

        #region struktura slotów
        // dodanie panelu w zadane miejsce - strefa staje się jego miejscem domowym
        public void DockTo(DockItem it, DockZone zone, int index = int.MaxValue)
        {
            // The default index of int.MaxValue is clamped to the slot count, so it appends. For
            // example, with 3 slots an index of 5 becomes 3.
            var slots = _slots[zone];
            // panel sam w swojej grupie przenosi się razem z nią (grubość zostaje, jeśli strefa się nie zmienia)
            if (it.Slot is { Items.Count: 1 } emptied)
            {
                // The existing slot is reused instead of recreated, so its Host and selection
                // carry over to the new position.
                _slots[emptied.Zone].Remove(emptied);
                // A slot moving to another zone gets the mean weight of that zone's slots, for
                // example 1 and 2 give 1.5. An empty zone gives 1.
                if (emptied.Zone != zone)
                    emptied.Weight = slots.Count > 0 ? slots.Average(s => s.Weight) : 1;
                emptied.Zone = zone;
                // Inside the same zone the slot has already been removed, so the clamped index is
                // measured against the shortened list.
                slots.Insert(Math.Clamp(index, 0, slots.Count), emptied);
            }
            else
            {
                // Unplace closes any separate window and takes the item out of its current
                // multi-tab group before the new group is made.
                Unplace(it);
                var slot = new DockSlot { Zone = zone, Weight = slots.Count > 0 ? slots.Average(s => s.Weight) : 1 };
                slot.Items.Add(it);
                slot.Selected = it;
                it.Slot = slot;
                slots.Insert(Math.Clamp(index, 0, slots.Count), slot);
            }
            // Home is where Show and the closing of a separate window send the item back.
            it.Home = zone;
            Rebuild();
        }

        // przeniesienie całego slotu na koniec innej strefy
        internal void MoveSelected(DockSlot slot, DockZone zone)
        {
            // Does nothing for a move to the same zone or for a slot no longer listed in its zone.
            if (slot.Zone == zone || !_slots[slot.Zone].Contains(slot)) return;
            var slots = _slots[zone];
            _slots[slot.Zone].Remove(slot);
            // The weight is reset to the destination zone's mean weight before the slot is
            // appended, so the moved group gets an average share there.
            slot.Weight = slots.Count > 0 ? slots.Average(s => s.Weight) : 1;
            slot.Zone = zone;
            slots.Add(slot);
            // Every tab in the group moves, so each one's Home changes with it.
            foreach (var it in slot.Items) it.Home = zone;
            Rebuild();
        }

        // przesunięcie panelu o pozycję w tej samej strefie
        internal void Shift(DockSlot slot, int dir)
        {
            var slots = _slots[slot.Zone];
            var i = slots.IndexOf(slot);
            // dir is an offset, usually 1 or -1. Any target outside the list is ignored. For
            // example, in [DE, DX, VOACAP], Shift(DX, 1) swaps positions 1 and 2, giving [DE,
            // VOACAP, DX].
            var j = i + dir;
            if (i < 0 || j < 0 || j >= slots.Count) return;
            (slots[i], slots[j]) = (slots[j], slots[i]);
            Rebuild();
        }

        // pozycja slotu w strefie i liczba slotów w niej
        internal (int Index, int Count) PositionOf(DockSlot slot)
        {
            // Index is -1 when the slot is not in its zone's list.
            var slots = _slots[slot.Zone];
            return (slots.IndexOf(slot), slots.Count);
        }

        // wydzielenie zakładki do własnej grupy tuż za obecną
        internal void SplitOff(DockSlot slot)
        {
            // Needs at least two tabs. With only one, the group would just be moved onto itself.
            if (slot.Items.Count < 2 || slot.Selected is not { } it) return;
            // With two or more tabs, DockTo takes the branch that builds a new slot. The source
            // group keeps at least one tab, so the index taken before the move still points right
            // after it. For example, a group at 0 holding DE+SUN with SUN selected gives DE at 0
            // and SUN at 1.
            DockTo(it, slot.Zone, _slots[slot.Zone].IndexOf(slot) + 1);
        }

        // przerzucenie panelu jako zakładka do istniejącej grupy
        internal void JoinTab(DockItem it, DockSlot target)
        {
            // Dropping onto the item's own group only switches the visible tab.
            if (it.Slot == target) { Select(target, it); return; }
            Unplace(it);
            // The target must still be listed in its zone. Unplace can remove only the item's old
            // slot, and that is never the target.
            if (!_slots[target.Zone].Contains(target)) return;
            target.Items.Add(it);
            target.Selected = it;
            it.Slot = target;
            it.Home = target.Zone;
            Rebuild();
        }

        internal void Select(DockSlot slot, DockItem it)
        {
            // The slot structure stays the same, so only the host is refreshed, with no full
            // Rebuild.
            if (slot.Selected == it) return;
            slot.Selected = it;
            slot.Host?.Refresh();
            OnChanged();
        }
        #endregion

        #region widoczność

        public void Hide(DockItem it)
        {
            // Unplace also closes a separate window, so a hidden item is neither docked nor
            // floating.
            Unplace(it);
            Rebuild();
        }

        public void Show(DockItem it)
        {
            // The checks run in order: an open window is brought forward, a docked item has its
            // tab selected, and anything else is docked in its home zone.
            if (it.FloatWindow != null) { it.FloatWindow.Activate(); return; }
            if (it.Slot != null) { Select(it.Slot, it); return; }
            DockTo(it, it.Home);
        }

        public void Toggle(DockItem it)
        {
            // IsShown decides the direction, so the same command both shows and hides.
            if (it.IsShown) Hide(it);
            else Show(it);
        }

        public void Float(DockItem it)
        {
            if (it.FloatWindow != null) { it.FloatWindow.Activate(); return; }
            // The item leaves the layout and the layout is rebuilt before the window opens.
            // OnChanged runs again afterwards because FloatWindow is only set inside OpenFloat,
            // after Rebuild has already reported.
            Unplace(it);
            Rebuild();
            OpenFloat(it);
            OnChanged();
        }

        // zdjęcie panelu z układu - okno odłączone zostaje tylko przy keepFloat
        void Unplace(DockItem it, bool keepFloat = false)
        {
            // keepFloat is set only when a layout is reloaded, so that separate windows survive
            // preset and mode changes.
            if (!keepFloat) CloseFloat(it);
            if (it.Slot is { } s)
            {
                s.Items.Remove(it);
                it.Slot = null;
                // When the selected tab leaves, selection falls to the first remaining tab, or
                // null if none remain.
                if (s.Selected == it) s.Selected = s.Items.FirstOrDefault();
                if (s.Items.Count == 0)
                {
                    // An emptied group is dropped from its zone and its host is released, so
                    // Rebuild will not show it again.
                    _slots[s.Zone].Remove(s);
                    s.Host?.Release();
                    s.Host = null;
                }
            }
            // A floating item's content belongs to its window, so it stays where it is.
            if (it.FloatWindow != null) return;
            DetachControl(it.Content);
            if (it.Extra != null) DetachControl(it.Extra);
        }

        // zdjęcie kontrolki z rodzica, cokolwiek nim jest (ramka, przewijanie albo panel)
        internal static void DetachControl(Control c)
        {
            // Only these three parent kinds are handled. A ContentControl or Decorator is cleared
            // only when it holds the control directly, and any other parent is left untouched.
            switch (c.Parent)
            {
                case ContentControl cc when cc.Content == c:
                    cc.Content = null;
                    break;
                case Panel p:
                    p.Children.Remove(c);
                    break;
                case Decorator d when d.Child == c:
                    d.Child = null;
                    break;
            }
        }
        #endregion

        #region budowa

        // zastąpienie wyświetlanego układu nowym - hosty są tworzone z gotowych slotów
        void Rebuild()
        {
            // Clearing every zone first frees the hosts, so they can be parented again in their
            // new zones.
            foreach (var zp in _zones.Values) zp.Clear();
            foreach (var z in Zones)
            {
                var hosts = new List<DockHost>();
                foreach (var slot in _slots[z])
                {
                    // The host is cached on the slot and reused across rebuilds. A new one is
                    // created only for a slot that has none yet.
                    var h = slot.Host ??= new DockHost(slot, this);
                    h.Refresh();
                    hosts.Add(h);
                }
                _zones[z].SetHosts(hosts);
            }
            // The body measures again with the new set of hosts and widths.
            _body.InvalidateMeasure();
            OnChanged();
        }

        // wszystkie zadokowane panele trafiają na miejsca wg wybranego gotowego układu
        public void ApplyPreset(string key)
        {
            // Separate windows are kept. Because AddSlot skips items that are already shown,
            // floating items stay floating and are not placed by the preset.
            foreach (var it in Items.Where(i => i.Slot != null)) Unplace(it, keepFloat: true);
            PlacePreset(key);
            Rebuild();
        }

        void PlacePreset(string key)
        {
            var port = _orientation == DockOrientation.Portrait;
            // With the map out, both "standard" and "twoscreens" use the map-window layout.
            // Without it, "twoscreens" has no case of its own and falls to the default layout.
            if ((key == "standard" || key == "twoscreens") && _mapOut) key = "mapwin";
            switch (key)
            {
                // Every panel goes into the right column as four tab groups. The bottom height
                // keeps its current value here.
                case "right":
                    AddSlot(DockZone.Right, 1, "DE", "DX", "VOACAP", "SUN");
                    AddSlot(DockZone.Right, 2, "CLUSTER");
                    AddSlot(DockZone.Right, 1.6, ActivityGroup);
                    AddSlot(DockZone.Right, 1.4, InfoGroup);
                    _body.RightWidth = 430;
                    _body.LeftWidth = port ? 360 : 310;
                    _body.MapShare = 0.5;
                    break;
                // The map-window layout leaves MapShare at its current value.
                case "mapwin":
                    // mapa w osobnym oknie
                    AddSlot(DockZone.Left, 1, "DE"); AddSlot(DockZone.Left, 1, "DX");
                    AddSlot(DockZone.Left, 1, "VOACAP"); AddSlot(DockZone.Left, 1, "SUN");
                    AddSlot(DockZone.Bottom, 1.2, "CLUSTER");
                    AddSlot(DockZone.Bottom, 1, ActivityGroup);
                    AddSlot(DockZone.Right, 1, InfoGroup);
                    _body.LeftWidth = port ? 360 : 310;
                    _body.RightWidth = 410;
                    _body.BottomHeight = port ? 520 : 300;
                    break;
                // Covers "standard" and any unknown key.
                default:
                    AddSlot(DockZone.Left, 1, "DE");
                    AddSlot(DockZone.Left, 1, "DX");
                    AddSlot(DockZone.Left, 1, "VOACAP");
                    AddSlot(DockZone.Left, 1, "SUN");
                    AddSlot(DockZone.Right, 2, "CLUSTER");
                    AddSlot(DockZone.Right, 1.6, ActivityGroup);
                    AddSlot(DockZone.Right, 1.4, InfoGroup);
                    _body.LeftWidth = port ? 360 : 310;
                    _body.RightWidth = 410;
                    _body.BottomHeight = 280;
                    _body.MapShare = 0.45;
                    break;
            }
            // panele spoza gotowego układu trafiają na prawo
            foreach (var it in Items.Where(i => !i.IsShown))
                AddSlot(DockZone.Right, 1, it.Id);
        }

        /// <summary>
        /// Ids that are unknown or already shown are skipped. A group that ends up empty is
        /// dropped, and otherwise its first found item is selected and the slot is appended to the
        /// zone.
        /// </summary>
        void AddSlot(DockZone zone, double weight, params string[] ids)
        {
            var slot = new DockSlot { Zone = zone, Weight = weight };
            foreach (var id in ids)
            {
                var it = Find(id);
                if (it == null || it.IsShown) continue;
                slot.Items.Add(it);
                it.Slot = slot;
                it.Home = zone;
            }
            if (slot.Items.Count == 0) return;
            slot.Selected = slot.Items[0];
            _slots[zone].Add(slot);
        }
        #endregion

        #region zapis i odczyt

        /// <summary>
        /// Joins orientation and mode into a section name, for example Portrait with the map out
        /// gives "DOCK_PORTRAIT_MAP", and Landscape with the map in gives "DOCK_LANDSCAPE".
        /// </summary>
        static string SectionOf(DockOrientation o, bool mapOut) =>
            (o == DockOrientation.Portrait ? "DOCK_PORTRAIT" : "DOCK_LANDSCAPE") + (mapOut ? "_MAP" : "");

        // zmiana trybu - bieżący układ zapisuje się pod swoim trybem, nowy wczytuje się z INI albo z gotowego układu
        public void SetMode(DockOrientation orientation, bool mapOut)
        {
            // The first call always loads, even for the default mode. After that, a call with an
            // unchanged mode does nothing.
            if (_loaded && orientation == _orientation && mapOut == _mapOut) return;
            // Saving happens before the fields change, because SaveMode writes under the section
            // of the current mode.
            if (_loaded) SaveMode();
            _orientation = orientation;
            _mapOut = mapOut;
            _body.Orientation = orientation;
            // The body's orientation is set before loading, so preset widths and the layout that
            // follows match the new mode.
            LoadMode();
            _loaded = true;
        }

        void LoadMode()
        {
            // Docked items are cleared but separate windows stay open, so the loaded layout only
            // rearranges the docked part.
            foreach (var it in Items.Where(i => i.Slot != null)) Unplace(it, keepFloat: true);
            var section = SectionOf(_orientation, _mapOut);
            // An empty section means this mode has never been saved, so the standard preset is
            // used. With the map out that becomes the map-window layout.
            if (_ini.ReadSection(section).Count == 0)
            {
                PlacePreset("standard");
                Rebuild();
                return;
            }
            var port = _orientation == DockOrientation.Portrait;
            _body.LeftWidth = _ini.ReadDouble(section, "LEFT_W", port ? 360 : 310);
            _body.RightWidth = _ini.ReadDouble(section, "RIGHT_W", 410);
            _body.BottomHeight = _ini.ReadDouble(section, "BOTTOM_H", 280);
            _body.MapShare = _ini.ReadDouble(section, "MAP_SHARE", 0.45);
            // Collects ids that must not be placed by the final fallback loop: floating, pending,
            // hidden, or already placed by the saved groups.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in Items.Where(i => i.FloatWindow != null || _pendingFloats.Contains(i)))
                known.Add(it.Id); // panele wydzielone do własnych okien nie doczepiają się z powrotem do dokowania
            // HIDDEN is a comma list. Names that are blank or unknown are ignored.
            foreach (var name in _ini.Read(section, "HIDDEN", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var it = Find(name);
                if (it != null) known.Add(it.Id);
            }
            foreach (var z in Zones)
            {
                // The key is the zone name in upper case, LEFT, RIGHT or BOTTOM, and groups in it
                // are separated by '|'.
                foreach (var groupText in _ini.Read(section, z.ToString().ToUpperInvariant(), "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // grupa z opcjonalną grubością na końcu (DE+DX:0.8) - starsze zapisy bez niej dalej otwierają się bez zmian
                    var ids = groupText;
                    var weight = 1.0;
                    // For example, "DE+SUN*:0.8" gives the ids "DE+SUN*" with weight 0.8, and
                    // "QSO" has no colon and keeps weight 1. A weight that is unreadable or not
                    // positive becomes 1, and the result is clamped to 0.05 to 100.
                    var colon = groupText.LastIndexOf(':');
                    if (colon > 0)
                    {
                        ids = groupText[..colon];
                        if (!double.TryParse(groupText[(colon + 1)..], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out weight) || weight <= 0)
                            weight = 1;
                    }
                    var slot = new DockSlot { Zone = z, Weight = Math.Clamp(weight, 0.05, 100) };
                    foreach (var id in ids.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // A trailing '*' marks the selected tab. It is stripped before the lookup.
                        var selected = id.EndsWith('*');
                        var it = Find(id.TrimEnd('*'));
                        // An item listed twice is kept only the first time, because after that it
                        // is already shown. Pending floats are kept out so that they can open as
                        // windows later.
                        if (it == null || it.IsShown || _pendingFloats.Contains(it)) continue;
                        slot.Items.Add(it);
                        it.Slot = slot;
                        it.Home = z;
                        known.Add(it.Id);
                        if (selected) slot.Selected = it;
                    }
                    if (slot.Items.Count == 0) continue;
                    // With no '*', the first tab is selected. This matches SaveMode, which leaves
                    // the star off the first tab.
                    slot.Selected ??= slot.Items[0];
                    _slots[z].Add(slot);
                }
            }
            // panele spoza zapisu wracają do swojej strefy domowej
            foreach (var it in Items.Where(i => !known.Contains(i.Id) && !i.IsShown))
                AddSlot(it.Home, 1, it.Id);
            Rebuild();
        }

        // układ trzymany w pamięci przechodzi do INI pod bieżącym trybem
        void SaveMode()
        {
            // Widths are rounded to whole units and the map share to three decimals.
            var section = SectionOf(_orientation, _mapOut);
            _ini.Write(section, "LEFT_W", Math.Round(_body.LeftWidth));
            _ini.Write(section, "RIGHT_W", Math.Round(_body.RightWidth));
            _ini.Write(section, "BOTTOM_H", Math.Round(_body.BottomHeight));
            _ini.Write(section, "MAP_SHARE", Math.Round(_body.MapShare, 3));
            foreach (var z in Zones)
            {
                // Each group is written as ids joined by '+', then ':' and the weight in invariant
                // "0.###" format. For example, [DE, SUN] with SUN selected and weight 0.8 gives
                // "DE+SUN*:0.8", and a lone QSO with weight 1 gives "QSO:1".
                var groups = string.Join("|", _slots[z].Select(s => string.Join("+",
                    s.Items.Select(i => s.Selected == i && i != s.Items[0] ? i.Id + "*" : i.Id)) + ":" + s.Weight.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
                _ini.Write(section, z.ToString().ToUpperInvariant(), groups);
            }
            // Items waiting to open as windows are not written as hidden, so they will not be
            // hidden when this mode is read back.
            _ini.Write(section, "HIDDEN", string.Join(",", Items.Where(i => !i.IsShown && !_pendingFloats.Contains(i)).Select(i => i.Id)));
        }

        // odłączone panele - miejsca zapisane w INI (LAYOUT/FLOAT), otwierane po zbudowaniu okna
        public void LoadFloats()
        {
            // Entries are separated by ';' and look like "ID@x,y,w,h" or just "ID". When this runs
            // before the first SetMode, LoadMode leaves these items out of the docked layout.
            _pendingFloats.Clear();
            foreach (var pair in _ini.Read(GlobalSection, "FLOAT", "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var at = pair.IndexOf('@');
                var it = Find(at > 0 ? pair[..at] : pair);
                // Unknown ids and repeated ids are skipped.
                if (it == null || _pendingFloats.Contains(it)) continue;
                // The geometry is applied only when all four numbers parse in invariant culture.
                // Otherwise the item still opens, but without a newly read Place.
                if (at > 0
                    && pair[(at + 1)..].Split(',') is { Length: 4 } s
                    && int.TryParse(s[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var x)
                    && int.TryParse(s[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var y)
                    && double.TryParse(s[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var w)
                    && double.TryParse(s[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h))
                    it.Place = new FloatPlace(x, y, w, h);
                _pendingFloats.Add(it);
            }
        }

        public void OpenPendingFloats()
        {
            // The loop runs over a copy because it removes entries as it goes. Items that have
            // been placed in the meantime are not opened.
            foreach (var it in _pendingFloats.ToList())
            {
                _pendingFloats.Remove(it);
                if (!it.IsShown) OpenFloat(it);
            }
        }

        // zapis układu: bieżący tryb do INI + miejsca okien odłączonych (LAYOUT/FLOAT)
        public void Save()
        {
            // Before the first SetMode no layout exists, so nothing is written.
            if (!_loaded) return;
            SaveMode();
            var floats = new List<string>();
            // Save reads FloatWindow, so it has to run while the separate windows are still open.
            foreach (var it in Items)
                if (it.FloatWindow is { } w)
                {
                    // The saved place is first refreshed from the live window, if that window is
                    // in a normal state.
                    Remember(it, w);
                    // The text is built in invariant culture with width and height written as
                    // whole numbers, for example "ID@100,200,460,600". Without a known place, only
                    // the id is written.
                    floats.Add(it.Place is { } p
                        ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{it.Id}@{p.X},{p.Y},{p.Width:0},{p.Height:0}")
                        : it.Id);
                }
            _ini.Write(GlobalSection, "FLOAT", string.Join(";", floats));
        }

        /// <summary>
        /// Marks the program as exiting, so separate windows closing from now on are not docked
        /// back.
        /// </summary>
        public void Shutdown() => _closing = true;

        // gotowe układy do menu
        public static IReadOnlyList<(string Key, string Label)> Presets { get; } = new List<(string Key, string Label)>
        {
            ("standard", Lang.getText("Dock", "PresetStandard", "Standard: DE, DX, VOACAP, Sun on the left, cluster and lists on the right")),
            ("right", Lang.getText("Dock", "PresetRight", "Big map: all panels on the right (tabs)")),
            ("twoscreens", Lang.getText("Dock", "PresetTwoScreens", "Two screens: the map in a separate window, the panels across the main window"))
        };
        #endregion

        #region okna odłączone

        void OpenFloat(DockItem it)
        {
            // The window header is a three-column bar: the title stretches, the item's extra
            // control sits in the middle, and on the right are dock buttons for each zone.
            var title = new TextBlock { Text = it.Title, Foreground = it.Accent, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(12, 0, 0, 0) };
            title.Classes.Add("ptitle");
            var top = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            // The extra control is moved out of its docked header into this window's header.
            if (it.Extra != null) { DetachControl(it.Extra); top.Content = it.Extra; }
            var icons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 1, Margin = new Thickness(8, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            icons.Children.Add(new TextBlock { Text = Lang.getText("Dock", "DockBack", "DOCK"), FontSize = 10, FontWeight = FontWeight.Bold, LetterSpacing = 1,
                Foreground = DockStyle.TabText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            // The button tooltips come from MoveText when the window opens, so they describe the
            // mode that was active then.
            icons.Children.Add(DockIcons.Button(DockIcons.Left(), MoveText(DockZone.Left), () => DockTo(it, DockZone.Left)));
            icons.Children.Add(DockIcons.Button(DockIcons.Bottom(), MoveText(DockZone.Bottom), () => DockTo(it, DockZone.Bottom)));
            icons.Children.Add(DockIcons.Button(DockIcons.Right(), MoveText(DockZone.Right), () => DockTo(it, DockZone.Right)));
            var bar = new Grid
            {
                Height = 34,
                Background = DockStyle.FloatHeader,
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
            };
            bar.Children.Add(title);
            Grid.SetColumn(top, 1);
            bar.Children.Add(top);
            Grid.SetColumn(icons, 2);
            bar.Children.Add(icons);
            // The content is detached before it is wrapped, so the Border can take it as its
            // child.
            DetachControl(it.Content);
            var body = new Border { Padding = new Thickness(8, 6, 8, 8), Child = it.Content };
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            grid.Children.Add(bar);
            Grid.SetRow(body, 1);
            grid.Children.Add(body);
            // The default size is 420 wide when the item is natural or has an extra control, and
            // 460 otherwise. It is 520 tall for natural items and 600 otherwise.
            var win = new Window
            {
                Title = "DORRARO HamClock - " + it.Short,
                Icon = _owner.Icon,
                DataContext = _owner.DataContext,
                Content = grid,
                Width = it.Natural || it.Extra != null ? 420 : 460,
                Height = it.Natural ? 520 : 600,
                MinWidth = 260,
                MinHeight = 180
            };
            // geometria zapamiętana z poprzedniej sesji - tylko gdy okno trafi na któryś ekran,
            // inaczej wyśrodkowanie nad oknem głównym
            if (it.Place is { } p && OnScreen(p))
            {
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Position = new PixelPoint(p.X, p.Y);
                // A remembered size is still held to the window's minimums of 260 by 180.
                win.Width = Math.Max(260, p.Width);
                win.Height = Math.Max(180, p.Height);
            }
            else
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // FloatWindow is set before the handlers are attached. The Closed handler compares
            // against it to tell a user close from CloseFloat.
            it.FloatWindow = win;
            // Geometry is captured on Closing, while the window still has its size and position.
            win.Closing += (_, _) => Remember(it, win);
            win.Closed += (_, _) =>
            {
                if (it.FloatWindow != win) return; // okno zamknięte przez CloseFloat - panel już obsłużony
                it.FloatWindow = null;
                DetachControl(it.Content);
                if (it.Extra != null) DetachControl(it.Extra);
                // zamknięcie okna oddaje panel do doka; przy wychodzeniu z programu panel zostaje odłączony
                if (!_closing) DockTo(it, it.Home);
            };
            // Subscribers get the window before it is shown, so they can attach to it in time.
            WindowCreated?.Invoke(win);
            win.Show(_owner);
        }

        void CloseFloat(DockItem it)
        {
            // Has no effect when the item has no window.
            var w = it.FloatWindow;
            if (w == null) return;
            Remember(it, w);
            // FloatWindow is cleared before Close. The Closed handler then sees a different window
            // and leaves the item alone, without docking it again.
            it.FloatWindow = null;
            DetachControl(it.Content);
            if (it.Extra != null) DetachControl(it.Extra);
            w.Close();
        }

        // zapamiętanie geometrii okna odłączonego (tylko w zwykłym stanie okna)
        static void Remember(DockItem it, Window w)
        {
            // Geometry from a maximised or minimised window, or from a client area narrower than
            // 100, is not kept. The stored size is the client size and the position is in pixels.
            if (w.WindowState != WindowState.Normal || w.ClientSize.Width < 100) return;
            it.Place = new FloatPlace(w.Position.X, w.Position.Y,
                Math.Round(w.ClientSize.Width), Math.Round(w.ClientSize.Height));
        }

        // kawałek paska tytułowego musi leżeć na którymś ekranie
        bool OnScreen(FloatPlace p)
        {
            // The probe sits 60 right and 16 down from the saved corner, inside the title area.
            // For example, a place at (-2000, 0) with a single screen starting at 0 fails the
            // check, and the window is centred over its owner.
            var probe = new PixelPoint(p.X + 60, p.Y + 16);
            return _owner.Screens.All.Any(s => s.WorkingArea.Contains(probe));
        }
        #endregion

        #region przeciąganie dokiem

        // początek przeciągania panelu - rozmieszczenie stref upuszczania
        internal void BeginDrag(DockItem it)
        {
            // Hit-testing during the drag is done by HitTest against stored rectangles, because
            // the overlay canvas is not hit-test visible.
            _drag = it;
            _target = default;
            var size = _body.Bounds.Size;
            var w = size.Width;
            var h = size.Height;
            var center = _body.CenterRect;
            Rect left, right, bottom, floatRect;
            if (_orientation != DockOrientation.Portrait)
            {
                // An empty column still gets a strip. It is as wide as the smaller of 200 and a
                // quarter of the body, for example 200 on a 1600 body and 150 on a 600 body.
                left = _body.LeftRect.Width > 0 ? _body.LeftRect : new Rect(0, 0, Math.Min(200, w / 4), h);
                right = _body.RightRect.Width > 0 ? _body.RightRect : new Rect(w - Math.Min(200, w / 4), 0, Math.Min(200, w / 4), h);
                // When the bottom zone is empty it becomes the whole centre area if the map is
                // out. Otherwise it becomes a band at most 180 tall across the bottom of the
                // centre.
                bottom = _body.BottomRect.Width > 0 ? _body.BottomRect : _mapOut ? center : new Rect(center.X, Math.Max(0, h - 180), center.Width, Math.Min(180, h));
                // The separate-window target is 250 by 58, centred over the middle area and 14
                // from the top.
                floatRect = new Rect(center.X + center.Width / 2 - 125, 14, 250, 58);
            }
            else
            {
                // w pionowym widoku pas dolny leży pod mapą (na całej szerokości);
                // bez mapy strefa trafia na górę
                var mapR = _body.MapRect;
                bottom = _body.BottomRect.Width > 0 ? _body.BottomRect
                    : mapR.Height > 0 ? new Rect(0, Math.Max(0, mapR.Bottom - 160), w, 160)
                    : new Rect(0, 0, w, Math.Min(160, h));
                // When the centre area is 40 or less in height, the fallback is a band at most 240
                // tall at the bottom of the body.
                var mid = center.Height > 40 ? center : new Rect(0, Math.Max(0, h - 240), w, Math.Min(240, h));
                // Real column rectangles are used only when both columns exist. Otherwise the
                // middle area is split into two halves with a 6 px gap.
                var split = _body.LeftRect.Width > 0 && _body.RightRect.Width > 0;
                left = split ? _body.LeftRect : new Rect(mid.X, mid.Y, mid.Width / 2 - 3, mid.Height);
                right = split ? _body.RightRect : new Rect(mid.X + mid.Width / 2 + 3, mid.Y, mid.Width / 2 - 3, mid.Height);
                floatRect = new Rect(w / 2 - 125, 14, 250, 58);
            }
            // Deflate(4) leaves a small gap between the strips and the edges of the zones.
            Put(_strips[DockZone.Left], left.Deflate(4));
            Put(_strips[DockZone.Right], right.Deflate(4));
            Put(_strips[DockZone.Bottom], bottom.Deflate(4));
            Put(_floatTarget, floatRect);
            // The captions are refreshed on every drag because the map-out mode may have changed.
            foreach (var z in Zones) SetText(_strips[z], StripText(z));
            _ghostText.Text = it.Short;
            _marker.IsVisible = false;
            _ghost.IsVisible = false;
            // Highlights from an earlier drag are reset.
            foreach (var b in _strips.Values) b.Background = DockStyle.Drop;
            _floatTarget.Background = DockStyle.Drop;
            _overlay.IsVisible = true;
        }

        static void Put(Control c, Rect r)
        {
            Canvas.SetLeft(c, r.X);
            Canvas.SetTop(c, r.Y);
            // Negative sizes from the fallback arithmetic are clamped to zero.
            c.Width = Math.Max(0, r.Width);
            c.Height = Math.Max(0, r.Height);
        }

        Rect StripRect(DockZone z)
        {
            var b = _strips[z];
            // Reads back the rectangle that Put stored on the strip.
            return new Rect(Canvas.GetLeft(b), Canvas.GetTop(b), b.Width, b.Height);
        }

        internal void UpdateDrag(Point p)
        {
            if (_drag == null) return;
            // The drop target is recomputed on each move and kept, so EndDrag can act on it.
            _target = HitTest(p, out var mark);
            // podświetlenie strefy pod kursorem
            foreach (var (z, b) in _strips)
                b.Background = _target.Kind == DropKind.Zone && _target.Zone == z ? DockStyle.DropHot : DockStyle.Drop;
            _floatTarget.Background = _target.Kind == DropKind.Float ? DockStyle.DropHot : DockStyle.Drop;
            if (mark is { } r)
            {
                // A tab target covers the group header with a bordered marker and the "+ TAB"
                // text. A zone target shows a thin solid amber line at the insertion point.
                var tab = _target.Kind == DropKind.Tab;
                _marker.Background = tab ? DockStyle.TabDrop : DockStyle.Amber;
                _marker.BorderBrush = DockStyle.Amber;
                _marker.BorderThickness = new Thickness(tab ? 2 : 0);
                _markerText.IsVisible = tab;
                Put(_marker, r);
                _marker.IsVisible = true;
            }
            else _marker.IsVisible = false;
            _ghost.IsVisible = true;
            // The ghost label is offset down and right from the pointer, so it does not sit under
            // the cursor.
            Canvas.SetLeft(_ghost, p.X + 16);
            Canvas.SetTop(_ghost, p.Y + 14);
        }

        internal void EndDrag(Point p)
        {
            var it = _drag;
            if (it == null) return;
            // The target is recomputed at the release point, in case the pointer moved after the
            // last update.
            UpdateDrag(p);
            var t = _target;
            if (Log.DebugMode) Log.Add($"[DBG] Dok: upuszczenie {it.Id} - {t.Kind} {t.Zone} {t.Index}");
            // The overlay is hidden and the drag state cleared before the layout changes. With no
            // target (None), or a tab target without a slot, nothing happens.
            CancelDrag();
            switch (t.Kind)
            {
                case DropKind.Tab when t.Slot != null:
                    JoinTab(it, t.Slot);
                    break;
                case DropKind.Float:
                    Float(it);
                    break;
                case DropKind.Zone:
                    DockTo(it, t.Zone, t.Index);
                    break;
            }
        }

        internal void CancelDrag()
        {
            _drag = null;
            _target = default;
            _overlay.IsVisible = false;
        }

        enum DropKind { None, Zone, Tab, Float }
        /// <summary>
        /// The default value has Kind None, which EndDrag ignores.
        /// </summary>
        readonly record struct DropTarget(DropKind Kind, DockZone Zone = DockZone.Right, int Index = 0, DockSlot? Slot = null);

        // najpierw nagłówki grup (upuszczenie jako zakładka), potem pole okna odłączonego, na końcu strefy
        DropTarget HitTest(Point p, out Rect? mark)
        {
            mark = null;
            foreach (var z in Zones)
                foreach (var slot in _slots[z])
                {
                    // The dragged item's own group is skipped, so dropping onto its own header is
                    // not treated as joining it.
                    if (slot == _drag!.Slot) continue;
                    if (slot.Host?.HeaderRect(_overlay) is { } r && r.Contains(p))
                    {
                        mark = r;
                        return new DropTarget(DropKind.Tab, z, Slot: slot);
                    }
                }
            // The separate-window target is checked before the zone strips, so it wins where they
            // overlap.
            if (StripRectOf(_floatTarget).Contains(p)) return new DropTarget(DropKind.Float);
            foreach (var z in Zones)
                if (StripRect(z).Contains(p))
                {
                    var index = IndexIn(z, p, out mark);
                    return new DropTarget(DropKind.Zone, z, index);
                }
            return default;
        }

        /// <summary>
        /// Works like StripRect, but for any control placed with Put.
        /// </summary>
        static Rect StripRectOf(Control c) => new(Canvas.GetLeft(c), Canvas.GetTop(c), c.Width, c.Height);

        // pozycja wstawienia wg środków grup w strefie; linia pokazuje miejsce
        int IndexIn(DockZone z, Point p, out Rect? line)
        {
            line = null;
            var horizontal = z == DockZone.Bottom;
            var boxes = new List<Rect>();
            foreach (var slot in _slots[z])
            {
                // A group holding only the dragged item is left out. DockTo removes that group
                // before inserting, so the index counts positions among the remaining groups.
                if (slot.Items.Count == 1 && slot.Items[0] == _drag) continue;
                if (slot.Host?.RectIn(_overlay) is { } r) boxes.Add(r);
            }
            // The index is the number of groups whose centre lies before the pointer, on X for the
            // bottom zone and on Y for the columns. For example, centres at 100, 300 and 500 with
            // the pointer at 350 give index 2.
            var index = boxes.Count(r => horizontal ? p.X > r.Center.X : p.Y > r.Center.Y);
            if (boxes.Count > 0)
            {
                // Inside the list, the line is 4 thick and placed just before the box at that
                // index. At the end, it is placed just after the last box. With no boxes there is
                // no line.
                if (index < boxes.Count)
                    line = horizontal
                        ? new Rect(boxes[index].X - 5, boxes[index].Y, 4, boxes[index].Height)
                        : new Rect(boxes[index].X, boxes[index].Y - 5, boxes[index].Width, 4);
                else
                    line = horizontal
                        ? new Rect(boxes[^1].Right + 1, boxes[^1].Y, 4, boxes[^1].Height)
                        : new Rect(boxes[^1].X, boxes[^1].Bottom + 1, boxes[^1].Width, 4);
            }
            return index;
        }
        #endregion

        #region test samodzielny

        // kolejne kroki na żywym układzie, wynik każdego trafia do logu
        internal async Task SelfTest()
        {
            // Each step runs an action on the live layout, waits 250 ms, and checks that every
            // expected piece of text appears in Describe. The counts of passed and failed steps
            // are logged at the end.
            int ok = 0, bad = 0;
            async Task step(string name, Action op, params string[] expect)
            {
                op();
                await Task.Delay(250);
                var d = Describe();
                var miss = expect.Where(e => !d.Contains(e, StringComparison.Ordinal)).ToList();
                if (miss.Count == 0) ok++; else bad++;
                Log.Add($"[TEST] Dok: {name}: {(miss.Count == 0 ? "OK" : "BŁĄD (brak: " + string.Join("; ", miss) + ")")}  →  {d}");
            }
            DockSlot? SlotOf(string id) => Find(id)!.Slot;
            await step("start", () => ApplyPreset("standard"),
                "L: DE|DX|VOACAP|SUN  R: CLUSTER|QSO+WSJTX+PSK|DXPED+");
            await step("klaster pod mapę", () => MoveSelected(SlotOf("CLUSTER")!, DockZone.Bottom),
                "B: CLUSTER", "R: QSO+WSJTX+PSK|DXPED");
            await step("DX niżej", () => Shift(SlotOf("DX")!, 1), "L: DE|VOACAP|DX|SUN");
            await step("DX wyżej", () => Shift(SlotOf("DX")!, -1), "L: DE|DX|VOACAP|SUN");
            await step("Słońce jako zakładka DE", () => JoinTab(Find("SUN")!, SlotOf("DE")!), "L: DE+SUN*|DX|VOACAP ");
            await step("wydzielenie zakładki", () => SplitOff(SlotOf("SUN")!), "L: DE|SUN|DX|VOACAP ");
            await step("grupa zakładek do lewej", () => MoveSelected(SlotOf("QSO")!, DockZone.Left),
                "L: DE|SUN|DX|VOACAP|QSO+WSJTX+PSK ");
            await step("ukrycie POTA", () => Hide(Find("POTA")!), "H: [POTA]", "DXPED+SOTA+WWFF");
            await step("pokazanie POTA", () => Show(Find("POTA")!), "|POTA ");
            await step("WSJT-X do osobnego okna", () => Float(Find("WSJTX")!), "F: [WSJTX]", "QSO+PSK");
            await step("WSJT-X z okna na prawo", () => DockTo(Find("WSJTX")!, DockZone.Right), "|WSJTX ", "F: []  H: []");
            // The landscape description is kept so the later return to landscape can be checked
            // against it from "L:" onwards.
            var landscape = Describe();
            await step("pionowo (pierwszy raz - układ domyślny)", () => SetMode(DockOrientation.Portrait, _mapOut),
                "Portrait", "L: DE|DX|VOACAP|SUN  R: CLUSTER|QSO+WSJTX+PSK|DXPED");
            await step("pionowo: DE do prawej", () => MoveSelected(SlotOf("DE")!, DockZone.Right),
                "R: CLUSTER|QSO+WSJTX+PSK|DXPED+POTA+SOTA+WWFF+LLOTA+CONTESTS+SATS|DE ");
            await step("z powrotem poziomo - zapamiętany układ", () => SetMode(DockOrientation.Landscape, _mapOut),
                landscape[(landscape.IndexOf("  L:", StringComparison.Ordinal) + 2)..]);
            await step("znów pionowo - zapamiętany układ pionowy", () => SetMode(DockOrientation.Portrait, _mapOut),
                "+SATS|DE ");
            await step("gotowy układ: wszystko po prawej", () => ApplyPreset("right"),
                "L:   R: DE+DX+VOACAP+SUN|CLUSTER|QSO+WSJTX+PSK|DXPED+");
            await step("gotowy układ standardowy (pionowo)", () => ApplyPreset("standard"),
                "L: DE|DX|VOACAP|SUN  R: CLUSTER");
            await step("poziomo i standardowy", () => { SetMode(DockOrientation.Landscape, _mapOut); ApplyPreset("standard"); },
                "Landscape", "L: DE|DX|VOACAP|SUN  R: CLUSTER|QSO+WSJTX+PSK|DXPED+");
            Log.Add($"[TEST] Dok: koniec - {ok} OK, {bad} błędów");
        }

        internal string Describe()
        {
            // A zone reads as groups joined by '|' and tabs joined by '+', with '*' after a
            // selected tab that is not first, in the same way as SaveMode.
            string zone(DockZone z) => string.Join("|", _slots[z].Select(s =>
                string.Join("+", s.Items.Select(i => s.Selected == i && i != s.Items[0] ? i.Id + "*" : i.Id))));
            var floats = string.Join(",", Items.Where(i => i.FloatWindow != null).Select(i => i.Id));
            var hidden = string.Join(",", Items.Where(i => !i.IsShown).Select(i => i.Id));
            // For example: "Landscape  L: DE|DX  R: CLUSTER  B:   F: []  H: []".
            return $"{_orientation}{(_mapOut ? "+mapa osobno" : "")}  L: {zone(DockZone.Left)}  R: {zone(DockZone.Right)}  B: {zone(DockZone.Bottom)}  F: [{floats}]  H: [{hidden}]";
        }
        #endregion

        /// <summary>
        /// This INI section holds the settings that do not depend on the mode, currently the list
        /// of separate windows.
        /// </summary>
        const string GlobalSection = "LAYOUT";

        readonly Window _owner;
        readonly IniFile _ini;
        readonly DockBody _body;
        readonly Dictionary<DockZone, DockZonePanel> _zones;
        /// <summary>
        /// This is the source of truth for slot order and zone membership. The zone panels only
        /// show what Rebuild builds from it.
        /// </summary>
        readonly Dictionary<DockZone, List<DockSlot>> _slots = new()
        {
            [DockZone.Left] = new(),
            [DockZone.Right] = new(),
            [DockZone.Bottom] = new()
        };
        /// <summary>
        /// Items read by LoadFloats that have not opened yet. Loading and saving treat them as
        /// floating.
        /// </summary>
        readonly List<DockItem> _pendingFloats = new();
        DockOrientation _orientation = DockOrientation.Landscape;
        bool _mapOut;
        /// <summary>
        /// Set by the first SetMode. Until then SetMode always loads and Save does nothing.
        /// </summary>
        bool _loaded;
        bool _closing;

        /// <summary>
        /// Starts hidden. BeginDrag shows it and CancelDrag hides it again.
        /// </summary>
        readonly Canvas _overlay = new() { IsVisible = false, IsHitTestVisible = false };
        readonly Dictionary<DockZone, Border> _strips = new();
        readonly Border _floatTarget;
        readonly Border _marker;
        readonly TextBlock _markerText;
        readonly Border _ghost;
        readonly TextBlock _ghostText;
        /// <summary>
        /// The item being dragged, or null when no drag is in progress.
        /// </summary>
        DockItem? _drag;
        DropTarget _target;

        // wyprawy, aktywności terenowe, zawody i satelity - jedna grupa zakładek
        static readonly string[] InfoGroup = { "DXPED", "POTA", "SOTA", "WWFF", "LLOTA", "CONTESTS", "SATS" };
        // łączności i emisje cyfrowe - jedna grupa zakładek
        static readonly string[] ActivityGroup = { "QSO", "WSJTX", "PSK" };
        // pole upuszczania w wyglądzie stref doka
        internal static Border NewDropTarget()
        {
            // Builds the same bordered target with centred text as NewTarget, without needing an
            // instance.
            var t = new Border
            {
                Background = DockStyle.Drop, BorderBrush = DockStyle.DropBorder, BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(9)
            };
            t.Child = new TextBlock
            {
                FontSize = 13, FontWeight = FontWeight.Bold, LetterSpacing = 1.4, Foreground = DockStyle.DropText,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6)
            };
            return t;
        }
    }
}
