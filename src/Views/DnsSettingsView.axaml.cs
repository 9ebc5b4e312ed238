/*
 * Avalonia user control whose constructor loads its layout from the paired markup.
 */
using Avalonia.Controls;

namespace Jalvitec.UI.Views;

public partial class DnsSettingsView : UserControl
{
    public DnsSettingsView()
    {
        InitializeComponent();
    }
}
