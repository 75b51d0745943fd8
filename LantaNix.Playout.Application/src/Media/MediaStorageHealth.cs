using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Application.Media;

/// <summary>Result of one storage check, from the host process's own point of view.</summary>
public enum MediaStorageState
{
    /// <summary>The operator switched the storage off; it was not touched.</summary>
    Disabled,

    /// <summary>The root exists and its entries can be listed.</summary>
    Available,

    /// <summary>The root is missing, offline, or did not answer in time.</summary>
    Unavailable,

    /// <summary>The root exists but the host's account may not read it.</summary>
    Inaccessible
}

/// <summary>
/// Health and free space of one configured storage root. The byte counts are null when the volume
/// does not report them or the root could not be reached; ErrorCode is null when the storage is
/// available or disabled.
/// </summary>
public sealed record MediaStorageHealth(
    MediaStorageRecord Storage,
    MediaStorageState State,
    long? AvailableBytes,
    long? TotalBytes,
    string? ErrorCode);
