/*
 * Code-behind for an authentication page that wires view-only abilities into AuthViewModel
 * whenever it becomes the data context. The Enter key runs the view model's authenticate command.
 * One button click raises an event for outside subscribers. A pointer press on a link opens the
 * URI stored in its Tag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using LantaNix.UI.Controls;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Views.Pages;

public partial class AuthView : UserControl
{
    public AuthView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // 把"复制到剪贴板"能力注入 ViewModel（ViewModel 不持有视觉层引用）
        if (DataContext is AuthViewModel vm)
        {
            // Each change to an AuthViewModel data context assigns this delegate again, replacing
            // any earlier one.
            vm.CopyToClipboard = async text =>
            {
                // The top level is looked up when the copy runs, so a detached view copies
                // nothing.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is not null)
                    await clipboard.SetTextAsync(text);
            };
        }
    }

    private void OnRootKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is AuthViewModel vm)
        {
            vm.AuthenticateCommand.Execute(null);
            // Marking the event handled keeps Enter from bubbling on to parent handlers.
            e.Handled = true;
        }
    }

    // 「查看 Pro 功能」点击 → 通知订阅方
    public event Action? ViewProFeaturesRequested;

    private void ViewProFeatures_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ViewProFeaturesRequested?.Invoke();

    // support@ 邮箱点击 → 由默认邮件客户端打开 mailto:
    private void Link_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only TextBlocks whose Tag holds a string are launched; other senders are ignored.
        if (sender is TextBlock tb && tb.Tag is string uri)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch { /* 没有配置邮件客户端时静默忽略 */ }
        }
    }
}
