/*
 * Holds a fixed in-memory catalog of FFmpeg command-line flags and a few ready-made command
 * templates. Each flag carries a category, English, Russian and Ukrainian descriptions, and a list
 * of suggested values. The static initializer builds the catalog once into Flags. Every lookup (by
 * name, by category, values for a name) filters that one list, so all of them see the same entries
 * in insertion order. KnownValues is derived from Flags afterwards, which relies on C# running
 * static initializers in textual order. The description language is chosen from a culture string,
 * either passed in or read from Localization.CurrentCulture.
 */
using System.Runtime.InteropServices;

namespace LantaNix.UI.Editor;

/// <summary>
/// Static class with no instance state; Flags, KnownValues and Templates are each built once during
/// type initialization and shared by every caller.
/// </summary>
public static class FfmpegDatabase
{
    /// <summary>
    /// Built once when the class is first used. The value is the List&lt;FfmpegFlag&gt; returned by
    /// BuildFlags, exposed as IReadOnlyList, and every query method below reads it rather than
    /// rebuilding it. Because it is declared before KnownValues, its initializer runs first.
    /// </summary>
    public static IReadOnlyList<FfmpegFlag> Flags { get; } = BuildFlags();

    /// <summary>
    /// Linear scan that returns the first entry whose name matches ignoring case, or null when
    /// nothing matches. Matching is whole-string, so "-C:V" finds the -c:v entry, while "-c" finds
    /// only the shorthand -c entry and never -c:v or -c:a. A null name compares unequal to every
    /// entry, so the result is null.
    /// </summary>
    public static FfmpegFlag? FindFlag(string name) =>
        Flags.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Category comparison uses ==, which is ordinal and case-sensitive. Callers must pass the
    /// exact lowercase keys used in BuildFlags, such as "video_codec" or "hls", and an unknown key
    /// yields an empty list. A new list is built on each call in catalog order; for example,
    /// "audio_codec" returns -c:a, -b:a, -ar, -ac in that order.
    /// </summary>
    public static IReadOnlyList<FfmpegFlag> GetByCategory(string category) =>
        Flags.Where(f => f.Category == category).ToList();

    /// <summary>
    /// Goes through FindFlag, so the name match ignores case. An unknown name and a flag whose
    /// Values array is empty (such as -i or -ss) both give an empty sequence, so the result alone
    /// cannot tell them apart; use FindFlag for that.
    /// </summary>
    public static IReadOnlyList<string> GetValuesFor(string flagName) =>
        FindFlag(flagName)?.Values ?? Array.Empty<string>();

    /// <summary>
    /// Selects by exact, case-sensitive culture name: only "ru-RU" and "uk-UA" get translations.
    /// Anything else, including neutral names like "ru", different casing, or null, falls through
    /// to the English Description. The Ukrainian text is read from the DescriptionUa field.
    /// </summary>
    public static string GetDescription(FfmpegFlag flag, string lang) => lang switch
    {
        "ru-RU" => flag.DescriptionRu,
        "uk-UA" => flag.DescriptionUa,
        _ => flag.Description
    };

    /// <summary>
    /// Reads Localization.CurrentCulture on every call, so a culture change applies to later calls
    /// without rebuilding the catalog.
    /// </summary>
    public static string GetLocalizedDescription(FfmpegFlag flag) =>
        GetDescription(flag, Localization.CurrentCulture);

