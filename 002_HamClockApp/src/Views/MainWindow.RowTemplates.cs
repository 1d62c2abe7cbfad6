using Avalonia.Controls;
using Avalonia.Controls.Templates;
using HamClock.App.ViewModels;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The list rows are built in code (MainWindowBuilders, BuildSpotRow, BuildSatRow); this
    /// hands them to the lists the XAML declares.
    /// </summary>
    private void SetRowTemplates()
    {
        // The builders never read their provider argument, so null! only satisfies the parameter
        // type.
        ClusterList.ItemTemplate = new FuncDataTemplate<SpotRow>((_, _) => (Control)MainWindowBuilders.BuildClusterRow(null!));
        // Each list gets its own template, and all four build rows from the same spot row layout.
        foreach (var list in new[] { PotaList, SotaList, WwffList, LlotaList })
            list.ItemTemplate = new FuncDataTemplate<SpotRow>((_, _) => BuildSpotRow());
        DecodeList.ItemTemplate = new FuncDataTemplate<DecodeRow>((_, _) => (Control)MainWindowBuilders.BuildDecodeRow(null!));
        SatList.ItemTemplate = new FuncDataTemplate<SatRow>((_, _) => BuildSatRow());
        // ItemsPanel uses FuncTemplate, so each call of the template yields a fresh panel.
        BandChipsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)MainWindowBuilders.BuildWrapPanel(null!));
        BandChipsList.ItemTemplate = new FuncDataTemplate<BandChip>((_, _) => (Control)MainWindowBuilders.BuildChipToggle(null!));
        KpBarsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)MainWindowBuilders.BuildStackPanel(null!));
        KpBarsList.ItemTemplate = new FuncDataTemplate<KpBar>((_, _) => (Control)MainWindowBuilders.BuildKpBar(null!));
        BandConditionsList.ItemTemplate = new FuncDataTemplate<BandConditionRow>((_, _) => (Control)MainWindowBuilders.BuildBandConditionRow(null!));
    }
}
