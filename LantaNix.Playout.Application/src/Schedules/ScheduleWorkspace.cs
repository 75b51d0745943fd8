/*
 * Holds a rundown with its versions and picks the current draft and the published version out of
 * that list.
 */
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Application.Schedules;

/// <summary>Loaded aggregate for the draft/history editing surface.</summary>
public sealed record ScheduleWorkspace(
    Rundown Rundown,
    IReadOnlyList<RundownVersion> Versions)
{
    /// <summary>
    /// When several drafts exist, the highest version number wins; null when there is no draft.
    /// </summary>
    public RundownVersion? Draft => Versions
        .Where(version => version.State == RundownVersionState.Draft)
        .OrderByDescending(version => version.VersionNumber)
        .FirstOrDefault();

    public RundownVersion? Published
    {
        get
        {
            // A null rundown is tolerated and yields no published version.
            var publishedId = Rundown?.PublishedVersionId;
            // SingleOrDefault throws if more than one version carries the published id.
            return publishedId is null
                ? null
                : Versions.SingleOrDefault(version => version.Id == publishedId);
        }
    }
}