    /// <summary>
    /// Fills a pre-sized list through a span over its backing array instead of calling Add for each
    /// entry.
    /// </summary>
    private static List<FfmpegFlag> BuildFlags()
    {
        // Must equal the number of span[i++] assignments below, currently 65. If there are more
        // assignments, the span indexer throws IndexOutOfRangeException during static
        // initialization, which surfaces as TypeInitializationException on first use of the class.
        // If there are fewer, the leftover slots stay null, and FindFlag or GetByCategory would
        // throw NullReferenceException when reading Name or Category.
        const int capacity = 65;
        var result = new List<FfmpegFlag>(capacity);
        // SetCount sets Count to 65 with every element defaulted to null. This is what lets the
        // span below cover all the slots; without it the span would have length zero.
        CollectionsMarshal.SetCount(result, capacity);
        // The span aliases the list's internal array, so writes through it land directly in
        // result. The list must not be added to or resized while the span is in use, because that
        // could move the storage out from under it.
        var span = CollectionsMarshal.AsSpan(result);
        // Running write index. Each assignment advances it by one, so the order of entries here is
        // the order Flags exposes and GetByCategory returns.
        int i = 0;
        // An empty Values array marks a flag whose argument is free-form (paths, URLs, times,
        // filtergraphs) or that takes no argument at all. GetValuesFor returns nothing for such
        // flags.
        span[i++] = new FfmpegFlag("-i", "input", "Input file, URL, or device. Can be used multiple times for multi-input. Example: -i rtmp://server/live/stream",
            "Входной файл, URL или устройство. Можно указать несколько раз. Пример: -i rtmp://server/live/stream",
            "Вхідний файл, URL або пристрій. Можна вказати кілька разів. Приклад: -i rtmp://server/live/stream",
            []);
        span[i++] = new FfmpegFlag("-re", "input", "Read input at native frame rate. Essential for live streaming to avoid sending data too fast. Without -re, FFmpeg reads as fast as possible.",
            "Читать вход с нативной скоростью. Обязательно для live-стриминга, иначе данные отправляются слишком быстро.",
            "Читати вхід з нативною швидкістю. Обов'язково для live-стримінгу, інакше дані надсилаються занадто швидко.",
            []);
        span[i++] = new FfmpegFlag("-stream_loop", "input", "Loop input N times. -1 = infinite loop. Useful for test patterns or looping video files as live stream source.",
            "Зациклить вход N раз. -1 = бесконечно. Полезно для тестовых паттернов или зацикливания файлов как источника стрима.",
            "Зациклити вхід N разів. -1 = нескінченно. Корисно для тестових патернів або зациклювання файлів як джерела стріму.",
            ["-1", "0", "1"]);
        span[i++] = new FfmpegFlag("-ss", "input", "Seek to position before decoding. Format: seconds (123.45) or HH:MM:SS. When before -i, seeks without decoding (fast but imprecise).",
            "Перемотка до позиции перед декодированием. Формат: секунды (123.45) или ЧЧ:ММ:СС. Перед -i — быстрая но неточная.",
            "Перемотка до позиції перед декодуванням. Формат: секунди (123.45) або ГГ:ХХ:СС. Перед -i — швидка але неточна.",
            []);
        span[i++] = new FfmpegFlag("-t", "input", "Limit processing duration. Format: seconds or HH:MM:SS. Stops after this duration. Useful for test runs.",
            "Ограничить длительность обработки. Формат: секунды или ЧЧ:ММ:СС. Останавливается после указанной длительности.",
            "Обмежити тривалість обробки. Формат: секунди або ГГ:ХХ:СС. Зупиняється після вказаної тривалості.",
            []);
        span[i++] = new FfmpegFlag("-to", "input", "Stop writing at absolute timestamp. Different from -t which is relative duration.", "Остановить запись на абсолютной позиции. Отличается от -t, которое задаёт относительную длительность.",
            "Зупинити запис на абсолютній позиції. Відрізняється від -t, яке задає відносну тривалість.",
            []);
        // Values is a suggestion list, not a validation list, and "copy" sits in it as an ordinary
        // entry. Because KnownValues folds all the lists together, a word shared by several flags,
        // such as "copy", is stored there only once.
        span[i++] = new FfmpegFlag("-c:v", "video_codec", "Video codec. 'copy' = no re-encoding (fastest, preserves quality). libx264 = H.264 software. h264_nvenc = NVIDIA GPU. h264_qsv = Intel QuickSync.",
            "Видео кодек. copy = без перекодирования (быстро, сохраняет качество). libx264 = H.264 софтварный. h264_nvenc = GPU NVIDIA. h264_qsv = Intel QuickSync.",
            "Відео кодек. copy = без перекодування (швидко, зберігає якість). libx264 = H.264 програмний. h264_nvenc = GPU NVIDIA. h264_qsv = Intel QuickSync.",
            ["libx264", "libx265", "h264_nvenc", "hevc_nvenc", "h264_qsv", "hevc_qsv",
             "h264_amf", "hevc_amf", "h264_vaapi", "hevc_vaapi", "h264_v4l2m2m",
             "h264_videotoolbox", "hevc_videotoolbox", "av1_nvenc", "av1_qsv",
             "libvpx", "libvpx-vp9", "libaom-av1", "libsvtav1", "librav1e",
             "mpeg2video", "mpeg4", "libxvid", "mjpeg", "png", "rawvideo",
             "prores", "prores_ks", "dnxhd", "gif", "libx264rgb", "copy"]);
        span[i++] = new FfmpegFlag("-preset", "video_codec", "Encoding speed/quality tradeoff. ultrafast = lowest quality, fastest. veryslow = best quality, slowest. For streaming use 'veryfast' or 'fast'.",
            "Баланс скорости и качества кодирования. ultrafast = минимальное качество, максимальная скорость. Для стриминга используйте veryfast или fast.",
            "Баланс швидкості та якості кодування. ultrafast = мінімальна якість, максимальна швидкість. Для стримінгу використовуйте veryfast або fast.",
            ["ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow"]);
        span[i++] = new FfmpegFlag("-crf", "video_codec", "Constant Rate Factor — quality-based encoding. 0 = lossless, 23 = default, 51 = worst. Lower = better quality, larger file. Typical: 18-28.",
            "Фактор постоянного качества. 0 = без потерь, 23 = по умолчанию, 51 = худшее. Меньше = лучше качество, больше файл. Обычно: 18-28.",
            "Фактор постійної якості. 0 = без втрат, 23 = за замовчуванням, 51 = найгірше. Менше = краща якість, більший файл. Зазвичай: 18-28.",
            ["18", "23", "28", "32"]);
        span[i++] = new FfmpegFlag("-profile:v", "video_codec", "H.264/H.265 encoding profile. baseline = most compatible (no B-frames). main = good balance. high = best quality. high10 = 10-bit color.",
            "Профиль кодирования H.264/H.265. baseline = максимальная совместимость. main = хороший баланс. high = лучшее качество.",
            "Профіль кодування H.264/H.265. baseline = максимальна сумісність. main = хороший баланс. high = найкраща якість.",
            ["baseline", "main", "high", "high10"]);
        span[i++] = new FfmpegFlag("-tune", "video_codec", "Optimize encoding for content type. zerolatency = minimal delay (for streaming). film = movie content. animation = cartoons. grain = preserve film grain.",
            "Оптимизация кодирования под тип контента. zerolatency = минимальная задержка (для стриминга). film = фильмы. animation = мультфильмы.",
            "Оптимізація кодування під тип контенту. zerolatency = мінімальна затримка (для стримінгу). film = фільми. animation = мультфільми.",
            ["film", "animation", "grain", "stillimage", "fastdecode", "zerolatency"]);
        span[i++] = new FfmpegFlag("-g", "video_codec", "GOP size (Group of Pictures) — keyframe interval in frames. Lower = more keyframes = better seeking but larger bitrate. For streaming: 2x framerate (e.g. 50 for 25fps).",
            "Размер GOP (группа кадров) — интервал ключевых кадров. Меньше = больше ключевых кадров = лучшая навигация но больший битрейт. Для стриминга: 2x fps.",
            "Розмір GOP (група кадрів) — інтервал ключових кадрів. Менше = більше ключових кадрів = кращі перемотка але більший бітрейт. Для стримінгу: 2x fps.",
            ["25", "50", "60", "120", "250"]);
        span[i++] = new FfmpegFlag("-c:a", "audio_codec", "Audio codec. aac = most common for streaming. libmp3lame = MP3. libopus = Opus (best quality/size). copy = no re-encoding.",
            "Аудио кодек. aac = самый распространённый для стриминга. libmp3lame = MP3. libopus = Opus (лучшее качество/размер). copy = без перекодирования.",
            "Аудіо кодек. aac = найпоширеніший для стримінгу. libmp3lame = MP3. libopus = Opus (найкраща якість/розмір). copy = без перекодування.",
            ["aac", "libmp3lame", "libopus", "libvorbis", "ac3", "eac3", "libfdk_aac", "pcm_s16le",
             "pcm_s24le", "pcm_f32le", "pcm_mulaw", "pcm_alaw", "flac", "alac", "wmav2", "dts", "truehd",
             "libshine", "aac_at", "copy"]);
        span[i++] = new FfmpegFlag("-b:a", "audio_codec", "Audio bitrate", "Аудио битрейт", "Аудіо бітрейт", ["64k", "96k", "128k", "192k", "256k", "320k"]);
        span[i++] = new FfmpegFlag("-ar", "audio_codec", "Audio sample rate", "Частота дискретизации", "Частота дискретизації", ["22050", "44100", "48000"]);
        span[i++] = new FfmpegFlag("-ac", "audio_codec", "Audio channels", "Количество аудио каналов", "Кількість аудіо каналів", ["1", "2", "6"]);
        span[i++] = new FfmpegFlag("-f", "format", "Force input/output format. Common: flv (RTMP), mpegts (UDP/SRT), hls (HTTP Live Streaming), lavfi (virtual input like testsrc), gdigrab (screen capture), dshow (DirectShow devices).",
            "Формат ввода/вывода. Основные: flv (RTMP), mpegts (UDP/SRT), hls (HTTP Live Streaming), lavfi (виртуальный вход, testsrc), gdigrab (захват экрана), dshow (устройства DirectShow).",
            "Формат вводу/виводу. Основні: flv (RTMP), mpegts (UDP/SRT), hls (HTTP Live Streaming), lavfi (віртуальний вхід, testsrc), gdigrab (захоплення екрану), dshow (пристрої DirectShow).",
            ["flv", "mpegts", "hls", "null", "matroska", "mp4", "avi", "wav", "mp3", "ogg", "dash",
             "segment", "rtsp", "rtp", "pipe", "lavfi", "gdigrab", "dshow", "avfoundation", "v4l2",
             "alsa", "pulse", "decklink", "x11grab", "fbdev", "libndi_newtek",
             "concat", "image2", "image2pipe", "rawvideo", "f32le", "s16le", "mulaw", "alaw",
             "webm", "mxf", "mov", "mkv", "mka", "ts", "m4a", "aac", "opus", "adts",
             "tee", "fifo", "ssegment", "rtp_mpegts", "spdif", "nut", "f4v", "ismv",
             "flac", "ogg", "pipe"]);
        span[i++] = new FfmpegFlag("-map", "format", "Select streams to include", "Выбор потоков для включения", "Вибір потоків для включення", ["0", "0:v", "0:a", "0:v:0", "0:a:0"]);
        span[i++] = new FfmpegFlag("-b:v", "bitrate", "Video bitrate", "Видео битрейт", "Відео бітрейт", ["500k", "1000k", "1500k", "2000k", "2500k", "3000k", "4000k", "5000k", "8000k"]);
        span[i++] = new FfmpegFlag("-maxrate", "bitrate", "Maximum bitrate for VBV", "Максимальный битрейт VBV", "Максимальний бітрейт VBV", ["1000k", "2000k", "3000k", "5000k"]);
        span[i++] = new FfmpegFlag("-bufsize", "bitrate", "VBV buffer size", "Размер буфера VBV", "Розмір буфера VBV", ["1000k", "2000k", "4000k", "8000k"]);
        span[i++] = new FfmpegFlag("-minrate", "bitrate", "Minimum bitrate", "Минимальный битрейт", "Мінімальний бітрейт", []);
        // These suggestions are single filter names, not complete chains, so a chosen value is
        // only the first token of what -vf actually expects.
        span[i++] = new FfmpegFlag("-vf", "filter_video", "Video filter chain. Comma-separated filters applied in order. Example: -vf \"scale=1280:720,drawtext=text='Hello'\"",
            "Цепочка видео фильтров через запятую. Пример: -vf \"scale=1280:720,drawtext=text='Hello'\"",
            "Ланцюжок відео фільтрів через кому. Приклад: -vf \"scale=1280:720,drawtext=text='Hello'\"",
            ["scale", "overlay", "drawtext", "fps", "pad", "crop", "yadif", "deinterlace",
             "transpose", "hflip", "vflip", "colorbalance", "eq", "setpts", "null",
             "split", "trim", "select", "rotate", "unsharp", "boxblur", "gblur",
             "blackdetect", "freezedetect", "silencedetect", "tee", "copy", "fifo",
             "format", "setsar", "setdar", "subtitles", "ass", "delogo",
             "movie", "life", "testsrc", "testsrc2", "color", "smptebars", "rgbtestsrc",
             "mandelbrot", "nullsrc", "fade", "tpad", "thumbnail", "tile",
             "palettegen", "paletteuse", "hwupload", "hwdownload", "hwupload_cuda",
             "scale_npp", "scale_cuda", "scale_vaapi", "scale_qsv", "yadif_cuda",
             "bwdif", "w3fdif", "lut3d", "colorspace", "zscale", "concat"]);
        span[i++] = new FfmpegFlag("-filter_complex", "filter_video", "Complex filtergraph for multi-input/output processing. Uses [labels] for stream routing. Example: -filter_complex \"[0:v][1:v]overlay=10:10\"",
            "Комплексный фильтр-граф для обработки нескольких входов/выходов. Использует [метки]. Пример: \"[0:v][1:v]overlay=10:10\"",
            "Комплексний фільтр-граф для обробки кількох входів/виходів. Використовує [мітки]. Приклад: \"[0:v][1:v]overlay=10:10\"",
            []);
        span[i++] = new FfmpegFlag("-af", "filter_audio", "Audio filter chain. Comma-separated. Example: -af \"loudnorm,aresample=44100\"",
            "Цепочка аудио фильтров через запятую. Пример: -af \"loudnorm,aresample=44100\"",
            "Ланцюжок аудіо фільтрів через кому. Приклад: -af \"loudnorm,aresample=44100\"",
            ["volume", "aresample", "loudnorm", "aecho", "pan", "atempo", "equalizer", "highpass",
             "lowpass", "silencedetect", "silenceremove", "ebur128", "anull", "aformat",
             "channelsplit", "channelmap", "amerge", "amix", "adelay", "apad", "atrim",
             "aselect", "dynaudnorm", "compand", "acompressor", "agate", "alimiter",
             "afade", "acrossfade", "speechnorm", "bass", "treble", "bandpass",
             "bandreject", "anoisesrc", "sine", "aevalsrc"]);
        // The HLS muxer options share the "hls" category with -hls_segment_type, which is added
        // near the end of the list. A category query returns all seven, with that one last.
        span[i++] = new FfmpegFlag("-hls_time", "hls", "HLS segment duration (seconds)", "Длительность сегмента HLS (сек)", "Тривалість сегмента HLS (сек)", ["2", "4", "6", "10"]);
        span[i++] = new FfmpegFlag("-hls_list_size", "hls", "Max number of playlist entries (0=all)", "Макс. записей в плейлисте (0=все)", "Макс. записів у плейлисті (0=всі)", ["0", "5", "10", "20"]);
        span[i++] = new FfmpegFlag("-hls_flags", "hls", "HLS muxer flags", "Флаги мультиплексора HLS", "Прапори мультиплексора HLS", ["delete_segments", "append_list", "round_durations", "discont_start", "independent_segments"]);
        span[i++] = new FfmpegFlag("-hls_segment_filename", "hls", "HLS segment filename pattern", "Шаблон имён сегментов", "Шаблон імен сегментів", []);
        span[i++] = new FfmpegFlag("-hls_playlist_type", "hls", "HLS playlist type", "Тип плейлиста HLS", "Тип плейлисту HLS", ["event", "vod"]);
        span[i++] = new FfmpegFlag("-master_pl_name", "hls", "Master playlist filename", "Имя мастер-плейлиста", "Ім'я майстер-плейлисту", []);
        // The shorthand -c is a separate entry with its own name. FindFlag("-c") therefore returns
        // this record with its single suggestion "copy", not the -c:v or -c:a lists.
        span[i++] = new FfmpegFlag("-c", "general", "Codec (shorthand for -c:v and -c:a)", "Кодек (сокращение для -c:v и -c:a)", "Кодек (скорочення для -c:v та -c:a)", ["copy"]);
        span[i++] = new FfmpegFlag("-y", "general", "Overwrite output files without asking", "Перезаписывать выходные файлы", "Перезаписувати вихідні файли", []);
        span[i++] = new FfmpegFlag("-n", "general", "Do not overwrite output files", "Не перезаписывать", "Не перезаписувати", []);
        span[i++] = new FfmpegFlag("-threads", "general", "Number of threads", "Количество потоков", "Кількість потоків", ["0", "1", "2", "4", "8", "16"]);
        span[i++] = new FfmpegFlag("-loglevel", "general", "Set logging level", "Уровень логирования", "Рівень логування", ["quiet", "panic", "fatal", "error", "warning", "info", "verbose", "debug", "trace"]);
        span[i++] = new FfmpegFlag("-hide_banner", "general", "Suppress printing banner", "Скрыть баннер", "Приховати банер", []);
        span[i++] = new FfmpegFlag("-stats", "general", "Print encoding progress", "Показывать прогресс кодирования", "Показувати прогрес кодування", []);
        span[i++] = new FfmpegFlag("-nostdin", "general", "Disable stdin interaction", "Отключить интерактивный stdin", "Вимкнути інтерактивний stdin", []);
        span[i++] = new FfmpegFlag("-timeout", "general", "Network timeout in microseconds", "Тайм-аут сети (мкс)", "Тайм-аут мережі (мкс)", []);
        span[i++] = new FfmpegFlag("-rw_timeout", "general", "I/O timeout in microseconds", "Тайм-аут I/O (мкс)", "Тайм-аут I/O (мкс)", []);
        span[i++] = new FfmpegFlag("-reconnect", "general", "Reconnect on connection lost", "Переподключаться при потере соединения", "Перепідключатися при втраті з'єднання", ["0", "1"]);
        span[i++] = new FfmpegFlag("-reconnect_streamed", "general", "Reconnect for streamed content", "Переподключение для потокового контента", "Перепідключення для потокового контенту", ["0", "1"]);
        span[i++] = new FfmpegFlag("-reconnect_delay_max", "general", "Max reconnect delay (seconds)", "Макс. задержка переподключения (сек)", "Макс. затримка перепідключення (сек)", ["2", "5", "10", "30"]);
        // These output-side size and rate flags are filed under video_codec. Their input-side
        // counterparts -framerate and -video_size, further down, are under general, so a
        // video_codec query does not include those two.
        span[i++] = new FfmpegFlag("-s", "video_codec", "Video frame size (WxH)", "Размер кадра видео (ШxВ)", "Розмір кадру відео (ШxВ)", ["1920x1080", "1280x720", "854x480", "640x360"]);
        span[i++] = new FfmpegFlag("-r", "video_codec", "Frame rate", "Частота кадров", "Частота кадрів", ["24", "25", "30", "50", "60"]);
        span[i++] = new FfmpegFlag("-aspect", "video_codec", "Video aspect ratio", "Соотношение сторон видео", "Співвідношення сторін відео", ["16:9", "4:3"]);
        span[i++] = new FfmpegFlag("-pix_fmt", "video_codec", "Pixel format", "Формат пикселей", "Формат пікселів", ["yuv420p", "yuv422p", "yuv444p", "nv12", "rgb24", "bgr24", "rgba", "gray"]);
        // The stream-disabling switches are grouped under general rather than under a video or
        // audio category, so GetByCategory("general") returns them.
        span[i++] = new FfmpegFlag("-vn", "general", "Disable video stream", "Отключить видео поток", "Вимкнути відео потік", []);
        span[i++] = new FfmpegFlag("-an", "general", "Disable audio stream", "Отключить аудио поток", "Вимкнути аудіо потік", []);
        span[i++] = new FfmpegFlag("-sn", "general", "Disable subtitle stream", "Отключить поток субтитров", "Вимкнути потік субтитрів", []);
        span[i++] = new FfmpegFlag("-shortest", "general", "Finish encoding when the shortest input stream ends", "Завершить кодирование когда закончится самый короткий входной поток",
            "Завершити кодування коли закінчиться найкоротший вхідний потік",
            []);
        span[i++] = new FfmpegFlag("-fflags", "general", "Format flags. +genpts = generate PTS. +igndts = ignore DTS. +nobuffer = reduce latency.",
            "Флаги формата. +genpts = генерировать PTS. +igndts = игнорировать DTS. +nobuffer = уменьшить задержку.",
            "Прапори формату. +genpts = генерувати PTS. +igndts = ігнорувати DTS. +nobuffer = зменшити затримку.",
            ["+genpts", "+igndts", "+nobuffer", "+discardcorrupt", "+sortdts"]);
        span[i++] = new FfmpegFlag("-flags", "general", "Codec flags. +low_delay = force low delay. +global_header = place global headers in extradata.",
            "Флаги кодека. +low_delay = минимальная задержка. +global_header = глобальные заголовки в extradata.",
            "Прапори кодеку. +low_delay = мінімальна затримка. +global_header = глобальні заголовки в extradata.",
            ["+low_delay", "+global_header"]);
        span[i++] = new FfmpegFlag("-movflags", "general", "MOV/MP4 muxer flags. +faststart = move moov atom to beginning (for web playback).",
            "Флаги MP4 мультиплексора. +faststart = переместить moov в начало (для веб-воспроизведения).",
            "Прапори MP4 мультиплексора. +faststart = перемістити moov на початок (для веб-відтворення).",
            ["+faststart", "+frag_keyframe", "+empty_moov", "+default_base_moof"]);
        span[i++] = new FfmpegFlag("-analyzeduration", "general", "How many microseconds are analyzed to probe input. Increase for slow streams. Default: 5000000 (5s).",
            "Сколько микросекунд анализировать для определения входа. Увеличьте для медленных потоков.",
            "Скільки мікросекунд аналізувати для визначення входу. Збільшіть для повільних потоків.",
            ["1000000", "5000000", "10000000"]);
        span[i++] = new FfmpegFlag("-probesize", "general", "Number of bytes to probe input. Default: 5000000. Increase for streams with rare keyframes.",
            "Количество байт для определения входа. По умолчанию: 5000000.",
            "Кількість байт для визначення входу. За замовчуванням: 5000000.",
            ["1000000", "5000000", "10000000", "50000000"]);
        span[i++] = new FfmpegFlag("-rtsp_transport", "general", "RTSP transport protocol. tcp = reliable, higher latency. udp = lower latency, may lose packets.",
            "Транспортный протокол RTSP. tcp = надёжный, выше задержка. udp = ниже задержка, возможна потеря пакетов.",
            "Транспортний протокол RTSP. tcp = надійний, вища затримка. udp = нижча затримка, можлива втрата пакетів.",
            ["tcp", "udp", "udp_multicast", "http"]);
        span[i++] = new FfmpegFlag("-framerate", "general", "Set input frame rate (for raw/device inputs). Different from -r which sets output rate.",
            "Частота кадров входа (для raw/устройств). Отличается от -r которое задаёт выходную частоту.",
            "Частота кадрів входу (для raw/пристроїв). Відрізняється від -r яке задає вихідну частоту.",
            ["24", "25", "30", "50", "60"]);
        span[i++] = new FfmpegFlag("-video_size", "general", "Set input video size (for raw/device inputs). Example: 1920x1080", "Размер входного видео (для raw/устройств). Пример: 1920x1080", "Розмір вхідного відео (для raw/пристроїв). Приклад: 1920x1080",
            ["1920x1080", "1280x720", "854x480", "640x360"]);
        span[i++] = new FfmpegFlag("-hls_segment_type", "hls", "HLS segment container type. mpegts = MPEG-TS (default). fmp4 = fragmented MP4 (better for DASH compatibility).",
            "Тип контейнера сегментов HLS. mpegts = MPEG-TS (по умолчанию). fmp4 = фрагментированный MP4.",
            "Тип контейнера сегментів HLS. mpegts = MPEG-TS (за замовчуванням). fmp4 = фрагментований MP4.",
            ["mpegts", "fmp4"]);
        span[i++] = new FfmpegFlag("-level", "video_codec", "H.264 level. Determines max resolution/bitrate. 3.1 = 720p, 4.0 = 1080p30, 4.1 = 1080p60, 5.1 = 4K.",
            "Уровень H.264. Определяет макс. разрешение/битрейт. 3.1 = 720p, 4.0 = 1080p30, 4.1 = 1080p60.",
            "Рівень H.264. Визначає макс. роздільність/бітрейт. 3.1 = 720p, 4.0 = 1080p30, 4.1 = 1080p60.",
            ["3.0", "3.1", "4.0", "4.1", "4.2", "5.0", "5.1"]);
        span[i++] = new FfmpegFlag("-bf", "video_codec", "Number of B-frames. 0 = disable (lower latency). 2-3 = better compression. Required for some profiles.",
            "Количество B-кадров. 0 = отключить (ниже задержка). 2-3 = лучшее сжатие.",
            "Кількість B-кадрів. 0 = вимкнути (нижча затримка). 2-3 = краще стиснення.",
            ["0", "2", "3"]);
        span[i++] = new FfmpegFlag("-sc_threshold", "video_codec", "Scene change detection threshold. 0 = disable (consistent GOP for streaming).",
            "Порог обнаружения смены сцены. 0 = отключить (стабильный GOP для стриминга).",
            "Поріг виявлення зміни сцени. 0 = вимкнути (стабільний GOP для стримінгу).",
            ["0", "40"]);
        span[i++] = new FfmpegFlag("-keyint_min", "video_codec", "Minimum GOP size (minimum keyframe interval in frames).",
            "Минимальный размер GOP (минимальный интервал ключевых кадров).",
            "Мінімальний розмір GOP (мінімальний інтервал ключових кадрів).",
            ["25", "30", "48"]);
        // No Add follows SetCount, so Count stays at capacity. Every slot holds a flag only if the
        // assignments above fill all 65 positions.
        return result;
    }

