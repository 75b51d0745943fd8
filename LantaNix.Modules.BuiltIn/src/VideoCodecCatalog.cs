using System.Globalization;
using System.Text;

namespace LantaNix.Modules.BuiltIn;

/// <summary>
/// Каталог видео-кодеков: человекочитаемое имя → аргументы FFmpeg CLI.
/// Модули читают отсюда базовые аргументы кодека и дополняют их настройками битрейта/качества.
/// </summary>
public static class VideoCodecCatalog
{
    /// <summary>Запись каталога: человекочитаемое имя → базовые FFmpeg-аргументы.</summary>
    public sealed record CodecEntry(
        string DisplayName,
        string Encoder,
        string PresetFlag,
        string PixelFormat,
        Func<int, string> QualityFlag,
        bool SupportsTuneZeroLatency,
        EncoderBackend Backend = EncoderBackend.Software);

    /// <summary>Видеокодек целиком копируется из источника (быстрый /drop путь).</summary>
    public const string CopyName = "copy";

    /// <summary>Без видеопотока — только аудио / субтитры.</summary>
    public const string NoVideoName = "none";

    // Quality-параметры для разных семейств.
    private static string Crf(int q)
        => "-crf " + q.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// NVENC needs the VBR rate-control mode for the -cq target to take effect. For example, q = 23
    /// gives "-rc vbr -cq 23".
    /// </summary>
    private static string Cq(int q)
        => $"-rc vbr -cq {q.ToString(CultureInfo.InvariantCulture)}";

    private static string GlobalQuality(int q)
        => "-global_quality " + q.ToString(CultureInfo.InvariantCulture);

    private static string AmfQp(int q)
        => $"-rc cqp -qp_i {q} -qp_p {q}";

    private static string VaapiQp(int q)
        => $"-rc_mode CQP -qp {q}";

    // Порядок важен: второй элемент — дефолт при неизвестном имени; далее
    // программные → NVENC → QSV → AMF → VAAPI.
    private static readonly CodecEntry[] Entries =
    [
        // ===== ПРОГРАММНЫЕ КОДЕРЫ (CPU) =====
        new("H264 Ultrafast", "libx264", " -preset:v ultrafast", " -pix_fmt yuv420p", Crf, true),
        new("H264 Veryfast", "libx264", " -preset:v veryfast", " -pix_fmt yuv420p", Crf, true),
        new("H264 Fast", "libx264", " -preset:v fast", " -pix_fmt yuv420p", Crf, true),
        new("H264 Medium", "libx264", " -preset:v medium", " -pix_fmt yuv420p", Crf, true),
        new("H265 Fast", "libx265", " -preset:v fast", " -pix_fmt yuv420p", Crf, true),
        new("H265 Medium", "libx265", " -preset:v medium", " -pix_fmt yuv420p", Crf, true),
        // VP9 не поддерживает -tune zerolatency.
        new("VP9", "libvpx-vp9", "", "", Crf, false),

        // ===== NVENC (NVIDIA) =====
        new("H264 NVENC", "h264_nvenc", " -preset:v p4 -tune:v ll", " -pix_fmt nv12",
            Cq, false, EncoderBackend.Nvenc),
        new("H264 NVENC Fast", "h264_nvenc", " -preset:v p1 -tune:v ll", " -pix_fmt nv12",
            Cq, false, EncoderBackend.Nvenc),
        new("H265 NVENC", "hevc_nvenc", " -preset:v p4 -tune:v ll", " -pix_fmt nv12",
            Cq, false, EncoderBackend.Nvenc),
        // AV1 NVENC ffmpeg-ом поддерживается только на RTX 40+.
        new("AV1 NVENC", "av1_nvenc", " -preset:v p4", " -pix_fmt nv12",
            Cq, false, EncoderBackend.Nvenc),

        // ===== Intel QSV =====
        new("H264 QSV", "h264_qsv", " -preset veryfast", " -pix_fmt nv12",
            GlobalQuality, false, EncoderBackend.Qsv),
        new("H265 QSV", "hevc_qsv", " -preset veryfast", " -pix_fmt nv12",
            GlobalQuality, false, EncoderBackend.Qsv),

        // ===== AMD AMF =====
        new("H264 AMF", "h264_amf", " -quality speed", " -pix_fmt nv12",
            AmfQp, false, EncoderBackend.Amf),
        new("H265 AMF", "hevc_amf", " -quality speed", " -pix_fmt nv12",
            AmfQp, false, EncoderBackend.Amf),

        // ===== VAAPI (Linux: Intel / AMD) =====
        new("H264 VAAPI", "h264_vaapi", "", "",
            VaapiQp, false, EncoderBackend.Vaapi),
        new("H265 VAAPI", "hevc_vaapi", "", "",
            VaapiQp, false, EncoderBackend.Vaapi),
    ];

