using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>
/// Crash report window showing the full exception details with a one-click
/// copy button.
/// </summary>
public partial class ExceptionWindow : Window
{
    private readonly string _fullErrorText;
    private readonly string _clipboardText;

    /// <summary>
    /// Optional callback that returns the current machine ID for the clipboard report.
    /// </summary>
    public static Func<string>? MachineIdProvider { get; set; }

    /// <summary>Design-time / parameterless constructor for XAML tooling.</summary>
    public ExceptionWindow()
    {
        InitializeComponent();
        // Both fields must be set here because they are readonly; the exception constructor
        // overwrites them after chaining to this one.
        _fullErrorText = "";
        _clipboardText = "";
    }

    /// <summary>Build the window for a given exception.</summary>
    public ExceptionWindow(Exception exception) : this()
    {
        // Build the full error detail block
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Exception: {exception.GetType().FullName}");
        sb.AppendLine($"Message: {exception.Message}");
        sb.AppendLine($"Source: {exception.Source}");
        sb.AppendLine();
        sb.AppendLine("--- Stack Trace ---");
        sb.AppendLine(exception.StackTrace ?? "(no stack trace)");

        // Walk inner exceptions
        var inner = exception.InnerException;
        // Each level adds its own header, message and trace, so a chain of three exceptions yields
        // the outer block plus two inner blocks.
        while (inner != null)
        {
            sb.AppendLine();
            sb.AppendLine($"--- Inner Exception: {inner.GetType().FullName} ---");
            sb.AppendLine($"Message: {inner.Message}");
            sb.AppendLine(inner.StackTrace ?? "(no stack trace)");
            inner = inner.InnerException;
        }

        _fullErrorText = sb.ToString();
        ErrorDetails.Text = _fullErrorText;

        // Build the clipboard text with version + OS metadata header
        var machineId = MachineIdProvider?.Invoke() ?? "";
        var clip = new System.Text.StringBuilder();
        clip.AppendLine("=== LantaNix Transcoder — Error Report ===");
        clip.AppendLine();
        clip.AppendLine($"Version: {LantaNix.Core.Abstractions.Constants.AppVersion}");
        clip.AppendLine($"OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")})");
        clip.AppendLine($"Runtime: .NET {Environment.Version}");
        clip.AppendLine($"Machine: {Environment.MachineName}");
        // The Machine ID line is omitted when no provider is set or it returns null or empty.
        if (!string.IsNullOrEmpty(machineId))
            clip.AppendLine($"Machine ID: {machineId}");
        clip.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        clip.AppendLine($"Working Dir: {Environment.CurrentDirectory}");
        clip.AppendLine();
        clip.AppendLine("--- Error ---");
        // The report embeds the same text shown in ErrorDetails, so the details pane and clipboard
        // never differ.
        clip.AppendLine(_fullErrorText);
        _clipboardText = clip.ToString();

        // Bottom version footer
        VersionLabel.Text = $"v{LantaNix.Core.Abstractions.Constants.AppVersion} — {Environment.OSVersion.Platform}";
    }

    private async void CopyError_Click(object? sender, RoutedEventArgs e)
    {
        // Clipboard is null when the window has no top level attached; then the click does nothing
        // and no confirmation is shown.
        if (Clipboard != null)
        {
            await Clipboard.SetTextAsync(_clipboardText);

            // Briefly change button text to confirm copy succeeded
            if (sender is Button btn)
            {
                var original = btn.Content;
                btn.Content = "✓";
                await Task.Delay(1500);
                // Restores whatever Content the button had, so the bound localized label returns
                // after 1.5 s; a second click inside that window captures "✓" as the original.
                btn.Content = original;
            }
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    // ── Singleton: close any existing exception window before showing a new one ──
    private static ExceptionWindow? _current;

    /// <summary>
    /// Show a new exception window. If one is already open, close it first
    /// so we don't stack up error dialogs on cascading failures.
    /// </summary>
    public static ExceptionWindow ShowSingle(Exception ex)
    {
        // Closing the previous window raises its Closed handler, which only clears _current if it
        // still points at that window; _current is reassigned just after.
        try { _current?.Close(); } catch { /* already closing */ }
        var win = new ExceptionWindow(ex) { Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        _current = win;
        // The handler compares against win so that a window closed by a later ShowSingle call does
        // not clear the newer _current that replaced it.
        win.Closed += (_, _) => { if (_current == win) _current = null; };
        win.Show();
        return win;
    }
}
