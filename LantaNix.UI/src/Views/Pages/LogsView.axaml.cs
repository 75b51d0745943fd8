/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class LogsView : UserControl
{
    public LogsView()
    {
        InitializeComponent();
    }
}