    /// <summary>
    /// Flattens the Values of every flag into one case-insensitive set, so asking whether a token
    /// is a known suggestion for any flag is a single hash lookup. Membership ignores which flag
    /// the value came from. For example, "copy" is present once whether it came from -c:v, -c:a or
    /// -c, and "AAC" matches "aac".
    /// </summary>
    private static HashSet<string> BuildKnownValues()
    {
        // OrdinalIgnoreCase means values that differ only in case collapse to the first one added.
        // Add returns false for repeats rather than throwing, so duplicates within or across lists
        // are harmless here.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var flag in Flags)
            foreach (var val in flag.Values)
                set.Add(val);
        return set;
    }

    /// <summary>
    /// Initializer order matters here. This property comes after Flags, so BuildKnownValues sees a
    /// populated list; placed above Flags, the foreach would run over a null Flags and throw during
    /// type initialization. It exposes a mutable HashSet directly, so anything a caller adds is
    /// visible to all other users.
    /// </summary>
    public static HashSet<string> KnownValues { get; } = BuildKnownValues();

    /// <summary>
    /// Argument strings containing {input} and {output} tokens, which nothing in this class
    /// replaces, so substitution is left to the caller. The screen-capture entry has no {input},
    /// and the test-pattern entry has neither token, so a substituting caller must accept templates
    /// with missing placeholders. Template categories use their own words (relay, transcode,
    /// capture, radio, test), which do not match the flag categories GetByCategory expects.
    /// </summary>
    public static IReadOnlyList<FfmpegTemplate> Templates { get; } =
    [
        new("templateRtmpRelay", "relay", "-re -i {input} -c copy -f flv {output}"),
        new("templateRtmpToHls", "transcode", "-re -i {input} -c:v libx264 -preset veryfast -b:v 2500k -c:a aac -b:a 128k -f hls -hls_time 6 -hls_list_size 10 {output}"),
        new("templateSrtToRtmp", "relay", "-re -i \"srt://{input}?mode=listener&latency=200\" -c copy -f flv {output}"),
        new("templateUdpRelay", "relay", "-re -i {input} -c copy -f mpegts \"udp://{output}?pkt_size=1316\""),
        new("templateScreenCapture", "capture", "-f gdigrab -framerate 30 -i desktop -c:v libx264 -preset ultrafast -tune zerolatency -b:v 3000k -c:a aac -f flv {output}"),
        new("templateAudioOnly", "radio", "-re -i {input} -vn -c:a libmp3lame -b:a 128k -f mp3 {output}"),
        new("templateTestPattern", "test", "-re -f lavfi -i testsrc -r 20 -f mpegts udp://127.0.0.1:1111?pkt_size=1316"),
    ];

    /// <summary>
    /// Positional record. The generated equality compares Values by array reference, so two records
    /// built from equal but separate arrays are not equal. Values is a plain array, so its contents
    /// can be changed through any reference to the record.
    /// </summary>
    public sealed record FfmpegFlag(string Name, string Category, string Description, string DescriptionRu, string DescriptionUa, string[] Values);

    /// <summary>
    /// Template holds the raw argument string with its placeholders. NameKey and Category are
    /// stored exactly as given, with no validation.
    /// </summary>
    public sealed record FfmpegTemplate(string NameKey, string Category, string Template);
}
