/*
 * Code-behind for the matrix page: each click handler finds the module bound to the clicked
 * control and passes it to a command or item operation on the window's MainViewModel, so matrix
 * cards share one action path with the other views. The view model is looked up from the ancestor
 * Window's DataContext on every call, so handlers do nothing until the view sits in a window whose
 * DataContext is a MainViewModel. Opening a card's context menu rebuilds the "move to group"
 * submenu; each entry stores a (module, group) pair in its Tag, which the target click handler
 * unpacks before moving and saving.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LantaNix.UI.ViewModels;
using Sdk = LantaNix.Modules.Sdk;

namespace LantaNix.UI.Views.Pages;

public partial class MatrixView : UserControl
{
    public MatrixView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 矩阵视图也在页面级复用 MainViewModel。
    /// </summary>
    private MainViewModel? FindMainViewModel()
    {
        // Walks up the visual tree at call time, so the result is null while the view is detached
        // or the window holds another DataContext.
        return (this.FindAncestorOfType<Window>())?.DataContext as MainViewModel;
    }

    /// <summary>
    /// 菜单回调可能来自 MenuItem，也可能直接挂在按钮控件上；这里统一解析出当前模块对象。
    /// </summary>
    private Sdk.ModuleModel? GetModuleFromSender(object? sender)
    {
        // Null here, when the sender's DataContext is not a ModuleModel, turns every calling
        // handler into a no-op.
        if (sender is MenuItem menuItem && menuItem.DataContext is Sdk.ModuleModel mm)
            return mm;
        if (sender is Control control && control.DataContext is Sdk.ModuleModel dm)
            return dm;
        return null;
    }

    /// <summary>
    /// 启动单模块；矩阵视图直接复用 MainViewModel 的命令链路。
    /// </summary>
    private void MatrixStartModule_Click(object? sender, RoutedEventArgs e)
    {
        if (GetModuleFromSender(sender) is { } module)
        {
            var vm = FindMainViewModel();
            if (vm is null)
                return;
            vm.StartModuleCommand.Execute(module);
        }
    }

    /// <summary>
    /// 停止单模块；和列表模式共享同一条命令，避免矩阵视图单独维护停止逻辑。
    /// </summary>
    private void MatrixStopModule_Click(object? sender, RoutedEventArgs e)
    {
        if (GetModuleFromSender(sender) is { } module)
        {
            var vm = FindMainViewModel();
            if (vm is null)
                return;
            vm.StopModuleCommand.Execute(module);
        }
    }

    /// <summary>
    /// 重启单模块；矩阵卡片与列表行都调用 MainViewModel 的同一个命令。
    /// </summary>
    private void MatrixRestartModule_Click(object? sender, RoutedEventArgs e)
    {
        if (GetModuleFromSender(sender) is { } module)
        {
            var vm = FindMainViewModel();
            if (vm is null)
                return;
            vm.RestartModuleCommand.Execute(module);
        }
    }

    /// <summary>
    /// 查看单模块输出日志，复用 MainViewModel.ShowModuleOutputCommand 的 UI 命令层逻辑。
    /// </summary>
    private void MatrixViewOutput_Click(object? sender, RoutedEventArgs e)
    {
        if (GetModuleFromSender(sender) is { } module)
        {
            // The null-conditional gives the same silent no-op as the early returns in the other
            // handlers.
            FindMainViewModel()?.ShowModuleOutputCommand.Execute(module);
        }
    }

    /// <summary>
    /// 启动分组下全部子模块，让矩阵模式与列表模式具备一致的分组级快捷操作。
    /// </summary>
    private void MatrixStartGroupAll_Click(object? sender, RoutedEventArgs e)
    {
        if (GetModuleFromSender(sender) is { } module)
        {
            var vm = FindMainViewModel();
            if (vm is null)
                return;
            // The clicked group card itself is the command parameter; fanning out to its children
            // happens inside the command.
            vm.StartGroupCommand.Execute(module);
        }
    }

    /// <summary>
    /// 停止分组下全部子模块，保持与列表模式一致的级联行为。
    /// </summary>
    private void MatrixStopGroupAll_Click(object? sender, RoutedEventArgs e)
    {
        if (GetModuleFromSender(sender) is { } module)
        {
            var vm = FindMainViewModel();
            if (vm is null)
                return;
            vm.StopGroupCommand.Execute(module);
        }
    }

    /// <summary>
    /// 每次打开模块卡片上下文菜单前重建"移动到分组"子菜单。
    /// </summary>
    private void MatrixModuleContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (sender is not ContextMenu rootMenu)
            return;

        // PlacementTarget is the card the menu opened on, so its DataContext names the module
        // being moved.
        if (rootMenu.PlacementTarget?.DataContext is not Sdk.ModuleModel module)
            return;

        var vm = FindMainViewModel();
        if (vm is null)
            return;

        MenuItem? moveToGroupMenuItem = null;
        foreach (var item in rootMenu.Items)
        {
            // The submenu is found by its "moveToGroup" Tag; without such an item the menu opens
            // unchanged.
            if (item is MenuItem mi && mi.Tag as string == "moveToGroup")
            {
                moveToGroupMenuItem = mi;
                break;
            }
        }
        if (moveToGroupMenuItem is null)
            return;

        // Clearing first stops entries from earlier openings piling up, since this runs on every
        // open.
        moveToGroupMenuItem.Items.Clear();

        // Excludes the module's current group and the module itself; a group card with Id "B"
        // inside group "A" gets neither "A" nor "B" as targets.
        var availableGroups = vm.Items.Modules
            .Where(m => m.IsGroup && m.Id != module.GroupId && m.Id != module.Id)
            .ToList();
        if (availableGroups.Count == 0)
        {
            // A disabled placeholder keeps the submenu from opening empty when no group qualifies.
            moveToGroupMenuItem.Items.Add(new MenuItem
            {
                Header = Localization.Get("moveToGroupEmpty", "No groups"),
                IsEnabled = false,
            });
            return;
        }

        foreach (var group in availableGroups)
        {
            var groupMenuItem = new MenuItem
            {
                Header = group.Name,
                Tag = (module, group)
            };
            groupMenuItem.Click += MatrixMoveToGroupTarget_Click;
            moveToGroupMenuItem.Items.Add(groupMenuItem);
        }
    }

    private void MatrixMoveToGroupTarget_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
            return;

        // Any Tag that is not a pair of ModuleModel values ends the handler without moving
        // anything.
        if (menuItem.Tag is not (Sdk.ModuleModel sourceModule, Sdk.ModuleModel targetGroup))
            return;

        var vm = FindMainViewModel();
        if (vm is null)
            return;

        vm.Items.MoveToGroup(sourceModule, targetGroup);
        // Saving after the move persists the new grouping; the move alone only changes the
        // in-memory items.
        vm.Items.SaveToConfig();
    }

    private void MatrixMoveToRoot_Click(object? sender, RoutedEventArgs e)
    {
        if (GetModuleFromSender(sender) is not { } module)
            return;

        var vm = FindMainViewModel();
        if (vm is null)
            return;

        // Modules already at the root are skipped, so no needless move or config save happens.
        if (string.IsNullOrEmpty(module.GroupId))
            return;

        vm.Items.MoveToRoot(module);
        vm.Items.SaveToConfig();
    }
}
