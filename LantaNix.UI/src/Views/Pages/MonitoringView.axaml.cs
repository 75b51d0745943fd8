using Avalonia.Controls;

namespace LantaNix.UI.Views.Pages
{
    /// <summary>
    /// Code-behind for the monitoring page; its markup is in the XAML file.
    /// </summary>
    public partial class MonitoringView : UserControl
    {
        public MonitoringView()
        {
            InitializeComponent();
        }
    }
}
