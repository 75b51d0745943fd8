/*
 * Turns a parsed schedule sheet into checked rows and then into one playout block. Plan indexes
 * the media library by title, by name keys (file-name forms plus title) and by external id. It
 * then walks the sheet rows in order, giving each row one state: ignored, invalid time, invalid
 * duration, matched, not found, ambiguous, or out of order. The out-of-order check carries the
 * previous hard start from row to row. BuildBlock takes a Plan result and the same options, and
 * emits one event per row it keeps, dating hard starts with CalendarDate.
 */
using System.Globalization;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// FramesPerSecond is the rate for all frame counts. SourceFramesPerSecond, when set, only scales
/// the frame part of four-part duration cells. Plan rejects either rate if it is zero or negative.
/// </summary>
public sealed record ScheduleImportOptions(
    int FramesPerSecond,
    string BlockName,
    long DefaultDurationFrames = 0,
    bool StartTimesAreHardTimes = true,
    TimeOnly BroadcastDayStart = default,
    int? SourceFramesPerSecond = null);

public sealed record ScheduleImportResult(IReadOnlyList<ImportedScheduleRow> Rows, string BlockName)
{
    public int MatchedCount => Rows.Count(row => row.State == ImportRowState.Matched);
    /// <summary>
    /// Not-found and ambiguous rows are counted together, since neither has a resolved revision.
    /// </summary>
    public int UnmatchedCount => Rows.Count(row => row.State is ImportRowState.MediaNotFound or ImportRowState.MediaAmbiguous);
    public int IgnoredCount => Rows.Count(row => row.State == ImportRowState.Ignored);
    public bool HasErrors => Rows.Any(row => row.State is ImportRowState.InvalidTime or ImportRowState.InvalidOrder or ImportRowState.InvalidDuration);
    public bool HasAnythingToImport => Rows.Any(row => row.IsImported);
}

public static class ScheduleImportPlanner
{
    /// <summary>
    /// Put in front of the sheet's media reference when a row reaches BuildBlock without a revision
    /// id.
    /// </summary>
    public const string UnresolvedSourcePrefix = "unresolved:";

    public static ScheduleImportResult Plan(
        ImportedSheet sheet,
        ScheduleImportMapping mapping,
        ScheduleImportOptions options,
        IReadOnlyList<ImportMediaCandidate> library)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(library);

        // A null SourceFramesPerSecond does not match the pattern, so only an explicit
        // non-positive value throws.
        if (options.FramesPerSecond <= 0 || options.SourceFramesPerSecond is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }

