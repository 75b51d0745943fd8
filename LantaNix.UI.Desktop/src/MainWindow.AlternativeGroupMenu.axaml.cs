/*
 * Opens the shared GroupContextMenu for a group item, works out which group each menu command
 * targets, and sends rename, delete and remove actions to that group. The target is resolved from
 * a button's Tag, the menu's PlacementTarget, the control stored in the menu's Tag, or the fields
 * _contextMenuGroup and _mainMenuTargetGroup. Opening the menu sets _isGroupContextMenuOpen and
 * closing clears it along with _contextMenuGroup, refreshing selection state both times. Dynamic
 * module-count groups never get the menu or rename, but deleting one first removes its nested
 * groups.
 */
using Avalonia.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Core;
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Conversion;
using LantaNix.Core.Localization;
using LantaNix.Core.Utilities;
using LantaNix.Hub.Client;
using LantaNix.Hub.Client.Proto;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.Sdk;
using LantaNix.Platform.Windows.Utilities;
using LantaNix.UI;
using LantaNix.UI.Models;
using LantaNix.UI.Utilities;
using LantaNix.UI.Services;
using LantaNix.Update;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace LantaNix.UI.Desktop;

public partial class MainWindow : Window
{
    private async void GroupMenuButton_Click(object? sender, RoutedEventArgs e)
    {
        await ShowGroupMenuAsync(sender);
    }

