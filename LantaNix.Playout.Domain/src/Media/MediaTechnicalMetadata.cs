using System;
using System.Linq;
using System.Collections.Generic;

namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// Technical metadata of a media source.
/// </summary>
public sealed record MediaTechnicalMetadata(
    string SourcePath,
    string? FormatName,
    string? FormatLongName,
    TimeSpan? StartTime,
    TimeSpan? Duration,

long? Size,
long? BitRate,

IReadOnlyDictionary<string,string> Tags,
IReadOnlyList<MediaStreamMetadata> Streams)
{
    /// <summary>
    /// Video streams.
    /// </summary>
    public IReadOnlyList<MediaStreamMetadata> VideoStreams =>
        Streams
            .Where(x => x.Kind == MediaStreamKind.Video)
            .ToArray();

    /// <summary>
    /// Audio streams.
    /// </summary>
    public IReadOnlyList<MediaStreamMetadata> AudioStreams =>
        Streams
            .Where(x => x.Kind == MediaStreamKind.Audio)
            .ToArray();
}
