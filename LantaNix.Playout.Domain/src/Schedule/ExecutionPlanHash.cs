/*
 * Computes a fingerprint of an execution plan by writing every input, in a fixed property order,
 * as one JSON object through Utf8JsonWriter into a memory stream, then hashing those UTF-8 bytes
 * with SHA-256 and returning lowercase hex. Equal inputs give the same 64-character string. Any
 * change to a written field, its text formatting, or the order of outputs or actions gives a
 * different string. Decisions are the only collection sorted before writing; outputs and actions
 * are hashed in the order the caller supplies them.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LantaNix.Playout.Domain.Schedule;

public static class ExecutionPlanHash
{
    public static string Compute(
        string channelId,
        string rundownVersionId,
        string rundownContentHash,
        DateOnly broadcastDate,
        BroadcastDayWindow window,
        string formatHash,
        int minimumProtocolVersion,
        IReadOnlyList<string> requiredOutputReservations,
        IReadOnlyList<ExecutionPlanAction> actions,
        IReadOnlyList<ExecutionPlanDecision> decisions)
    {
        // The window and the three lists are dereferenced below, so a null one is rejected here
        // before anything is written.
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(requiredOutputReservations);
        ArgumentNullException.ThrowIfNull(actions);
        ArgumentNullException.ThrowIfNull(decisions);

        using var stream = new MemoryStream();
        // The writer has its own using block so that disposing it flushes the buffered JSON into
        // the stream before ToArray reads it at the end; reading inside the block could hash an
        // incomplete document.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("channelId", channelId);
            writer.WriteString("rundownVersionId", rundownVersionId);
            writer.WriteString("rundownHash", rundownContentHash);
            writer.WriteString("broadcastDate", broadcastDate.ToString("yyyy-MM-dd"));
            // The round-trip "O" format includes the offset, so the same instant given with a
            // different offset produces a different hash.
            writer.WriteString("startsAt", window.StartsAt.ToString("O"));
            writer.WriteString("endsAt", window.EndsAt.ToString("O"));
            writer.WriteString("formatHash", formatHash);
            writer.WriteNumber("minimumProtocol", minimumProtocolVersion);

            writer.WriteStartArray("outputs");
            foreach (var output in requiredOutputReservations)
                writer.WriteStringValue(output);
            writer.WriteEndArray();

            writer.WriteStartArray("actions");
            foreach (var action in actions)
            {
                writer.WriteStartObject();
                writer.WriteString("id", action.Id);
                // Enum values are written by name, so renaming a member changes every hash that
                // contains it.
                writer.WriteString("kind", action.Kind.ToString());
                // A missing event id is written as an explicit JSON null, so this property is
                // present in every action object.
                if (action.EventId is null)
                    writer.WriteNull("eventId");
                else
                    writer.WriteString("eventId", action.EventId);
                writer.WriteString("sourceKind", action.Source.RequestedSource.Kind.ToString());
                writer.WriteString("sourceRef", action.Source.RequestedSource.ReferenceId);
                writer.WriteString("sourceRevision", action.Source.ImmutableRevisionId);
                writer.WriteString("sourceHash", action.Source.IntegrityHash);
                writer.WriteString("resolvedUri", action.Source.ResolvedUri);
                writer.WriteNumber("startFrame", action.StartFrame);
                writer.WriteNumber("endFrameExclusive", action.EndFrameExclusive);
                writer.WriteString("startsAt", action.StartsAt.ToString("O"));
                writer.WriteString("endsAt", action.EndsAt.ToString("O"));
                writer.WriteNumber("sourceOffsetFrames", action.SourceOffsetFrames);
                writer.WriteString("transition", action.Transition.ToString());
                writer.WriteString("overrun", action.OverrunPolicy.ToString());
                writer.WriteString("missing", action.MissingPolicy.ToString());
                writer.WriteString("endBehavior", action.EndBehavior.ToString());
                // Unlike eventId and waitsFor, playbackEndFrameExclusive and hardTimeOverrun are
                // left out entirely when unset, so setting one adds a property to the object.
                if (action.PlaybackEndFrameExclusive is { } playbackEnd)
                    writer.WriteNumber("playbackEndFrameExclusive", playbackEnd);
                writer.WriteBoolean("hardTime", action.IsHardTime);
                if (action.WaitsForEventId is null)
                    writer.WriteNull("waitsFor");
                else
                    writer.WriteString("waitsFor", action.WaitsForEventId);
                if (action.HardTimeOverrun is not null)
                    writer.WriteString("hardTimeOverrun", action.HardTimeOverrun.Value.ToString());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WriteStartArray("decisions");
            // Sorting by frame and then by ordinal code makes the hash independent of the order in
            // which decisions are supplied; decisions equal on both keys keep their input order
            // because OrderBy is stable.
            foreach (var decision in decisions
                .OrderBy(item => item.AtFrame)
                .ThenBy(item => item.Code, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("code", decision.Code);
                writer.WriteString("targetId", decision.TargetId);
                writer.WriteNumber("atFrame", decision.AtFrame);
                if (decision.Detail is null)
                    writer.WriteNull("detail");
                else
                    writer.WriteString("detail", decision.Detail);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // Convert.ToHexString produces uppercase, so the digest is lowered to give a single
        // canonical spelling.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }
}
