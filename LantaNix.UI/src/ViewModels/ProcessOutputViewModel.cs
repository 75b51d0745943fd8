/*
 * Collects process output lines for display, fed either live from the event bus or from a logger
 * history query. Live lines go, on the UI thread, into an unfiltered buffer capped at 2000
 * entries, and into Entries only if they pass the module and search filter. Changing a filter in
 * live mode rebuilds Entries from that buffer. Picking a date switches to history mode, where a
 * 300 ms timer runs a logger query that replaces both lists. RefreshAvailableModules fills the
 * dropdown whose first item ResetFilters treats as "All".
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels;

public partial class ProcessOutputViewModel : ObservableObject
{
    /// <summary>
    /// Caps both the unfiltered buffer and the visible list; when the 2001st live line arrives, the
    /// oldest entry is dropped from each.
    /// </summary>
    private const int MaxLiveEntries = 2000;

    private readonly IProcessOutputLogger? _outputLogger;
    private readonly IEventBus? _eventBus;
    /// <summary>
    /// Replaced on each history-mode filter change, so only the last change within 300 ms starts a
    /// query.
    /// </summary>
    private System.Threading.Timer? _debounceTimer;

    /// <summary>
    /// Raised after entries change while AutoScroll is on; it carries no data.
    /// </summary>
    public event Action? EntryAdded;

    [ObservableProperty]
    private ObservableCollection<ProcessOutputEntry> _entries = [];

    [ObservableProperty]
    private ObservableCollection<ModuleFilterItem> _availableModules = [];

    [ObservableProperty]
    private ModuleFilterItem? _selectedFilterModule;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private DateTimeOffset? _dateFrom;

    [ObservableProperty]
    private DateTimeOffset? _dateTo;

    [ObservableProperty]
    private bool _autoScroll = true;

    [ObservableProperty]
    private bool _isLiveMode = true;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private int _entryCount;

    [ObservableProperty]
    private string _highlightText = "";

    [ObservableProperty]
    private bool _isOutputHighlightEnabled;

    [ObservableProperty]
    private IReadOnlyList<string> _mergedErrorPatterns = [];

    [ObservableProperty]
    private IReadOnlyList<string> _mergedWarningPatterns = [];

    /// <summary>
    /// Holds live lines in live mode and the last query results in history mode; Entries is rebuilt
    /// from it when filters change in live mode.
    /// </summary>
    private readonly List<ProcessOutputEntry> _allEntries = [];

    public ProcessOutputViewModel(
        IProcessOutputLogger? outputLogger = null,
        IEventBus? eventBus = null)
    {
        _outputLogger = outputLogger;
        _eventBus = eventBus;

        // OnLiveLine makes its list changes inside a UI-thread post, so they run on the UI thread
        // whichever thread delivers the event.
        _eventBus?.Subscribe<ProcessOutputLineEvent>(OnLiveLine);
    }

    public void RefreshAvailableModules(IEnumerable<ModuleModel>? runningModules = null)
    {
        // The first item has an empty Id, which SelectedModuleId maps to null (no module filter);
        // ResetFilters relies on it being at index 0.
        var modules = new List<ModuleFilterItem>
        {
            new ModuleFilterItem { Id = "", Name = Localization.Get("processOutputAllModules", "All Modules") }
        };

        var knownModules = _outputLogger?.GetKnownModules() ?? [];
        // Logger ids are added first; running modules only add ids not already present, and groups
        // are skipped.
        var added = new HashSet<string>();
        foreach (var (id, name) in knownModules)
        {
            modules.Add(new ModuleFilterItem { Id = id, Name = name });
            added.Add(id);
        }

        if (runningModules is not null)
        {
            foreach (var m in runningModules)
            {
                if (!m.IsGroup && !added.Contains(m.Id))
                    modules.Add(new ModuleFilterItem { Id = m.Id, Name = m.Name });
            }
        }

        // Selecting the first item fires OnSelectedFilterModuleChanged, so each refresh also
        // refilters.
        AvailableModules = new ObservableCollection<ModuleFilterItem>(modules);
        SelectedFilterModule = AvailableModules[0];
    }

    /// <summary>Ensures the given module is in the dropdown and selects it.</summary>
    public void SelectModule(string moduleId, string moduleName)
    {
        if (!AvailableModules.Any(m => m.Id == moduleId))
        {
            AvailableModules.Add(new ModuleFilterItem { Id = moduleId, Name = moduleName });
        }

        // The assignment triggers a refilter through OnSelectedFilterModuleChanged.
        SelectedFilterModule = AvailableModules.FirstOrDefault(m => m.Id == moduleId);
    }

    /// <summary>
    /// An empty id collapses to null, so ShouldShow and the query both treat the "All" item as no
    /// filter.
    /// </summary>
    public string? SelectedModuleId =>
        !string.IsNullOrEmpty(SelectedFilterModule?.Id) ? SelectedFilterModule.Id : null;

    private void OnLiveLine(ProcessOutputLineEvent evt)
    {
        // Checked before posting; lines arriving in history mode are dropped, not buffered.
        if (!IsLiveMode) return;

        var entry = new ProcessOutputEntry
        {
            TimestampUtc = evt.TimestampUtc,
            ModuleId = evt.ModuleId,
            ModuleName = evt.ModuleName,
            Line = evt.Line,
        };

        Dispatcher.UIThread.Post(() =>
        {
            _allEntries.Add(entry);

            while (_allEntries.Count > MaxLiveEntries)
                _allEntries.RemoveAt(0);

            // ShouldShow reads the filters as they are when the post runs, not when the line
            // arrived.
            if (ShouldShow(entry))
            {
                Entries.Add(entry);

                while (Entries.Count > MaxLiveEntries)
                    Entries.RemoveAt(0);

                EntryCount = Entries.Count;
                if (AutoScroll)
                    EntryAdded?.Invoke();
            }
        });
    }

    private bool ShouldShow(ProcessOutputEntry entry)
    {
        var moduleId = SelectedModuleId;
        // The module match is exact. Search then matches case-insensitively on the line or the
        // module name, so "err" matches "ERROR".
        if (!string.IsNullOrEmpty(moduleId) && entry.ModuleId != moduleId)
            return false;

        if (!string.IsNullOrEmpty(SearchText) &&
            !entry.Line.Contains(SearchText, StringComparison.OrdinalIgnoreCase) &&
            !entry.ModuleName.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    partial void OnSelectedFilterModuleChanged(ModuleFilterItem? value)
    {
        OnPropertyChanged(nameof(SelectedModuleId));
        OnFilterChanged();
    }

    partial void OnSearchTextChanged(string value)
    {
        HighlightText = value;
        OnFilterChanged();
    }

    partial void OnDateFromChanged(DateTimeOffset? value)
    {
        // When the user picks a date range, switch to history mode so the
        // Live tail doesn't append unrelated entries while the filter is active.
        IsLiveMode = !value.HasValue && !DateTo.HasValue;
        OnFilterChanged();
    }

    partial void OnDateToChanged(DateTimeOffset? value)
    {
        // Live mode returns only when neither end of the range is set.
        IsLiveMode = !DateFrom.HasValue && !value.HasValue;
        OnFilterChanged();
    }

    private void OnFilterChanged()
    {
        // Live mode refilters the in-memory buffer at once; history mode queries the logger again.
        if (IsLiveMode)
        {
            RebuildFilteredEntries();
            return;
        }

        _debounceTimer?.Dispose();
        // One-shot after 300 ms (period Infinite); the callback runs off the UI thread, so it
        // posts the load back to it.
        _debounceTimer = new System.Threading.Timer(_ =>
        {
            Dispatcher.UIThread.Post(() => _ = LoadHistoryAsync());
        }, null, 300, Timeout.Infinite);
    }

    private void RebuildFilteredEntries()
    {
        Entries.Clear();
        foreach (var entry in _allEntries)
        {
            if (ShouldShow(entry))
                Entries.Add(entry);
        }
        EntryCount = Entries.Count;
        if (AutoScroll)
            EntryAdded?.Invoke();
    }

    private async Task LoadHistoryAsync()
    {
        if (_outputLogger is null) return;

        IsLoading = true;
        try
        {
            var query = new ProcessOutputQuery
            {
                ModuleId = SelectedModuleId,
                SearchText = string.IsNullOrEmpty(SearchText) ? null : SearchText,
                From = DateFrom?.UtcDateTime,
                To = DateTo?.Subtract(DateTo.Value.TimeOfDay).AddDays(1).AddTicks(-1).UtcDateTime,
                MaxLines = 5000
            };

            // Task.Run starts the query off the UI thread; the awaited continuation returns to the
            // UI context, where the lists are edited.
            var results = await Task.Run(() => _outputLogger.QueryAsync(query));

            // Results replace the buffer as is, without ShouldShow, because the query already
            // carries the filters.
            _allEntries.Clear();
            _allEntries.AddRange(results);

            Entries.Clear();
            foreach (var entry in results)
                Entries.Add(entry);

            EntryCount = Entries.Count;
            if (AutoScroll)
                EntryAdded?.Invoke();
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Clear()
    {
        // Clears only the in-memory lists; the logger is not called.
        _allEntries.Clear();
        Entries.Clear();
        EntryCount = 0;
    }

    [RelayCommand]
    private void ResetFilters()
    {
        // Each assignment fires its change handler; live mode comes back only when DateTo is
        // cleared, because the DateFrom handler still sees DateTo set.
        SelectedFilterModule = AvailableModules.Count > 0 ? AvailableModules[0] : null;
        SearchText = "";
        HighlightText = "";
        DateFrom = null;
        DateTo = null;
    }
}

public sealed class ModuleFilterItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Lets a control that renders items without a template show the display name.
    /// </summary>
    public override string ToString() => Name;
}
