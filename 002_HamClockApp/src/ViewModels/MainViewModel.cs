using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.Core.Activity;
using HamClock.Core.Dxcc;
using HamClock.Core.DalvoBex;
using HamClock.Core.Rig;
using HamClock.Core.Satellites;
using HamClock.Core.WsjtX;
using Avalonia;
using HamClock.Core.Propagation;

namespace HamClock.App.ViewModels;

/// <summary>
/// Bindable state for the HamClock shell: the DE / DX clocks, the map layers
/// and the live-spot, satellite, rig, solar, VOACAP and WSJT-X panels.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly DispatcherTimer _tick;
    private int _tickCount;

    /// <summary>Country flag for the local operator.</summary>
    [ObservableProperty]
    private string? _myFlag;
    [ObservableProperty]
    private MapMarker? _home;
    [ObservableProperty]
    private MapMarker? _target;
    [ObservableProperty]
    private DxTarget? _dx;

    /// <summary>Flag of the DX target's country.</summary>
    [ObservableProperty]
    private string? _dxFlag;
    private HamClock.Core.Activity.WeatherNow? _dxWeatherNow;
    private HamClock.Core.Dxcc.DxccEntity? _dxEntity;

    /// <summary>Selected world view.</summary>
    [ObservableProperty]
    private MapViewKind _mapView;

    /// <summary>Map styling.</summary>
    [ObservableProperty]
    private WorldMapStyleKind _mapStyle;

    /// <summary>Grid (maidenhead squares) layer toggle.</summary>
    [ObservableProperty]
    private bool _showGrid;

    /// <summary>Day/night terminator overlay.</summary>
    [ObservableProperty]
    private bool _showNight;

    /// <summary>Great-circle paths for plotted spots.</summary>
    [ObservableProperty]
    private bool _showPaths;

    /// <summary>Spot labels.</summary>
    [ObservableProperty]
    private bool _showLabels;

    /// <summary>Visible satellite positions.</summary>
    [ObservableProperty]
    private bool _showSatellites;

    /// <summary>Sub-lunar (moon phase) marker.</summary>
    [ObservableProperty]
    private bool _showMoon;

    /// <summary>Country borders.</summary>
    [ObservableProperty]
    private bool _showCountries;

    /// <summary>Rotating globe projection.</summary>
    [ObservableProperty]
    private bool _globeRotate;

    /// <summary>Spot-category layer toggles — which overlay families are drawn.</summary>
    [ObservableProperty]
    private bool _layerDx = true;

    [ObservableProperty]
    private bool _layerActivations = true;

    [ObservableProperty]
    private bool _layerWsjtx = true;

    [ObservableProperty]
    private bool _layerPsk = true;

    [ObservableProperty]
    private bool _layerQso = true;

    /// <summary>
    /// Plain integer mode selector, defaulting to 0.
    /// </summary>
    [ObservableProperty]
    private int _qsoMapMode = 0;

    [ObservableProperty]
    private bool _layerDxpeditions = true;

    [ObservableProperty]
    private int _mapStyleIndex;

    /// <summary>
    /// Re-entrancy guard for band changes, so a change made in code does not set off another
    /// change.
    /// </summary>
    private bool _bandUpdating;

    /// <summary>Transient one-line user feedback; <see cref="_toastUntil"/> is its expiry.</summary>
    [ObservableProperty]
    private bool _hasToast;

    private DateTime _toastUntil;

    private bool _shutdown;
    private DispatcherTimer? _feedTimer;
    private Observer _observer;

    [ObservableProperty]
    private DxpeditionRow? _selectedDxpedition;

    /// <summary>
    /// Keeps feed refreshes from overlapping when a timer tick comes while the last fetch is still
    /// running.
    /// </summary>
    private bool _feedsBusy;

    [ObservableProperty]
    private SatRow? _selectedSat;

    // PSK Reporter ingestion
    private volatile bool _pskDirty;

    [ObservableProperty]
    private PskRow? _selectedPsk;

    /// <summary>
    /// Makes sure the PSK handler is attached only once.
    /// </summary>
    private bool _pskHooked;

    private DalvoBexConfig? _ral;
    private LogbookTracker? _logWatcher;
    private IRigLink? _rig;
    private bool _ralLinked;
    private bool _startupArgsApplied;
    private bool _ralRadio;
    private DalvoBexRadio? _ralRig;
    [ObservableProperty]
    private bool _rigTx;

    [ObservableProperty]
    private bool _rigConnected;

    [ObservableProperty]
    private bool _ralFound;

    [ObservableProperty]
    private QsoRow? _selectedQso;
    /// <summary>
    /// Largest number of logged QSOs drawn on the map.
    /// </summary>
    private const int QsoMapMax = 500;
    private DalvoBexTcpLink? _tcp;
    /// <summary>
    /// Together with _tcpLostUtc, this tells a dropped link apart from one that never connected, so
    /// the time of the loss can be measured.
    /// </summary>
    private bool _tcpWasConnected;
    private DateTime _tcpLostUtc;
    private const string DalvoBexDxSource = "Rig and Log";

    private DispatcherTimer? _solarTimer;

    [ObservableProperty]
    private Bitmap? _sdoImage;

    [ObservableProperty]
    private int _sdoIndex;

    /// <summary>
    /// Same guard for the solar image fetch.
    /// </summary>
    private bool _solarBusy;

    // DX cluster ingestion
    private const int MaxClusterRows = 250;
    /// <summary>
    /// The map shows fewer cluster spots than the table keeps (MaxClusterRows), which keeps redraws
    /// cheap.
    /// </summary>
    private const int MaxDxOnMap = 300;
    private bool _fetchingActivations;
    private bool _fetchingSummit;

    [ObservableProperty]
    private bool _clusterConnected;

    [ObservableProperty]
    private bool _onlyNew;

    [ObservableProperty]
    private SpotRow? _selectedSpot;

    /// <summary>Selected activations-source header row.</summary>
    [ObservableProperty]
    private SpotRow? _selectedActivation;

    // VOACAP propagation prediction
    private DispatcherTimer? _voacapDebounce;
    /// <summary>
    /// Sequence number for VOACAP requests. A result whose number no longer matches the latest
    /// request is stale and should be dropped.
    /// </summary>
    private int _voacapSeq;

    /// <summary>Latest VOACAP prediction (or null while computing).</summary>
    [ObservableProperty]
    private VoacapPrediction? _prediction;

    /// <summary>True while a prediction is being computed.</summary>
    [ObservableProperty]
    private bool _voacapBusy;

    /// <summary>Selected mode index into <see cref="VoacapPresets.Modes"/>.</summary>
    [ObservableProperty]
    private int _voacapModeIndex;

    /// <summary>Selected power index into <see cref="VoacapPresets.Powers"/>.</summary>
    [ObservableProperty]
    private int _voacapPowerIndex;

    /// <summary>Selected antenna index into <see cref="VoacapPresets.Antennas"/>.</summary>
    [ObservableProperty]
    private int _voacapAntennaIndex;

    /// <summary>
    /// Set while values from the rig-and-log link are being written, so their change handlers can
    /// tell those writes apart from user edits.
    /// </summary>
    private bool _applyingRal;
    private double? _ralGainDbi;
    private double? _ralPowerW;
    private double? _ralNoise;
    /// <summary>
    /// The tuple holds the SNR figures received over the rig-and-log link, kept together so all
    /// three change at once.
    /// </summary>
    private (double Phone, double Cw, double Data)? _ralSnr;
    private int? _ralMode;

    // WSJT-X ingestion
    private const int MaxDecodes = 600;
    /// <summary>
    /// Caps the decoded-call table at this many distinct calls, kept separate from MaxDecodes,
    /// which bounds the raw decode buffer.
    /// </summary>
    private const int MaxDecodeRows = 200; // distinct decoded calls in the table
    /// <summary>
    /// Volatile because decode packets arrive off the UI thread. The flag only marks that the table
    /// needs rebuilding on the next UI pass.
    /// </summary>
    private volatile bool _decodesDirty;
    /// <summary>
    /// Volatile so the UI thread reads the latest status reference set by the receiving thread. The
    /// reference is replaced as a whole, never edited in place.
    /// </summary>
    private volatile WsjtxStatus _wsjtxStatusMsg;
    private DateTime _wsjtxLastPacket;

    /// <summary>Whether WSJT-X is transmitting.</summary>
    [ObservableProperty]
    private bool _wsjtxTransmitting;

    /// <summary>Whether WSJT-X is decoding.</summary>
    [ObservableProperty]
    private bool _wsjtxActive;

    /// <summary>Decodes-tab filter toggle.</summary>
    [ObservableProperty]
    private bool _decodesOnlyCq;

    /// <summary>Selected decode row.</summary>
    [ObservableProperty]
    private DecodeRow? _selectedDecode;
}
