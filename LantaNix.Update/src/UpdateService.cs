/*
 * Checks a release feed for a newer build, downloads and verifies it, and hands it to a detached
 * helper process before asking the host to exit. Checks go through UpdateClient, or through an
 * injected VerifiedUpdateManager factory in tests, and publish Available, AvailableVersion and the
 * Checked event. Install runs a single ordered path: the maintenance gate, download and verify,
 * the gate again, prepare the helper, reserve admission, commit, record the pending version, then
 * request exit. _installGate keeps downloads and installs from overlapping. Once _activeHandoff is
 * set, it marks the handoff as done for every later call. The pending version written to the state
 * file is read back on the next startup to build PreviousInstall. The host must set
 * MaintenanceGate, PrepareHandoff and RequestExitForUpdate first, or an install with a feed
 * returns Blocked.
 */
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Services;
using LiveTv.Updates;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace LantaNix.Update;

public sealed class UpdateService : IUpdateService, IDisposable
{
    /// <summary>
    /// Product identifier passed to both the update client and the telemetry client.
    /// </summary>
    public const string Product = "transcoder";

    /// <summary>
    /// One slot, taken with a zero timeout by DownloadAsync and DownloadAndInstallAsync. A second
    /// concurrent call returns at once (false or Blocked) instead of queueing behind the first.
    /// </summary>
    private readonly SemaphoreSlim _installGate = new(1, 1);
    private readonly ILoggerService _logger;
    private readonly string _updateUrl;
    private readonly string _channel;
    /// <summary>
    /// Set only by the internal constructor; when non-null, FindUpdateAsync calls it instead of
    /// _client.
    /// </summary>
    private readonly Func<VerifiedUpdateManager>? _managerFactory;
    private readonly UpdateClient? _client;
    /// <summary>
    /// Assigned only after the helper reports a commit attempt. It keeps the helper and admission
    /// alive past the install method's finally block. While set, DownloadAsync skips downloading
    /// and DownloadAndInstallAsync returns StartedSilently.
    /// </summary>
    private (IPreparedUpdateSession Helper, IDisposable Admission)? _activeHandoff;
    private PeriodicCheck? _periodic;
    private readonly UpdateStateStore? _state;
    private readonly TelemetryClient? _telemetry;
    /// <summary>
    /// Target version for which download_ok was last tracked, so downloading the same version again
    /// does not report it twice.
    /// </summary>
    private string? _downloadReported;

