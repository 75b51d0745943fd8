/*
 * Builds a module group's context menu and runs its actions: replacing text in addresses,
 * exporting, and removing the group with or without its modules. Each action goes through a dialog
 * and logs failures instead of throwing. The file also keeps each module's single settings form in
 * one place. Inline form hosts are queued and refilled on the UI dispatcher after visibility or
 * data-context changes, and the detail panel takes the form away from inline hosts. The remaining
 * members open transcoder template dialogs, copy to the clipboard, pick paywall text, and turn
 * posted confirmation dialogs into awaitable `Task<bool>` results.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.BuiltIn.Transcoder.Templates;
using LantaNix.UI.Controls;
using LantaNix.UI.Services;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Components.Modules;
using LantaNix.UI.Views.Dialogs;
using LantaNix.UI.Views.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.UI.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a flat list of controls for a group's menu. Enabled states are worked out once, from
    /// the child count at build time, and do not update later.
    /// </summary>
    internal System.Collections.Generic.List<Control> BuildGroupMenu(MainViewModel vm, LantaNix.Modules.Sdk.ModuleModel group)
    {
        // Counted from the view model's item list, not from `group.Children`. When it is zero,
        // Restart, Replace, Move and Remove-with-modules are disabled.
        var childCount = vm.Items.GetGroupChildren(group.Id).Count();

        var move = new MenuItem
        {
            Header = Localization.Get("groupMenuMove", "Move modules"),
            Tag = "groupMenuMove",
            IsEnabled = childCount > 0
        };
        // The first Move entry passes a null target, which means the top level. It stays enabled
        // even for an empty group, because the group itself can still move.
        var items = new System.Collections.Generic.List<Control>
        {
            GroupMenuItem(
                "groupMenuMoveRoot",
                "To the top level",
                () => vm.MoveGroupCommand.Execute(new MainViewModel.GroupMove(group, null)),
                isEnabled: true)
        };
        // Every other group becomes a target and only the group itself is skipped. `ToList` takes
        // a snapshot, so the entries stay fixed even if `Groups` changes later.
        foreach (var target in vm.Items.Groups.Where(other => other.Id != group.Id).ToList())
        {
            var entry = new MenuItem
            {
                Header = target.Name,
                Tag = "groupMenuMoveTo"
            };
            // Each handler captures its own `target`, because a `foreach` variable is fresh on
            // each pass.
            entry.Click += (_, _) => vm.MoveGroupCommand.Execute(new MainViewModel.GroupMove(group, target));
            items.Add(entry);
        }

        move.ItemsSource = items;

        // The async actions are started with `_ =` and not awaited. Each of them catches and logs
        // its own exceptions.
        return
        [
            GroupMenuItem("groupMenuRestart", "Restart all", () => vm.RestartGroupCommand.Execute(group), isEnabled: childCount > 0),
            FlagMenuItem(vm, group, MainViewModel.GroupFlag.Autostart, "groupMenuAutostart", "Autostart: {0}"),
            FlagMenuItem(vm, group, MainViewModel.GroupFlag.AutoRestart, "groupMenuAutoRestart", "Auto-restart: {0}"),
            new Separator(),
            GroupMenuItem(
                "groupReplaceMenu",
                "Replace in addresses…",
                () => _ = OpenReplaceAddressesAsync(group),
                isEnabled: childCount > 0),
            GroupMenuItem("groupMenuDuplicate", "Duplicate group", () => vm.DuplicateGroupCommand.Execute(group)),
            move,
            GroupMenuItem("groupMenuExport", "Export group with modules…", () => _ = ExportGroupAsync(group)),
            new Separator(),
            GroupMenuItem(
                "groupMenuRemoveKeep",
                "Remove group (modules stay)",
                () => _ = RemoveGroupKeepingModulesAsync(group)),
            GroupMenuItem(
                "groupMenuRemoveAll",
                "Remove group with modules…",
                () => _ = RemoveGroupWithModulesAsync(group),
                isEnabled: childCount > 0)
        ];
    }

    /// <summary>
    /// Awaits the work and logs any exception under the group's name without rethrowing it, so a
    /// failed removal never reaches the caller.
    /// </summary>
    private async Task RunAsync(LantaNix.Modules.Sdk.ModuleModel group, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception e)
        {
            _logger?.Error(group.Name, "Group action failed", e);
        }
    }

    /// <summary>
    /// The dialog gets a planning callback, so each preview is computed by the view model against
    /// this group. After the dialog closes, a null plan (cancel) or an empty plan changes nothing.
    /// </summary>
    internal async Task OpenReplaceAddressesAsync(LantaNix.Modules.Sdk.ModuleModel group)
    {
        if (ViewModel is not { } vm) return;

        try
        {
            var dialog = new ReplaceAddressesDialog(
                group.Name,
                (find, replace) => vm.PlanAddressReplacement(group, find, replace));
            await dialog.ShowDialog(this);
            var plan = dialog.Plan;
            // Only a non-empty plan is applied. The dialog's `RestartRunning` choice decides
            // whether running modules are restarted.
            if (plan is { Count: > 0 })
                await vm.ApplyAddressReplacementAsync(group, plan, dialog.RestartRunning);
        }
        catch (Exception e)
        {
            _logger?.Error(group.Name, "Replace in addresses failed", e);
        }
    }

    private async Task ExportGroupAsync(LantaNix.Modules.Sdk.ModuleModel group)
    {
        if (ViewModel is not { } vm) return;

        try
        {
            // A null file means the user cancelled the picker. The method then returns silently,
            // without logging or showing a notice.
            var storage = StorageProvider;
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localization.Get("groupMenuExport", "Export group with modules…"),
                SuggestedFileName = group.Name + ".json",
                FileTypeChoices = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }]
            });
            if (file is null) return;

            // `await using` disposes the writer before the stream, in reverse order of
            // declaration, so the writer's buffered JSON is flushed before the file closes.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(vm.ExportGroup(group));
            _logger?.Info("App", "Group exported: " + group.Name);
            // The notice warns that the export holds the modules' passwords and keys.
            vm.ShowGroupNotice(
                string.Format(
                    Localization.Get(
                        "groupExported",
                        "\"{0}\" is saved with its modules. The file holds their addresses with passwords and keys: keep it like a password."),
                    group.Name));
        }
        catch (Exception e)
        {
            _logger?.Error("App", "Group export failed: " + e.Message, e);
        }
    }

    /// <summary>
    /// Removes only the group through `RemoveModuleCommand`. The extra line saying modules stay
    /// appears only when `group.Children` is non-empty.
    /// </summary>
    private async Task RemoveGroupKeepingModulesAsync(LantaNix.Modules.Sdk.ModuleModel group)
    {
        if (ViewModel is not { } vm) return;

        var message = Localization.Get("moduleContextRemove", "Remove") + $" \"{group.Name}\"?";
        if (group.Children.Count > 0)
            message += "\n" + Localization.Get("moduleRemoveGroupKeepsModules", "Its modules stay in the list.");

        var dialog = new ConfirmDialog(message);
        await dialog.ShowDialog(this);
        // `Result` is true only when the user confirmed. Otherwise nothing happens.
        if (dialog.Result)
            await RunAsync(group, () => vm.RemoveModuleCommand.ExecuteAsync(group));
    }

    private async Task RemoveGroupWithModulesAsync(LantaNix.Modules.Sdk.ModuleModel group)
    {
        if (ViewModel is not { } vm) return;

        // Direct children only. A module inside a child group is that group's business, not this one's.
        var direct = vm.Items.GetGroupChildren(group.Id).ToList();
        // Any status other than exactly "stopped" counts as running. For example, three children
        // with statuses "stopped", "running" and "starting" give running = 2, and the prompt reads
        // "2 of them are running".
        var running = direct.Count(m => m.Status != "stopped");

        var message = string.Format(
            Localization.Get("groupRemoveAllAsk", "Remove the group \"{0}\" and its {1} module(s)?"),
            group.Name, direct.Count);
        if (running > 0)
            message += "\n" + string.Format(Localization.Get("groupRemoveAllRunning", "{0} of them are running and will be stopped."), running);

        var dialog = new ConfirmDialog(message);
        await dialog.ShowDialog(this);
        if (dialog.Result)
            await RunAsync(group, () => vm.RemoveGroupWithModulesCommand.ExecuteAsync(group));
    }

    /// <summary>
    /// Only `IsVisible` changes matter here. The work is handed to the shared queue.
    /// </summary>
    private void InlineModuleFormHost_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Visual.IsVisibleProperty) return;
        if (sender is ContentControl host)
            QueueInlineModuleForm(host);
    }

    private void InlineModuleFormHost_DataContextChanged(object? sender, EventArgs e)
    {
        if (sender is ContentControl host)
            QueueInlineModuleForm(host);
    }

    /// <summary>
    /// The scan is posted so that hosts inside the newly shown or hidden area are in the visual
    /// tree by the time it runs. Hosts are matched by the name "ModuleFormHost".
    /// </summary>
    private void GroupChildrenArea_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Visual.IsVisibleProperty || sender is not Control area) return;

        Dispatcher.UIThread.Post(() =>
        {
            foreach (var host in area.GetVisualDescendants()
                         .OfType<ContentControl>()
                         .Where(host => host.Name == "ModuleFormHost"))
            {
                QueueInlineModuleForm(host);
            }
        });
    }

    /// <summary>
    /// `Add` returning false means this host is already queued, so repeated events collapse into
    /// one refresh. The first post decides who owns the form. The second post, at Background
    /// priority, rechecks the state and fills or clears the host, so any changes between the two
    /// posts are respected.
    /// </summary>
    private void QueueInlineModuleForm(ContentControl host)
    {
        if (!_queuedInlineForms.Add(host))
            return;

        Dispatcher.UIThread.Post(() =>
        {
            if (host.DataContext is LantaNix.Modules.Sdk.ModuleModel module
                && host.IsEffectivelyVisible
                && module.IsSettingsExpanded)
            {
                // The detail panel shows the same module's form. Closing it when it shows this
                // module stops one form being wanted in two places.
                if (ViewModel?.SelectedModule == module && ViewModel?.IsDetailPanelOpen == true)
                    ViewModel.CloseDetailPanelCommand.Execute(null);

                DetachOtherModuleForms(host, module);
            }
            else
            {
                host.Content = null;
            }

            Dispatcher.UIThread.Post(() =>
            {
                // The host leaves the queue before it is filled, so events raised while the form
                // is being built can queue a fresh refresh.
                _queuedInlineForms.Remove(host);
                if (host.IsEffectivelyVisible
                    && host.DataContext is LantaNix.Modules.Sdk.ModuleModel { IsSettingsExpanded: true })
                {
                    PopulateModuleForm(host, true);
                }
                else
                {
                    host.Content = null;
                }
            }, DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Content is cleared at once so the panel never shows the previous module's form while the new
    /// one is pending.
    /// </summary>
    private void LoadDetailModuleForm(ContentControl host)
    {
        host.Content = null;

        var dataContext = host.DataContext;
        if (dataContext is not LantaNix.Modules.Sdk.ModuleModel module)
            return;

        // A module has one settings form. Expanded inline content owns it if the user pressed Settings
        // before opening the detail panel.
        module.IsSettingsExpanded = false;
        DetachOtherModuleForms(host, module);

        Dispatcher.UIThread.Post(() =>
        {
            // The selection may change before the Background post runs. The host is filled only if
            // it still shows the same module, and `false` marks it as not inline.
            if (ReferenceEquals(host.DataContext, module))
                PopulateModuleForm(host, false);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Scans the whole window. Any inline or detail host other than `target` whose content is bound
    /// to this exact module instance is emptied.
    /// </summary>
    private void DetachOtherModuleForms(ContentControl target, LantaNix.Modules.Sdk.ModuleModel module)
    {
        foreach (var host in this.GetVisualDescendants()
                     .OfType<ContentControl>()
                     .Where(host => !ReferenceEquals(host, target)
                                    && host.Name is "ModuleFormHost" or "DetailModuleFormHost"))
        {
            if (host.Content is Control content && content.DataContext is LantaNix.Modules.Sdk.ModuleModel contentModule
                && ReferenceEquals(contentModule, module))
            {
                host.Content = null;
            }
        }
    }

    private void OpenModuleDetails_Click(object? sender, RoutedEventArgs e)
    {
        if (GetModuleFromSender(sender) is not { } module) return;

        // Inline settings are collapsed first. Selection is posted at Background priority so the
        // collapse is handled before the detail panel loads the form.
        module.IsSettingsExpanded = false;
        Dispatcher.UIThread.Post(() => ViewModel?.SelectModuleCommand.Execute(module), DispatcherPriority.Background);
    }

    // --- Transcoder template dialogs -------------------------------------------------

    // Components stay schema-first and do not own a settings/config/files storage concept; the desktop host does.
    public TranscoderTemplateStore? TemplateStoreOverride { get; set; }
    /// <summary>
    /// When null, `OnTemplateRequested` falls back to `IFileDialogService` from `Program.Services`.
    /// The inventory override is passed as it is, even when null.
    /// </summary>
    public IFileDialogService? TemplateFilesOverride { get; set; }
    public TranscoderTemplateHardwareInventory? TemplateInventoryOverride { get; set; }

    public TranscoderTemplatesViewModel? TemplateDialogs => TranscoderTemplatesHost.ViewModel;

    /// <summary>
    /// `Handled` is set first so no other handler processes the request. Without an override or an
    /// app root path, no store can be made, and the editor shows a failure message.
    /// </summary>
    private async void OnTemplateRequested(object? sender, TranscoderTemplateRequestEventArgs e)
    {
        e.Handled = true;
        var root = Program.Services?.GetService<IAppService>()?.RootPath;
        var store = TemplateStoreOverride ?? (root is null ? null : new TranscoderTemplateStore(root));
        if (store is null)
        {
            e.Editor.ShowTemplateMessage(TranscoderTemplateText.Get("OperationFailed"));
            return;
        }

        var module = e.Editor.TemplateModule;
        // The running check is a lambda, so `module.Status` is read each time the dialog asks for
        // it, not once here.
        await TemplateDialogs.OpenAsync(
            e.Editor,
            e.Action,
            store,
            TemplateFilesOverride ?? Program.Services?.GetService<IFileDialogService>(),
            () => module.Status == MainViewModel.StatusRunning,
            TemplateInventoryOverride);
    }

    /// <summary>
    /// Captures a signed decimal after "M:". For example, "M: -23.5" gives "-23.5".
    /// </summary>
    private static readonly Regex EmbeddedMomentaryRx = new(@"M:\s*(-?\d+\.?\d*)", RegexOptions.Compiled);
    /// <summary>
    /// Captures the value after "FTPK:" or "TPK:" only when "dBFS" follows. For example, "TPK: -1.2
    /// dBFS" gives "-1.2".
    /// </summary>
    private static readonly Regex EmbeddedPeakRx = new(@"(?:FTPK|TPK):\s*(-?\d+\.?\d*)\s+dBFS", RegexOptions.Compiled);

    /// <summary>
    /// Does nothing when the window has no top level or no clipboard.
    /// </summary>
    private async Task CopyToClipboard(string text)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
    }

    private void OnViewModelPropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(MainViewModel.SelectedModule))
        {
            // Hide embedded player when selection changes
            EmbeddedPlayerContainer.IsVisible = false;
        }
    }

    /// <summary>
    /// Only "module_limit" and "module_type" get localized text. Any other feature shows the title
    /// "PRO" with an empty message.
    /// </summary>
    private void ShowModuleLimitPaywall(string feature)
{
    var title = feature == "module_limit"
        ? Localization.Get("paywallModuleLimitTitle", "Module limit reached")
        : feature == "module_type"
            ? Localization.Get("paywallModuleTypeTitle", "Premium module type")
            : "PRO";
    var message = feature == "module_limit"
        ? Localization.Get("paywallModuleLimitDesc", "This module exceeds the Free tier limits. Your configuration is untouched — activate a license to start it.")
        : feature == "module_type"
            ? Localization.Get("paywallModuleTypeDesc", "This module type requires an activated license.")
            : "";
    ShowPaywall(title, message);
}

    // Snapshot restore asks through the same styled confirmation as destructive actions.
    private Task<bool> ConfirmSnapshotRestoreAsync(string message)
    {
        // The completion source lets callers on any thread await the answer while the dialog runs
        // on the UI thread. A dialog failure resolves to false, so the caller never waits forever.
        var tcs = new TaskCompletionSource<bool>();
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                var dlg = new ConfirmDialog(message);
                await dlg.ShowDialog(this);
                tcs.TrySetResult(dlg.Result);
            }
            catch (Exception ex)
            {
                _logger?.Error("UI", "Restore confirmation dialog failed", ex);
                tcs.TrySetResult(false);
            }
        });
        return tcs.Task;
    }

    // Group → Replace in addresses… posts the dialog like every other group confirmation here.
    private void OpenReplaceAddressesDialog(LantaNix.Modules.Sdk.ModuleModel group)
    {
        // Posted and not awaited. Errors are caught and logged inside `OpenReplaceAddressesAsync`.
        Dispatcher.UIThread.Post(() => _ = OpenReplaceAddressesAsync(group));
    }

    /// <summary>
    /// Uses the same pattern as snapshot restore. An exception is logged as an update-confirmation
    /// failure and counts as a refusal.
    /// </summary>
    private Task<bool> ConfirmDeveloperUpdateAsync(string message)
    {
        var tcs = new TaskCompletionSource<bool>();
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                var dlg = new ConfirmDialog(message);
                await dlg.ShowDialog(this);
                tcs.TrySetResult(dlg.Result);
            }
            catch (Exception ex)
            {
                _logger?.Error("UI", "Update confirmation dialog failed", ex);
                tcs.TrySetResult(false);
            }
        });
        return tcs.Task;
    }
}
