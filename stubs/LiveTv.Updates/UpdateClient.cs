// Stand-in for the outside LiveTv.Updates library (no registry serves it): the release check of
// LantaNix.Update, written from its callers. It hands the feed to Velopack's UpdateManager, keeps the
// check's state in the UpdateStateStore and applies the prompt rules (skip, remind later).
using Velopack;
using Velopack.Sources;

namespace LiveTv.Updates;

/// <summary>Raised when a release feed is not one this client may trust.</summary>
public sealed class UpdateTrustException(string message) : Exception(message);

/// <summary>
/// The release keys a client trusts. This stand-in has no keys of the maker's: it trusts a feed
/// by its transport only (HTTPS, loopback or a local folder), see <see cref="UpdateClient"/>.
/// </summary>
public sealed class LiveTvReleaseKeys
{
    public static LiveTvReleaseKeys Production { get; } = new();
}

public sealed class UpdateClientOptions
{
    public required string BaseUrl { get; init; }
    public required string Product { get; init; }
    public required string Channel { get; init; }
    public LiveTvReleaseKeys Keys { get; init; } = LiveTvReleaseKeys.Production;
    public string? InstallId { get; init; }
    public Func<string> Locale { get; init; } = static () => "en";
    public required UpdateStateStore State { get; init; }
    public SemanticVersion? CurrentVersion { get; init; }
    public Func<IUpdateSource, UpdateOptions, UpdateManager> ManagerFactory { get; init; } =
        static (source, options) => new UpdateManager(source, options);
    public bool UseDeltas { get; init; }
    public Action<string, Exception?> Log { get; init; } = static (_, _) => { };
}

/// <summary>One offered release, with the manager that found it.</summary>
public sealed record UpdateOffer(
    SemanticVersion Version,
    string Notes,
    long SizeBytes,
    bool IsImportant,
    bool IsDowngrade,
    UpdateManager Manager,
    UpdateInfo Info);

public sealed class UpdateClient
{
    private readonly UpdateClientOptions _options;

    public UpdateClient(UpdateClientOptions options) => _options = options;

    public UpdateState State => _options.State.Load();

    /// <summary>
    /// The newer release on the channel, or null when there is none or the check failed; a
    /// failure is logged and counts towards <see cref="IsChecksFailingFor"/>.
    /// </summary>
    public async Task<UpdateOffer?> CheckAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var manager = _options.ManagerFactory(CreateSource(), new UpdateOptions
            {
                ExplicitChannel = _options.Channel,
                MaximumDeltasBeforeFallback = _options.UseDeltas ? 10 : 0,
            });
            var info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            _options.State.Update(state =>
            {
                state.LastSuccessfulCheckUtc = DateTimeOffset.UtcNow;
                state.FirstFailureUtc = null;
            });
            if (info is null)
                return null;
            var target = info.TargetFullRelease;
            // A release with a higher major version than the running one is important: it is
            // offered even when skipped or postponed.
            var important = _options.CurrentVersion is { } current && target.Version.Major > current.Major;
            return new UpdateOffer(target.Version, target.NotesMarkdown ?? "", target.Size, important, info.IsDowngrade, manager, info);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _options.State.Update(state => state.FirstFailureUtc ??= DateTimeOffset.UtcNow);
            _options.Log("Update check failed: " + ex.Message, ex);
            return null;
        }
    }

    /// <summary>True when checks have failed without a success in between for at least the given time.</summary>
    public bool IsChecksFailingFor(TimeSpan span) =>
        State.FirstFailureUtc is { } first && DateTimeOffset.UtcNow - first >= span;

    public void RemindLater() => _options.State.Update(state => state.RemindAfterUtc = DateTimeOffset.UtcNow.AddDays(1));

    public void SkipVersion(string version) => _options.State.Update(state => state.SkippedVersion = version);

    private IUpdateSource CreateSource()
    {
        // A plain path or file: URL is a local feed folder; otherwise the feed must be HTTPS, or
        // HTTP on loopback.
        if (Path.IsPathFullyQualified(_options.BaseUrl))
            return new SimpleFileSource(new DirectoryInfo(_options.BaseUrl));
        if (!Uri.TryCreate(_options.BaseUrl, UriKind.Absolute, out var uri))
            throw new UpdateTrustException("The release feed address is not valid: " + _options.BaseUrl);
        if (uri.IsFile)
            return new SimpleFileSource(new DirectoryInfo(uri.LocalPath));
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new UpdateTrustException("The release feed must use HTTPS: " + _options.BaseUrl);
        return new SimpleWebSource(uri);
    }
}

public static class PromptRules
{
    /// <summary>
    /// An important release always prompts; any other prompts unless it was skipped or the
    /// reminder was postponed past now.
    /// </summary>
    public static bool ShouldPrompt(UpdateOffer offer, UpdateState state, DateTimeOffset now)
    {
        if (offer.IsImportant)
            return true;
        if (state.SkippedVersion == offer.Version.ToString())
            return false;
        return state.RemindAfterUtc is not { } remind || remind <= now;
    }
}