    public UpdateService(
        ILoggerService logger,
        string updateUrl = "",
        string? channel = null,
        string? dataPath = null,
        Func<string>? cultureInfo = null,
        Func<string?>? tierTag = null,
        Func<bool>? sendStatistics = null)
    {
        _logger = logger;
        // A blank channel falls back to the one detected from this build's install layout.
        _channel = string.IsNullOrWhiteSpace(channel) ? VelopackChannel.Current : channel.Trim();
        // An empty URL is resolved from the channel: the environment override when set, otherwise
        // the channel's feed.
        _updateUrl = string.IsNullOrWhiteSpace(updateUrl)
            ? VelopackChannel.ResolveFeedUrl(_channel)
            : updateUrl.Trim();
        // Starts as the assembly version, or Constants.AppVersion when the assembly has none. The
        // Velopack installed version may replace it below.
        CurrentVersion = typeof(UpdateService).Assembly.GetName().Version?.ToString()
            ?? Constants.AppVersion;

        // Without a data path there is no client, state or telemetry. HasFeed is then false, so
        // checks log and return false, DownloadAsync returns true and installs end with None.
        if (dataPath is null)
            return;

        InstallId = InstallIdentity.LoadOrCreate(Path.Combine(dataPath, "install-id"));
        // Null when this process is not a Velopack install, because InstalledVersion turns any
        // locator failure into null.
        var installed = InstalledVersion();
        if (installed is not null)
            CurrentVersion = installed.ToString();
        _state = new UpdateStateStore(Path.Combine(dataPath, "update-state.json"));
        // ManagerFactory makes each offer carry a VerifiedUpdateManager, which FindUpdateAsync
        // casts back to. UseDeltas = false keeps downloads to full packages, which are the only
        // kind OpenVerifiedPackageAsync verifies.
        _client = new UpdateClient(new UpdateClientOptions
        {
            BaseUrl = _updateUrl,
            Product = Product,
            Channel = _channel,
            Keys = LiveTvReleaseKeys.Production,
            InstallId = InstallId,
            Locale = cultureInfo ?? (static () => "en"),
            State = _state,
            CurrentVersion = installed,
            ManagerFactory = (source, options) => new VerifiedUpdateManager(source, options),
            UseDeltas = false,
            Log = (message, error) =>
            {
                // Keeps the innermost exception's message, or the log message when there is no
                // error, as LastCheckFailure. Trust failures are logged as errors and everything
                // else as warnings.
                LastCheckFailure = Reason(error) ?? message;
                if (error is UpdateTrustException)
                    _logger.Error("Update", message, error);
                else
                    _logger.Warning("Update", message);
            }
        });

        // Telemetry and the previous-install report exist only for installed builds; a
        // non-installed run with a data path still gets a client.
        if (installed is null)
            return;
        _telemetry = new TelemetryClient(new TelemetryOptions
        {
            Endpoint = new Uri(Environment.GetEnvironmentVariable("LANTANIX_TELEMETRY_URL") is { Length: > 0 } telemetryUrl ? telemetryUrl : "https://telemetry.example/v1/events"),
            Product = Product,
            Channel = _channel,
            Version = CurrentVersion,
            InstallId = InstallId,
            License = tierTag ?? (static () => null),
            Locale = cultureInfo ?? (static () => "en"),
            Enabled = sendStatistics ?? (static () => true),
            QueuePath = Path.Combine(dataPath, "update-telemetry.json"),
            Log = (message, _) => _logger.Debug("Update", message)
        });
        // Label for a recorded install that did not land: not_applied when the process was started
        // with --update-not-applied, otherwise version_unchanged.
        var outcome = Environment.GetCommandLineArgs().Contains("--update-not-applied")
            ? "not_applied"
            : "version_unchanged";
        // PendingInstall is written just before exit by the install path. For example, pending
        // "2.1.0" with CurrentVersion "2.1.0" gives a successful report with no reason, while
        // CurrentVersion "2.0.0" gives a failed report carrying the outcome label.
        var pending = _state.Load().PendingInstall;
        if (pending is not null)
        {
            var installedTarget = string.Equals(pending, CurrentVersion, StringComparison.OrdinalIgnoreCase);
            PreviousInstall = new UpdateInstallReport(pending, installedTarget, installedTarget ? null : outcome);
        }
        _telemetry.TrackPendingInstall(_state, CurrentVersion, outcome);

        // Runs the Inno migration in the background on Windows only. A null result reports
        // nothing; "ok" is tracked with no detail, and any other result is tracked as the detail.
        // version captures CurrentVersion at construction.
        if (OperatingSystem.IsWindows())
        {
            var version = CurrentVersion;
            _ = Task.Run(() =>
            {
                var result = InnoMigration.Run(dataPath);
                if (result is null)
                    return;
                _logger.Info("Update", "Inno Setup copy removal: " + result);
                _telemetry.Track("migrated_from_inno", version, result == "ok" ? null : result);
            });
        }
    }

    /// <summary>Testing seam: lets unit tests drive the real check flow with a mock manager.</summary>
    internal UpdateService(ILoggerService logger, string updateUrl, string channel, Func<VerifiedUpdateManager> managerFactory)
    {
        // Test construction has no client, state or telemetry. HasFeed depends only on updateUrl
        // being non-empty, and the install path needs the host callbacks like the public
        // constructor.
        _logger = logger;
        _updateUrl = updateUrl.Trim();
        _channel = channel.Trim();
        _managerFactory = managerFactory;
        CurrentVersion = typeof(UpdateService).Assembly.GetName().Version?.ToString()
            ?? Constants.AppVersion;
    }

