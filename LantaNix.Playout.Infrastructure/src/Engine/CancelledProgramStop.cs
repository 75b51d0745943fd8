/*
 * Finishes a program run stopped by cancellation. IsRequested reports whether any of three tokens
 * fired. FinishAsync completes the outputs unless a disposal is already underway, in which case it
 * awaits that disposal instead.
 */
namespace LantaNix.Playout.Infrastructure.Engine;

internal static class CancelledProgramStop
{
    internal static bool IsRequested(
        CancellationToken linked,
        CancellationToken session,
        CancellationToken caller)
        => linked.IsCancellationRequested
            || session.IsCancellationRequested
            || caller.IsCancellationRequested;

    internal static async Task FinishAsync(
        Func<Task> completeOutputs,
        Func<Task?> pendingDisposal)
    {
        // pendingDisposal is checked again after a failure and after completion, since a disposal
        // may start in the meantime.
        var disposal = pendingDisposal();
        if (disposal is not null)
        {
            await disposal;
            return;
        }

        try
        {
            await completeOutputs();
        }
        catch (Exception failure)
        {
            disposal = pendingDisposal();
            if (disposal is null) throw;
            // Cancellation and disposed-object errors are treated as effects of the disposal, so
            // its outcome replaces them. Any other failure is rethrown, wrapped together with the
            // disposal's failure if the disposal also fails.
            if (failure is OperationCanceledException or ObjectDisposedException)
            {
                await disposal;
                return;
            }

            await AsyncResourceRelease.AfterFailureAsync(
                failure,
                [async () => await disposal]);
            throw;
        }

        disposal = pendingDisposal();
        if (disposal is not null) await disposal;
    }
}
