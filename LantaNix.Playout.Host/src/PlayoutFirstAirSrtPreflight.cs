/*
 * Checks the first-air wizard's SRT input and output settings and the SRT runtime, collecting
 * every failure as a coded issue instead of stopping at the first one. ValidateAsync validates
 * each side with IsValid, then runs CheckRuntimeAsync under a ten-second budget. Issue attaches
 * each code's catalog text, and the snapshot passes only when no issue was collected.
 */
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Host;

/// <summary>
/// The first-air wizard's SRT check before a channel is created: both addresses must be srt://
/// host:port with a known mode and a latency of 20 to 8000 ms, and the pinned SRT runtime beside the
/// media runtime must verify.
/// </summary>
internal static class PlayoutFirstAirSrtPreflight
{
    private static readonly TimeSpan RuntimeCheckBudget = TimeSpan.FromSeconds(10);

    public static async Task<PlayoutFirstAirSrtPreflightSnapshot> ValidateAsync(
        GetPlayoutFirstAirSrtPreflightRequest request, string? ffmpegPath, CancellationToken cancellationToken)
    {
        // Missing sides throw instead of becoming issues, so the caller gets a malformed-request
        // error, not a failed snapshot.
        if (request.Input is null || request.Output is null)
            throw new JsonException("Both SRT sides are required.");
        var issues = new List<PlayoutFirstAirSrtPreflightIssue>();
        if (!IsValid(request.Input)) issues.Add(Issue("Input", "first_air.srt_input_invalid"));
        if (!IsValid(request.Output)) issues.Add(Issue("Output", "first_air.srt_output_invalid"));
        // A null code means the runtime verified.
        if (await CheckRuntimeAsync(ffmpegPath, cancellationToken) is { } runtimeCode)
            issues.Add(Issue("Runtime", runtimeCode));
        return new PlayoutFirstAirSrtPreflightSnapshot(issues.Count == 0, [.. issues], DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Enum.IsDefined rejects numeric strings such as "7" that Enum.TryParse accepts but that name
    /// no defined mode.
    /// </summary>
    private static bool IsValid(PlayoutFirstAirSrtSettings settings) =>
        Uri.TryCreate(settings.Address, UriKind.Absolute, out var uri)
        && uri.Scheme == "srt" && uri.Host.Length > 0 && uri.Port is > 0 and <= 65535
        && Enum.TryParse<LiveInputSrtMode>(settings.Mode, ignoreCase: true, out var mode) && Enum.IsDefined(mode)
        && settings.LatencyMilliseconds is >= 20 and <= 8_000;

    private static async Task<string?> CheckRuntimeAsync(string? ffmpegPath, CancellationToken cancellationToken)
    {
        if (ffmpegPath is null) return "first_air.srt_runtime_unavailable";
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the check after ten seconds while still honouring the caller's
        // own cancellation.
        budget.CancelAfter(RuntimeCheckBudget);
        try
        {
            await SrtNativeRuntime.VerifyDirectoryAsync(SrtNativeRuntime.DirectoryFor(ffmpegPath), budget.Token);
            return null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the budget's own cancellation maps to a timeout; a cancellation by the caller
            // propagates.
            return "first_air.srt_runtime_check_timeout";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Exception types not listed here propagate instead of becoming an issue.
            return "first_air.srt_runtime_unavailable";
        }
    }

    private static PlayoutFirstAirSrtPreflightIssue Issue(string side, string code) =>
        new(side, code, PlayoutCodeText.Catalog[code].Text);
}