    public string CurrentVersion { get; private set; }
    public string? AvailableVersion { get; private set; }
    public AvailableUpdate? Available { get; private set; }
    public UpdateInstallReport? PreviousInstall { get; }
    /// <summary>
    /// Null when there is no client.
    /// </summary>
    public DateTimeOffset? LastSuccessfulCheckUtc => _client?.State.LastSuccessfulCheckUtc;
    /// <summary>
    /// True only when the client reports checks failing for seven days; false when there is no
    /// client.
    /// </summary>
    public bool IsChecksFailing => _client?.IsChecksFailingFor(TimeSpan.FromDays(7)) == true;
    public string? LastCheckFailure { get; private set; }
    public string? InstallId { get; }
    public string Channel => _channel;

    public event EventHandler? Checked;
    public event Action<int>? DownloadProgress;

    /// <summary>
    /// Does nothing without a feed or when already started. Each tick runs a check, then the
    /// heartbeat and a telemetry flush. _state is non-null whenever _telemetry is, because
    /// telemetry is only created after the state store.
    /// </summary>
    public void StartPeriodicChecks()
    {
        if (!HasFeed || _periodic is not null)
            return;

        _periodic = new PeriodicCheck(
            async ct =>
            {
                await CheckForUpdateAsync(ct).ConfigureAwait(false);
                if (_telemetry is not null)
                {
                    _telemetry.TrackHeartbeatIfDue(_state!);
                    await _telemetry.FlushAsync(ct).ConfigureAwait(false);
                }
            },
            (message, error) => _logger.Error("Update", message, error));
        _periodic.Start();
    }

    /// <summary>
    /// Stops periodic checks and disposes telemetry.
    /// </summary>
    public void Dispose()
    {
        _periodic?.Dispose();
        _telemetry?.Dispose();
    }

    /// <summary>
    /// The client's reminder is set even without an offer, but the postponement is tracked only
    /// when one is held.
    /// </summary>
    public void RemindLater()
    {
        _client?.RemindLater();
        if (Available is { } choice)
            _telemetry?.Track("update_postponed", choice.Version);
    }

    /// <summary>
    /// Records the skip with the client and updates the local copy so it no longer prompts, without
    /// another check.
    /// </summary>
    public void SkipAvailableVersion()
    {
        if (Available is not { } choice)
            return;

        _client?.SkipVersion(choice.Version);
        _telemetry?.Track("update_skipped", choice.Version);
        Available = choice with { ShouldPrompt = false, IsSkipped = true };
    }

    public void ReportPromptShown()
    {
        if (Available is { } choice)
            _telemetry?.Track("update_prompt", choice.Version);
    }

    /// <summary>True when a feed URL is set and there is a client or an injected manager to check it.</summary>
    private bool HasFeed => _updateUrl.Length > 0 && (_client is not null || _managerFactory is not null);

