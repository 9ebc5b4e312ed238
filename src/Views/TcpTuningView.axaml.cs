/*
 * Avalonia user control that loads its XAML markup when constructed.
 */
namespace Jalvitec.UI.Views
{
    using Avalonia.Controls;
    using Avalonia.Markup.Xaml;

    public class TcpTuningView : UserControl
    {
        public TcpTuningView()
        {
            InitializeComponent(true);
        }

        /// <summary>
        /// With false, the XAML markup is not loaded.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
