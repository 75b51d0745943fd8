using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using LantaNix.Modules.Sdk;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Desktop;

/// <summary>
/// Drag and drop of module cards in the module list: a module dropped on a group joins it, dropped
/// on another root-level module it takes that module's place, dropped on free space it goes back
/// to the top level. The new layout is saved at once.
/// </summary>
internal static class ModuleDropHandler
{
    private const string ModuleFormat = "application/x-lantanix-module-id";

#pragma warning disable CS0618 // the string-format data object carries the module id within this process
    public static void StartDrag(PointerEventArgs e, ModuleModel module)
    {
        var data = new DataObject();
        data.Set(ModuleFormat, module.Id);
        _ = DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
    }

    public static void HandleDragOver(DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(ModuleFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    public static void HandleDrop(ObservableCollection<ModuleModel> modules, DragEventArgs e, ItemsControl list, ItemsViewModel items)
    {
        if (e.Data.Get(ModuleFormat) is not string id) return;
        var module = modules.FirstOrDefault(m => m.Id == id);
        if (module is null || module.IsGroup) return;
        e.Handled = true;

        // The card under the pointer decides: the nearest element bound to a module other than the
        // dragged one.
        var target = (list.InputHitTest(e.GetPosition(list)) as Control)?
            .GetSelfAndVisualAncestors().OfType<Control>()
            .Select(c => c.DataContext).OfType<ModuleModel>()
            .FirstOrDefault(m => !ReferenceEquals(m, module));

        if (target is { IsGroup: true })
            items.MoveToGroup(module, target);
        else if (target is not null && modules.FirstOrDefault(m => m.IsGroup && m.Id == target.GroupId) is { } group)
            items.MoveToGroup(module, group);
        else
        {
            items.MoveToRoot(module);
            if (target is not null)
            {
                modules.Move(modules.IndexOf(module), modules.IndexOf(target));
                items.RebuildRootAndGroups();
            }
        }
        items.SaveToConfig();
    }
#pragma warning restore CS0618
}
