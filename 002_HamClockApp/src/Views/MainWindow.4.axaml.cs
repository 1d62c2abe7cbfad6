using Avalonia.Controls;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
}
