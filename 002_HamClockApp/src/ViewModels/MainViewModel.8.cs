/*
 * Holds the main view's bindable state: home-station weather and source text, UTC and local
 * clocks, the DX target with its details and badge, and the map's points, satellites, view, style
 * and overlay switches. Each field marked ObservableProperty makes the CommunityToolkit source
 * generator emit a public property named without the underscore, whose setter raises
 * PropertyChanged only when the new value differs, so bound views refresh.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.Core;

namespace HamClock.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private string _deWeather;

    [ObservableProperty]
    private string _deWeatherIcon;

    [ObservableProperty]
    private string _stationSourceText;

    [ObservableProperty]
    private string _utcTime;

    [ObservableProperty]
    private string _utcDate;

    [ObservableProperty]
    private string _localTime;

    [ObservableProperty]
    private string _localDate;

    [ObservableProperty]
    private DateTime _mapTime;

    [ObservableProperty]
    private string _deLocalTime;

    [ObservableProperty]
    private MapMarker _target;

    [ObservableProperty]
    private DxTarget _dx;

    [ObservableProperty]
    private string _dxTitle;

    [ObservableProperty]
    private string _dxOperator;

    /// <summary>
    /// The only nullable field here, so bindings to the generated DxFlag property can receive null.
    /// </summary>
    [ObservableProperty]
    private string? _dxFlag;

    [ObservableProperty]
    private string _dxCountry;

    [ObservableProperty]
    private string _dxZones;

    [ObservableProperty]
    private string _dxGrid;

    [ObservableProperty]
    private string _dxLatLon;

    [ObservableProperty]
    private string _dxBearing;

    [ObservableProperty]
    private string _dxDistance;

    [ObservableProperty]
    private string _dxSun;

    [ObservableProperty]
    private string _dxLocalTime;

    [ObservableProperty]
    private string _dxWeather;

    [ObservableProperty]
    private string _dxWeatherIcon;

    [ObservableProperty]
    private string _dxFreq;

    [ObservableProperty]
    private string _dxBadgeText;

    [ObservableProperty]
    private string _dxBadgeTip;

    [ObservableProperty]
    private IBrush _dxBadgeBackground;

    [ObservableProperty]
    private IBrush _dxBadgeForeground;

    /// <summary>
    /// A change notification comes only when a different list instance is assigned; adding to or
    /// editing the same list raises nothing.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<MapPoint> _mapPoints;

    /// <summary>
    /// Same rule as MapPoints: assign a new list to make bound views redraw.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<MapSat> _mapSats;

    [ObservableProperty]
    private MapViewKind _mapView;

    [ObservableProperty]
    private WorldMapStyleKind _mapStyle;

    [ObservableProperty]
    private bool _showGrid;

    [ObservableProperty]
    private bool _showNight;
}
