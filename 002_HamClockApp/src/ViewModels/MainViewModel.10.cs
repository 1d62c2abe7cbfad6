/*
 * Holds state for the main view as backing fields that the CommunityToolkit source generator turns
 * into public properties raising change notifications, so bound views refresh when a value is
 * assigned through a property. Text fields start as empty strings or the "--" placeholder, brushes
 * start from theme colours, and the nullable selections and bitmap start null.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using HamClock.App.Services;
using HamClock.App.Themes;

namespace HamClock.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each generated property name drops the underscore and capitalises the next letter, so
    /// _kIndex becomes KIndex and _xRay becomes XRay; writing the field directly skips the change
    /// notification.
    /// </summary>
    [ObservableProperty] private string _logSummary = "";
    [ObservableProperty] private IBrush _rigBandBrush = HamClockTheme.BORDER;
    [ObservableProperty] private string _logbookSourceText = "";
    [ObservableProperty] private QsoRow? _selectedQso;
    [ObservableProperty] private string _qsoSummary = "";
    [ObservableProperty] private string _sfi = "--";
    [ObservableProperty] private string _ssn = "--";
    [ObservableProperty] private string _kIndex = "--";
    [ObservableProperty] private string _aIndex = "--";
    [ObservableProperty] private string _xRay = "--";
    [ObservableProperty] private string _solarWind = "--";
    [ObservableProperty] private string _bz = "--";
    [ObservableProperty] private string _scales = "--";
    [ObservableProperty] private string _geomagText = "";
    [ObservableProperty] private string _signalNoiseText = "";
    [ObservableProperty] private string _solarUpdated = "--";
    [ObservableProperty] private string _vhfConditions = "--";
    [ObservableProperty] private IBrush _kBrush = HamClockTheme.TEXT_GREEN;
    [ObservableProperty] private IBrush _xRayBrush = HamClockTheme.TEXT_GREEN;
    [ObservableProperty] private IBrush _bzBrush = HamClockTheme.TEXT_GREEN;
    [ObservableProperty] private IBrush _sfiBrush = HamClockTheme.TEXT_GREEN;
    [ObservableProperty] private IBrush _scalesBrush = HamClockTheme.TEXT_GREEN;
    [ObservableProperty] private Bitmap? _sdoImage;
    [ObservableProperty] private string _sdoCaption = "";
    [ObservableProperty] private int _sdoIndex;
    [ObservableProperty] private string _moonText = "";
    /// <summary>
    /// The status text starts as Disconnected, which matches _clusterConnected starting false.
    /// </summary>
    [ObservableProperty] private string _clusterStatus = "Disconnected";
    [ObservableProperty] private bool _clusterConnected;
    [ObservableProperty] private string _clusterSearch = "";
    /// <summary>
    /// The three mode flags start true, while _onlyNew starts false.
    /// </summary>
    [ObservableProperty] private bool _modeCw = true;
    [ObservableProperty] private bool _modePhone = true;
    [ObservableProperty] private bool _modeData = true;
    [ObservableProperty] private bool _onlyNew;
    [ObservableProperty] private string _clusterCount = "0";
    [ObservableProperty] private SpotRow? _selectedSpot;
}
