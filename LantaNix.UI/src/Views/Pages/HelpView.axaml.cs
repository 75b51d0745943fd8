/*
 * Code-behind for a help page control whose content comes from markup.
 */
using Avalonia.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class HelpView : UserControl
{
    public HelpView()
    {
        // Loads the companion markup, so the control has content once it runs.
        InitializeComponent();
    }
}
