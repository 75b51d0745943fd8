/*
 * Splits a flat module collection into group modules and ungrouped root modules for display.
 * SyncModules swaps in a new source and rebuilds the split. When an event bus is supplied, each
 * module status change raises a change notification for Modules without rebuilding the split
 * lists.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels;

public partial class MatrixStatusViewModel : ObservableObject
{
    private readonly IEventBus? _eventBus;

    [ObservableProperty]
    private ObservableCollection<ModuleModel> _modules = new();

    [ObservableProperty]
    private ObservableCollection<ModuleModel> _rootModules = new();

    [ObservableProperty]
    private ObservableCollection<ModuleModel> _groups = new();

    public MatrixStatusViewModel() { }

    public MatrixStatusViewModel(IEventBus eventBus)
    {
        _eventBus = eventBus;
        _eventBus.Subscribe<ModuleStatusChangedEvent>(_ => OnPropertyChanged(nameof(Modules)));
    }

    /// <summary>
    /// Fresh collections are assigned, so bindings get one property change per list rather than
    /// per-item events. A non-group module that has a GroupId lands in neither list.
    /// </summary>
    public void Rebuild()
    {
        var roots = new ObservableCollection<ModuleModel>();
        var groups = new ObservableCollection<ModuleModel>();

        foreach (var module in Modules)
        {
            if (module.IsGroup)
            {
                groups.Add(module);
            }
            else if (string.IsNullOrEmpty(module.GroupId))
            {
                roots.Add(module);
            }
        }

        RootModules = roots;
        Groups = groups;
    }

    public void SyncModules(ObservableCollection<ModuleModel> source)
    {
        Modules = source;
        Rebuild();
    }
}
