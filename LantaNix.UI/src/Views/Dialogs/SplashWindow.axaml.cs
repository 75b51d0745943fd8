/*
 * Startup splash window that shows the app version and loads an icon from the first matching path
 * near the app's base directory.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using LantaNix.Core.Abstractions;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>
/// Lightweight splash window shown during app startup.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + Constants.AppVersion;
        LoadIcon();
    }

    private void LoadIcon()
    {
        // Any exception while checking or decoding a file leaves the icon unset, and the window is
        // still constructed.
        try
        {
            // Search common icon locations
            string[] candidates =
            [
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "assets", "icon.ico"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "assets", "icon.ico"),
            ];

            // Paths are tried in order, and the first existing file is used.
            foreach (var path in candidates)
            {
                if (File.Exists(path))
                {
                    SplashIcon.Source = new Bitmap(path);
                    return;
                }
            }
        }
        catch { }
    }
}
