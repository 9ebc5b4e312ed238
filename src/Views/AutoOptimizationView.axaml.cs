/*
 * Avalonia user control whose constructor loads its layout from the paired AXAML markup.
 */
using Avalonia.Controls;
namespace Jalvitec.UI.Views;

public partial class AutoOptimizationView : UserControl
{
    public AutoOptimizationView()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }
}