    /// <summary>
    /// Any failure from the locator, not just a missing install, yields null.
    /// </summary>
    private static SemanticVersion? InstalledVersion()
    {
        try
        {
            return VelopackLocator.Current.CurrentlyInstalledVersion;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The release on this install's channel, or null when there is nothing to install.
    /// </summary>
    private async Task<(VerifiedUpdateManager Manager, UpdateInfo Info)?> FindUpdateAsync(CancellationToken ct)
    {
        // Test path: no telemetry and Available is left unchanged; only the manager's result
        // matters.
        if (_managerFactory is not null)
        {
            var manager = _managerFactory();
            var info = await manager.CheckForUpdatesAsync();
            return info is null ? null : (manager, info);
        }

        if (_client is null)
            return null;
        var offer = await _client.CheckAsync(ct).ConfigureAwait(false);
        // update_available is tracked only when the offered version differs from the one already
        // in Available, so repeated checks of the same offer report it once.
        if (offer is not null && Available?.Version != offer.Version.ToString())
            _telemetry?.Track("update_available", offer.Version.ToString());
        var state = _client.State;
        // Available is rebuilt on each check and cleared to null when there is no offer.
        // ShouldPrompt comes from PromptRules at the current UTC time, and IsSkipped is a plain
        // string match against the stored skipped version.
        Available = offer is null ? null : new AvailableUpdate(
            offer.Version.ToString(),
            offer.Notes,
            offer.SizeBytes,
            offer.IsImportant,
            offer.IsDowngrade,
            PromptRules.ShouldPrompt(offer, state, DateTimeOffset.UtcNow),
            state.SkippedVersion == offer.Version.ToString());
        // The cast holds because the client's ManagerFactory builds VerifiedUpdateManager
        // instances.
        return offer is null ? null : ((VerifiedUpdateManager)offer.Manager, offer.Info);
    }

    /// <summary>
    /// Walks to the innermost exception. For example, an HTTP error wrapping a socket error yields
    /// the socket error's message; null input gives null.
    /// </summary>
    private static string? Reason(Exception? error)
    {
        while (error?.InnerException is not null)
            error = error.InnerException;
        return error?.Message;
    }

    /// <summary>Checks for a newer release on this install's channel and updates Available accordingly.</summary>
    public async Task<bool> CheckForUpdateAsync(CancellationToken ct = default)
    {
        // Cleared first so a failure from an earlier check does not outlive this one; the client's
        // Log callback may set it again during the check.
        LastCheckFailure = null;
        try
        {
            if (!HasFeed)
            {
                _logger.Debug("Update", $"Update check skipped: no release feed is configured (channel {_channel}).");
                await Task.CompletedTask;
                return false;
            }

            var update = await FindUpdateAsync(ct);
            if (update is { } found)
            {
                // The reported version is the target full release, matching what the install path
                // would download.
                AvailableVersion = found.Info.TargetFullRelease.Version.ToString();
                _logger.Info("Update", $"Update available on channel {_channel}: {AvailableVersion}");
                return true;
            }

            AvailableVersion = null;
            _logger.Debug("Update", $"Update check: no updates available on channel {_channel}.");
            await Task.CompletedTask;
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            LastCheckFailure = Reason(ex);
            _logger.Error("Update", "Update check failed", ex);
            return false;
        }
        finally
        {
            // Checked fires after success, no update or failure, but not after cancellation. A
            // throwing subscriber is logged so it cannot replace the return value.
            if (!ct.IsCancellationRequested)
            {
                try
                {
                    Checked?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    _logger.Error("Update", "An update-check subscriber failed", ex);
                }
            }
        }
    }

    /// <summary>
    /// Downloads and verifies the offered update without installing it.
    /// </summary>
    public async Task<bool> DownloadAsync(CancellationToken ct = default)
    {
        // Without a feed there is nothing to fetch, which counts as success.
        if (!HasFeed)
            return true;
        // Busy with another download or install: returns false at once.
        if (!await _installGate.WaitAsync(0, CancellationToken.None).ConfigureAwait(false))
            return false;
        try
        {
            // Downloads and verifies, then disposes the verified stream straight away. The stream
            // is needed only for the check, and the package stays in the packages folder for a
            // later install.
            if (_activeHandoff is null && await FindUpdateAsync(ct) is { Manager: { } mgr, Info: { } info })
                await (await DownloadVerifiedAsync(mgr, info, ct)).DisposeAsync();
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Error("Update", "Update download failed", ex);
            return false;
        }
        finally
        {
            _installGate.Release();
        }
    }

    private async Task<FileStream> DownloadVerifiedAsync(
        VerifiedUpdateManager mgr, UpdateInfo info, CancellationToken ct)
    {
        var target = info.TargetFullRelease.Version.ToString();
        _logger.Info("Update", $"Downloading update {target} on channel {_channel}...");
        FileStream package;
        try
        {
            // Velopack's percent callbacks are forwarded as DownloadProgress events.
            await mgr.DownloadUpdatesAsync(info, percent => DownloadProgress?.Invoke(percent), ct);
            package = await mgr.OpenVerifiedPackageAsync(info.TargetFullRelease, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // InvalidDataException comes from the name, size and hash checks and is tracked as
            // integrity; every other failure is tracked as network. Either way the exception is
            // rethrown.
            _telemetry?.Track("download_failed", target,
                ex is InvalidDataException ? "integrity" : "network");
            throw;
        }
        // Reports download_ok once per target version across repeated downloads.
        if (_downloadReported != target)
            _telemetry?.Track("download_ok", target);
        _downloadReported = target;
        return package;
    }

    /// <summary>
    /// The whole click in one step: the maintenance gate, then download, verify, check the
    /// gate again, record intent, hand the helper the new version and the channel (so the
    /// relaunched app checks the same stream), and request exit. One Task, so the view has
    /// nothing to interleave with.
    /// </summary>
    public async Task<UpdateInstallOutcome> DownloadAndInstallAsync(CancellationToken ct = default)
    {
        // Another download or install holds the gate: Blocked, without waiting.
        if (!await _installGate.WaitAsync(0, CancellationToken.None).ConfigureAwait(false))
            return UpdateInstallOutcome.Blocked;
        try
        {
            // A handoff is already committed, so nothing is repeated.
            if (_activeHandoff is not null)
                return UpdateInstallOutcome.StartedSilently;
            return await DownloadAndInstallCoreAsync(ct);
        }
        finally
        {
            _installGate.Release();
        }
    }

    private async Task<UpdateInstallOutcome> DownloadAndInstallCoreAsync(CancellationToken ct)
    {
        // Reset so a code from an earlier attempt is not reported for this one.
        LastBlockingCode = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            // With a feed, all three host callbacks must be present before anything happens; if
            // any is missing the result is Blocked with update.blocked.
            if (HasFeed && (MaintenanceGate is null || PrepareHandoff is null || RequestExitForUpdate is null))
            {
                LastBlockingCode = "update.blocked";
                _logger.Info("Update", "Update held back: maintenance admission is unavailable.");
                return UpdateInstallOutcome.Blocked;
            }

            // Nothing is restarted while something is on air.
            if (MaintenanceGate is { } gate)
            {
                // First admission check, before any download time is spent.
                var verdict = await gate(ct);
                if (!verdict.CanApply)
                {
                    LastBlockingCode = verdict.BlockingCode ?? "update.blocked";
                    _logger.Info("Update", $"Update held back: {verdict.Detail ?? verdict.BlockingCode ?? "something is on air"}");
                    return UpdateInstallOutcome.Blocked;
                }
            }

            // Without a feed the gate may still have run, but the result is None.
            if (!HasFeed)
            {
                _logger.Debug("Update", $"Update install skipped: no release feed is configured (channel {_channel}).");
                await Task.CompletedTask;
                return UpdateInstallOutcome.None;
            }

            // No offer on the channel: None.
            if (await FindUpdateAsync(ct) is not { Manager: { } mgr, Info: { } info })
            {
                await Task.CompletedTask;
                return UpdateInstallOutcome.None;
            }

            var target = info.TargetFullRelease.Version.ToString();

            _telemetry?.Track("update_accepted", target);
            // The verified stream stays open through the recheck and the handoff. Its
            // FileShare.Read lets others read the package but not write or delete it while the
            // helper is prepared.
            using (await DownloadVerifiedAsync(mgr, info, ct))
            {
                // The wait happened while this was downloading; the moment may have changed.
                if (MaintenanceGate is { } recheck)
                {
                    var verdict = await recheck(ct);
                    if (!verdict.CanApply)
                    {
                        LastBlockingCode = verdict.BlockingCode ?? "update.blocked";
                        _logger.Info("Update", $"Update downloaded but held back: {verdict.Detail ?? verdict.BlockingCode ?? "something is on air"}");
                        return UpdateInstallOutcome.Blocked;
                    }
                }
                else
                {
                    LastBlockingCode = "update.blocked";
                    return UpdateInstallOutcome.Blocked;
                }
                ct.ThrowIfCancellationRequested();
                // Copies the callbacks so a concurrent setter cannot null them between the check
                // and their use.
                var prepare = PrepareHandoff;
                var exit = RequestExitForUpdate;
                if (prepare is null || exit is null)
                {
                    LastBlockingCode = "update.blocked";
                    return UpdateInstallOutcome.Blocked;
                }

                IPreparedUpdateSession? helper = null;
                IDisposable? admission = null;
                try
                {
                    // The helper is prepared before admission is reserved, so a preparation
                    // failure leaves nothing reserved.
                    helper = await mgr.PrepareDetachedUpdateAsync(info, _channel, ct);
                    ct.ThrowIfCancellationRequested();
                    // The reservation brings both a verdict and the admission handle. A refusal or
                    // a missing handle returns Blocked, and finally then disposes whatever was
                    // obtained.
                    var reservation = await prepare(ct);
                    admission = reservation.Reservation;
                    if (!reservation.Verdict.CanApply || admission is null)
                    {
                        LastBlockingCode = reservation.Verdict.BlockingCode ?? "update.blocked";
                        return UpdateInstallOutcome.Blocked;
                    }
                    ct.ThrowIfCancellationRequested();
                    Exception? commitFailure = null;
                    try
                    {
                        // A failure here is held, not thrown, because the helper may already be
                        // running.
                        helper.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The helper process may already be running when this fails: keep the
                        // admission closed and still request exit; never replay the update.
                        commitFailure = ex;
                    }
                    // CommitAttempted separates a failure before the helper took over, which is
                    // rethrown and becomes Failed with cleanup, from an uncertain one, which
                    // continues as a committed handoff.
                    if (!helper.CommitAttempted)
                        throw commitFailure ?? new IOException("The helper did not accept update commitment.");

                    // Set before exit so finally keeps the helper and admission alive, and so the
                    // outer catch reports StartedSilently from here on.
                    _activeHandoff = (helper, admission);
                    // The next startup compares this target with its own version to build
                    // PreviousInstall.
                    _state?.Update(state => state.PendingInstall = target);
                    try
                    {
                        // A failing exit callback does not undo the handoff; it sets
                        // update.exit_failed and the result is still StartedSilently.
                        exit();
                    }
                    catch (Exception ex)
                    {
                        LastBlockingCode = "update.exit_failed";
                        _logger.Error("Update", "Close the application to finish the committed update handoff.", ex);
                    }
                    if (commitFailure is not null)
                        _logger.Error("Update", "Update commitment is uncertain; admission remains closed and Desktop exit was requested.", commitFailure);
                    return UpdateInstallOutcome.StartedSilently;
                }
                finally
                {
                    // Cleanup runs only when no handoff was kept. The admission is released first,
                    // and the helper is disposed even if that release throws.
                    if (_activeHandoff is null)
                    {
                        try
                        {
                            admission?.Dispose();
                        }
                        finally
                        {
                            helper?.Dispose();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, ends here. After a committed handoff the result
            // stays StartedSilently; otherwise it is update.failed and Failed.
            _logger.Error("Update", "Update install failed", ex);
            if (_activeHandoff is not null)
                return UpdateInstallOutcome.StartedSilently;
            LastBlockingCode = "update.failed";
            return UpdateInstallOutcome.Failed;
        }
    }

    /// <summary>
    /// The maintenance gate returns a verdict; an update is held back while it does not allow applying.
    /// </summary>
    public Func<CancellationToken, Task<MaintenanceVerdict>>? MaintenanceGate { get; set; }
    /// <summary>
    /// Returns the maintenance reservation taken just before commit; its Reservation is held until
    /// the handoff is disposed.
    /// </summary>
    public Func<CancellationToken, Task<UpdateMaintenanceAdmission>>? PrepareHandoff { get; set; }
    /// <summary>
    /// Called once after commit to ask the host to close so the helper can apply the update.
    /// </summary>
    public Action? RequestExitForUpdate { get; set; }
    /// <summary>
    /// update.blocked, a verdict's own code, update.exit_failed or update.failed; null after an
    /// attempt that hit none of these.
    /// </summary>
    public string? LastBlockingCode { get; private set; }
}
