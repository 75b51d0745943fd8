/*
 * Keeps a bounded history of log entries and exposes a filtered, capped view of them for binding.
 * AddLog appends to the history, dropping the oldest entries beyond 5000, and only while realtime
 * also appends a matching entry to Logs, which is capped at 100. Any change to a level toggle, the
 * search text, the workspace filter or the realtime flag rebuilds Logs from the history through
 * ShouldShow. ShouldShow checks the level first, then the workspace, then the text. LogAdded tells
 * the view that rows were added, so it can scroll.
 */
namespace LantaNix.UI.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Models;

public partial class LogsViewModel : ObservableObject
{
    /// <summary>
    /// The live view keeps only the newest 100 matching rows; a frozen view and the underlying
    /// history both allow up to 5000.
    /// </summary>
    private const int LiveMaxLogs = 100;
    private const int FrozenMaxLogs = 5000;

    private readonly IEventBus? _eventBus;
    /// <summary>
    /// Unfiltered history that every rebuild reads from; Logs is only a filtered projection of it.
    /// </summary>
    private readonly List<LogEntry> _allLogs = [];

    [ObservableProperty]
    private ObservableCollection<LogEntry> _logs = [];

    [ObservableProperty]
    private bool _showTrace;

    [ObservableProperty]
    private bool _showDebug;

    [ObservableProperty]
    private bool _showInfo = true;

    [ObservableProperty]
    private bool _showWarning = true;

    [ObservableProperty]
    private bool _showError = true;

    [ObservableProperty]
    private bool _showFatal = true;

    [ObservableProperty]
    private bool _isRealtime = true;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _autoScroll = true;

    [ObservableProperty]
    private LogWorkspaceFilter _workspaceFilter;

    public LogsViewModel(IEventBus? eventBus = null)
    {
        this._eventBus = eventBus;
    }

    public bool IsAllWorkspaces => this.WorkspaceFilter == LogWorkspaceFilter.All;
    public bool IsTranscoderWorkspaceOnly => this.WorkspaceFilter == LogWorkspaceFilter.Transcoder;
    public bool IsPlayoutWorkspaceOnly => this.WorkspaceFilter == LogWorkspaceFilter.Playout;

    [RelayCommand]
    private void SelectWorkspaceFilter(string filter)
    {
        this.WorkspaceFilter = filter switch
        {
            "Transcoder" => LogWorkspaceFilter.Transcoder,
            "Playout" => LogWorkspaceFilter.Playout,
            _ => LogWorkspaceFilter.All,
        };
        // The three Is* properties are computed from WorkspaceFilter, so the view is told to
        // requery them; any unrecognised filter string selects All.
        this.OnPropertyChanged(nameof(this.IsAllWorkspaces));
        this.OnPropertyChanged(nameof(this.IsTranscoderWorkspaceOnly));
        this.OnPropertyChanged(nameof(this.IsPlayoutWorkspaceOnly));
    }

    /// <summary>
    /// A source starting with Playout or Channel, in any letter case, counts as playout; every
    /// other source is treated as transcoder output.
    /// </summary>
    internal static bool IsPlayoutEntry(LogEntry entry) =>
        entry.Source.StartsWith("Playout", StringComparison.OrdinalIgnoreCase) ||
        entry.Source.StartsWith("Channel", StringComparison.OrdinalIgnoreCase);

    public event Action? LogAdded;

    [RelayCommand]
    private void Clear()
    {
        this._allLogs.Clear();
        this.Logs.Clear();
    }

    public void AddLog(LogEntry entry)
    {
        this._allLogs.Add(entry);
        while (this._allLogs.Count > FrozenMaxLogs)
        {
            this._allLogs.RemoveAt(0);
        }

        // While frozen, entries still go into the history, but the visible list stays fixed until
        // IsRealtime turns back on and triggers a rebuild.
        if (!this.IsRealtime)
        {
            return;
        }

        if (!this.ShouldShow(entry))
        {
            return;
        }

        this.Logs.Add(entry);
        while (this.Logs.Count > LiveMaxLogs)
        {
            this.Logs.RemoveAt(0);
        }

        if (this.AutoScroll)
        {
            this.LogAdded?.Invoke();
        }
    }

    private void RebuildFilteredLogs()
    {
        this.Logs.Clear();
        var max = this.IsRealtime ? LiveMaxLogs : FrozenMaxLogs;
        var recent = new List<LogEntry>(Math.Min(max, this._allLogs.Count));
        // Walking backwards from the newest entry keeps the latest max matches. For example, with
        // 300 entries stored, all passing, in live mode, entries 200 to 299 are kept and then
        // reversed back into oldest-first order.
        for (var i = this._allLogs.Count - 1; i >= 0 && recent.Count < max; i--)
        {
            var entry = this._allLogs[i];
            if (this.ShouldShow(entry))
            {
                recent.Add(entry);
            }
        }

        recent.Reverse();
        foreach (var entry in recent)
        {
            this.Logs.Add(entry);
        }

        // Raised after every rebuild whatever AutoScroll is set to, unlike in AddLog.
        this.LogAdded?.Invoke();
    }

    private bool ShouldShow(LogEntry entry)
    {
        // Levels outside 0 to 5 always pass the level check.
        var show = entry.Level switch
        {
            0 => this.ShowTrace,
            1 => this.ShowDebug,
            2 => this.ShowInfo,
            3 => this.ShowWarning,
            4 => this.ShowError,
            5 => this.ShowFatal,
            _ => true,
        };

        if (!show)
        {
            return false;
        }

        show = this.WorkspaceFilter switch
        {
            LogWorkspaceFilter.Transcoder => !IsPlayoutEntry(entry),
            LogWorkspaceFilter.Playout => IsPlayoutEntry(entry),
            _ => true,
        };

        if (!show)
        {
            return false;
        }

        // An empty or whitespace-only search matches everything; otherwise a case-insensitive
        // match in either Message or Source is enough.
        var search = this.SearchText?.Trim();
        if (!string.IsNullOrEmpty(search) &&
            !entry.Message.Contains(search, StringComparison.OrdinalIgnoreCase) &&
            !entry.Source.Contains(search, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each filter setter rebuilds the whole visible list from the history.
    /// </summary>
    partial void OnShowTraceChanged(bool value) => this.RebuildFilteredLogs();
    partial void OnShowDebugChanged(bool value) => this.RebuildFilteredLogs();
    partial void OnShowInfoChanged(bool value) => this.RebuildFilteredLogs();
    partial void OnShowWarningChanged(bool value) => this.RebuildFilteredLogs();
    partial void OnShowErrorChanged(bool value) => this.RebuildFilteredLogs();
    partial void OnShowFatalChanged(bool value) => this.RebuildFilteredLogs();
    partial void OnIsRealtimeChanged(bool value) => this.RebuildFilteredLogs();
    partial void OnSearchTextChanged(string? value) => this.RebuildFilteredLogs();
    partial void OnWorkspaceFilterChanged(LogWorkspaceFilter value) => this.RebuildFilteredLogs();
}
