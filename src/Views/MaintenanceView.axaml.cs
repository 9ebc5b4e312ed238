/*
 * Code-behind that only loads the maintenance view's XAML.
 */
using Avalonia.Controls;

namespace Jalvitec.UI.Views;

public partial class MaintenanceView : UserControl
{
    public MaintenanceView()
    {
        InitializeComponent();
    }
}
