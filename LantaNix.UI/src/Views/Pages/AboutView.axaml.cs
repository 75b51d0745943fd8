/*
 * Code-behind for a page whose clicked text blocks open the URL held in their Tag with the
 * system's default handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace LantaNix.UI.Views.Pages
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void Link_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Other senders, or a missing or blank Tag, do nothing.
            if (sender is TextBlock tb && tb.Tag is string url && !string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    // Shell execution lets the system choose the handler, and any launch failure
                    // is swallowed.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                    {
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // Ignore open errors
                }
            }
        }
    }
}
