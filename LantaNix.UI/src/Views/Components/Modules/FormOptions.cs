using System.Collections.Generic;

namespace LantaNix.UI.Views.Components.Modules;

/// <summary>Option values the module forms offer in their fixed lists.</summary>
internal static class FormOptions
{
    /// <summary>The video codecs of the web transcoder's codec list, as the codec catalog names them.</summary>
    public static IReadOnlyList<string> Codecs { get; } =
    [
        "H264 Ultrafast", "H264 Veryfast", "H264 Fast", "H264 Medium", "H265 Fast", "H265 Medium",
        "H264 NVENC", "H264 NVENC Fast", "H265 NVENC", "H264 QSV", "H264 VAAPI", "copy"
    ];
}
