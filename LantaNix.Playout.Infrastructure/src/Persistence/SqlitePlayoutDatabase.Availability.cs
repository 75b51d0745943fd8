/*
 * Converts media availability states to and from the status text stored in
 * media_availability_observation; several states and texts fold together, so a write and a later
 * read need not give back the same value.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
{
    // media_availability_observation.status holds Online, Missing, Growing, Quarantined or
    // StorageUnavailable; a file whose content changed is quarantined from air.
    private static string AvailabilityStatus(MediaAvailabilityState state) => state switch
    {
        MediaAvailabilityState.Available => "Online",
        MediaAvailabilityState.Missing => "Missing",
        MediaAvailabilityState.Moved => "Quarantined",
        _ => "StorageUnavailable",
    };

    /// <summary>
    /// Growing, which AvailabilityStatus never writes, reads back as Missing, and any other
    /// unrecognised text, StorageUnavailable included, reads back as Inaccessible.
    /// </summary>
    private static MediaAvailabilityState ParseAvailabilityStatus(string status) => status switch
    {
        "Online" => MediaAvailabilityState.Available,
        "Missing" or "Growing" => MediaAvailabilityState.Missing,
        "Quarantined" => MediaAvailabilityState.Moved,
        _ => MediaAvailabilityState.Inaccessible,
    };
}
