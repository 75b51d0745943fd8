/*
 * Handles the main window's input and commands, all through the shared ViewModel, _logger and the
 * Program.Services container. Key presses are mapped to hotkeys that reuse the same click handlers
 * as the menus. Adding modules, adding groups and importing fall back to a paywall only when the
 * view model returns nothing and the user is not authenticated. JSON import and export go through
 * the platform storage pickers. The move-to-group submenu is rebuilt on every opening, and each
 * entry carries its own request in its Tag. The last part builds a per-type form control into a
 * content host and reuses it while the bound module stays the same.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.Sdk;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Components.Modules;
using LantaNix.UI.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Key = Avalonia.Input.Key;

namespace LantaNix.UI.Desktop;

public partial class MainWindow : Window
{
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // While the templates host is open, every key, Escape included, returns without setting
        // Handled, so the event keeps routing to that host.
        if (TranscoderTemplatesHost.ViewModel.IsOpen)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape closes the detail panel
            if (ViewModel?.IsDetailPanelOpen == true)
            {
                ViewModel.CloseDetailPanelCommand.Execute(null);
            }

            // Escape is consumed even when no detail panel is open, so it never reaches later
            // handlers.
            e.Handled = true;
            return;
        }

        // The workspace flag is true unless IsTranscoderWorkspace is explicitly false; with a null
        // ViewModel, null != false evaluates to true.
        var hotkey = MainWindowHotkeys.Resolve(e.Key, e.KeyModifiers, ViewModel?.IsTranscoderWorkspace != false);
        switch (hotkey)
        {
            // Unmapped keys return before Handled is set, so ordinary typing still reaches focused
            // controls.
            case MainWindowHotkey.None:
                return;

            case MainWindowHotkey.AddGroup:
                // The click handlers are reused with a null sender; neither AddGroup_Click nor
                // ImportModule_Click reads its sender.
                AddGroup_Click(null, new RoutedEventArgs());
                break;

            case MainWindowHotkey.ToggleLogs:
            {
                ViewModel?.ToggleLogsPanelCommand.Execute(null);
                break;
            }

            case MainWindowHotkey.ToggleWorkspace:
            {
                // Without playout access nothing toggles, but the key is still marked handled at
                // the end.
                if (ViewModel?.CanAccessPlayout == true)
                    ViewModel.ToggleWorkspaceCommand.Execute(null);
                break;
            }

            case MainWindowHotkey.ImportModule:
                ImportModule_Click(null, new RoutedEventArgs());
                break;

            case MainWindowHotkey.StartSelectedModule:
            case MainWindowHotkey.StopSelectedModule:
            case MainWindowHotkey.RestartSelectedModule:
            {
                var module = ViewModel?.SelectedModule;
                // Never target a group — only plain modules.
                if (module is null || module.IsGroup) return;
                // If no plain module is selected, the early return skips setting Handled, so the
                // key propagates.
                if (hotkey == MainWindowHotkey.StartSelectedModule)
                    ViewModel!.StartModuleCommand.Execute(module);
                else if (hotkey == MainWindowHotkey.StopSelectedModule)
                    ViewModel!.StopModuleCommand.Execute(module);
                else
                    ViewModel!.RestartModuleCommand.Execute(module);
                break;
            }

            default:
                // Every hotkey not listed above is treated as an add-module shortcut and converted
                // to a type key.
                AddModuleByType(MainWindowHotkeys.ModuleTypeOf(hotkey));
                break;
        }
        // Reached only by cases that break out of the switch; cases that return leave the event
        // unhandled.
        e.Handled = true;
    }

    private void EmptyStateAddModule_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control ctl) return;

        // The modules flyout opens anchored to whichever empty-state control was clicked.
        ModulesButton.Flyout?.ShowAt(ctl);
    }

    private void AddModule_Click(object? sender, RoutedEventArgs e)
    {
        // The module type key travels in the menu item's Tag; other senders or non-string tags do
        // nothing.
        if (sender is MenuItem { Tag: string typeKey })
        {
            AddModuleByType(typeKey);
        }
    }

    private void AddModuleByType(string typeKey)
    {
        if (ViewModel == null) return;
        var module = ViewModel.Items.AddModule(typeKey);
        // A null result means the module was not added; the paywall appears only for
        // unauthenticated users, otherwise the refusal is silent.
        if (module == null)
        {
            if (!ViewModel.AuthVm.IsAuthenticated)
                ShowPaywall(Localization.Get("paywallModulesTitle", "More Modules"), Localization.Get("paywallModulesDesc", "Add unlimited modules of any type with the full version."));
            return;
        }
        _logger?.Info("App", $"Module added: {module.Name} ({typeKey})");
        // The active count is refreshed only after a successful add.
        ViewModel.UpdateActiveCount();
    }

    private void AddGroup_Click(object? sender, RoutedEventArgs e)
    {
        // With a null ViewModel the group is null, and the ViewModel check below stops the paywall
        // from showing.
        var group = ViewModel?.Items.AddGroup();
        if (group != null)
        {
            _logger?.Info("App", $"Group added: {group.Name}");
            return;
        }

        if (ViewModel != null && !ViewModel.AuthVm.IsAuthenticated)
            ShowPaywall(Localization.Get("paywallGroupsTitle", "Groups"), Localization.Get("paywallGroupsDesc", "Organize your modules into groups for easier management."));
    }

    private async void ImportModule_Click(object? sender, RoutedEventArgs e)
    {
        // Unauthenticated users are stopped before any picker opens; with a null ViewModel the
        // picker opens, but its result is ignored below.
        if (ViewModel != null && !ViewModel.AuthVm.IsAuthenticated)
        {
            ShowPaywall(Localization.Get("paywallImportTitle", "Import Modules"), Localization.Get("paywallImportDesc", "Import module configurations from JSON files."));
            return;
        }

        var storage = StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = Localization.Get("windowTitleImport", "Import Module"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("JSON")
                {
                    Patterns = new[] { "*.json" }
                }
            }
        };

        // A cancelled picker returns an empty list, so nothing happens.
        var result = await storage.OpenFilePickerAsync(options);
        if (result.Count > 0 && ViewModel != null)
        {
            try
            {
                // Only the first file is read, which matches AllowMultiple being false.
                await using var stream = await result[0].OpenReadAsync();
                using var reader = new StreamReader(stream);
                var json = await reader.ReadToEndAsync();

                // The localized suffix is passed to the parser; a null batch falls through both
                // branches below with nothing added and nothing logged.
                var batch = GroupTransfer.Parse(json, Localization.Get("importedSuffix", " (imported)"));
                if (batch is not null)
                {
                    // A non-null notice means the batch was refused; it is shown to the user and
                    // the method returns before any success is logged.
                    var notice = ViewModel.TryAddBatch(batch);
                    if (notice is not null)
                    {
                        ViewModel.ShowGroupNotice(notice, MainViewModel.GroupNoticeAction.None, null);
                        return;
                    }
                }

                // A batch with a group logs its module count and announces copies; otherwise it is
                // logged as a single module taken from Modules[0].
                if (batch?.Group is { } group)
                {
                    _logger?.Info("App", $"Imported group: {group.Name} with {batch.Modules.Count} module(s)");
                    ViewModel.AnnounceCopies(group);
                }
                else if (batch is not null)
                {
                    _logger?.Info("App", "Imported module: " + batch.Modules[0].Name);
                }
            }
            catch (Exception ex)
            {
                // Read, parse and add failures are only logged, because an async void handler has
                // no caller to pass an exception to.
                _logger?.Error("App", "Import failed: " + ex.Message, ex);
            }
        }
    }

    private async void RemoveModule_Click(object? sender, RoutedEventArgs e)
    {
        ModuleModel? module = null;
        // Both the row button and the context-menu item carry the module as their DataContext.
        if (sender is Button { DataContext: ModuleModel m }) module = m;
        else if (sender is MenuItem { DataContext: ModuleModel m2 }) module = m2;

        if (module == null || ViewModel == null) return;

        // The name is captured before removal so the log line can still use it afterwards.
        var name = module.Name;

        var confirmLabel = Localization.Get("moduleContextRemove", "Remove") + " \"" + name + "\"?";
        // The note that children stay in the list is added only for groups that actually have
        // children.
        if (module.IsGroup && module.Children.Count > 0)
            confirmLabel += "\n" + Localization.Get("moduleRemoveGroupKeepsModules", "Its modules stay in the list.");

        var dialog = new ConfirmDialog(confirmLabel);
        await dialog.ShowDialog(this);
        // Result is read after the modal dialog closes; declining leaves the module untouched.
        if (dialog.Result)
        {
            _logger?.Info("App", "Removing module: " + name);
            ViewModel.RemoveModuleCommand.Execute(module);
        }
    }

    private async void ExportModule_Click(object? sender, RoutedEventArgs e)
    {
        ModuleModel? module = null;
        // Only context-menu items start an export; a module without a MenuItem sender returns
        // immediately.
        if (sender is MenuItem { DataContext: ModuleModel m }) module = m;

        if (module == null) return;

        if (module.IsGroup)
        {
            // Groups use a separate export path and never reach the single-module save picker.
            await ExportGroupAsync(module);
            return;
        }

        var storage = StorageProvider;
        var options = new FilePickerSaveOptions
        {
            Title = Localization.Get("windowTitleExport", "Export Module"),
            SuggestedFileName = module.Name + ".json",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("JSON")
                {
                    Patterns = new[] { "*.json" }
                }
            }
        };

        var result = await storage.SaveFilePickerAsync(options);
        // A null result means the save dialog was cancelled.
        if (result != null)
        {
            try
            {
                // The module is first converted to a snapshot and then serialized as indented
                // JSON.
                var snapshot = ItemsViewModel.SerializeModule(module);
                var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
                // The await-using declarations dispose in reverse order, so the writer flushes
                // into the stream before the stream closes.
                await using var stream = await result.OpenWriteAsync();
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(json);
                _logger?.Info("App", "Module exported: " + module.Name);
            }
            catch (Exception ex)
            {
                _logger?.Error("App", "Export failed: " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// The submenu is rebuilt on every opening, so it always reflects the current groups.
    /// </summary>
    private void ModuleContextMenu_Opening(object? sender, CancelEventArgs e)
    {
        if (sender is not ContextMenu contextMenu) return;
        if (contextMenu.PlacementTarget?.DataContext is not ModuleModel module) return;
        if (ViewModel == null) return;

        MenuItem? moveMenu = null;
        foreach (var item in contextMenu.Items)
        {
            // The submenu is found by its "moveToGroup" tag; a menu without it is left unchanged.
            if (item is MenuItem { Tag: string tag } mi && tag == "moveToGroup")
            {
                moveMenu = mi;
                break;
            }
        }

        if (moveMenu == null) return;
        // Entries from the previous opening are cleared so that stale groups do not pile up.
        moveMenu.Items.Clear();

        // Targets exclude the module's current group and the module itself; for example, a module
        // in group A, with groups A and B present, is offered only B.
        var targets = ViewModel.Items.Modules
            .Where(m => m.IsGroup && m.Id != module.GroupId && m.Id != module.Id)
            .ToList();

        // With no targets, a single disabled placeholder makes the empty submenu explain itself.
        if (targets.Count == 0)
        {
            moveMenu.Items.Add(new MenuItem
            {
                Header = Localization.Get("moveToGroupEmpty", "No groups"),
                IsEnabled = false
            });
            return;
        }

        foreach (var group in targets)
        {
            var item = new MenuItem
            {
                Header = group.Name,
                Tag = new MoveToGroupRequest(module, group)
            };
            item.Click += MoveToGroupTarget_Click;
            moveMenu.Items.Add(item);
        }
    }

    private void MoveToGroupTarget_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: MoveToGroupRequest request }) return;
        if (ViewModel == null) return;

        // Saving right after the move persists the new parent.
        ViewModel.Items.MoveToGroup(request.Module, request.Group);
        ViewModel.Items.SaveToConfig();
        _logger?.Info("App", $"Module '{request.Module.Name}' moved to group '{request.Group.Name}'");
    }

    private void MoveToRoot_Click(object? sender, RoutedEventArgs e)
    {
        var module = GetModuleFromSender(sender);
        if (module is null || ViewModel is null) return;
        // A module with no GroupId is already at the root, so nothing is moved or saved.
        if (string.IsNullOrEmpty(module.GroupId)) return;

        ViewModel.Items.MoveToRoot(module);
        ViewModel.Items.SaveToConfig();
        _logger?.Info("App", $"Module '{module.Name}' moved to root");
    }

    private void AdBanner_Tapped(object? sender, TappedEventArgs e)
    {
        var href = ViewModel?.BannerHref;
        if (!string.IsNullOrWhiteSpace(href))
        {
            // UseShellExecute lets the operating system open the address with its default handler;
            // a failure is logged only at debug level.
            try { Process.Start(new ProcessStartInfo(href) { UseShellExecute = true }); }
            catch (Exception ex) { _logger?.Debug("App", "Ad click failed: " + ex.Message); }
        }
    }

    private void TagLink_Tapped(object? sender, TappedEventArgs e)
    {
        // The target address comes from the tapped control's string Tag; a blank or missing tag
        // does nothing.
        if (sender is Control { Tag: string url } && !string.IsNullOrWhiteSpace(url))
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { _logger?.Debug("App", "Link open failed: " + ex.Message); }
        }
    }

    private void DetailModuleFormHost_DataContextChanged(object? sender, System.EventArgs e)
    {
        // The detail panel rebuilds its form whenever the bound item changes.
        if (sender is ContentControl host) LoadDetailModuleForm(host);
    }

    private void ModuleFormHost_Loaded(object? sender, RoutedEventArgs e)
    {
        // Inline hosts are queued at Loaded rather than filled at once.
        if (sender is ContentControl host) QueueInlineModuleForm(host);
    }

    private void PopulateModuleForm(ContentControl host, bool isInline)
    {
        // With no module bound, the host is cleared so no stale form stays visible.
        if (host.DataContext is not ModuleModel module)
        {
            host.Content = null;
            return;
        }

        // Reuse the existing form when the ModuleModel is unchanged so that
        // collapse/expand doesn't tear down and recreate every field control.
        if (host.Content is Control existing &&
            ReferenceEquals(existing.DataContext, module))
        {
            return;
        }

        // The type string selects the form; each injected service resolves to null when the
        // container is null or the service is not registered, and an unknown type yields null.
        Control? form = module.Type switch
        {
            "custom process"              => new CustomProcessView(),
            "stream recorder"             => new StreamRecorderView(),
            "web radio"                   => new WebRadioView(),
            "web transcoder hd"           => new WebTranscoderHDView
            {
                AppService = Program.Services?.GetService<IAppService>(),
                EncoderProbe = Program.Services?.GetService<EncoderProbe>(),
                VideoDeviceProbe = Program.Services?.GetService<HardwareVideoDeviceProbe>()
            },
            "input directshow"            => new InputDeviceCaptureView
            {
                DeviceEnumerator = Program.Services?.GetService<IDeviceEnumerator>(),
                AppService = Program.Services?.GetService<IAppService>(),
                EncoderProbe = Program.Services?.GetService<EncoderProbe>(),
                VideoDeviceProbe = Program.Services?.GetService<HardwareVideoDeviceProbe>()
            },
            "webcam transcoder 720p"      => new WebcamTranscoderView
            {
                AppService = Program.Services?.GetService<IAppService>(),
                EncoderProbe = Program.Services?.GetService<EncoderProbe>(),
                VideoDeviceProbe = Program.Services?.GetService<HardwareVideoDeviceProbe>()
            },
            "controlled custom process"   => new ControlledCustomProcessView(),
            "srt gateway"                 => new SrtGatewayView { AppService = Program.Services?.GetService<IAppService>() },
            "relay"                       => new RelayView { AppService = Program.Services?.GetService<IAppService>() },
            "thumbnail"                   => new ThumbnailView { AppService = Program.Services?.GetService<IAppService>() },
            "transcoder"                  => new TranscoderView { AppService = Program.Services?.GetService<IAppService>(), DecoderProbe = Program.Services?.GetService<HardwareDecodeProbe>(), EncoderProbe = Program.Services?.GetService<EncoderProbe>(), VideoDeviceProbe = Program.Services?.GetService<HardwareVideoDeviceProbe>() },
            "screen capture"              => new ScreenCaptureView { DeviceEnumerator = Program.Services?.GetService<IDeviceEnumerator>(), AppService = Program.Services?.GetService<IAppService>(), EncoderProbe = Program.Services?.GetService<EncoderProbe>(), VideoDeviceProbe = Program.Services?.GetService<HardwareVideoDeviceProbe>() },
            _                             => null
        };

        if (form is not null)
        {
            form.DataContext = module;
            if (form is TranscoderView transcoder)
                transcoder.SetTemplateUndoAvailable(TemplateDialogs.HasUndoFor(module));
            if (isInline)
                form.Classes.Add("inline");
            host.Content = form;
        }
        else
        {
            // An unknown type hides the host and leaves its Content unchanged.
            host.IsVisible = false;
        }
    }
}
