/*
 * Code-behind that only loads the version view's XAML.
 */
using Avalonia.Controls;

namespace Jalvitec.UI.Views;

public partial class VersionView : UserControl
{
    public VersionView()
    {
        InitializeComponent();
    }
}