        // All three indexes ignore case, and Add keeps each revision at most once per key. A list
        // of two or more therefore means distinct revisions share that key.
        var byName = new Dictionary<string, List<ImportMediaCandidate>>(StringComparer.OrdinalIgnoreCase);
        var byExternalId = new Dictionary<string, List<ImportMediaCandidate>>(StringComparer.OrdinalIgnoreCase);
        var byTitle = new Dictionary<string, List<ImportMediaCandidate>>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in library)
        {
            if (!string.IsNullOrWhiteSpace(candidate.Title))
            {
                Add(byTitle, candidate.Title.Trim(), candidate);
            }

            foreach (var key in MatchKeys(candidate))
            {
                Add(byName, key, candidate);
            }

            if (!string.IsNullOrWhiteSpace(candidate.ExternalId))
            {
                Add(byExternalId, candidate.ExternalId.Trim(), candidate);
            }
        }

        var rows = new List<ImportedScheduleRow>(sheet.Rows.Count);
        long? previous = null;
        var lineNumber = 1;
        foreach (var cells in sheet.Rows)
        {
            lineNumber++;
            var title = sheet.Cell(cells, mapping.Title).Trim();
            var media = sheet.Cell(cells, mapping.Media).Trim();
            var externalId = sheet.Cell(cells, mapping.ExternalId).Trim();
            // A row with only an external id and no title or media is still ignored.
            if (title.Length == 0 && media.Length == 0)
            {
                rows.Add(new ImportedScheduleRow(
                    lineNumber, string.Empty, null, 0, null, null,
                    ImportRowState.Ignored, "row.empty"));
                continue;
            }

            var rawStart = sheet.Cell(cells, mapping.Start).Trim();
            var parsedStart = ScheduleImportValues.TryParseTimeOfDay(rawStart, out var startTime) ? startTime : (TimeOnly?)null;
            // A bad start time is an error only in hard-time mode. An empty start cell passes and
            // leaves parsedStart null.
            if (options.StartTimesAreHardTimes && rawStart.Length > 0 && parsedStart is null)
            {
                rows.Add(new ImportedScheduleRow(
                    lineNumber, title.Length > 0 ? title : media, null, 0, media, null,
                    ImportRowState.InvalidTime, "row.invalid_time", rawStart));
                continue;
            }

            var rawDuration = sheet.Cell(cells, mapping.Duration).Trim();
            // The frame part is read at the source rate and the total is converted at the target
            // rate. For example, 00:00:10:12 at source 25 gives 10.48 s, which is 524 frames at
            // 50.
            var durationParsed = ScheduleImportValues.TryParseSeconds(rawDuration, out var durationSeconds, options.SourceFramesPerSecond ?? options.FramesPerSecond);
            var duration = durationParsed ? ScheduleImportValues.ToFrames(durationSeconds, options.FramesPerSecond) : 0L;
            // Only values with ';' and four-part values that failed to parse or would overflow are
            // errors. Other unreadable durations fall through with 0 and get a duration from the
            // library or the default.
            if (rawDuration.Contains(';') || (rawDuration.Split(':').Length == 4 && (!durationParsed || durationSeconds * options.FramesPerSecond >= long.MaxValue)))
            {
                rows.Add(new ImportedScheduleRow(
                    lineNumber, title.Length > 0 ? title : media, parsedStart, 0, media, null,
                    ImportRowState.InvalidDuration, "row.invalid_duration", null, rawDuration));
                continue;
            }

            // Title matching is used only when the sheet asks for it and the row names neither
            // media nor an external id.
            var (matched, state, note) = sheet.MatchMediaByTitle && media.Length == 0 && externalId.Length == 0
                ? MatchTitle(title, byTitle)
                : Match(media, externalId, byName, byExternalId);
            // Duration comes from the sheet first, then the matched media, then
            // DefaultDurationFrames.
            if (duration <= 0)
            {
                duration = matched?.DurationFrames ?? options.DefaultDurationFrames;
            }

            // A row with no usable duration is ignored rather than counted as an error.
            if (duration <= 0)
            {
                rows.Add(new ImportedScheduleRow(
                    lineNumber, title.Length > 0 ? title : media, parsedStart, 0, media.Length > 0 ? media : null, matched?.RevisionId,
                    ImportRowState.Ignored, "row.duration_unknown"));
                continue;
            }

            if (options.StartTimesAreHardTimes && parsedStart is { } current)
            {
                // The start is measured from the broadcast day start and wrapped into one day.
                // With a 06:00 day start, 01:00 gives 19 h and 23:00 gives 17 h, so a start after
                // midnight still follows the late evening.
                var startOffset = (current.Ticks - options.BroadcastDayStart.Ticks + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay;
                // Equal offsets are allowed. An out-of-order row overwrites its match state, and
                // it still becomes the new reference for the next row.
                if (previous is { } expected && startOffset < expected)
                {
                    state = ImportRowState.InvalidOrder;
                    note = "row.invalid_order";
                }
                // Only rows that reach this point with a parsed hard start move the reference, so
                // ignored and invalid rows leave it unchanged.
                previous = startOffset;
            }

            // The title falls back to the matched title and then to the media text. The reference
            // falls back from media to external id, then to the title in title-match mode. The raw
            // start is kept only for out-of-order rows.
            rows.Add(new ImportedScheduleRow(
                lineNumber,
                title.Length > 0 ? title : matched?.Title ?? media,
                parsedStart,
                duration,
                media.Length > 0 ? media : externalId.Length > 0 ? externalId : sheet.MatchMediaByTitle ? title : null,
                matched?.RevisionId,
                state,
                note,
                state == ImportRowState.InvalidOrder ? rawStart : null));
        }

        return new ScheduleImportResult(rows, options.BlockName);
    }

    /// <summary>
    /// A start earlier than the day start airs on the next calendar date. With a 06:00 day start,
    /// 02:00 moves forward one day while 06:00 stays put.
    /// </summary>
    public static DateOnly CalendarDate(DateOnly broadcastDate, TimeOnly start, TimeOnly dayStart)
        => start < dayStart ? broadcastDate.AddDays(1) : broadcastDate;

    /// <summary>
    /// One new block holding the imported rows in file order. A row whose media was not resolved
    /// keeps its reference behind <see cref="UnresolvedSourcePrefix"/> and says why in its notes.
    /// Hard start times are dated on the calendar day they air (see <see cref="CalendarDate"/>).
    /// </summary>
    public static PlayoutScheduleBlockDto BuildBlock(ScheduleImportResult result, ScheduleImportOptions options, DateOnly broadcastDate)
    {
        // Block and event ids are new on every call, so building the same result twice yields
        // different ids.
        var blockId = $"block-{Guid.NewGuid():N}";
        var events = new List<PlayoutScheduleEventDto>();
        // Unresolved rows are kept only when they carry a reference to write behind
        // UnresolvedSourcePrefix.
        foreach (var row in result.Rows.Where(row => row.IsImported
                     || (row.State is ImportRowState.MediaNotFound or ImportRowState.MediaAmbiguous && row.MediaReference is not null)))
        {
            // A row without a parsed start becomes a follow event with no start, even in hard-time
            // mode.
            var hard = options.StartTimesAreHardTimes && row.Start is not null;
            var start = hard
                ? new PlayoutScheduledLocalTimeDto(
                    CalendarDate(broadcastDate, row.Start!.Value, options.BroadcastDayStart).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    row.Start.Value.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
                    "Earlier")
                : null;
            // The position index is the count before adding, so events are numbered 0, 1, 2 in
            // file order.
            events.Add(new PlayoutScheduleEventDto(
                $"event-{Guid.NewGuid():N}", blockId, $"{events.Count}/1", "File", row.Title, "MediaAssetRevision",
                row.MediaRevisionId ?? UnresolvedSourcePrefix + row.MediaReference, hard ? "HardTime" : "Follow",
                row.DurationFrames, start, null, "Continue", "Fallback", "Cut", null, null,
                hard ? "Fill" : null, hard ? "TrimCurrent" : null, null, ImportNote(row), [], null, 1, 0));
        }

        return new PlayoutScheduleBlockDto(blockId, result.BlockName, "0/1", null, null, null, "None", null, 0, [.. events]);
    }

    /// <summary>
    /// The line number in the note lets an operator trace an event back to the sheet.
    /// </summary>
    private static string ImportNote(ImportedScheduleRow row)
        => row.State switch
        {
            ImportRowState.MediaNotFound => $"Imported from line {row.LineNumber}: no media in the library answers to '{row.MediaReference}'.",
            ImportRowState.MediaAmbiguous => $"Imported from line {row.LineNumber}: more than one media item answers to '{row.MediaReference}'.",
            _ => $"Imported from line {row.LineNumber}.",
        };

    /// <summary>
    /// The title is already trimmed by Plan, and the lookup is exact apart from letter case.
    /// </summary>
    private static (ImportMediaCandidate? Match, ImportRowState State, string? Note) MatchTitle(
        string title,
        Dictionary<string, List<ImportMediaCandidate>> byTitle)
    {
        if (!byTitle.TryGetValue(title, out var matches))
        {
            return (null, ImportRowState.MediaNotFound, "media.not_found");
        }

        return matches.Count == 1
            ? (matches[0], ImportRowState.Matched, null)
            : (null, ImportRowState.MediaAmbiguous, "media.name.ambiguous");
    }

    /// <summary>
    /// The external id wins when it is indexed; an ambiguous id does not fall back to the name. An
    /// id that is not indexed does fall back to the media name.
    /// </summary>
    private static (ImportMediaCandidate? Match, ImportRowState State, string? Note) Match(
        string media,
        string externalId,
        Dictionary<string, List<ImportMediaCandidate>> byName,
        Dictionary<string, List<ImportMediaCandidate>> byExternalId)
    {
        if (externalId.Length > 0 && byExternalId.TryGetValue(externalId, out var byId))
        {
            return byId.Count == 1 ? (byId[0], ImportRowState.Matched, null) : (null, ImportRowState.MediaAmbiguous, "media.external_id.ambiguous");
        }

        if (media.Length == 0)
        {
            return (null, ImportRowState.MediaNotFound, "media.not_named");
        }

        // Keys are tried from most to least specific, and the first key present decides, even when
        // it is ambiguous.
        foreach (var key in NameKeys(media))
        {
            if (byName.TryGetValue(key, out var matches))
            {
                return matches.Count == 1
                    ? (matches[0], ImportRowState.Matched, null)
                    : (null, ImportRowState.MediaAmbiguous, "media.name.ambiguous");
            }
        }

        return (null, ImportRowState.MediaNotFound, "media.not_found");
    }

    /// <summary>
    /// File-name keys come before the title, so one candidate can sit under several name keys.
    /// </summary>
    private static IEnumerable<string> MatchKeys(ImportMediaCandidate candidate)
    {
        if (!string.IsNullOrWhiteSpace(candidate.FileName))
        {
            foreach (var key in NameKeys(candidate.FileName)) yield return key;
        }

        if (!string.IsNullOrWhiteSpace(candidate.Title))
        {
            yield return candidate.Title.Trim();
        }
    }

    /// <summary>
    /// Yields the trimmed value, then the part after the last slash or backslash, then that part
    /// without its extension. For example, clips/Intro.mxf gives clips/Intro.mxf, Intro.mxf and
    /// Intro; forms that repeat the previous one are skipped.
    /// </summary>
    private static IEnumerable<string> NameKeys(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            yield break;
        }

        yield return trimmed;
        var name = trimmed;
        var slash = name.LastIndexOfAny(new[] { '/', '\\' });
        if (slash >= 0 && slash + 1 < name.Length)
        {
            name = name[(slash + 1)..];
            yield return name;
        }

        var stem = Path.GetFileNameWithoutExtension(name);
        if (stem.Length > 0 && !stem.Equals(name, StringComparison.Ordinal))
        {
            yield return stem;
        }
    }

    /// <summary>
    /// Dedupes by RevisionId so a candidate reached through two keys that collapse to the same text
    /// is not counted as ambiguous with itself.
    /// </summary>
    private static void Add(Dictionary<string, List<ImportMediaCandidate>> index, string key, ImportMediaCandidate candidate)
    {
        if (!index.TryGetValue(key, out var list))
        {
            list = [];
            index[key] = list;
        }

        if (!list.Any(item => item.RevisionId == candidate.RevisionId))
        {
            list.Add(candidate);
        }
    }
}