    private void GroupContext_RenameClick(object? sender, RoutedEventArgs e)
    {
        var group = GetGroupFromMenu(sender);
        // Dynamic module-count groups keep their generated name, so rename is ignored for them.
        if (group is null || _isDynamicModuleCountGroup(group))
            return;

        _isPointerStartingDrag = false; // 阻止鼠标松开事件干扰
        group.IsEditing = true;

        if (group.IsExpanded)
        {
            // The Contains check stops the expanded group from being added to SelectedItems twice.
            if (!ModuleList.SelectedItems.Contains(group))
                ModuleList.SelectedItems.Add(group);
        }

        // Posted at Loaded priority so the container has processed IsEditing before the TextBox is
        // searched; if the container or TextBox is missing, focus is skipped.
        Dispatcher.UIThread.Post(() =>
        {
            var container = ModuleList.ContainerFromItem(group);
            if (container == null) return;
            var nameTextBox = FindDescendant<TextBox>(container, "NameTextBox");
            if (nameTextBox == null) return;
            e.Handled = true; // 防止右键事件冒泡干扰标题栏状态切换
            nameTextBox.Focus();
            nameTextBox.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    private void GroupContext_DeleteClick(object? sender, RoutedEventArgs e)
    {
        var group = GetGroupFromMenu(sender);
        if (group is null)
            return;

        if (_isDynamicModuleCountGroup(group))
        {
            // ToList fixes the set of direct child groups before any DeleteGroup call runs;
            // children go first, then the dynamic group itself.
            foreach (ModuleModel nestedGroup in _model.Items
                .Where(item => item.IsGroup && item.Parent == group)
                .ToList())
            {
                DeleteGroup(nestedGroup);
            }

            DeleteGroup(group);
            return;
        }

        // Linked groups use their own deletion path, then the playlist is saved and the
        // module-count cards are resynced.
        if (_isLinkedGroup(group))
        {
            _deleteLinkedGroup(group);
            SavePlaylistToDisk("DeleteLinkedGroupContext");
            _syncModuleCountGroupCards();
            InvalidateSelectionState();
            return;
        }

        DeleteGroup(group);
    }

    private async void RemoveModule_Click(object? sender, RoutedEventArgs e)
    {
        // Only a non-group module carried in the button's Tag is removed; group rows fall through.
        if (sender is Button { Tag: ModuleModel { IsGroup: false } model })
        {
            await TryRemoveValidModuleAsync(model);
        }
    }

    private void InitializeContextMenu()
    {
        LantaNix.UI.Utilities.ModuleUiHelper.SetLocalizationProvider(key => Core.Localization.L.Ui(key));
    }

    private void GroupContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (sender is not ContextMenu menu)
            return;

        // Fallback order is the placement target's DataContext, then _contextMenuGroup, then
        // _mainMenuTargetGroup, then the last group in the list; opening is cancelled if none
        // qualifies.
        var group = menu.PlacementTarget?.DataContext as ModuleModel ?? (_contextMenuGroup ?? _mainMenuTargetGroup ?? _model.Items.LastOrDefault(item => item.IsGroup));
        if (group is null || group.IsGroup != true || _isDynamicModuleCountGroup(group))
        {
            e.Cancel = true;
            return;
        }

        _contextMenuGroup = group;
        group.UpdateChildCompatibility();
        _updateGroupContainerState(group);

        // The control is kept in Tag so GetGroupFromMenu can later recover the group from its
        // DataContext.
        if (menu.PlacementTarget is Control groupControl)
            menu.Tag = groupControl;

        _refreshGroupColorPalette(group);
        _isGroupContextMenuOpen = true;
        InvalidateSelectionState();
    }

    private void GroupContextMenu_Closed(object? sender, RoutedEventArgs e)
    {
        _isGroupContextMenuOpen = false;
        _contextMenuGroup = null;
        InvalidateSelectionState();
    }

    private async Task RunGroupMenuActionAsync(Func<ModuleModel, Task> action)
    {
        // The group is captured and _contextMenuGroup cleared before the action runs, so a
        // repeated call finds no target and returns.
        var group = _contextMenuGroup;
        if (_contextMenuGroup is null || _contextMenuGroup.IsGroup != true)
            return;

        _contextMenuGroup = null;
        var targetGroup = group ?? throw new InvalidOperationException("No group is selected.");

        await action(targetGroup);
    }

    private async Task ShowGroupMenuAsync(object? placementTarget)
    {
        if (placementTarget is not Control control)
            return;

        // The group comes from the enclosing ListBoxItem's DataContext, not from the clicked
        // control's own context.
        if (control.FindAncestorOfType<ListBoxItem>()?.DataContext is not ModuleModel localGroup)
            return;

        if (!localGroup.IsGroup || _isDynamicModuleCountGroup(localGroup))
            
            return;

        _mainMenuTargetGroup = localGroup;

        localGroup.UpdateChildCompatibility();
        _updateGroupContainerState(localGroup);

        // A missing menu is treated as a fatal layout error rather than silently ignored.
        if (GroupContextMenu is not ContextMenu flyout)
            throw new InvalidOperationException("GroupContextMenu was not found.");
        _isGroupContextMenuOpen = true;
        if (placementTarget is Control groupControl)
            flyout.Tag = groupControl;
        _refreshGroupColorPalette(localGroup);
        flyout.PlacementTarget = control;
        flyout.Open(control);
        InvalidateSelectionState();
        // Returns as soon as the menu is opened; it does not wait for the menu to close.
        await Task.CompletedTask;
    }

    private ModuleModel? GetGroupFromMenu(object? sender)
    {
        // Resolution order is button Tag, owning menu's PlacementTarget, control in the menu's
        // Tag, enclosing ListBoxItem, then _contextMenuGroup, which may be null.
        if (sender is Button { Tag: ModuleModel group })
        {
            _mainMenuTargetGroup = group;
            return group;
        }

        // A non-control sender starts the ancestor search from GroupContextMenu, which is also the
        // final fallback.
        var ownerFlyout = ((sender as Control) ?? GroupContextMenu)?.FindAncestorOfType<ContextMenu>()
            ?? GroupContextMenu as ContextMenu;

        if (ownerFlyout?.PlacementTarget?.DataContext is ModuleModel groupFromTarget)
        {
            _mainMenuTargetGroup = groupFromTarget;
            return groupFromTarget;
        }

        if (ownerFlyout?.Tag is Control taggedGroupControl && taggedGroupControl.DataContext is ModuleModel groupFromTag)
        {
            _mainMenuTargetGroup = groupFromTag;
            return groupFromTag;
        }

        // Unlike the earlier matches, this one leaves _mainMenuTargetGroup unchanged.
        if (ownerFlyout?.PlacementTarget?.FindAncestorOfType<ListBoxItem>()?.DataContext is ModuleModel groupFromListBoxItem)
            return groupFromListBoxItem;

        return _contextMenuGroup;
    }
}
