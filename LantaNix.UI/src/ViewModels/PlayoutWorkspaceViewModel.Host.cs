using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// The link to the playout host: the monitor loop starts the host through the launcher, connects
/// the client, and keeps the workspace, host status and the open channel current.
/// </summary>
public sealed partial class PlayoutWorkspaceViewModel
{
    private static readonly TimeSpan MonitorInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    public ObservableCollection<PlayoutChannelGroupItemViewModel> ChannelGroups { get; } = [];
    public ObservableCollection<PlayoutGroupOption> GroupOptions { get; } = [];

    /// <summary>
    /// Pending means the host is neither ready nor showing a problem.
    /// </summary>
    public bool IsHostPending => !IsHostReady && !HasProblem;
    public bool IsPlayoutRightMissing => ConfigurationBlockCode is { Length: > 0 } code && code.StartsWith("entitlement.", StringComparison.Ordinal);
    public bool IsWorkspaceEmpty => IsHostReady && !HasChannels && !IsPlayoutRightMissing;
    public bool IsSearchEmptyResult => HasChannels && !HasVisibleChannels;

    private async Task MonitorLoopAsync(CancellationToken cancellationToken)
    {
        // The loop ends on cancellation. Task.Delay then throws OperationCanceledException, and
        // that exception leaves this method.
        while (!cancellationToken.IsCancellationRequested)
        {
            await RefreshCoreAsync(cancellationToken);
            await Task.Delay(MonitorInterval, cancellationToken);
        }
    }

