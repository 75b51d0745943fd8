/*
 * Watch folder settings returned by create and update responses, plus Enabled and a Revision
 * number.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutMediaWatchFolderDto(
    string Id,
    string Name,
    string CanonicalPath,
    bool IncludeSubfolders,
    long StabilityWindowMilliseconds,
    bool Enabled,
    long Revision);
