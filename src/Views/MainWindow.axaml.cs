using Avalonia.Controls;

namespace Jalvitec.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The XAML bindings expect a MainWindowViewModel as DataContext.
    /// </summary>
    public MainWindow()
    {
        // Loads the XAML layout; without it the window is empty.
        InitializeComponent();
    }
}
