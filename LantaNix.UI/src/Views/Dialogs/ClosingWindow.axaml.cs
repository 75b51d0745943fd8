/*
 * Defines a window with no logic of its own; its content comes from the paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LantaNix.UI.Views.Dialogs
{
    public partial class ClosingWindow : Window
    {
        public ClosingWindow()
        {
            // Loads the paired markup; without this call the window shows none of it.
            InitializeComponent();
        }
    }
}
