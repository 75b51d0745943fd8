/*
 * Constructs this user control, running its component initialization as the constructor's only
 * step.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LantaNix.UI.Views.Components.Modules
{
    public partial class WebcamTranscoderView : UserControl
    {
        public WebcamTranscoderView()
        {
            this.InitializeComponent();
        }
    }
}
