using System.Text.Json;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

/// <summary>
/// JSON form of templates, libraries and pending controls: camelCase names, read ignoring case.
/// </summary>
public static class TranscoderTemplateJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>Deep copy through JSON, so the copy shares no list, profile or element.</summary>
    public static T Copy<T>(T value) where T : notnull
        => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;

    /// <summary>
    /// Reads a library file (stored or imported). Unreadable JSON is "invalid-file", a version this
    /// program does not know is "unsupported-version", and each template must pass validation.
    /// </summary>
    public static TranscoderTemplateFile Parse(byte[] bytes)
    {
        TranscoderTemplateFile? file;
        try { file = JsonSerializer.Deserialize<TranscoderTemplateFile>(bytes, Options); }
        catch (JsonException) { throw new TranscoderTemplateException("invalid-file"); }
        if (file?.Templates is null) throw new TranscoderTemplateException("invalid-file");
        if (file.Version is < 1 or > TranscoderTemplateFile.CurrentVersion)
            throw new TranscoderTemplateException("unsupported-version");
        foreach (var template in file.Templates) TranscoderTemplateValidation.Validate(template);
        if (file.Templates.Select(template => template.Id).Distinct(StringComparer.Ordinal).Count() != file.Templates.Count)
            throw new TranscoderTemplateException("invalid-file");
        return file;
    }
}

public static class TranscoderTemplateValidation
{
    public const int MaxNameLength = 80;

    /// <summary>
    /// Checks a template before it is saved, imported or applied: a name, an id, a finite latency,
    /// outputs with unique ids, valid control values, and addresses kept with a raw command.
    /// </summary>
    public static void Validate(TranscoderTemplate template)
    {
        if (template is null || string.IsNullOrWhiteSpace(template.Id) || template.Revision < 1 ||
            template.Settings is null || template.Outputs is null || template.Controls is null || template.Devices is null ||
            template.Name is null || template.Description is null)
            throw new TranscoderTemplateException("invalid-template");
        var name = template.Name.Trim();
        if (name.Length == 0) throw new TranscoderTemplateException("name-required");
        if (name.Length > MaxNameLength) throw new TranscoderTemplateException("name-too-long");
        var settings = template.Settings;
        if (new[] { settings.InputStreamLink, settings.InputStreamType, settings.InputInterfaceAddress, settings.HwAccel,
                settings.HwAccelDevice, settings.EncoderDevice, settings.Deinterlace, settings.AudioTrack, settings.CustomArgs }
            .Any(value => value is null))
            throw new TranscoderTemplateException("invalid-template");
        if (!double.IsFinite(settings.StreamLatency) || settings.StreamLatency is < 0 or > 3_600_000)
            throw new TranscoderTemplateException("invalid-latency");
        if (settings.CustomArgs.Length > 0 && !template.IncludesAddresses)
            throw new TranscoderTemplateException("raw-command-needs-addresses");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var output in template.Outputs)
        {
            if (output?.Profile is not { } profile || string.IsNullOrEmpty(output.Id) || !ids.Add(output.Id) ||
                profile.Name is null || profile.Url is null || profile.VideoCodec is null || profile.EncoderDevice is null ||
                profile.Resolution is null || profile.Fps is null || profile.AudioCodec is null || profile.Container is null)
                throw new TranscoderTemplateException("invalid-output", output?.Id);
        }
        if (template.Devices.Any(device => device?.Role is null || device.Backend is null || device.DisplayName is null))
            throw new TranscoderTemplateException("invalid-device");
        TranscoderTemplateControls.Validate(template.Controls);
    }
}
