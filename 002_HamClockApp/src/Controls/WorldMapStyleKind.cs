/*
 * Declares the world map style choices as an enum with seven members, starting with Radio.
 */
using Avalonia;

namespace HamClock.App.Controls;

public enum WorldMapStyleKind
{
    Radio,
    Classic,
    Topo,
    Light,
    Street,
    Winter,
    Summer,
}
