/*
 * Provides helpers for the main window: scrolling the log and process output views to their ends,
 * restoring the window before opening the compact view, choosing paywall text for a feature, and a
 * final save on close. Scroll requests and PostToUiThread queue work on the UI thread with Post,
 * so any thread may call them. On close, the modules are saved first, then the settings form, and
 * then language and theme are applied from the saved settings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.Layout;
using MenuItem = Avalonia.Controls.MenuItem;
using LantaNix.UI.ViewModels;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Desktop;

public partial class MainWindow : Window
{
    private void ScrollLogsToEnd()
    {
        // The lookup and scroll are queued on the UI thread, and a viewer that is not found is
        // skipped by the null check.
        Dispatcher.UIThread.Post(() =>
        {
            var sv = this.FindControl<ScrollViewer>("LogsScrollViewer");
            sv?.ScrollToEnd();
        });
    }

    private void ScrollProcessOutputToEnd()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var sv = this.FindControl<ScrollViewer>("ProcessOutputScrollViewer");
            sv?.ScrollToEnd();
        });
    }

    private void RestoreAndOpenCompactView()
    {
        // Setting the state to Normal first takes the window out of a minimized or maximized state
        // before the compact view opens.
        WindowState = WindowState.Normal;
        OpenCompactView();
    }

    private void OnPaywallRequested(string feature)
    {
        // An unknown feature key gets the generic "PRO" title and an empty description, while
        // "webhooks" gets the localized Webhooks title and text.
        var title = feature switch
        {
            "telegram" => Localization.Get("paywallTelegramTitle", "Telegram Notifications"),
            "webhooks" => Localization.Get("paywallWebhooksTitle", "Webhooks"),
            "remote_backup" => Localization.Get("paywallRemoteBackupTitle", "Remote Backups"),
            _ => "PRO"
        };
        var description = feature switch
        {
            "telegram" => Localization.Get("paywallTelegramDesc", "Receive notifications about module events via Telegram."),
            "webhooks" => Localization.Get("paywallWebhooksDesc", "Send event notifications to custom webhook endpoints."),
            "remote_backup" => Localization.Get("paywallRemoteBackupDesc", "Automatically backup configurations to FTP/SFTP servers."),
            _ => ""
        };
        ShowPaywall(title, description);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Final save on exit: the modules as the auto-save saves them (that also stores the card
        // expansions), then the settings form, whose save keeps what other paths stored since start.
        if (ViewModel != null)
        {
            // The handler is removed before saving, so the closed window stops receiving paywall
            // requests.
            ViewModel.SettingsVm.PaywallRequested -= OnPaywallRequested;
            ViewModel.Items.SaveToConfig();
        }
        ViewModel?.SettingsVm.SaveCommand.Execute(null);

        if (Application.Current is App app && ViewModel != null)
        {
            app.LoadLanguage(ViewModel.SettingsVm.Settings.Language);
            app.ApplyTheme(ViewModel.SettingsVm.Settings.Theme);
        }
    }

    internal static void PostToUiThread(Action action)
    {
        Dispatcher.UIThread.Post(action);
    }

    internal static MenuItem CreateMenuItem(string key, string fallback, Action action, bool enabled = true)
    {
        var item = new MenuItem
        {
            Header = Localization.Get(key, fallback),
            IsEnabled = enabled,
            Tag = key
        };
        // The handler ignores its sender and arguments and only runs the action, and the Tag holds
        // the localization key rather than the shown text.
        item.Click += (_, _) => action();
        return item;
    }
}
