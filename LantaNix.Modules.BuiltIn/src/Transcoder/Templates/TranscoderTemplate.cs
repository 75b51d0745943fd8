/*
 * Holds a saved transcoder setup: the settings, outputs, control values and devices, plus
 * identity, revision and timestamps. Every property is init-only and has a default, so a record
 * built with no values gets a fresh hex Id, revision 1 and the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

public sealed record TranscoderTemplate
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public long Revision { get; init; } = 1;
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
    public bool IncludesAddresses { get; init; }
    public bool IncludesControls { get; init; }
    public string OriginModuleId { get; init; } = "";
    public TranscoderModel Settings { get; init; } = new();
    public List<TranscoderTemplateOutput> Outputs { get; init; } = [];
    /// <summary>
    /// Control keys are compared ordinally, so two keys that differ only in letter case stay
    /// separate entries.
    /// </summary>
    public Dictionary<string, System.Text.Json.JsonElement> Controls { get; init; } =
        new(StringComparer.Ordinal);
    public List<TranscoderTemplateDevice> Devices { get; init; } = [];
}
