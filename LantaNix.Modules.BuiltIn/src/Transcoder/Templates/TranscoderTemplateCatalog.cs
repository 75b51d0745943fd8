/*
 * Builds the fixed set of built-in transcoder templates from a short key per template. Output
 * fills a plain video profile, and Make derives the two localization keys from the key and wraps
 * the profiles in a template. Each output gets a fresh id that is also written onto its profile.
 * Create builds new objects and ids on every call, so ids differ between calls.
 */
using System.Linq;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

public static class TranscoderTemplateCatalog
{
    /// <summary>
    /// The Copy and Audio entries build their profiles directly because they set codecs only, with
    /// no resolution or bitrate.
    /// </summary>
    public static IReadOnlyList<BuiltinTranscoderTemplate> Create()
    {
        return
        [
            Make("HD", [Output("HD", "1280x720", "3000k", "H264 Veryfast")]),
            Make("FullHD", [Output("Full HD", "1920x1080", "6000k", "H264 Veryfast")]),
            Make("Two", [Output("Full HD", "1920x1080", "6000k", "H264 Veryfast"), Output("HD", "1280x720", "3000k", "H264 Veryfast")]),
            Make("Three", [Output("Full HD", "1920x1080", "6000k", "H264 Veryfast"), Output("HD", "1280x720", "3000k", "H264 Veryfast"), Output("SD", "854x480", "1500k", "H264 Veryfast")]),
            Make("Copy", [new TranscodeProfile { Name = "Source", VideoCodec = "copy", AudioCodec = "copy" }]),
            Make("Audio", [new TranscodeProfile { Name = "Audio", VideoCodec = "none", AudioCodec = "aac" }]),
            Make("Nvidia", [Output("Full HD", "1920x1080", "6000k", "H264 NVENC"), Output("HD", "1280x720", "3000k", "H264 NVENC")])
        ];
    }

    /// <summary>
    /// Only name, resolution, video bitrate and video codec are set here; every other profile field
    /// keeps the type's default.
    /// </summary>
    private static TranscodeProfile Output(string name, string resolution, string bitrate, string codec = "H264 Veryfast") => new()
    {
        Name = name,
        Resolution = resolution,
        VideoBitrate = bitrate,
        VideoCodec = codec
    };

    /// <summary>
    /// For key "HD" this yields "transcoderTemplateBuiltinHD" and
    /// "transcoderTemplateBuiltinHDHint", and the template Name is the bare key "HD".
    /// </summary>
    private static BuiltinTranscoderTemplate Make(string key, List<TranscodeProfile> profiles) => new(
        $"transcoderTemplateBuiltin{key}",
        $"transcoderTemplateBuiltin{key}Hint",
        new TranscoderTemplate
        {
            Name = key,
            Description = "",
            Outputs = profiles.Select(profile =>
            {
                // "N" formats the GUID as 32 hex digits with no hyphens.
                var id = Guid.NewGuid().ToString("N");
                // The passed profile is changed in place so that it and its output entry share one
                // id.
                profile.Id = id;
                return new TranscoderTemplateOutput { Id = id, Profile = profile };
            }).ToList()
        });
}
