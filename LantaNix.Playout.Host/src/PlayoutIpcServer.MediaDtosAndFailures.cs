/*
 * Converts media library domain objects into the IPC DTOs sent to clients. It also turns
 * exceptions from schedule, media and live input operations into failure envelopes with stable
 * string codes. ToMediaSnapshot fans out to one converter per collection, and ToMediaItemDto in
 * turn uses ToMediaStreamDto and ReadQcCoverage for nested data. Enums travel as their names, and
 * TimeSpan values travel as whole milliseconds. Each Is…RequestError predicate picks out
 * exceptions treated as request errors, and the matching …Failure method maps an exception to a
 * code and message.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Application.Media;
using LantaNix.Playout.Application.Inputs;
using LantaNix.Playout.Application.Outputs;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using SQLitePCL;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Infrastructure.Persistence;
using IoPath = System.IO.Path;
using Path = System.IO.Path;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Each collection is materialized with ToArray, so the DTO holds arrays rather than lazy
    /// queries. NextSkip is formatted with the invariant culture, so a value like 1200 is always
    /// sent as "1200" whatever the host locale is. A null NextSkip stays null.
    /// </summary>
    private static PlayoutMediaLibrarySnapshot ToMediaSnapshot(MediaLibrarySnapshot snapshot)
    {
        var items = snapshot.Items.Select(ToMediaItemDto).ToArray();
        var jobs = snapshot.IngestJobs.Select(ToMediaIngestJobDto).ToArray();
        var folders = snapshot.WatchFolders.Select(ToMediaWatchFolderDto).ToArray();
        var qcJobs = snapshot.QcJobs.Select(ToMediaQcJobDto).ToArray();
        var storages = snapshot.Storages.Select(ToMediaStorageDto).ToArray();
        return new PlayoutMediaLibrarySnapshot(items, jobs, folders, snapshot.UpdatedAt, qcJobs, storages, snapshot.HostIdentity, snapshot.NextSkip?.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Kind and State are sent as enum names. Byte counts and ErrorCode are passed through
    /// unchanged.
    /// </summary>
    private static PlayoutMediaStorageDto ToMediaStorageDto(MediaStorageHealth health)
        => new(
            health.Storage.Id,
            health.Storage.Kind.ToString(),
            health.Storage.CanonicalRoot,
            health.Storage.Enabled,
            health.State.ToString(),
            health.AvailableBytes,
            health.TotalBytes,
            health.ErrorCode);

    /// <summary>
    /// With no Revision, every revision-derived field is null, the audio count is 0, and issue and
    /// stream arrays are empty. Availability falls back to Available when Location is null.
    /// Duration is sent in milliseconds through a checked cast, so 90.5 s becomes 90500, and a
    /// value beyond the long range throws OverflowException. The format name prefers FormatLongName
    /// and falls back to FormatName.
    /// </summary>
    private static PlayoutMediaItemDto ToMediaItemDto(MediaLibraryEntry entry)
    {
        // Only the first video stream feeds width, height and frame rate. An item with no video
        // stream or no revision gets nulls for all three.
        var video = entry.Revision?.TechnicalMetadata.VideoStreams.FirstOrDefault();
        return new PlayoutMediaItemDto(
            entry.Asset.Id,
            entry.Asset.Title,
            entry.Asset.ExternalId,
            entry.Asset.Kind.ToString(),
            entry.Asset.Category,
            [.. entry.Asset.Tags],
            entry.Asset.Description,
            entry.Asset.DoNotAir,
            entry.Asset.RightsStart,
            entry.Asset.RightsEnd,
            entry.Revision?.Id,
            entry.Revision?.FileSize,
            entry.Revision?.TechnicalMetadata.Duration is { } duration
                ? checked((long)duration.TotalMilliseconds)
                : null,
            video?.Width,
            video?.Height,
            video?.AverageFrameRate?.ToString(),
            entry.Revision?.TechnicalMetadata.AudioStreams.Count ?? 0,
            entry.CurrentQcRun?.Verdict.ToString(),
            entry.CurrentQcRun?.Issues.Select(issue => new PlayoutMediaQcIssueDto(issue.Severity, issue.Code, issue.DetailsJson)).ToArray() ?? [],
            entry.IsApprovedForAir,
            (entry.Location?.Availability ?? MediaAvailabilityState.Available).ToString(),
            entry.Location?.CanonicalPath,
            entry.ThumbnailPath,
            entry.Revision?.FullSha256,
            entry.Asset.Revision,
            entry.Revision?.TechnicalMetadata.FormatLongName ?? entry.Revision?.TechnicalMetadata.FormatName,
            entry.Revision?.TechnicalMetadata.BitRate,
            entry.Revision?.TechnicalMetadata.Streams.Select(ToMediaStreamDto).ToArray() ?? [],
            ReadQcCoverage(entry.CurrentQcRun?.DecodeCoverageJson),
            entry.CurrentQcRun?.CheckedAt,
            entry.CurrentQcRun?.Loudness?.IntegratedLufs,
            entry.CurrentQcRun?.Loudness?.TruePeakDbtp,
            entry.CurrentQcRun?.Loudness?.LoudnessRangeLu,
            entry.Asset.AgeRating.ToString());
    }

    /// <summary>
    /// Every field is optional except Index, Kind, IsDefault, IsForced and ScanMode. The three
    /// Color fields are null when Color is absent. Duration uses the same checked millisecond cast
    /// as items. Frame rates and the time base are sent as their ToString text.
    /// </summary>
    private static PlayoutMediaStreamDto ToMediaStreamDto(MediaStreamMetadata stream) => new(
        stream.Index,
        stream.Kind.ToString(),
        stream.CodecName,
        stream.CodecLongName,
        stream.Profile,
        stream.Level,
        stream.BitRate,
        stream.Duration is { } duration ? checked((long)duration.TotalMilliseconds) : null,
        stream.FrameCount,
        stream.Language,
        stream.IsDefault,
        stream.IsForced,
        stream.Width,
        stream.Height,
        stream.AverageFrameRate?.ToString(),
        stream.RealFrameRate?.ToString(),
        stream.TimeBase?.ToString(),
        stream.ScanMode.ToString(),
        stream.PixelFormat,
        stream.Color?.Range,
        stream.Color?.Space,
        stream.Color?.Transfer,
        stream.Color?.Primaries,
        stream.SampleRate,
        stream.Channels,
        stream.ChannelLayout);

    /// <summary>
    /// Reads the "coverage" string from a QC run's decode coverage JSON. Null or whitespace input
    /// gives null. For an object root, {"coverage":"full"} yields "full", while {"coverage":1} or a
    /// missing property yields null.
    /// </summary>
    private static string? ReadQcCoverage(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // The parsed document is disposed at the end of the block, which returns its pooled
            // buffers.
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("coverage", out var value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }
        catch (JsonException)
        {
            // Malformed JSON yields no coverage value rather than failing the whole item
            // conversion.
            return null;
        }
    }

    /// <summary>
    /// FileName is derived from SourcePath, so "/in/clip.mxf" gives "clip.mxf". Progress, stage and
    /// error fields are passed through unchanged.
    /// </summary>
    private static PlayoutMediaIngestJobDto ToMediaIngestJobDto(MediaIngestJob job) => new(
        job.Id,
        job.SourcePath,
        Path.GetFileName(job.SourcePath),
        job.State.ToString(),
        job.ProgressPercent,
        job.StageCode,
        job.AssetId,
        job.RevisionId,
        job.ErrorCode,
        job.ErrorMessage,
        job.CreatedAt,
        job.UpdatedAt,
        job.Revision);

    /// <summary>
    /// The stability window is sent as milliseconds, so 5 seconds becomes 5000. The checked cast
    /// throws on overflow.
    /// </summary>
    private static PlayoutMediaWatchFolderDto ToMediaWatchFolderDto(MediaWatchFolder folder) => new(
        folder.Id,
        folder.Name,
        folder.CanonicalPath,
        folder.IncludeSubfolders,
        checked((long)folder.StabilityWindow.TotalMilliseconds),
        folder.Enabled,
        folder.Revision);

    /// <summary>
    /// Mode is passed as is, while State is sent as its enum name.
    /// </summary>
    private static PlayoutMediaQcJobDto ToMediaQcJobDto(MediaQcJob job) => new(
        job.Id,
        job.AssetId,
        job.RevisionId,
        job.Mode,
        job.State.ToString(),
        job.ProgressPercent,
        job.ErrorCode,
        job.ErrorMessage,
        job.CreatedAt,
        job.UpdatedAt,
        job.Revision);

    /// <summary>
    /// Result defaults to "Succeeded". Detail is "{}" without a code; otherwise it is a
    /// one-property object {"code":…}. JsonEncodedText escapes the code, so quotes or backslashes
    /// cannot break the JSON string.
    /// </summary>
    private static OperatorAuditWrite Audit(string? actor, string action, string? targetId, string? commandId, string result = "Succeeded", string? detailCode = null)
        => new(
            actor,
            action,
            targetId,
            commandId,
            result,
            detailCode is null ? "{}" : $$"""{"code":"{{JsonEncodedText.Encode(detailCode)}}"}""");

    /// <summary>
    /// True for the listed save, delete, test, deploy, rollback and approve kinds, and also for
    /// every kind IsScheduleCommand accepts.
    /// </summary>
    private static bool IsConfigurationCommand(IpcRequestKind kind)
        => kind is IpcRequestKind.SaveOutput or IpcRequestKind.DeleteOutput or IpcRequestKind.TestOutput
            or IpcRequestKind.SaveRuntimeProfile or IpcRequestKind.DeleteRuntimeProfile
            or IpcRequestKind.SaveDeckControl or IpcRequestKind.DeleteDeckControl
            or IpcRequestKind.SavePluginRegistration or IpcRequestKind.DeletePluginRegistration
            or IpcRequestKind.SaveValidationRule or IpcRequestKind.DeleteValidationRule
            or IpcRequestKind.DeployPlayoutBundle or IpcRequestKind.RollbackPlayoutBundle or IpcRequestKind.DeletePlayoutBundle
            or IpcRequestKind.SaveAutomation or IpcRequestKind.DeleteAutomation
            or IpcRequestKind.ApproveOutputMixerMapping
            or IpcRequestKind.SaveResource or IpcRequestKind.DeleteResource
            or IpcRequestKind.SaveProtectedSchedule or IpcRequestKind.DeleteProtectedSchedule
            or IpcRequestKind.SaveSecret or IpcRequestKind.DeleteSecret
            or IpcRequestKind.SaveLiveInput or IpcRequestKind.DeleteLiveInput || IsScheduleCommand(kind);

    /// <summary>
    /// Lists the exceptions treated as schedule request errors. SQLite result code 19 is
    /// SQLITE_CONSTRAINT, a constraint violation such as a duplicate key. Any other exception
    /// returns false.
    /// </summary>
    private static bool IsScheduleRequestError(Exception exception)
        => exception
            is ProtectedScheduleZoneException
                or ScheduleChannelNotFoundException
                or ScheduleNotFoundException
                or ScheduleVersionNotFoundException
                or ScheduleAlreadyExistsException
                or ScheduleDraftAlreadyExistsException
                or ScheduleNotPublishedException
                or SchedulePublicationBlockedException
                or SchedulePublicationCompileFailedException
                or ScheduleConcurrencyException
                or PlayoutPersistenceConflictException
                or ArgumentException
                or FormatException
            || exception is SqliteException { SqliteErrorCode: 19 };

    /// <summary>
    /// Arms are tested top to bottom and the first match wins. The specific schedule exceptions
    /// therefore get their own codes before the broad FormatException/ArgumentException arm. A
    /// blocked publication reports its count, so 3 gives "Schedule has 3 blocking issue(s).".
    /// Compile failures read "Code: Detail", or just Detail when Code is null. Both concurrency
    /// types share one conflict code. Anything unmatched becomes schedule.failed with the exception
    /// message.
    /// </summary>
    private static IpcResponseEnvelope ScheduleFailure(string requestId, Exception exception)
        => exception switch
        {
            ProtectedScheduleZoneException protectedZone => Failure(requestId, "schedule.protected.locked", protectedZone.Message),
            ScheduleChannelNotFoundException => Failure(requestId, "schedule.channel.not_found", exception.Message),
            ScheduleNotFoundException => Failure(requestId, "schedule.not_found", exception.Message),
            ScheduleVersionNotFoundException => Failure(requestId, "schedule.version.not_found", exception.Message),
            ScheduleAlreadyExistsException => Failure(requestId, "schedule.already_exists", exception.Message),
            ScheduleDraftAlreadyExistsException => Failure(requestId, "schedule.draft.exists", exception.Message),
            ScheduleNotPublishedException => Failure(requestId, "schedule.not_published", exception.Message),
            SchedulePublicationBlockedException blocked => Failure(
                requestId,
                "schedule.publish.blocked",
                $"Schedule has {blocked.Validation.BlockingCount} blocking issue(s)."),
            SchedulePublicationCompileFailedException compile => Failure(
                requestId,
                "schedule.publish.compile_failed",
                compile.Code is null ? compile.Detail : compile.Code + ": " + compile.Detail),
            ScheduleConcurrencyException or PlayoutPersistenceConflictException
                => Failure(requestId, "schedule.revision.conflict", "The schedule was changed by another client."),
            SqliteException { SqliteErrorCode: 19 }
                => Failure(requestId, "schedule.constraint.failed", "The schedule conflicts with persisted data."),
            FormatException or ArgumentException
                => Failure(requestId, "schedule.invalid", exception.Message),
            _ => Failure(requestId, "schedule.failed", exception.Message)
        };

    /// <summary>
    /// Lists the exceptions treated as media request errors, including SQLite constraint violations
    /// (code 19). Any other exception returns false.
    /// </summary>
    private static bool IsMediaRequestError(Exception exception)
        => exception
            is ArgumentException
                or IOException
                or UnauthorizedAccessException
                or KeyNotFoundException
                or MediaRevisionMismatchException
                or PlayoutPersistenceConflictException
            || exception is SqliteException { SqliteErrorCode: 19 };

    /// <summary>
    /// Arms are tested top to bottom, and a derived type takes the first arm that matches it. For
    /// example, FileNotFoundException, an IOException, yields media.path.unavailable, and
    /// ArgumentNullException yields media.invalid. MediaQcSourceUnavailableException supplies its
    /// own Code. Access-denied, conflict, mismatch and constraint failures send fixed messages
    /// instead of the exception text.
    /// </summary>
    private static IpcResponseEnvelope MediaFailure(string requestId, Exception exception)
        => exception switch
        {
            PlayoutPersistenceConflictException =>
                Failure(requestId, "media.revision.conflict", "The media item was changed by another client."),
            MediaRevisionMismatchException =>
                Failure(requestId, "media.relink.mismatch", "The selected file does not match the checked media revision."),
            MediaQcSourceUnavailableException unavailable =>
                Failure(requestId, unavailable.Code, unavailable.Message),
            KeyNotFoundException =>
                Failure(requestId, "media.not_found", exception.Message),
            UnauthorizedAccessException =>
                Failure(requestId, "media.path.access_denied", "Access to the selected media path was denied."),
            IOException =>
                Failure(requestId, "media.path.unavailable", exception.Message),
            SqliteException { SqliteErrorCode: 19 } =>
                Failure(requestId, "media.constraint.failed", "The media operation conflicts with persisted data."),
            ArgumentException =>
                Failure(requestId, "media.invalid", exception.Message),
            _ =>
                Failure(requestId, "media.failed", exception.Message)
        };

    /// <summary>
    /// Lists the exceptions treated as live input request errors: the two lock exceptions, a
    /// missing key, invalid arguments, persistence conflicts and SQLite constraint violations (code
    /// 19). Any other exception returns false.
    /// </summary>
    private static bool IsLiveInputRequestError(Exception exception)
        => exception
            is ArgumentException
                or KeyNotFoundException
                or LiveInputConfigurationLockedException
                or LiveInputPersistenceLockedException
                or PlayoutPersistenceConflictException
            || exception is SqliteException { SqliteErrorCode: 19 };
}
