/*
 * Code-behind for an update prompt dialog whose two dismiss handlers forward to MainViewModel
 * commands before closing the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>
/// 有新版本时的美化提示窗口：版本信息 + 新版特性 + 立即更新 / 稍后 / 本版跳过。
/// </summary>
public partial class UpdateAvailableWindow : Window
{
    public UpdateAvailableWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sets the view model as DataContext so the XAML bindings and the handlers below reach its
    /// commands.
    /// </summary>
    public UpdateAvailableWindow(MainViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void RemindLater_Click(object? sender, RoutedEventArgs e)
    {
        // Without a MainViewModel context the command is skipped, but Close still runs, so the
        // dialog dismisses anyway.
        if (DataContext is MainViewModel vm)
            vm.RemindUpdateLaterCommand.Execute(null);
        Close();
    }

    /// <summary>
    /// Fires on pointer press rather than a routed Click event.
    /// </summary>
    private void Skip_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.SkipUpdateVersionCommand.Execute(null);
        Close();
    }
}
