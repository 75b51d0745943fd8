/*
 * Retries unfinished channel binding intents in a loop every five seconds. On each pass it
 * re-reads the intents only while the host reports ready, and continues them one at a time, each
 * under a 30-second budget linked to the host token. A failed or timed-out attempt is logged as
 * deferred and is tried again on a later pass. Once the host token is cancelled, the delay ends
 * the loop, and an exception raised by an attempt or a read is no longer caught and leaves
 * RunAsync.
 */
using Serilog;

namespace LantaNix.Playout.Host;

/// <summary>
/// Continues channel binding intents that were accepted but not completed (for example across a
/// restart): while the host is ready, each journal intent is attempted again until it completes.
/// </summary>
internal sealed class PendingChannelBindingWorker(
    Func<bool> isReady,
    Func<ChannelBindingIntent[]> readIntents,
    Func<ChannelBindingIntent, CancellationToken, Task> continueIntent,
    ILogger logger)
{
    private static readonly TimeSpan PassInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AttemptBudget = TimeSpan.FromSeconds(30);

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (isReady())
                {
                    foreach (var intent in readIntents())
                    {
                        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        attempt.CancelAfter(AttemptBudget);
                        // A budget timeout surfaces as an exception while the host token is still
                        // live, so it is logged and the next intent proceeds.
                        try { await continueIntent(intent, attempt.Token); }
                        catch (Exception error) when (!cancellationToken.IsCancellationRequested)
                        {
                            logger.Warning("Channel binding {OperationId} deferred ({FailureType})", intent.OperationId, error.GetType().Name);
                        }
                    }
                }
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                logger.Warning(error, "Channel binding intents could not be read");
            }
            try { await Task.Delay(PassInterval, cancellationToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}
