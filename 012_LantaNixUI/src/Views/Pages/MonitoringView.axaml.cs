using Avalonia.Controls;

namespace LantaNix.UI.Views.Pages
{
    /// <summary>
    /// Code-behind for the monitoring page; its markup is in the XAML file.
    /// </summary>
    public class MonitoringView : UserControl
    {
        public MonitoringView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips loading the markup, leaving the control empty.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
