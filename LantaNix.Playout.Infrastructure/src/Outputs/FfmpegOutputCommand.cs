namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// One FFmpeg command plus its secret-redacted display value.
/// </summary>
/// <param name="Arguments">Exact argument list.</param>
/// <param name="RedactedDisplay">Display text with secrets redacted.</param>
public sealed record FfmpegOutputCommand(
    IReadOnlyList<string> Arguments, string RedactedDisplay);
