/*
 * Records carrying a transcoder template plan, the snapshot and expected fingerprint kept for
 * undoing it, and control values pending against a baseline string.
 */
using System.Text.Json;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

/// <summary>
/// Generated record equality compares Extra, Controls and MissingFields by reference, so two plans
/// with equal contents but separate collections are not equal.
/// </summary>
public sealed record TranscoderTemplatePlan(
    TranscoderTemplateSnapshot Before,
    string ExpectedFingerprint,
    Dictionary<string, string> Extra,
    Dictionary<string, JsonElement> Controls,
    string TemplateId,
    string TemplateName,
    IReadOnlyList<string> MissingFields);

public sealed record TranscoderTemplateUndo(
    TranscoderTemplateSnapshot Before,
    string ExpectedFingerprint);

public sealed record TranscoderTemplatePendingControls(
    string Baseline,
    Dictionary<string, JsonElement> Values);
