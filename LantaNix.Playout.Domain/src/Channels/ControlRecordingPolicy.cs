/*
 * Validates a continuous recording setup for a channel. After trimming, the folder must be a
 * non-blank, rooted path of at most 2048 characters with no invalid path characters. Retention
 * must lie between 1 and 3650 days and defaults to 31.
 */
using LantaNix.Playout.Domain.Outputs;

namespace LantaNix.Playout.Domain.Channels;

/// <summary>
/// Continuous recording policy for a channel, with a retention period in days.
/// </summary>
public sealed record ControlRecordingPolicy
{
    public const int DefaultRetentionDays = 31;
    public const int MinimumRetentionDays = 1;
    public const int MaximumRetentionDays = 3650;
    public const string EndpointName = "Control recording";

    public ControlRecordingPolicy(string folder, int retentionDays = DefaultRetentionDays)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        var trimmed = folder.Trim();
        // The length limit applies to the trimmed path, which is also the value that gets stored.
        if (trimmed.Length > 2048) throw new ArgumentOutOfRangeException(nameof(folder), "The recording folder path is too long.");
        if (!Path.IsPathRooted(trimmed))
            throw new ArgumentException("A recording folder must be an absolute path.", nameof(folder));
        if (trimmed.AsSpan().IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            throw new ArgumentException("The recording folder contains invalid characters.", nameof(folder));
        if (retentionDays is < MinimumRetentionDays or > MaximumRetentionDays) throw new ArgumentOutOfRangeException(nameof(retentionDays));
        Folder = trimmed;
        RetentionDays = retentionDays;
    }

    public string Folder { get; }
    public int RetentionDays { get; }

    /// <summary>
    /// The prefix depends only on the fixed endpoint name, so every policy instance yields the same
    /// one.
    /// </summary>
    public static string SegmentPrefix() => RecordingSegments.Prefix(EndpointName);
}