    /// <summary>
    /// Legacy names saved in older profiles map to current display names. The first four begin with
    /// a Cyrillic look-alike letter, so they only match through this table, not the entries above.
    /// </summary>
    private static readonly (string Legacy, string DisplayName)[] LegacyAliases =
    [
        ("Н264 Fast", "H264 Fast"),
        ("Н264 Ultrafast", "H264 Ultrafast"),
        ("Н264 Veryfast", "H264 Veryfast"),
        ("Н265 Fast", "H265 Fast"),
        ("libx264", "H264 Veryfast"),
        ("libx265", "H265 Fast"),
        ("Nvenc LLHQ", "H264 NVENC"),
        ("Nvenc Fast", "H264 NVENC Fast"),
    ];

    /// <summary>
    /// Все имена для UI: <c>none</c>, <c>copy</c> и записи каталога.
    /// </summary>
    public static IReadOnlyList<string> DisplayNames { get; } = new[]
        {NoVideoName, CopyName}
            .Concat(Entries.Select(e => e.DisplayName))
            .ToArray();

    /// <summary>Полная таблица каталога.</summary>
    public static IReadOnlyList<CodecEntry> CodecEntries { get; } = Entries;

    /// <summary>Имена hardware-энкодеров (без повторов).</summary>
    public static IReadOnlyList<string> HardwareEncoders { get; } = Entries
        .Where(e => e.Backend is not EncoderBackend.Software)
        .Select(e => e.Encoder)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>Резолвит имя (новое или legacy) в запись каталога. Неизвестное — H264 Veryfast.</summary>
    public static CodecEntry Resolve(string displayName)
    {
        // Null and surrounding spaces are treated like any other unknown name, so a missing
        // setting still yields a working encoder. Entry names are matched before aliases,
        // case-insensitively.
        var trimmed = (displayName ?? "").Trim();
        foreach (var e in Entries)
            if (string.Equals(e.DisplayName, trimmed, StringComparison.OrdinalIgnoreCase))
                return e;
        // Every alias target is an entry name, so the recursive call is answered by the first loop
        // and recurses at most once.
        foreach (var (legacy, current) in LegacyAliases)
            if (string.Equals(legacy, trimmed, StringComparison.OrdinalIgnoreCase))
                return Resolve(current);
        // Дефолт: libx264 veryfast.
        return Entries[1];
    }

