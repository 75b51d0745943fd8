namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

/// <summary>
/// One output of a template. Id is template-local; OriginId is the output id on the module the
/// template was captured from.
/// </summary>
public sealed record TranscoderTemplateOutput
{
    public string Id { get; init; } = "";
    public string OriginId { get; init; } = "";
    public TranscodeProfile Profile { get; init; } = new();
}

/// <summary>
/// A hardware device a template was saved with: the role it served (an output id, "decoder" or
/// "encoder"), its backend and its display name, which is how it is found again on another machine.
/// </summary>
public sealed record TranscoderTemplateDevice
{
    public string Role { get; init; } = "";
    public string Backend { get; init; } = "";
    public string DisplayName { get; init; } = "";
}

/// <summary>
/// The stored or exported template library.
/// </summary>
public sealed class TranscoderTemplateFile
{
    public const int CurrentVersion = 1;
    public int Version { get; set; } = CurrentVersion;
    public List<TranscoderTemplate> Templates { get; set; } = [];
}

/// <summary>
/// Choices made in the apply dialog. OutputMappings maps template output ids to current output ids;
/// DeviceChoices is keyed by role (an output id, "decoder" or "encoder").
/// </summary>
public sealed class TranscoderTemplateApplyOptions
{
    public bool KeepCurrentAddresses { get; init; } = true;
    public bool UseSavedRawCommand { get; init; }
    public bool UseFormSettingsInstead { get; init; }
    public Dictionary<string, string> OutputMappings { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, TranscoderTemplateDeviceChoice> DeviceChoices { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// A template operation refused; Code names the reason (the UI looks up its text by it) and Detail,
/// when given, the output, role or control concerned.
/// </summary>
public sealed class TranscoderTemplateException(string code, string? detail = null)
    : Exception(detail is null ? "Transcoder template: " + code : "Transcoder template: " + code + " (" + detail + ")")
{
    public string Code { get; } = code;
    public string? Detail { get; } = detail;
}
