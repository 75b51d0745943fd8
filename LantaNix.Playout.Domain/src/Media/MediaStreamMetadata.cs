using System;
using System.Collections.Generic;

namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// Technical stream metadata.
/// </summary>
public sealed record MediaStreamMetadata(
    int Index,
    MediaStreamKind Kind,
    string? CodecName,
    string? CodecLongName,
    string? Profile,
    int? Level,
    long? BitRate,
    TimeSpan? Duration,
    long? FrameCount,
    string? Language,
    bool IsDefault,
    bool IsForced,

int? Width,
int? Height,

Rational? AverageFrameRate,
Rational? RealFrameRate,
Rational? TimeBase,

VideoScanMode ScanMode,
string? PixelFormat,
ColorMetadata? Color,

int? SampleRate,
int? Channels,
string? ChannelLayout,

IReadOnlyDictionary<string,string> Tags);
