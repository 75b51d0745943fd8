/*
 * Serializes a rundown version into compact JSON with a fixed field order and returns the
 * lowercase hex SHA-256 of those UTF-8 bytes. The public entry points only choose an algorithm
 * number: the one-argument form uses the version's recorded ContentHashVersion, and the switch
 * sends 1 or 2 into one private writer. That writer differs between the two algorithms only by the
 * includeTriggerAndFades flag. Absent values are written as explicit nulls, so each object always
 * has the same keys. Any change to names, order or formatting changes the digest for that
 * algorithm number, and hashes computed earlier would no longer match.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// Builds and hashes the exact content contract for executable rundowns.
/// </summary>
public static class RundownContentHasher
{
    /// <summary>The algorithm used for newly computed immutable snapshots.</summary>
    public const int CurrentVersion = 2;

    /// <summary>The oldest durable content-hash algorithm this build may verify.</summary>
    public const int OldestSupportedVersion = 1;

    /// <summary>True when the value names a known, explicitly verifiable content contract.</summary>
    public static bool IsSupportedVersion(int algorithmVersion)
        => algorithmVersion is >= OldestSupportedVersion and <= CurrentVersion;


    /// <summary>Computes the stable 64-character lowercase SHA-256, honoring the version's recorded contract.</summary>
    public static string Compute(RundownVersion version)
    {
        ArgumentNullException.ThrowIfNull(version);
        // The algorithm comes from the version itself, so a row recorded under 1 is rehashed under
        // 1's rules. A value other than 1 or 2 throws ArgumentOutOfRangeException from the switch.
        return Compute(version, version.ContentHashVersion);
    }

    /// <summary>
    /// Computes a version-qualified content hash. Version 1 is retained so existing sealed rows remain
    /// verifiable; version 2 preserves the same contract and additionally hashes runtime/render trigger and fades.
    /// </summary>
    public static string Compute(RundownVersion version, int algorithmVersion) => algorithmVersion switch
    {
        1 => ComputeV1(version),
        2 => ComputeV2(version),
        _ => throw new ArgumentOutOfRangeException(nameof(algorithmVersion), $"Rundown content hash algorithm {algorithmVersion} is not known to this build.")
    };

    /// <summary>The original immutable hash contract, retained for verification of existing rows.</summary>
    public static string ComputeV1(RundownVersion version) => Compute(version, includeTriggerAndFades: false);

    /// <summary>The executable-content hash for newly sealed immutable versions.</summary>
    public static string ComputeV2(RundownVersion version) => Compute(version, includeTriggerAndFades: true);

    /// <summary>
    /// Output order follows the write calls below and the enumeration order of Blocks, Events,
    /// SecondaryEvents and Tags. Reordering any collection therefore changes the hash even when the
    /// content is otherwise equal.
    /// </summary>
    private static string Compute(RundownVersion version, bool includeTriggerAndFades)
    {
        ArgumentNullException.ThrowIfNull(version);
        using var stream = new MemoryStream();
        // Indented is false so no whitespace enters the hashed bytes. The digest covers the raw
        // writer output, so writer options are part of the contract.
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
        writer.WriteStartObject();
        writer.WriteString("rundownId", version.RundownId);
        writer.WriteStartArray("blocks");
        foreach (var block in version.Blocks)
        {
            writer.WriteStartObject();
            writer.WriteString("id", block.Id);
            // OrderKey is hashed through its ToString text, so that text form is part of the
            // contract.
            writer.WriteString("order", block.OrderKey.ToString());
            writer.WriteString("name", block.Name);
            WriteOptional(writer, "category", block.Category);
            WriteLocal(writer, "targetStart", block.TargetStart);
            WriteOptionalNumber(writer, "targetDurationFrames", block.TargetDurationFrames);
            // Enums are written by their ToString name, so renaming an enum member changes the
            // hash of every rundown that uses it.
            writer.WriteString("hardEndPolicy", block.HardEndPolicy.ToString());
            WriteOptional(writer, "fillerPolicyOverride", block.FillerPolicyOverride);
            // Under version 1 these keys are omitted entirely rather than written as null. This
            // keeps version 1 output free of anything that version 2 added.
            if (includeTriggerAndFades)
            {
                writer.WriteString("startTrigger", block.StartTrigger.ToString());
                WriteOptional(writer, "triggerName", block.TriggerName);
            }
            writer.WriteStartArray("events");
            foreach (var item in block.Events)
            {
                writer.WriteStartObject();
                writer.WriteString("id", item.Id);
                writer.WriteString("order", item.OrderKey.ToString());
                writer.WriteString("kind", item.Kind.ToString());
                writer.WriteString("title", item.Title);
                writer.WriteString("sourceKind", item.Source.Kind.ToString());
                writer.WriteString("sourceRef", item.Source.ReferenceId);
                writer.WriteString("trigger", item.TriggerType.ToString());
                writer.WriteNumber("durationFrames", item.PlannedDurationFrames);
                writer.WriteNumber("repeatCount", item.RepeatCount);
                WriteLocal(writer, "plannedStart", item.PlannedStart);
                // An absent trim still produces a "trim" key with a null value, so an event's key
                // set does not depend on whether it has a trim.
                if (item.Trim is null)
                {
                    writer.WriteNull("trim");
                }
                else
                {
                    writer.WriteStartObject("trim");
                    writer.WriteNumber("inFrame", item.Trim.InPointInclusive.Frame);
                    writer.WriteNumber("outFrameExclusive", item.Trim.OutPointExclusive.Frame);
                    // Only the in-point's frame rate is recorded; the out-point contributes just
                    // its frame number.
                    writer.WriteString("frameRate", item.Trim.InPointInclusive.FrameRate.ToString());
                    writer.WriteEndObject();
                }
                writer.WriteString("overrun", item.OverrunPolicy.ToString());
                writer.WriteString("missing", item.MissingPolicy.ToString());
                writer.WriteString("transition", item.Transition.ToString());
                WriteOptionalEnum(writer, "manualWait", item.ManualWaitPolicy);
                WriteLocal(writer, "manualDeadline", item.ManualDeadline);
                WriteOptionalEnum(writer, "hardUnderrun", item.HardTimeUnderrunPolicy);
                WriteOptionalEnum(writer, "hardOverrun", item.HardTimeOverrunPolicy);
                WriteOptionalEnum(writer, "join", item.JoinPolicy);
                WriteOptional(writer, "notes", item.Notes);
                writer.WriteStartArray("tags");
                // Tags are hashed in the order given, and duplicates are kept, so the same set in
                // a different order hashes differently.
                foreach (var tag in item.Tags) writer.WriteStringValue(tag);
                writer.WriteEndArray();
                WriteOptional(writer, "externalId", item.ExternalId);
                // Revision and absolute frame originals are deliberately excluded: retiming or optimistic
                // conflict tokens must not imply that sealed content changed.
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartArray("secondaryEvents");
        foreach (var layer in version.SecondaryEvents)
        {
            writer.WriteStartObject();
            writer.WriteString("id", layer.Id);
            WriteOptional(writer, "parentEventId", layer.ParentEventId);
            writer.WriteString("kind", layer.Kind.ToString());
            writer.WriteNumber("layer", layer.Layer);
            writer.WriteNumber("offsetFrames", layer.OffsetFromStartFrames);
            WriteOptionalNumber(writer, "durationFrames", layer.DurationFrames);
            writer.WriteString("failurePolicy", layer.FailurePolicy.ToString());
            writer.WriteBoolean("enabled", layer.Enabled);
            // The key is always null here whatever the layer holds; it is kept so the layer
            // object's shape stays fixed.
            writer.WriteNull("templateId");
            // Data is serialized by its runtime type, so properties of a derived type are
            // included. The resulting JSON is embedded as an escaped string, not a nested object,
            // so the hash also depends on JsonSerializer's default output for that type.
            writer.WriteString("data", JsonSerializer.Serialize(layer.Data, layer.Data.GetType()));
            if (includeTriggerAndFades)
            {
                writer.WriteNumber("fadeInFrames", layer.FadeInFrames);
                writer.WriteNumber("fadeOutFrames", layer.FadeOutFrames);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        // Flushing before the stream is read matters: without it, buffered bytes may not reach the
        // MemoryStream and the hash would cover truncated JSON.
        writer.Flush();
        // Convert.ToHexString yields uppercase; lowering it gives the stable 64-character
        // lowercase form, since 32 digest bytes make 64 hex digits.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Null is written explicitly instead of skipping the key, so the presence of the key never
    /// varies.
    /// </summary>
    private static void WriteOptional(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteString(name, value);
    }

    private static void WriteOptionalNumber(Utf8JsonWriter writer, string name, long? value)
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteNumber(name, value.Value);
    }

    /// <summary>
    /// A nullable enum becomes its member name, or an explicit null.
    /// </summary>
    private static void WriteOptionalEnum<T>(Utf8JsonWriter writer, string name, T? value)
        where T : struct, Enum
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteString(name, value.Value.ToString());
    }

    /// <summary>
    /// Null produces an explicit null. Otherwise the local time becomes an object of date, time and
    /// occurrence rather than an instant, so the hash captures the scheduled wall-clock facts.
    /// </summary>
    private static void WriteLocal(Utf8JsonWriter writer, string name, ScheduledLocalTime? value)
    {
        if (value is null)
        {
            writer.WriteNull(name);
            return;
        }
        writer.WriteStartObject(name);
        writer.WriteString("date", value.Date.ToString("yyyy-MM-dd"));
        // Seven fractional digits keep full tick precision, for example 06:30:00.0000000, so times
        // differing by one tick hash differently.
        writer.WriteString("time", value.Time.ToString("HH:mm:ss.fffffff"));
        // The same date and time with a different occurrence value hash differently, because
        // occurrence selects which of two repeated instants is meant.
        writer.WriteString("occurrence", value.AmbiguousOccurrence.ToString());
        writer.WriteEndObject();
    }
}
