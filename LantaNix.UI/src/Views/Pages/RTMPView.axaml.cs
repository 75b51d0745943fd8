using Avalonia.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class RTMPView : UserControl
{
    public RTMPView()
    {
        // Builds the controls declared in the paired XAML file, so it runs first.
        InitializeComponent();
    }
}