    /// <summary> True, если в профиле video-codec = "copy" — быстрый /drop путь без перекодировки. </summary>
    public static bool IsCopy(string displayName)
    {
        var trimmed = (displayName ?? "").Trim();
        return string.Equals(trimmed, CopyName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True для <c>none</c> — видео-дорожка выключена.</summary>
    public static bool IsNoVideo(string displayName)
    {
        var trimmed = (displayName ?? "").Trim();
        return string.Equals(trimmed, NoVideoName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary> Бэкенд, который нужен для заданного имени (Software при copy/none). </summary>
    public static EncoderBackend BackendOf(string displayName)
        => IsCopy(displayName) || IsNoVideo(displayName)
            ? EncoderBackend.Software
            : Resolve(displayName).Backend;

    /// <summary> True, если кодек — hardware-ускоритель (NVENC / QSV / AMF / VAAPI). </summary>
    public static bool IsHardware(string displayName) => BackendOf(displayName) != EncoderBackend.Software;

    /// <summary>
    /// Можно ли вообще запускать указанный бэкенд под текущей ОС.
    /// Software доступен везде; на macOS hardware-бэкенды недоступны,
    /// на Windows — NVENC / QSV / AMF, на остальных ОС — ещё и VAAPI.
    /// </summary>
    public static bool IsBackendSupportedOnCurrentPlatform(EncoderBackend backend)
    {
        // Software is allowed on every OS, including macOS, so the dropdown is never left without
        // encoders.
        if (backend == EncoderBackend.Software)
            return true;
        // На macOS ни один hardware-бэкенд не доступен.
        if (OperatingSystem.IsMacOS())
            return false;
        // On Windows VAAPI is excluded. Any OS that is neither Windows nor macOS gets all four
        // hardware backends.
        if (OperatingSystem.IsWindows())
            return backend is EncoderBackend.Nvenc or EncoderBackend.Qsv or EncoderBackend.Amf;
        return backend is EncoderBackend.Nvenc or EncoderBackend.Qsv or EncoderBackend.Amf or EncoderBackend.Vaapi;
    }

    /// <summary>
    /// Имена, которые имеет смысл показать в UI-dropdown на текущей ОС.
    /// На macOS остаются только программные кодеры.
    /// </summary>
    public static IReadOnlyList<string> DisplayNamesForCurrentPlatform(bool includeNoVideo = true, bool includeCopy = true)
    {
        // "none" and "copy" always come first when included, ahead of the entries in catalog
        // order, matching DisplayNames.
        var list = new List<string>();
        if (includeNoVideo)
            list.Add(NoVideoName);
        if (includeCopy)
            list.Add(CopyName);
        list.AddRange(Entries
            .Where(e => IsBackendSupportedOnCurrentPlatform(e.Backend))
            .Select(e => e.DisplayName));
        return list;
    }

    /// <summary>
    /// Собирает видео-аргументы FFmpeg для заданного кодека и режима rate control.
    /// </summary>
    /// <param name="hardwareFrames">
    /// Для HW-пути: кадры должны оставаться в GPU памяти после -init_hw_device.
    /// При true флаг pix_fmt записи не добавляется.
    /// </param>
    public static string BuildVideoArgs(string displayName, RateMode mode, string bitrate, int qualityLevel, bool zeroLatency = true, bool hardwareFrames = false)
    {
        // The "none" and "copy" checks must come before Resolve, which would otherwise turn these
        // names into the H264 Veryfast default.
        if (IsNoVideo(displayName))
            return "";
        if (IsCopy(displayName))
            return "-c:v copy";
        var e = Resolve(displayName);
        var sb = new StringBuilder();
        // PresetFlag and PixelFormat already start with a space or are empty, so they are appended
        // without a separator. With hardwareFrames the pix_fmt is dropped and frames stay on the
        // GPU.
        sb.Append($"-c:v {e.Encoder}{e.PresetFlag}{(hardwareFrames ? "" : e.PixelFormat)}");
        // Only entries flagged in the catalog get -tune zerolatency, so VP9 and all hardware
        // encoders ignore zeroLatency.
        if (zeroLatency && e.SupportsTuneZeroLatency)
            sb.Append(" -tune zerolatency");
        if (mode == RateMode.Quality)
        {
            // Для VP9 квалитативный CRF требует -b:v 0.
            if (e.Encoder == "libvpx-vp9")
                sb.Append(" -b:v 0");
            sb.Append(' ').Append(e.QualityFlag(qualityLevel));
        }
        else
        {
            // In CBR mode bitrate is passed through unchanged, and qualityLevel is ignored.
            var buf = ComputeBufsize(bitrate);
            sb.Append($" -b:v {bitrate} -maxrate {bitrate} -bufsize {buf}");
        }
        return sb.ToString();
    }

    /// <summary> bufsize = 2 × bitrate для значений вида "…k" / "…M", иначе — сам bitrate. </summary>
    public static string ComputeBufsize(string bitrate)
    {
        // "2500k" gives "5000k" and "1.5M" gives "3M". A value without a k/M suffix, or one that
        // fails to parse, such as "3000", is returned as is. The suffix match is case-insensitive,
        // so "2m" also doubles.
        var s = (bitrate ?? "").Trim();
        if (s.EndsWith("k", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(s[..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var k))
            return $"{k * 2}k";
        if (s.EndsWith("M", StringComparison.OrdinalIgnoreCase) &&
            double.TryParse(s[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var m))
            return (m * 2).ToString(CultureInfo.InvariantCulture) + "M";
        return s;
    }

    /// <summary>
    /// Собирает аудио-аргументы по AudioCodec / битрейту / каналам / sample rate.
    /// Возвращает пустую строку, если codec пустой.
    /// </summary>
    public static string BuildAudioArgs(string codec, string bitrate, int channels = 0, int sampleRate = 0)
    {
        // An empty or whitespace-only codec returns "", and no audio arguments are emitted at all.
        var c = (codec ?? "").Trim();
        if (c.Length == 0)
            return "";
        if (string.Equals(c, CopyName, StringComparison.OrdinalIgnoreCase))
            return "-c:a copy";
        // The codec is lowercased, so a UI value like "AAC" becomes "-c:a aac". A blank bitrate
        // and zero channels or sample rate leave those flags out.
        var sb = new StringBuilder("-c:a " + c.ToLowerInvariant());
        if (!string.IsNullOrWhiteSpace(bitrate))
            sb.Append($" -b:a {bitrate}");
        if (channels > 0)
            sb.Append($" -ac {channels}");
        if (sampleRate > 0)
            sb.Append($" -ar {sampleRate}");
        return sb.ToString();
    }

    /// <summary>
    /// Selects which branch BuildVideoArgs takes: bitrate-based CBR or the entry's QualityFlag.
    /// </summary>
    public enum RateMode
    {
        /// <summary>CBR: <c>-b:v {bitrate} -maxrate {bitrate} -bufsize 2×</c>.</summary>
        Cbr,

        /// <summary>CRF/CQ режим — сам выбираешь значением.</summary>
        Quality
    }

    /// <summary>Семейства энкодеров: программный и hardware-бэкенды.</summary>
    public enum EncoderBackend
    {
        /// <summary>Программный кодер, работает без GPU — libx264 / libx265 / libvpx-vp9.</summary>
        Software,

        /// <summary>NVIDIA NVENC (h264_nvenc / hevc_nvenc / av1_nvenc).</summary>
        Nvenc,

        /// <summary>Intel Quick Sync (h264_qsv / hevc_qsv).</summary>
        Qsv,

        /// <summary>AMD AMF (h264_amf / hevc_amf).</summary>
        Amf,

        /// <summary>VAAPI Linux (h264_vaapi / hevc_vaapi).</summary>
        Vaapi,
    }
}
