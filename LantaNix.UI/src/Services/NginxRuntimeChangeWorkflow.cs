/*
 * Wraps the Core nginx migration for the UI. PrepareAsync keeps both the Core preparation and the
 * preview built from it. ActivateAsync accepts only that exact preview object and hands the stored
 * preparation to Core on a thread-pool task. RollbackAsync calls Core directly and needs no
 * preparation. DiscardPreparation clears both fields.
 */
using LantaNix.Core.Services;
using LantaNix.UI.Services;

namespace LantaNix.UI.Services;

/// <summary>
/// UI view of a Core-validated nginx preparation.
/// </summary>
public sealed record NginxRuntimeChangePreview(
    string Id,
    string SourceExecutable,
    string SourceDirectory,
    string TargetDirectory,
    IReadOnlyList<string> ChangedFiles,
    string ValidationLogPath);

/// <summary>
/// Explicit prepare/activate/rollback workflow for nginx runtime changes. Activation is only
/// allowed for the preview returned by the latest preparation.
/// </summary>
public sealed class NginxRuntimeChangeWorkflow : INginxRuntimeChangeWorkflow
{
    private readonly NginxRuntimeMigration _migration;
    private NginxMigrationPreparation? _prepared;
    private NginxRuntimeChangePreview? _preview;

    public NginxRuntimeChangeWorkflow(NginxRuntimeMigration migration)
    {
        _migration = migration;
    }

    public LantaNix.Core.Services.NginxRuntimeMigrationStatus GetStatus() => _migration.GetStatus();

    public async Task<NginxRuntimeChangePreview> PrepareAsync(CancellationToken cancellation)
    {
        // Clearing before the await means a prepare that throws or is cancelled leaves no earlier
        // preview activatable.
        DiscardPreparation();
        var prepared = await _migration.PrepareAsync(cancellation).ConfigureAwait(false);
        var preview = new NginxRuntimeChangePreview(
            prepared.Id,
            prepared.SourceExecutable,
            prepared.SourceDirectory,
            prepared.TargetDirectory,
            prepared.ChangedFiles,
            prepared.ValidationLogPath);
        _prepared = prepared;
        _preview = preview;
        return preview;
    }

    public Task ActivateAsync(NginxRuntimeChangePreview preview)
    {
        // Reference equality: a value-equal copy of the preview, or one from an earlier prepare,
        // is refused.
        if (!ReferenceEquals(preview, _preview) || _prepared is null)
        {
            throw new IOException("Prepare this nginx migration again.");
        }
        // Captured in a local so the queued Activate uses this preparation even if a later call
        // replaces or clears the field first.
        var prepared = _prepared;
        return Task.Run(() => _migration.Activate(prepared));
    }

    public Task RollbackAsync() => Task.Run(_migration.Rollback);
    public void DiscardPreparation() { _prepared = null; _preview = null; }
}
