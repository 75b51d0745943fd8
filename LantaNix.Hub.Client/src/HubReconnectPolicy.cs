/*
 * Maps a reconnect attempt number to its wait time.
 */
namespace LantaNix.Hub.Client;

/// <summary>
/// 重连退避序列（1s,2s,…,30s 封顶）。
/// </summary>
public static class HubReconnectPolicy
{
    private const int MaxAttemptShift = 6;
    private const int MaxDelaySeconds = 30;

    /// <summary>
    /// Attempt 3 waits 8s; attempt 5 computes 32, which is capped to 30.
    /// </summary>
    public static TimeSpan GetDelay(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(1 << Math.Min(attempt, MaxAttemptShift), MaxDelaySeconds));
}
