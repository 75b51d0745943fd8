/*
 * Defines a prepare, activate and roll back contract for a runtime change, where ActivateAsync
 * takes the preview type that PrepareAsync returns.
 */
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Core.Services;

namespace LantaNix.UI.Services;

public interface INginxRuntimeChangeWorkflow
{
    NginxRuntimeMigrationStatus GetStatus();

    Task<NginxRuntimeChangePreview> PrepareAsync(
        CancellationToken cancellation);

    Task ActivateAsync(NginxRuntimeChangePreview preview);

    Task RollbackAsync();

    void DiscardPreparation();
}
