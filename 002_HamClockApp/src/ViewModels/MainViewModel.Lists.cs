/*
 * Builds the localized option lists, brushes and time spans that the main view-model uses, all as
 * static members computed once when the type is first used. Each picker list is an ordered list of
 * labels. A selected index leads back to a value only because a companion list is kept in the same
 * order: QsoModeCounts, SdoImages or VoacapPresets. Static initializers run in textual order, so
 * any list built from another must stay below it.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Controls;
using HamClock.Core.Activity;
using HamClock.Core.Dxcc;
using HamClock.Core.Geo;
using HamClock.Core.Propagation;
using HamClock.Core.Satellites;
using HamClock.Core.Spots;
using HamClock.Core.WsjtX;

namespace HamClock.App.ViewModels;

/// <summary>View‑model ekranu głównego (MVVM). Komendy widoku są CommunityToolkit.Mvvm
/// [RelayCommand] — źródłem generowany kod: [RelayCommand] na metodzie/właściwości
/// tworzy MapPointDoubleClickCommand). właściwości powiadamiają dane wiązanie.</summary>
public sealed partial class MainViewModel : ObservableObject {
    /// <summary>
    /// Index i matches QsoModeCounts[i], so index 2 gives the label "last 200 QSOs" and the count
    /// 200, formatted through the {0} placeholder.
    /// </summary>
    public static IReadOnlyList<string> QsoModeNames { get; } = [HamClock.Core.Infrastructure.Lang.getText("MainWindow", "QsoMode48", "last 48 hours"), HamClock.Core.Infrastructure.Lang.formatText("MainWindow", "QsoModeLast", "last {0} QSOs", 100), HamClock.Core.Infrastructure.Lang.formatText("MainWindow", "QsoModeLast", "last {0} QSOs", 200), HamClock.Core.Infrastructure.Lang.formatText("MainWindow", "QsoModeLast", "last {0} QSOs", 500)];
    /// <summary>
    /// Must hold the same four positions as QsoModeNames, or an index from the label list reads the
    /// wrong count or goes out of range.
    /// </summary>
    private static readonly int[] QsoModeCounts = { 0, 100, 200, 500 };   // 0 = tryb 48h
    /// <summary>
    /// Seven labels whose position is the style's index, so reordering them changes which style an
    /// index selects.
    /// </summary>
    public static IReadOnlyList<string> MapStyleNames { get; } = [HamClock.Core.Infrastructure.Lang.getText("MainViewModel", "StyleRadio", "Radio"), HamClock.Core.Infrastructure.Lang.getText("MainViewModel", "StyleClassic", "Classic"), HamClock.Core.Infrastructure.Lang.getText("MainViewModel", "StyleTopo", "Topo"), HamClock.Core.Infrastructure.Lang.getText("MainViewModel", "StyleLight", "Light"), HamClock.Core.Infrastructure.Lang.getText("MainViewModel", "StyleStreet", "Streets"), HamClock.Core.Infrastructure.Lang.getText("MainViewModel", "StyleWinter", "Winter"), HamClock.Core.Infrastructure.Lang.getText("MainViewModel", "StyleSummer", "Summer")];
    private static readonly TimeSpan TrailRefresh = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Matches the 48-hour mode at index 0 of QsoModeNames.
    /// </summary>
    private static readonly TimeSpan QsoMapWindow = TimeSpan.FromHours(48);
    /// <summary>
    /// Code is the image code and Label is the display label, and SdoNames is built from Label in
    /// the same order, so a selected index maps straight back to its code.
    /// </summary>
    public static IReadOnlyList<(string Code, string Label)> SdoImages { get; } = [("0193", "AIA 193 Å - " + HamClock.Core.Infrastructure.Lang.getText("Solar", "Sdo0193", "corona")), ("0171", "AIA 171 Å - " + HamClock.Core.Infrastructure.Lang.getText("Solar", "Sdo0171", "quiet corona")), ("0304", "AIA 304 Å - " + HamClock.Core.Infrastructure.Lang.getText("Solar", "Sdo0304", "chromosphere")), ("0211", "AIA 211 Å - " + HamClock.Core.Infrastructure.Lang.getText("Solar", "Sdo0211", "active regions")), ("0131", "AIA 131 Å - " + HamClock.Core.Infrastructure.Lang.getText("Solar", "Sdo0131", "flares")), ("HMIIC", "HMI - " + HamClock.Core.Infrastructure.Lang.getText("Solar", "SdoHmiIc", "sunspots (visible light)")), ("HMIB", "HMI - " + HamClock.Core.Infrastructure.Lang.getText("Solar", "SdoHmiB", "magnetogram"))];
    /// <summary>
    /// Must stay below SdoImages, because it is computed from that list when the type is
    /// initialized.
    /// </summary>
    public static IReadOnlyList<string> SdoNames { get; } = SdoImages.Select(s => s.Label).ToList();

    /// <summary>
    /// Brushes are parsed once and shared. Color.Parse throws on a malformed string, which would
    /// fail type initialization.
    /// </summary>
    private static readonly IBrush GoodBrush = new SolidColorBrush(Color.Parse("#38E07B"));
    private static readonly IBrush FairBrush = new SolidColorBrush(Color.Parse("#FFD84D"));
    private static readonly IBrush PoorBrush = new SolidColorBrush(Color.Parse("#FF4D5E"));
    private static readonly IBrush OrangeBrush = new SolidColorBrush(Color.Parse("#FF9F2E"));
    private static readonly IBrush NormalBrush = new SolidColorBrush(Color.Parse("#E2E9F0"));
    private static readonly IBrush CyanValueBrush = new SolidColorBrush(Color.Parse("#2EC4FF"));

    /// <summary>
    /// Each list is a snapshot of its preset, projected in the preset's order so that an index maps
    /// back to it.
    /// </summary>
    public static IReadOnlyList<string> VoacapModeNames { get; } = [.. VoacapPresets.Modes.Select(m => m.Name)];
    /// <summary>
    /// The "0.#" format keeps at most one decimal: 100 becomes "100 W" and 12.5 becomes "12.5 W".
    /// </summary>
    public static IReadOnlyList<string> VoacapPowerNames { get; } = [.. VoacapPresets.PowersW.Select(p => p.ToString("0.#", Fmt.Ic) + " W")];
    public static IReadOnlyList<string> VoacapAntennaNames { get; } = [.. VoacapPresets.Antennas.Select(a => a.Name)];
}

/// <summary>Spot z wyznaczonym położeniem (Lat/Lon, <c>Precise</c> gdy z lokatora) i gotowym wierszem listy.</summary>
internal sealed record LocatedSpot(Spot Spot, SpotRow Row, double Lat, double Lon, bool Precise);
