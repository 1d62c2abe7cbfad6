/*
 * Holds the main view's bindable state: map display and layer toggles, the map style and QSO map
 * mode indexes, toast and panel header text, selected list rows, and PSK, rig and RAL status. Each
 * [ObservableProperty] field makes CommunityToolkit generate a public property, named from the
 * field without its underscore and with a capital first letter, that raises PropertyChanged when
 * its value changes.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.Core;
using HamClock.App.Services;
using System.IO.Compression;
using SkiaSharp;

namespace HamClock.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _showPaths;

    /// <summary>
    /// Labels and satellites are the only toggles that start on; every other bool here starts
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool _showLabels = true;

    [ObservableProperty]
    private bool _showSatellites = true;

    [ObservableProperty]
    private bool _showMoon;

    [ObservableProperty]
    private bool _showCountries;

    [ObservableProperty]
    private bool _globeRotate;

    [ObservableProperty]
    private bool _layerDx;

    [ObservableProperty]
    private bool _layerActivations;

    [ObservableProperty]
    private bool _layerWsjtx;

    [ObservableProperty]
    private bool _layerPsk;

    [ObservableProperty]
    private bool _layerQso;

    [ObservableProperty]
    private int _qsoMapMode;

    [ObservableProperty]
    private bool _layerDxpeditions;

    [ObservableProperty]
    private bool _allBands;

    [ObservableProperty]
    private int _mapStyleIndex;

    /// <summary>
    /// Nothing here links Toast to HasToast, so each must be set on its own to show or clear a
    /// message.
    /// </summary>
    [ObservableProperty]
    private string _toast = "";

    [ObservableProperty]
    private bool _hasToast;

    /// <summary>
    /// Text fields start as empty strings, so bound text shows blank rather than null.
    /// </summary>
    [ObservableProperty]
    private string _newsTicker = "";

    [ObservableProperty]
    private string _contestsHeader = "";

    [ObservableProperty]
    private string _dxpedHeader = "";

    [ObservableProperty]
    private string _satHeader = "";

    /// <summary>
    /// The selections are nullable because no row may be chosen.
    /// </summary>
    [ObservableProperty]
    private DxpeditionRow? _selectedDxpedition;

    [ObservableProperty]
    private SatRow? _selectedSat;

    [ObservableProperty]
    private string _pskStatus = "";

    [ObservableProperty]
    private string _pskSummary = "";

    [ObservableProperty]
    private bool _pskShowHeardMe;

    [ObservableProperty]
    private PskRow? _selectedPsk;

    [ObservableProperty]
    private string _rigFrequency = "";

    [ObservableProperty]
    private string _rigModeText = "";

    [ObservableProperty]
    private string _rigBand = "";

    [ObservableProperty]
    private string _rigSource = "";

    [ObservableProperty]
    private bool _rigTx;

    [ObservableProperty]
    private bool _rigConnected;

    [ObservableProperty]
    private string _rigStatus = "";

    [ObservableProperty]
    private string _ralStatus = "";

    [ObservableProperty]
    private bool _ralFound;
}
