/*
 * Copies a clicked control's string Tag to the system clipboard; all three handlers share one
 * helper that reaches the clipboard through the window's top level.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>替换服务器地址对话框（只读列表，行列双击复制）</summary>
public partial class ReplaceAddressDialog : Window
{
    public ReplaceAddressDialog()
    {
        InitializeComponent();
    }

    private void OnCopyTitle(object? sender, RoutedEventArgs e)
    {
        // A sender that isn't a Control, or a Tag that isn't a string, copies nothing.
        if ((sender as Control)?.Tag is string t)
        {
            CopyToClipboard(t);
        }
    }

    private void OnCopyBefore(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is string t)
        {
            CopyToClipboard(t);
        }
    }

    private void OnCopyAfter(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is string t)
        {
            CopyToClipboard(t);
        }
    }

    private void CopyToClipboard(string text)
    {
        var top = TopLevel.GetTopLevel(this);
        // The copy task isn't awaited. It is skipped when there is no top level or clipboard.
        top?.Clipboard?.SetTextAsync(text);
    }
}