    /// <summary>
    /// One pass: the host is started (or found) and connected when there is no live client, then
    /// host status, workspace and the open channel are read. A failure drops the client, so the
    /// next pass connects again.
    /// </summary>
    private async Task RefreshCoreAsync(CancellationToken cancellationToken)
    {
        // The wait comes before try, so a cancelled wait never runs Release for a lock it did not
        // take. The lock keeps passes from overlapping, so two clients are never connected at
        // once.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            var client = _client;
            if (client is not { IsConnected: true })
            {
                var launch = await _launcher.EnsureStartedAsync(cancellationToken);
                if (!launch.Succeeded)
                {
                    SetOnUi(() => ShowHostUnavailable(launch.ErrorCode, launch.ErrorMessage));
                    return;
                }

                client = new PlayoutHostClient();
                await client.ConnectAsync("LantaNix", typeof(PlayoutWorkspaceViewModel).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                    ConnectTimeout, EntitlementGrant(), cancellationToken);
                // The new client is published first and the replaced one is disposed afterwards.
                var previous = Interlocked.Exchange(ref _client, client);
                if (previous is not null) await previous.DisposeAsync();
            }

            var host = await client.GetSnapshotAsync(cancellationToken);
            var workspace = await client.GetWorkspaceAsync(cancellationToken);
            // The host snapshot is applied before the workspace because building the groups reads
            // IsHostReady. Both are set in one UI action.
            SetOnUi(() =>
            {
                ApplyHostSnapshot(host);
                ApplyWorkspaceSnapshot(workspace);
            });
            await RefreshOperationsOverviewAsync(cancellationToken);
            // Runtime polling of the open channel can be paused on its own without stopping the
            // host refresh.
            if (ActiveChannel is not null && !IsRuntimePollingPaused)
            {
                await RefreshChannelRuntimeAsync(cancellationToken);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger?.Error("Playout", "Playout host refresh failed", exception);
            // Exchange takes the client only once, so it is disposed a single time and the next
            // pass connects again.
            var failed = Interlocked.Exchange(ref _client, null);
            if (failed is not null) await failed.DisposeAsync();
            SetOnUi(() => ShowHostUnavailable(exception is PlayoutHostCommandException command ? command.Code : null, exception.Message));
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>The licence's playout entitlement, handed to the host with the handshake.</summary>
    private PlayoutEntitlementGrant? EntitlementGrant()
    {
        var access = _accessProvider?.Invoke();
        // Missing or disallowed access sends no grant with the handshake.
        return access is { IsAllowed: true }
            ? new PlayoutEntitlementGrant(access.State.ToString(), access.MaxChannels, true, access.IsFreeEdition ? "Free" : "Full")
            : null;
    }

    private void ApplyHostSnapshot(PlayoutHostSnapshot snapshot)
    {
        _lastHostSnapshot = snapshot;
        // ShowHostUnavailable sets these caption keys, and a live snapshot clears them.
        _hostStatusCaptionKey = _destinationStatusCaptionKey = _hostDetailsCaptionKey = null;
        var presentation = PlayoutHostPresentation.FromSnapshot(snapshot);
        IsHostConnected = true;
        IsHostReady = presentation.IsReady;
        HasProblem = presentation.HasProblem;
        DestinationStatusText = presentation.DestinationStatusText;
        HostStatusText = presentation.HostStatusText;
        HostStatusDetails = presentation.HostStatusDetails;
        RuntimeStatusText = presentation.RuntimeStatusText;
        DatabaseStatusText = presentation.DatabaseStatusText;
        HostVersionText = snapshot.HostVersion;
        RuntimeVersionText = snapshot.MediaRuntimeVersion;
        DatabaseSchemaText = snapshot.DatabaseReady ? FormatSchemaVersion(snapshot.DatabaseSchemaVersion) : "—";
        HostLogDirectoryText = snapshot.LogDirectory;
        LastUpdatedText = FormatLocalTimestamp(snapshot.UpdatedAt);
        NotifyReportingAvailability();
    }

    private void ShowHostUnavailable(string? code, string? detail)
    {
        IsHostConnected = false;
        IsHostReady = false;
        IsBusy = false;
        _hostStatusCaptionKey = _destinationStatusCaptionKey = "playoutStatusUnavailable";
        _hostDetailsCaptionKey = "playoutHostUnavailableDetails";
        HostStatusText = DestinationStatusText = Localization.Get("playoutStatusUnavailable", "Unavailable");
        HostStatusDetails = string.IsNullOrWhiteSpace(detail)
            ? Localization.Get("playoutHostUnavailableDetails", "The playout host is not running.")
            : detail;
        LastErrorCode = code ?? string.Empty;
        NotifyReportingAvailability();
    }

    internal void ApplyWorkspaceSnapshot(PlayoutWorkspaceSnapshot snapshot)
    {
        _lastWorkspaceSnapshot = snapshot;
        RenderWorkspaceSnapshot(snapshot);
        SynchronizeActiveChannel(snapshot);
    }

    /// <summary>Rebuilds the channel groups from the snapshot with the current search and filter.</summary>
    private void RenderWorkspaceSnapshot(PlayoutWorkspaceSnapshot snapshot)
    {
        var groups = PlayoutWorkspacePresentation.BuildGroups(
            snapshot, SearchText, _lastOperationsOverviewSnapshot, SelectedChannelFilter?.Id, IsHostReady, _overviewCountdowns);
        ApplyChannelGroups(groups, snapshot);
    }

    /// <summary>Runs on the UI thread: inline when already there, otherwise posted to it.</summary>
    private static void SetOnUi(Action action)
    {
        // On the UI thread the action runs before this call returns. Otherwise it runs later,
        // after the caller has moved on.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    private void SetSetupError(string message)
    {
        // The generation changes on every set and clear, so anything holding an older generation
        // can tell the error was replaced.
        _setupErrorGeneration++;
        _setupErrorAt = DateTimeOffset.UtcNow;
        SetupErrorText = message;
        SetupErrorScope = null;
        SetupErrorTimeText = FormatLocalTimestamp(_setupErrorAt.Value);
        HasSetupError = true;
    }

    private void ClearSetupError()
    {
        _setupErrorGeneration++;
        _setupErrorAt = null;
        HasSetupError = false;
        SetupErrorText = null;
        SetupErrorScope = null;
        SetupErrorTimeText = null;
        SetupErrorDetails = null;
        SetupErrorCode = null;
    }

    /// <summary>A host refusal shows its localized code text, and keeps the code and the host's words as details.</summary>
    private void SetHostError(Exception exception)
    {
        if (exception is PlayoutHostCommandException command)
        {
            SetSetupError(PlayoutHostCodes.Describe(command.Code, command.HostMessage));
            SetupErrorCode = command.Code;
            SetupErrorDetails = command.HostMessage;
            LastErrorCode = command.Code;
            return;
        }

        SetSetupError(exception.Message);
    }

    /// <summary>Same as SetHostError, shown in the banner by the page toolbar.</summary>
    private void SetHostErrorOnPage(Exception exception)
    {
        SetHostError(exception);
        SetupErrorScope = PageErrorScope;
    }

    /// <summary>Keeps the banner's "when" text current as the error ages.</summary>
    private void TickSetupError(DateTimeOffset utcNow)
    {
        if (_setupErrorAt is not { } at) return;
        var age = utcNow - at;
        // Within the first minute only the time is shown. Worked example: an error at 10:00:00
        // seen at 10:03:30 reads "10:00:00 (3 min ago)", because the minutes are truncated.
        SetupErrorTimeText = age < TimeSpan.FromMinutes(1)
            ? FormatLocalTimestamp(at)
            : string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutSetupErrorAge", "{0} ({1} min ago)"),
                FormatLocalTimestamp(at), (int)age.TotalMinutes);
    }

    internal static string FormatLocalTimestamp(DateTimeOffset value) =>
        value.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture);

    private static string FormatCount(int count, int? maximum) => maximum is int limit
        ? string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutChannelCountLimited", "{0} of {1} channels"), count, limit)
        : string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutChannelCount", "{0} channels"), count);

    private static string FormatSchemaVersion(int version) =>
        string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutDatabaseSchema", "Schema {0}"), version);

    /// <summary>
    /// Binary units are used, where 1 KB is 1024 bytes. For example, 1536 shows as "1.5 KB" and
    /// 1023 as "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => string.Format(CultureInfo.CurrentCulture, "{0:0.0} GB", bytes / (double)(1L << 30)),
        >= 1L << 20 => string.Format(CultureInfo.CurrentCulture, "{0:0.0} MB", bytes / (double)(1L << 20)),
        >= 1L << 10 => string.Format(CultureInfo.CurrentCulture, "{0:0.0} KB", bytes / (double)(1L << 10)),
        _ => string.Format(CultureInfo.CurrentCulture, "{0} B", bytes),
    };

    /// <summary>
    /// Keeps the chosen group across a rebuild of the group list while its dialog is open;
    /// otherwise, or when the group is gone, the ungrouped entry is chosen.
    /// </summary>
    private PlayoutGroupOption RestoreGroupSelection(PlayoutGroupOption? previous, bool keep) =>
        (keep && previous is not null ? GroupOptions.FirstOrDefault(option => option.Id == previous.Id) : null) ?? GroupOptions[0];

    /// <summary>
    /// Blank or whitespace-only input gives null, and any other input is trimmed.
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>An empty category is none; a longer one than the host keeps is refused with an error.</summary>
    private bool TryReadCategory(string? value, out string? category)
    {
        category = EmptyToNull(value);
        // The length is checked after trimming. An empty category is always accepted.
        if (category is null || category.Length <= MaximumCategoryLength) return true;
        SetSetupError(string.Format(CultureInfo.CurrentCulture,
            Localization.Get("playoutCategoryTooLong", "A category can have at most {0} characters."), MaximumCategoryLength));
        return false;
    }
}
