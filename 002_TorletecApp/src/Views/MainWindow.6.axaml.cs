using Avalonia.Controls;

namespace Torletec.App.Views;

public partial class MainWindow : Window
{
}
