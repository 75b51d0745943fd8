/*
 * Wraps one startup stage in a started log entry, followed by a completed or failed entry carrying
 * the elapsed milliseconds from a Stopwatch timestamp. The stage's result passes through
 * unchanged, and any exception is logged by type name and rethrown.
 */
using System.Diagnostics;

namespace LantaNix.Playout.Host;

/// <summary>
/// Logs how long each startup stage takes. Diagnostics only; nothing here
/// changes a decision.
/// </summary>
internal static class HostStartupTiming
{
    internal static async Task<T> MeasureAsync<T>(
        Serilog.ILogger logger, HostStartupStage stage, Func<Task<T>> operation)
    {
        var started = Stopwatch.GetTimestamp();
        // Zero is logged here so that all three entries share one message template.
        logger.Information("Playout startup stage {StartupStage} {StartupOutcome} after {ElapsedMilliseconds} ms",
            stage, "started", 0L);
        try
        {
            var value = await operation();
            logger.Information("Playout startup stage {StartupStage} {StartupOutcome} after {ElapsedMilliseconds} ms",
                stage, "completed",
                (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            return value;
        }
        catch (Exception exception)
        {
            // Cancellation exceptions also land here and are logged as failed; throw; keeps the
            // original stack trace.
            logger.Warning("Playout startup stage {StartupStage} {StartupOutcome} after {ElapsedMilliseconds} ms ({FailureType})",
                stage, "failed",
                (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds, exception.GetType().Name);
            throw;
        }
    }

    /// <summary>
    /// The non-generic form reuses the generic one by returning a true that is discarded.
    /// </summary>
    internal static Task MeasureAsync(
        Serilog.ILogger logger, HostStartupStage stage, Func<Task> operation) =>
        MeasureAsync(logger, stage, async () => { await operation(); return true; });
}
