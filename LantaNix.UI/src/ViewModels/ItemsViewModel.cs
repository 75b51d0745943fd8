/*
 * Keeps the app's flat list of module cards in Modules and derives from it the group structure and
 * the root-level view that the card layout binds to. Every change to Modules passes through
 * OnModulesCollectionChanged, which updates group links (unless a config load is running) and
 * rebuilds RootAndGroups. A module's GroupId is the link that decides which group's Children and
 * ChildModuleIds hold it. LoadFromConfig turns stored snapshots into ModuleModel objects through
 * DeserializeModule and then rebuilds all groups at once, while SaveToConfig writes them back
 * through SerializeModule along with the card expansion state. AddModule, AddGroup and
 * EnforceLicenseRestrictions apply the limits reported by the auth service.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.BuiltIn.Group;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels;

public partial class ItemsViewModel : ObservableObject
{
    /// <summary>
    /// Used only by AddModule, to look up a type's display name.
    /// </summary>
    private readonly IModuleRegistry _moduleRegistry;
    /// <summary>
    /// Supplies the authentication state, module limit, allowed module types and feature checks
    /// used by the add and licensing methods.
    /// </summary>
    private readonly IAuthService _authService;
    /// <summary>
    /// Source and target both of module snapshots and of the app settings that hold card expansion
    /// state.
    /// </summary>
    private readonly IConfigurationStore _configStore;
    /// <summary>
    /// Running number used only for name suffixes. It rises for every loaded module and every added
    /// module or group, and it never falls. After four modules are loaded, the next added module
    /// gets #5, and removed cards do not free their numbers.
    /// </summary>
    private int _counter;

    /// <summary>
    /// Flat list of every module and group; which group a module belongs to is read from its
    /// GroupId.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ModuleModel> _modules = new();

    [ObservableProperty]
    private ModuleModel? _selectedModule;

    /// <summary>
    /// Set explicitly after each add, remove, load or replacement of Modules in this class, because
    /// the collection handler does not update it.
    /// </summary>
    [ObservableProperty]
    private int _moduleCount;

    /// <summary>
    /// Root-level items (not children of a group) — used for card layout.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ModuleModel> _rootAndGroups = new();

    public ItemsViewModel(
        IModuleRegistry moduleRegistry,
        IAuthService authService,
        IConfigurationStore configStore)
    {
        _moduleRegistry = moduleRegistry;
        _authService = authService;
        _configStore = configStore;

        // The field initializer does not run OnModulesChanged, so the first collection is
        // subscribed here; later replacements are subscribed in OnModulesChanged.
        Modules.CollectionChanged += OnModulesCollectionChanged;
    }

    /// <summary>
    /// True only while LoadFromConfig adds snapshots, so that per-item group syncing is skipped and
    /// done once afterwards. Without it, a child loaded before its group would find no parent in
    /// AttachToGroup and have its GroupId cleared.
    /// </summary>
    private bool _bulkLoading;

    /// <summary>
    /// Called by the generated Modules setter when a new collection is assigned.
    /// </summary>
    partial void OnModulesChanged(ObservableCollection<ModuleModel> value)
    {
        ModuleCount = value.Count;
        // StandaloneModuleCount is computed on each read, so its change notification is raised by
        // hand whenever the list changes.
        OnPropertyChanged(nameof(StandaloneModuleCount));
        // Removing the handler before adding it keeps a collection that was already hooked up from
        // being subscribed twice.
        value.CollectionChanged -= OnModulesCollectionChanged;
        value.CollectionChanged += OnModulesCollectionChanged;
        // The new collection may carry any GroupId values, so the links and the root view are
        // rebuilt from scratch.
        RebuildGroupChildCollections();
        RebuildRootAndGroups();
    }

    private void OnModulesCollectionChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Skipped during bulk loading; RootAndGroups is still rebuilt for each loaded item.
        if (!_bulkLoading)
            SyncGroupMembership(e);

        RebuildRootAndGroups();
        OnPropertyChanged(nameof(StandaloneModuleCount));
    }

    /// <summary>
    /// Keep group <c>GroupId</c> / <c>ChildModuleIds</c> aligned when items are added or removed
    /// from the flat <see cref="Modules"/> list.
    /// </summary>
    private void SyncGroupMembership(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // A Replace action supplies both OldItems and NewItems, so the old item is detached before
        // the new one is attached.
        switch (e.Action)
        {
            // Reordering leaves every GroupId unchanged, so the links need no update.
            case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                return;

            // Clear raises Reset without OldItems, so the links are recomputed from the remaining
            // items instead of item by item.
            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                RebuildGroupChildCollections();
                return;

            default:
                if (e.OldItems != null)
                {
                    foreach (ModuleModel removed in e.OldItems)
                        DetachFromGroups(removed);
                }

                if (e.NewItems != null)
                {
                    foreach (ModuleModel added in e.NewItems)
                        AttachToGroup(added);
                }

                break;
        }
    }

    /// <summary>
    /// Runs after the item has already left Modules, so the lookups below only see the items that
    /// remain.
    /// </summary>
    private void DetachFromGroups(ModuleModel removed)
    {
        if (!string.IsNullOrEmpty(removed.GroupId))
        {
            ModuleModel? parent = Modules.FirstOrDefault(m => m.Id == removed.GroupId);
            if (parent != null)
            {
                parent.Children.Remove(removed);
                parent.ChildModuleIds.Remove(removed.Id);
            }
        }

        // When a group is removed, its members stay in Modules but return to root with an empty
        // GroupId, and the removed group's own lists are emptied.
        if (!removed.IsGroup)
            return;

        foreach (ModuleModel child in Modules.Where(m => m.GroupId == removed.Id).ToList())
            child.GroupId = "";

        removed.Children.Clear();
        removed.ChildModuleIds.Clear();
    }

    /// <summary>
    /// Runs after the item is already in Modules, so a group can find itself and its members there.
    /// </summary>
    private void AttachToGroup(ModuleModel added)
    {
        // A newly added group adopts modules that already name its id, as happens when a group is
        // inserted after its members.
        if (added.IsGroup)
        {
            foreach (ModuleModel child in Modules.Where(m => m.GroupId == added.Id && !added.Children.Contains(m)).ToList())
            {
                added.Children.Add(child);
                if (!added.ChildModuleIds.Contains(child.Id))
                    added.ChildModuleIds.Add(child.Id);
            }

            return;
        }

        if (string.IsNullOrEmpty(added.GroupId))
            return;

        ModuleModel? parent = Modules.FirstOrDefault(m => m.Id == added.GroupId && m.IsGroup);
        // A module that points to a group not present in Modules is moved to root, so it still
        // shows up in RootAndGroups.
        if (parent == null)
        {
            added.GroupId = "";
            return;
        }

        // The Contains checks keep repeated attaches from adding duplicates.
        if (!parent.Children.Contains(added))
            parent.Children.Add(added);
        if (!parent.ChildModuleIds.Contains(added.Id))
            parent.ChildModuleIds.Add(added.Id);
    }

    /// <summary>
    /// Rebuild RootAndGroups from Modules (non-grouped items: standalone modules + groups).
    /// </summary>
    public void RebuildRootAndGroups()
    {
        // When called from a background thread, the rebuild is queued on the UI thread and this
        // call returns before RootAndGroups changes. The card layout binds to that collection, so
        // it is only modified on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RebuildRootAndGroups);
            return;
        }

        // A full rebuild keeps the order the same as in Modules. For example, Modules [A, G, B in
        // G] gives RootAndGroups [A, G].
        RootAndGroups.Clear();
        foreach (ModuleModel m in Modules)
        {
            if (string.IsNullOrEmpty(m.GroupId))
                RootAndGroups.Add(m);
        }
    }

    /// <summary>
    /// Get root-level modules (not belonging to any group).
    /// </summary>
    public IEnumerable<ModuleModel> GetRootModules()
        => Modules.Where(m => string.IsNullOrEmpty(m.GroupId));

    /// <summary>
    /// Get modules belonging to a specific group.
    /// </summary>
    public IEnumerable<ModuleModel> GetGroupChildren(string groupId)
        => Modules.Where(m => m.GroupId == groupId);

    /// <summary>
    /// Get all group-type modules.
    /// </summary>
    public IEnumerable<ModuleModel> Groups => Modules.Where(m => m.IsGroup);

    /// <summary>
    /// Move a module into a group.
    /// </summary>
    public void MoveToGroup(ModuleModel module, ModuleModel group)
    {
        // Groups cannot be nested, and an item cannot join itself.
        if (module.IsGroup || module.Id == group.Id)
            return;

        // Remove from previous group
        if (!string.IsNullOrEmpty(module.GroupId))
        {
            // Leaving the previous group first also covers a move within the same group: the
            // module is removed and then re-added at the end of Children.
            ModuleModel? oldGroup = Modules.FirstOrDefault(m => m.Id == module.GroupId);
            oldGroup?.ChildModuleIds.Remove(module.Id);
            oldGroup?.Children.Remove(module);
        }

        module.GroupId = group.Id;
        if (!group.ChildModuleIds.Contains(module.Id))
            group.ChildModuleIds.Add(module.Id);
        if (!group.Children.Contains(module))
            group.Children.Add(module);

        // Changing GroupId does not raise CollectionChanged on Modules, so RootAndGroups is
        // rebuilt by hand.
        RebuildRootAndGroups();
    }

    /// <summary>
    /// Move a module back to root level.
    /// </summary>
    public void MoveToRoot(ModuleModel module)
    {
        // A module already at root needs no change.
        if (string.IsNullOrEmpty(module.GroupId))
            return;

        ModuleModel? oldGroup = Modules.FirstOrDefault(m => m.Id == module.GroupId);
        oldGroup?.ChildModuleIds.Remove(module.Id);
        oldGroup?.Children.Remove(module);
        module.GroupId = "";

        // Rebuilt by hand for the same reason as in MoveToGroup: GroupId changes raise no
        // collection events.
        RebuildRootAndGroups();
    }

    /// <summary>
    /// Rebuild children collections for all groups from Modules collection.
    /// </summary>
    public void RebuildGroupChildCollections()
    {
        // An ordinal set of the current group ids, used to find members whose group no longer
        // exists.
        var groupIds = Modules.Where(m => m.IsGroup).Select(m => m.Id).ToHashSet(StringComparer.Ordinal);

        // Non-group modules that name a missing group are reset to root first, so they appear in
        // RootAndGroups.
        foreach (ModuleModel orphan in Modules.Where(m => !m.IsGroup && !string.IsNullOrEmpty(m.GroupId) && !groupIds.Contains(m.GroupId)))
            orphan.GroupId = "";

        // Each group's lists are rebuilt from GroupId alone, so any ChildModuleIds read from the
        // config are replaced. Children keep the order they have in Modules.
        foreach (ModuleModel group in Modules.Where(m => m.IsGroup))
        {
            group.Children.Clear();
            group.ChildModuleIds.Clear();
            foreach (ModuleModel child in Modules.Where(m => !m.IsGroup && m.GroupId == group.Id))
            {
                group.Children.Add(child);
                group.ChildModuleIds.Add(child.Id);
            }
        }
    }

    /// <summary>
    /// Modules is not cleared first, so loaded modules are appended to any that are already
    /// present.
    /// </summary>
    public void LoadFromConfig()
    {
        // Any exception, whether from the store or from a snapshot, ends the load silently.
        // Modules added before it stay, but the count and group lists below are not rebuilt.
        try
        {
            var snapshots = _configStore.LoadModules();
            // Read before bulk loading starts. A null result only means that modules load with
            // their default expansion state.
            IReadOnlyDictionary<string, ModuleCardExpansionState>? cardStates = LoadCardExpansionPreferences();

            _bulkLoading = true;
            try
            {
                foreach (var snap in snapshots)
                {
                    ModuleModel module = DeserializeModule(snap);
                    // Of the three flags, only GroupExpanded carries a stored value; the other two
                    // were forced to false when the preferences were loaded.
                    if (cardStates != null && cardStates.TryGetValue(module.Id, out ModuleCardExpansionState? state) && state != null)
                    {
                        module.IsGroupExpanded = state.GroupExpanded;
                        module.IsSettingsExpanded = state.SettingsExpanded;
                        module.IsOutputExpanded = state.OutputExpanded;
                    }

                    Modules.Add(module);
                    _counter++;
                }
            }
            finally
            {
                // Reset in finally, so that a failing snapshot cannot leave later collection
                // changes unsynced.
                _bulkLoading = false;
            }

            // The count is set here because the collection handler does not update it.
            ModuleCount = Modules.Count;
            // Group lists are built once, after every group and child is in Modules, whatever
            // their order in the snapshots.
            RebuildGroupChildCollections();
            RebuildRootAndGroups();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Mark modules that exceed free-tier limits. Returns the count of blocked modules.
    /// </summary>
    public int EnforceLicenseRestrictions()
    {
        // For signed-in users, every block is lifted and none is counted.
        if (_authService.IsAuthenticated)
        {
            // Ensure all modules are unblocked when authenticated
            foreach (ModuleModel m in Modules)
                m.IsLicenseBlocked = false;
            return 0;
        }

        // Without sign-in, groups and members of existing groups are always blocked, and
        // disallowed types are blocked without using a slot. The remaining modules take the
        // limit's slots in Modules order. With a limit of 2 and Modules [A, group G, B in G, C,
        // D], A takes a slot, G and B are blocked, C takes the last slot and D is blocked, so 3 is
        // returned.
        int limit = _authService.GetModuleLimit();
        // Groups are recognised here by Type rather than IsGroup. A member whose group id is not
        // in this set is treated like a root module.
        HashSet<string> liveGroupIds = new(
            Modules.Where(m => m.Type == "group").Select(m => m.Id),
            StringComparer.Ordinal);

        int moduleSlots = limit;
        int blocked = 0;

        foreach (ModuleModel module in Modules)
        {
            bool shouldBlock = module.Type == "group"
                || !_authService.IsModuleTypeAllowed(module.Type)
                || (!string.IsNullOrEmpty(module.GroupId) && liveGroupIds.Contains(module.GroupId));
            if (!shouldBlock)
            {
                // Once the slots are used up, every further eligible module is blocked.
                if (moduleSlots > 0)
                    moduleSlots--;
                else
                    shouldBlock = true;
            }

            module.IsLicenseBlocked = shouldBlock;
            if (shouldBlock)
                blocked++;
        }

        return blocked;
    }

    public void SaveToConfig()
    {
        // Snapshots are taken in Modules order, which is the order in which LoadFromConfig later
        // adds them.
        var snapshots = Modules.Select(SerializeModule).ToList();
        _configStore.SaveModules(snapshots);
        SaveCardExpansionPreferences();
    }

    /// <summary>
    /// Restores per-card collapse state after config load so modules reopen in the same UI layout as before.
    /// </summary>
    private IReadOnlyDictionary<string, ModuleCardExpansionState>? LoadCardExpansionPreferences()
    {
        // Any failure while reading settings yields null, so a damaged settings entry does not
        // stop modules from loading.
        try
        {
            AppSettings? settings = _configStore.LoadSettings();
            // Only the group expansion flag survives a restart, because the with expression resets
            // the settings and output panels to collapsed.
            return settings?.WindowState?.ModuleCardExpansions?.ToDictionary(
                static entry => entry.Key,
                static entry => entry.Value with { SettingsExpanded = false, OutputExpanded = false });
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void SaveCardExpansionPreferences()
    {
        // Settings are reloaded from the store, so the write below keeps whatever other settings
        // the store holds. With no WindowState there is nowhere to put the map, and nothing is
        // saved.
        AppSettings? settings = _configStore.LoadSettings();
        if (settings?.WindowState == null)
            return;

        // ToDictionary throws on duplicate ids. The exception then reaches SaveToConfig's caller
        // after the modules were written.
        var map = Modules.ToDictionary(
            module => module.Id,
            module => new ModuleCardExpansionState(
                module.IsGroupExpanded,
                module.IsSettingsExpanded,
                module.IsOutputExpanded));

        Dictionary<string, ModuleCardExpansionState>? saved = settings.WindowState.ModuleCardExpansions;
        // States are compared by value, and an unchanged map of the same size skips the settings
        // write. For example, the same three ids with identical flags return early, while a
        // deleted module makes the counts differ and forces a save.
        if (saved != null && saved.Count == map.Count &&
            map.All(entry => saved.TryGetValue(entry.Key, out ModuleCardExpansionState? current) && current == entry.Value))
            return;

        settings.WindowState.ModuleCardExpansions = map;
        _configStore.SaveSettings(settings);
    }

    // Module Management

    public int RunningModuleCount => Modules.Count(module => !module.IsGroup && module.IsRunning);

    /// <summary>
    /// Counts every non-group module, whether or not it is inside a group.
    /// </summary>
    public int StandaloneModuleCount => Modules.Count(module => !module.IsGroup);

    public ModuleModel? AddModule(string moduleType)
    {
        // Blocked modules do not count toward the limit. With a limit of 3 and three unblocked
        // modules, null is returned; if one of them is blocked, the add goes ahead.
        int limit = _authService.GetModuleLimit();
        int activeCount = Modules.Count(m => !m.IsLicenseBlocked);
        if (activeCount >= limit)
            return null;

        // Both checks run before _counter is touched, so a refused add uses up no number.
        if (!_authService.IsModuleTypeAllowed(moduleType))
            return null;

        _counter++;

        IModuleDefinition? definition = _moduleRegistry.GetByTypeKey(moduleType);
        // When a resource key exists for the type, the localized text is used, with the registry
        // display name or else the raw type key as fallback. Without a key, the display name or
        // type key is used directly.
        string displayName = OptionLabels.ResourceKey(moduleType) is { } key
            ? Localization.Get(key, definition?.DisplayName ?? moduleType)
            : definition?.DisplayName ?? moduleType;

        // The name joins the display name with the running counter, such as a suffix of #7.
        var module = new ModuleModel
        {
            Name = $"{displayName} #{_counter}",
            Type = moduleType,
            IsRestart = true
        };

        // Adding runs the collection handler, which attaches the module to a group only if its
        // GroupId names one.
        Modules.Add(module);
        ModuleCount = Modules.Count;
        return module;
    }

    /// <summary>
    /// Groups need only the feature flag; they are not checked against the module limit.
    /// </summary>
    public ModuleModel? AddGroup()
    {
        if (!_authService.IsFeatureAllowed("groups"))
            return null;

        _counter++;
        var module = new ModuleModel
        {
            Name = $"{Localization.Get("uiGroup", "Group")} #{_counter}",
            Type = "group",
            GroupColor = GroupModel.GetRandomColor()
        };

        Modules.Add(module);
        ModuleCount = Modules.Count;
        return module;
    }

    /// <summary>
    /// The toolkit generates RemoveModuleCommand from this method for view bindings. Removal goes
    /// through the collection handler, which detaches the module from its group or, for a group,
    /// returns its members to root.
    /// </summary>
    [RelayCommand]
    private void RemoveModule(ModuleModel module)
    {
        Modules.Remove(module);
        ModuleCount = Modules.Count;
    }

    // Serialization

    public static ModuleModel DeserializeModule(ModuleSnapshot snap)
    {
        // Clone gives the kept legacy element a lifetime independent of the document it was parsed
        // from. SerializeModuleSnapshot writes it back unchanged.
        var module = new ModuleModel
        {
            Id = snap.Id,
            Name = snap.Name,
            Type = snap.Type,
            IsRestart = snap.IsRestart,
            IsAutostart = snap.IsAutostart,
            Description = snap.Description,
            RestartCounter = snap.RestartCounter,
            LegacyData = snap.Data?.Clone()
        };

        // Legacy values go into ExtraConfig before moduleConfig is read, so an extraConfig entry
        // with the same key, written further down, replaces the legacy value.
        MergeLegacyData(module, snap.Data);

        // Each setting is read only when its property is present. Absent ones keep the value the
        // ModuleModel already has, which is also passed to the JsonSettingRead helpers as their
        // fallback.
        if (snap.ModuleConfig is { } moduleConfig)
        {
            // The whole block shares one try. An exception at any setting, such as GetString on a
            // number, leaves the earlier settings applied and all later ones at their defaults,
            // and the module is still returned.
            try
            {
                JsonElement root = moduleConfig;

                if (root.TryGetProperty("checkMinFPS", out JsonElement v))
                    module.CheckMinFPS = JsonSettingRead.ReadBool(v, module.CheckMinFPS);
                if (root.TryGetProperty("checkSpeed", out v))
                    module.CheckSpeed = JsonSettingRead.ReadBool(v, module.CheckSpeed);
                if (root.TryGetProperty("checkFreezes", out v))
                    module.CheckFreezes = JsonSettingRead.ReadBool(v, module.CheckFreezes);
                if (root.TryGetProperty("enableBackup", out v))
                    module.EnableBackup = JsonSettingRead.ReadBool(v, module.EnableBackup);
                if (root.TryGetProperty("enableBackoffDelay", out v))
                    module.EnableBackoffDelay = JsonSettingRead.ReadBool(v, module.EnableBackoffDelay);
                if (root.TryGetProperty("processStartDelay", out v))
                    module.ProcessStartDelay = JsonSettingRead.ReadInt(v, module.ProcessStartDelay);
                if (root.TryGetProperty("processExistCheckStartDelay", out v))
                    module.ProcessExistCheckStartDelay = JsonSettingRead.ReadInt(v, module.ProcessExistCheckStartDelay);
                if (root.TryGetProperty("errorCheckStartDelay", out v))
                    module.ErrorCheckStartDelay = JsonSettingRead.ReadInt(v, module.ErrorCheckStartDelay);
                if (root.TryGetProperty("freezesCheckStartDelay", out v))
                    module.FreezesCheckStartDelay = JsonSettingRead.ReadInt(v, module.FreezesCheckStartDelay);
                if (root.TryGetProperty("maxNumberOfErrors", out v))
                    module.MaxNumberOfErrors = JsonSettingRead.ReadInt(v, module.MaxNumberOfErrors);
                if (root.TryGetProperty("minFPS", out v))
                    module.MinFPS = JsonSettingRead.ReadInt(v, module.MinFPS);
                if (root.TryGetProperty("maxNumberOfMinFps", out v))
                    module.MaxNumberOfMinFps = JsonSettingRead.ReadInt(v, module.MaxNumberOfMinFps);
                if (root.TryGetProperty("minSpeed", out v))
                    module.MinSpeed = JsonSettingRead.ReadDouble(v, module.MinSpeed);
                if (root.TryGetProperty("maxNumberOfMinSpeed", out v))
                    module.MaxNumberOfMinSpeed = JsonSettingRead.ReadInt(v, module.MaxNumberOfMinSpeed);
                if (root.TryGetProperty("maxNumberOfFreezes", out v))
                    module.MaxNumberOfFreezes = JsonSettingRead.ReadInt(v, module.MaxNumberOfFreezes);
                if (root.TryGetProperty("maxNumberOfRestarts", out v))
                    module.MaxNumberOfRestarts = JsonSettingRead.ReadInt(v, module.MaxNumberOfRestarts);
                if (root.TryGetProperty("healthWarmupSeconds", out v))
                    module.HealthWarmupSeconds = JsonSettingRead.ReadInt(v, module.HealthWarmupSeconds);
                if (root.TryGetProperty("backupSoftware", out v))
                    module.BackupSoftware = v.GetString() ?? "";
                if (root.TryGetProperty("backupConfig", out v))
                    module.BackupConfig = v.GetString() ?? "";
                if (root.TryGetProperty("failoverAfterRestarts", out v))
                    module.FailoverAfterRestarts = JsonSettingRead.ReadInt(v, module.FailoverAfterRestarts);
                if (root.TryGetProperty("autoReturnToPrimary", out v))
                    module.AutoReturnToPrimary = JsonSettingRead.ReadBool(v, module.AutoReturnToPrimary);
                // The int is cast to the enum as it stands, so any stored number becomes a
                // ProcessPriority value.
                if (root.TryGetProperty("priority", out v))
                    module.Priority = (ProcessPriority)JsonSettingRead.ReadInt(v, (int)module.Priority);
                if (root.TryGetProperty("selectedNuma", out v))
                    module.SelectedNuma = JsonSettingRead.ReadUInt(v, module.SelectedNuma);
                if (root.TryGetProperty("networkTimeout", out v))
                    module.NetworkTimeout = JsonSettingRead.ReadInt(v, module.NetworkTimeout);
                if (root.TryGetProperty("previewUrl", out v))
                    module.PreviewUrl = v.GetString() ?? "";

                if (root.TryGetProperty("scheduledRestartEnabled", out v))
                    module.ScheduledRestartEnabled = JsonSettingRead.ReadBool(v, module.ScheduledRestartEnabled);
                if (root.TryGetProperty("scheduledRestartEveryValue", out v))
                    module.ScheduledRestartEveryValue = JsonSettingRead.ReadInt(v, module.ScheduledRestartEveryValue);
                // A JSON null falls back to hours here; the other string settings fall back to
                // empty.
                if (root.TryGetProperty("scheduledRestartEveryUnit", out v))
                    module.ScheduledRestartEveryUnit = v.GetString() ?? "hours";
                if (root.TryGetProperty("scheduledRestartDaysOfWeek", out v))
                    module.ScheduledRestartDaysOfWeek = v.GetString() ?? "";
                if (root.TryGetProperty("scheduledRestartDaysOfMonth", out v))
                    module.ScheduledRestartDaysOfMonth = v.GetString() ?? "";
                if (root.TryGetProperty("scheduledRestartAt", out v))
                    module.ScheduledRestartAt = v.GetString() ?? "";
                if (root.TryGetProperty("lastScheduledRestartUtc", out v))
                    module.LastScheduledRestartUtc = v.GetString() ?? "";

                if (root.TryGetProperty("useGlobalErrorPatterns", out v))
                    module.UseGlobalErrorPatterns = JsonSettingRead.ReadBool(v, module.UseGlobalErrorPatterns);
                if (root.TryGetProperty("enableDiscontinuityCheck", out v))
                    module.EnableDiscontinuityCheck = JsonSettingRead.ReadBool(v, module.EnableDiscontinuityCheck);
                if (root.TryGetProperty("enableStreamAnalysis", out v))
                    module.EnableStreamAnalysis = JsonSettingRead.ReadBool(v, module.EnableStreamAnalysis);
                if (root.TryGetProperty("analysisStartDelay", out v))
                    module.AnalysisStartDelay = JsonSettingRead.ReadInt(v, module.AnalysisStartDelay);
                if (root.TryGetProperty("analysisCheckBlackFrames", out v))
                    module.AnalysisCheckBlackFrames = JsonSettingRead.ReadBool(v, module.AnalysisCheckBlackFrames);
                if (root.TryGetProperty("maxBlackFrameViolations", out v))
                    module.MaxBlackFrameViolations = JsonSettingRead.ReadInt(v, module.MaxBlackFrameViolations);
                if (root.TryGetProperty("blackFrameDuration", out v))
                    module.BlackFrameDuration = JsonSettingRead.ReadDouble(v, module.BlackFrameDuration);
                if (root.TryGetProperty("analysisCheckSilence", out v))
                    module.AnalysisCheckSilence = JsonSettingRead.ReadBool(v, module.AnalysisCheckSilence);
                if (root.TryGetProperty("maxSilenceViolations", out v))
                    module.MaxSilenceViolations = JsonSettingRead.ReadInt(v, module.MaxSilenceViolations);
                if (root.TryGetProperty("silenceDuration", out v))
                    module.SilenceDuration = JsonSettingRead.ReadDouble(v, module.SilenceDuration);
                if (root.TryGetProperty("silenceNoiseThreshold", out v))
                    module.SilenceNoiseThreshold = JsonSettingRead.ReadInt(v, module.SilenceNoiseThreshold);
                if (root.TryGetProperty("analysisCheckFreeze", out v))
                    module.AnalysisCheckFreeze = JsonSettingRead.ReadBool(v, module.AnalysisCheckFreeze);
                if (root.TryGetProperty("maxFreezeViolations", out v))
                    module.MaxFreezeViolations = JsonSettingRead.ReadInt(v, module.MaxFreezeViolations);
                if (root.TryGetProperty("analysisCheckVolume", out v))
                    module.AnalysisCheckVolume = JsonSettingRead.ReadBool(v, module.AnalysisCheckVolume);
                if (root.TryGetProperty("maxVolumeViolations", out v))
                    module.MaxVolumeViolations = JsonSettingRead.ReadInt(v, module.MaxVolumeViolations);
                if (root.TryGetProperty("minVolumeLUFS", out v))
                    module.MinVolumeLUFS = JsonSettingRead.ReadDouble(v, module.MinVolumeLUFS);
                if (root.TryGetProperty("analysisRestartOnProblems", out v))
                    module.AnalysisRestartOnProblems = JsonSettingRead.ReadBool(v, module.AnalysisRestartOnProblems);
                if (root.TryGetProperty("enableScte35Detection", out v))
                    module.EnableScte35Detection = JsonSettingRead.ReadBool(v, module.EnableScte35Detection);

                // Only an array is read. Empty or null entries are dropped, and the patterns are
                // appended to the module's existing list.
                if (root.TryGetProperty("localErrorPatterns", out JsonElement errorPatternsEl)
                    && errorPatternsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in errorPatternsEl.EnumerateArray())
                    {
                        string? pattern = item.GetString();
                        if (!string.IsNullOrEmpty(pattern))
                            module.LocalErrorPatterns.Add(pattern);
                    }
                }

                // The GroupId read here is linked to its group only later, by
                // RebuildGroupChildCollections in LoadFromConfig.
                if (root.TryGetProperty("groupId", out v))
                    module.GroupId = v.GetString() ?? "";
                if (root.TryGetProperty("groupColor", out v))
                    module.GroupColor = v.GetString() ?? "";
                // Stored child ids are kept on the module, but LoadFromConfig's rebuild replaces
                // them with ids derived from members' GroupId.
                if (root.TryGetProperty("childModuleIds", out JsonElement childIdsEl)
                    && childIdsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in childIdsEl.EnumerateArray())
                    {
                        string? childId = item.GetString();
                        if (!string.IsNullOrEmpty(childId))
                            module.ChildModuleIds.Add(childId);
                    }
                }

                if (root.TryGetProperty("extraConfig", out JsonElement extraConfigEl)
                    && extraConfigEl.ValueKind == JsonValueKind.Object)
                {
                    // Only string values are taken; numbers, booleans and objects inside
                    // extraConfig are skipped.
                    foreach (JsonProperty prop in extraConfigEl.EnumerateObject())
                    {
                        if (prop.Value.ValueKind == JsonValueKind.String)
                            module.ExtraConfig[prop.Name] = prop.Value.GetString() ?? "";
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        return module;
    }

    /// <summary>
    /// Holding ConfigurationSyncRoot while copying means that code changing settings under the same
    /// lock cannot interleave with the snapshot.
    /// </summary>
    public static ModuleSnapshot SerializeModule(ModuleModel m)
    {
        lock (m.ConfigurationSyncRoot)
            return SerializeModuleSnapshot(m);
    }

    private static ModuleSnapshot SerializeModuleSnapshot(ModuleModel m)
    {
        // Property names match the keys DeserializeModule reads, so a new setting must be added in
        // both methods to survive a save and load. The camel-case policy leaves these names
        // unchanged and does not apply to dictionary keys, so extraConfig keys are written exactly
        // as stored.
        return new ModuleSnapshot
        {
            Id = m.Id,
            Name = m.Name,
            Type = m.Type,
            IsRestart = m.IsRestart,
            IsAutostart = m.IsAutostart,
            Description = m.Description,
            RestartCounter = m.RestartCounter,
            Data = m.LegacyData,
            ModuleConfig = JsonSerializer.SerializeToElement(new
            {
                checkMinFPS = m.CheckMinFPS,
                checkSpeed = m.CheckSpeed,
                checkFreezes = m.CheckFreezes,
                enableBackup = m.EnableBackup,
                enableBackoffDelay = m.EnableBackoffDelay,
                processStartDelay = m.ProcessStartDelay,
                processExistCheckStartDelay = m.ProcessExistCheckStartDelay,
                errorCheckStartDelay = m.ErrorCheckStartDelay,
                freezesCheckStartDelay = m.FreezesCheckStartDelay,
                maxNumberOfErrors = m.MaxNumberOfErrors,
                minFPS = m.MinFPS,
                maxNumberOfMinFps = m.MaxNumberOfMinFps,
                minSpeed = m.MinSpeed,
                maxNumberOfMinSpeed = m.MaxNumberOfMinSpeed,
                maxNumberOfFreezes = m.MaxNumberOfFreezes,
                maxNumberOfRestarts = m.MaxNumberOfRestarts,
                healthWarmupSeconds = m.HealthWarmupSeconds,
                backupSoftware = m.BackupSoftware,
                backupConfig = m.BackupConfig,
                failoverAfterRestarts = m.FailoverAfterRestarts,
                autoReturnToPrimary = m.AutoReturnToPrimary,
                priority = (int)m.Priority,
                selectedNuma = m.SelectedNuma,
                networkTimeout = m.NetworkTimeout,
                previewUrl = m.PreviewUrl,
                scheduledRestartEnabled = m.ScheduledRestartEnabled,
                scheduledRestartEveryValue = m.ScheduledRestartEveryValue,
                scheduledRestartEveryUnit = m.ScheduledRestartEveryUnit,
                scheduledRestartDaysOfWeek = m.ScheduledRestartDaysOfWeek,
                scheduledRestartDaysOfMonth = m.ScheduledRestartDaysOfMonth,
                scheduledRestartAt = m.ScheduledRestartAt,
                lastScheduledRestartUtc = m.LastScheduledRestartUtc,
                useGlobalErrorPatterns = m.UseGlobalErrorPatterns,
                enableDiscontinuityCheck = m.EnableDiscontinuityCheck,
                enableStreamAnalysis = m.EnableStreamAnalysis,
                analysisStartDelay = m.AnalysisStartDelay,
                analysisCheckBlackFrames = m.AnalysisCheckBlackFrames,
                maxBlackFrameViolations = m.MaxBlackFrameViolations,
                blackFrameDuration = m.BlackFrameDuration,
                analysisCheckSilence = m.AnalysisCheckSilence,
                maxSilenceViolations = m.MaxSilenceViolations,
                silenceDuration = m.SilenceDuration,
                silenceNoiseThreshold = m.SilenceNoiseThreshold,
                analysisCheckFreeze = m.AnalysisCheckFreeze,
                maxFreezeViolations = m.MaxFreezeViolations,
                analysisCheckVolume = m.AnalysisCheckVolume,
                maxVolumeViolations = m.MaxVolumeViolations,
                minVolumeLUFS = m.MinVolumeLUFS,
                analysisRestartOnProblems = m.AnalysisRestartOnProblems,
                enableScte35Detection = m.EnableScte35Detection,
                localErrorPatterns = m.LocalErrorPatterns.ToList(),
                extraConfig = m.ExtraConfig,
                groupId = m.GroupId,
                groupColor = m.GroupColor,
                childModuleIds = m.ChildModuleIds.ToList()
            }, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            })
        };
    }

    /// <summary>
    /// Turns the keys of the older flat data object into ExtraConfig entries; anything other than a
    /// JSON object is ignored.
    /// </summary>
    private static void MergeLegacyData(ModuleModel module, JsonElement? data)
    {
        if (data is not { ValueKind: JsonValueKind.Object } dataEl)
            return;

        // Renamed keys are matched case-insensitively, so inputStream and InputStream both become
        // InputStreamLink.
        Dictionary<string, string> legacyKeyMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["app"] = "ProcessingAppPath",
            ["config"] = "ProcessingAppConfig",
            ["inputStream"] = "InputStreamLink",
            ["streamType"] = "InputStreamType",
            ["interfaceAddress"] = "InputInterfaceAddress",
            ["latency"] = "StreamLatency",
            ["archiveDeepDays"] = "ArchiveDays",
            ["outputStreamLink128k"] = "OutputStreamLink128",
            ["outputStreamLink64k"] = "OutputStreamLink64",
            ["outputStreamLink32k"] = "OutputStreamLink32"
        };

        foreach (JsonProperty prop in dataEl.EnumerateObject())
        {
            // Unmapped names get their first letter uppercased, so bitrate becomes Bitrate. The
            // name must have at least one character for this indexing to work, and this method
            // runs outside DeserializeModule's try.
            string key = legacyKeyMap.TryGetValue(prop.Name, out string? mapped)
                ? mapped
                : char.ToUpperInvariant(prop.Name[0]) + prop.Name[1..];
            // Strings are stored without quotes and everything else as raw JSON text: 200 becomes
            // "200", true becomes "true", and a nested object keeps its JSON form.
            string value = prop.Value.ValueKind == JsonValueKind.String
                ? prop.Value.GetString() ?? ""
                : prop.Value.GetRawText();

            // Later properties overwrite earlier ones that map to the same key, such as app
            // followed by App.
            module.ExtraConfig[key] = value;
        }
    }
}
