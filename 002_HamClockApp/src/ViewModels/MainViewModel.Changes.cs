/*
 * Reacts to observable property changes on the main view model by saving the new values to
 * Settings, raising notifications for the properties that depend on them, and setting dirty flags
 * or starting refreshes. Selection handlers for DX spots, activations, PSK reports, logbook
 * entries, dxpeditions and decodes each build a map target from the selected row and pass it to
 * SelectTarget only when one comes back. The _bandUpdating flag keeps the All-bands handler from
 * acting on its own assignments, and _applyingRal decides whether the VOACAP handlers keep or drop
 * the stored _ral overrides.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.Core.Propagation;

namespace HamClock.App.ViewModels;

/// <summary>Owns the clocks and drives the data fetches.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each of these raises a notification for the matching Has property, so bindings read it again
    /// whenever the backing string changes.
    /// </summary>
    partial void OnMyCallChanged(string value) => OnPropertyChanged(nameof(HasMyCall));
    partial void OnMyFlagChanged(string value) => OnPropertyChanged(nameof(HasMyFlag));
    partial void OnDxOperatorChanged(string value) => OnPropertyChanged(nameof(HasDxOperator));

    /// <summary>Persists the map view and refreshes the projection flags.</summary>
    partial void OnMapViewChanged(MapViewKind value)
    {
        // The view is saved first, and then all three projection flags are raised, because
        // switching views changes more than one of them.
        Settings.MapView = value;
        OnPropertyChanged(nameof(IsFlat));
        OnPropertyChanged(nameof(IsAzimuthal));
        OnPropertyChanged(nameof(IsGlobe));
    }
    partial void OnShowGridChanged(bool value) => Settings.MapGrid = value;
    partial void OnShowNightChanged(bool value) => Settings.MapNight = value;
    partial void OnShowPathsChanged(bool value) => Settings.MapPaths = value;
    partial void OnShowLabelsChanged(bool value) => Settings.MapLabels = value;
    partial void OnShowSatellitesChanged(bool value)
    {
        Settings.MapSatellites = value;
        // Runs a full satellite update at the current UTC time right away, so the toggle shows
        // without waiting for the next tick.
        TickSatellites(DateTime.UtcNow, full: true);
    }
    partial void OnShowMoonChanged(bool value) => Settings.MapMoon = value;
    partial void OnShowCountriesChanged(bool value) => Settings.MapCountries = value;
    partial void OnGlobeRotateChanged(bool value) => Settings.GlobeRotate = value;
    /// <summary>
    /// Layer toggles pass their Settings write to LayerChanged as a delegate instead of assigning
    /// it directly.
    /// </summary>
    partial void OnLayerDxChanged(bool value) => LayerChanged(() => Settings.LayerDx = value);
    partial void OnLayerActivationsChanged(bool value) => LayerChanged(() => Settings.LayerActivations = value);
    partial void OnLayerWsjtxChanged(bool value) => LayerChanged(() => Settings.LayerWsjtx = value);
    partial void OnLayerPskChanged(bool value) => LayerChanged(() => Settings.LayerPsk = value);
    partial void OnLayerQsoChanged(bool value) => LayerChanged(() => Settings.LayerQso = value);

    partial void OnQsoMapModeChanged(int value)
    {
        OnPropertyChanged(nameof(QsoLayerLabel));
        // A mode only means something once the Logbook layer is on.
        if (!LayerQso)
        {
            // This assignment fires OnLayerQsoChanged, so the layer's own setting is handled
            // before the mode setting below.
            LayerQso = true;
        }

        LayerChanged(() => Settings.QsoMapMode = value);
    }
    partial void OnLayerDxpeditionsChanged(bool value) => LayerChanged(() => Settings.LayerDxpeditions = value);
    partial void OnAllBandsChanged(bool value)
    {
        // When the flag is set, the change came from this handler, so returning here stops it from
        // re-entering.
        if (_bandUpdating)
        {
            return;
        }

        if (value)
        {
            // The chips are cleared with the flag set, and BandFilterChanged then runs once after
            // the loop rather than once for each chip.
            _bandUpdating = true;
            foreach (var b in BandChips)
            {
                b.IsOn = false;
            }
            _bandUpdating = false;
            BandFilterChanged();
        }
        else if (!BandChips.Any(c => c.IsOn))
        {
            // Nothing left to select — fall back to All.
            _bandUpdating = true;
            // This assignment calls the handler again, and the guard makes that call return at
            // once, so the chips are not cleared twice.
            AllBands = true;
            _bandUpdating = false;
        }
    }
    partial void OnMapStyleIndexChanged(int value)
    {
        // Keeps the index inside the style list, so with three names an index of 5 becomes 2 and
        // -1 becomes 0. MapStyleNames must not be empty, because Math.Clamp throws when its
        // maximum is below its minimum. Settings stores the enum name.
        MapStyle = (WorldMapStyleKind)Math.Clamp(value, 0, MapStyleNames.Count - 1);
        Settings.MapStyle = MapStyle.ToString();
    }
    partial void OnSelectedDxpeditionChanged(DxpeditionRow? value)
    {
        if (value is null)
        {
            return;
        }

        // A dxpedition row has only a call sign, so the grid is null, the frequency is 0 and the
        // mode is empty.
        var target = TargetFromCallGrid(value.Call, null, 0, "", "dxpedition");
        if (target is not null)
        {
            SelectTarget(target);
        }
    }
    partial void OnSelectedSatChanged(SatRow? value)
    {
        OnPropertyChanged(nameof(HasSelectedSat));
        OnPropertyChanged(nameof(SatFocusText));
        TickSatellites(DateTime.UtcNow, full: true);
        // Raised after the notifications and the satellite update, and skipped when there are no
        // subscribers.
        SatSelectionChanged?.Invoke();
    }
    partial void OnPskShowHeardMeChanged(bool value) => _mapDirty = true;
    partial void OnSelectedPskChanged(PskRow? value)
    {
        if (value is null)
        {
            return;
        }

        var target = TargetFromCallGrid(
            value.Call,
            value.Grid,
            value.Spot.FrequencyHz,
            value.Mode,
            "PSKReporter");
        if (target is not null)
        {
            SelectTarget(target);
        }
    }
    partial void OnRigFrequencyChanged(string value) => OnPropertyChanged(nameof(HasRigFrequency));
    partial void OnSelectedQsoChanged(QsoRow? value)
    {
        if (value is null)
        {
            return;
        }

        var target = TargetFromCallGrid(
            value.Call, value.Qso.TheirGrid, value.Qso.FrequencyHz, value.Mode, "logbook");
        if (target is not null)
        {
            SelectTarget(target);
        }
    }
    partial void OnSdoIndexChanged(int value)
    {
        // An out-of-range index such as -1 is ignored, so Settings keeps the last image.
        if (value < 0 || value >= SdoImages.Count)
        {
            return;
        }

        Settings.SdoImage = SdoImages[value].Code;
        // Setting _nextSdo to MinValue makes the next scheduled fetch due at once. SolarTickAsync
        // is started without being awaited.
        _nextSdo = DateTime.MinValue;
        _ = SolarTickAsync();
    }
    partial void OnClusterSearchChanged(string value) => _spotsDirty = true;
    partial void OnModeCwChanged(bool value) => SpotFilterChanged();
    partial void OnModePhoneChanged(bool value) => SpotFilterChanged();
    partial void OnModeDataChanged(bool value) => SpotFilterChanged();
    partial void OnOnlyNewChanged(bool value) => SpotFilterChanged();
    partial void OnSelectedSpotChanged(SpotRow? value)
    {
        if (value is null)
        {
            return;
        }

        // Cluster spots and activations both build their target from the underlying Spot.
        var target = TargetFromSpot(value.Spot);
        if (target is not null)
        {
            SelectTarget(target);
        }
    }
    partial void OnSelectedActivationChanged(SpotRow? value)
    {
        if (value is null)
        {
            return;
        }

        var target = TargetFromSpot(value.Spot);
        if (target is not null)
        {
            SelectTarget(target);
        }
    }
    partial void OnCurrentHourChanged(int value) => UpdateVoacapSummary();
    partial void OnVoacapModeIndexChanged(int value)
    {
        // A user change clears the stored _ralMode; a change made while _ral values are being
        // applied keeps it.
        if (!_applyingRal)
        {
            _ralMode = null;
        }

        Settings.VoacapMode = value;
        RequestVoacap();
    }
    partial void OnVoacapPowerIndexChanged(int value)
    {
        if (!_applyingRal)
        {
            _ralPowerW = null;
        }

        // Only a valid index is turned into watts for Settings. RequestVoacap still runs for any
        // index.
        if (value >= 0 && value < VoacapPresets.PowersW.Length)
        {
            Settings.VoacapPowerW = VoacapPresets.PowersW[value];
        }

        RequestVoacap();
    }
    partial void OnVoacapAntennaIndexChanged(int value)
    {
        if (!_applyingRal)
        {
            _ralGainDbi = null;
        }

        Settings.VoacapAntenna = value;
        RequestVoacap();
    }
    partial void OnDecodesOnlyCqChanged(bool value) => _decodesDirty = true;
    partial void OnSelectedDecodeChanged(DecodeRow? value)
    {
        if (value is null)
        {
            return;
        }

        // Decodes pass the whole row, unlike the call and grid arguments that the other lists use.
        var target = TargetFromDecode(value);
        if (target is not null)
        {
            SelectTarget(target);
        }
    }
}
