/*
 * Avalonia user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;

namespace Jalvitec.UI.Views;

public partial class NetworkDiagnosticsView : UserControl
{
    public NetworkDiagnosticsView()
    {
        // Loads the markup's controls; skipping it leaves the view empty.
        InitializeComponent();
    }
}
