/*
 * Declares two enums: SpotGlyph, whose members name glyphs for spot programs, modes and actions,
 * and MapPointKind, which lists kinds of map point.
 */
using Avalonia;

namespace HamClock.App.Controls;

public enum SpotGlyph
{
    None,
    Pota,
    Sota,
    Wwff,
    Program,
    All,
    Cw,
    Phone,
    Data,
    Fm,
    Mode,
    Search,
    Refresh,
    Bearing,
    Tuned,
    Dx,
    Llota,
    Heat,
    Telnet,
    Gear,
    Plus,
    Trash,
}

public enum MapPointKind
{
    Dx,
    Activation,
    Wsjtx,
    Psk,
    Qso,
    Dxpedition,
    Local,
}
