using CommunityToolkit.Mvvm.ComponentModel;
using HamClock.Core.Spots;

namespace HamClock.App.ViewModels;

/// <summary>
/// An editable copy of a cluster node for the settings window.
/// </summary>
public sealed partial class ClusterNodeVm : ObservableObject
{
    /// <summary>
    /// The node this copy was made from, or null for a node added in the window.
    /// </summary>
    public DxClusterNode? Original { get; init; }
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _login = "";
    [ObservableProperty] private bool _enabled;

    /// <summary>Editable copy of a saved node; the address in the form TryParseAddress reads back.</summary>
    public static ClusterNodeVm From(DxClusterNode n) =>
        new() { Original = n, Address = n.Name, Login = n.Login, Enabled = n.Enabled };
}
