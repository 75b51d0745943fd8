/*
 * Supplies the fixed captions of the monitoring wall in English, Russian and Ukrainian and picks
 * which language to render. Every lookup goes through Normalise, which reduces a tag to its
 * lowercase primary subtag, and then through the static Table, keyed by language and then caption
 * key. Get falls back from the requested language to English and finally to the key itself; State,
 * EndpointState and Confidence prefix a value into a key and return the raw value when that key is
 * absent. PickLanguage turns an Accept-Language header into one of Table's language codes. The
 * methods only read Table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>Static text of the host-served monitoring wall: operational state
/// captions and the fixed page strings in the three languages the wall ships with.
/// Adding a language is one further dictionary here. The English table is the
/// complete one, so any language missing a key falls back to it field by field.</summary>
public static class PlayoutWallText
{
    /// <summary>
    /// Language codes must stay lowercase primary subtags, because Normalise lowercases and cuts at
    /// the first dash or underscore; a key such as "pt-BR" could never be matched.
    /// </summary>
    public const string English = "en";
    public const string Russian = "ru";
    public const string Ukrainian = "uk";

    /// <summary>
    /// Holds the same three codes as Table's keys; a new language belongs in both.
    /// </summary>
    public static readonly IReadOnlyList<string> Languages = [English, Russian, Ukrainian];

    /// <summary>
    /// Both levels use ordinal comparers, so caption keys are case-sensitive: "stateOnAir" matches,
    /// "stateonair" does not. The "hostLine" and "replica" texts are composite-format strings, and
    /// each translation must keep the same placeholder indices as English.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Table =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            [English] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["endpointStopped"] = "Stopped", ["endpointConnecting"] = "Connecting",
                ["endpointWriting"] = "Sending", ["endpointReconnecting"] = "Reconnecting",
                ["endpointFailed"] = "Failed", ["endpointConnected"] = "Connected",
                ["confidenceNone"] = "Output not confirmed",
                ["confidenceProduced"] = "Produced locally; delivery unconfirmed",
                ["confidenceLocalWrite"] = "Sent from this computer",
                ["confidencePeer"] = "Receiver connected",
                ["confidenceReceiver"] = "Confirmed by receiver",
                ["confidenceConfirmed"] = "Confirmed",
                ["title"] = "LantaNix Playout — wall",
                ["heading"] = "LantaNix Playout",
                // Placeholders in order: host identity, protocol, schema, UTC time.
                ["hostLine"] = "Host {0} · protocol {1} · schema {2} · {3} UTC",
                ["noChannels"] = "No channels are running.",
                ["now"] = "Now", ["next"] = "Next", ["source"] = "Source",
                ["sourceFallback"] = "emergency fallback", ["error"] = "Error",
                ["required"] = "required", ["none"] = "—",
                ["filler"] = "Filler", ["slate"] = "Channel slate", ["preview"] = "Preview",
                ["controlRecording"] = "Control recording",
                ["footer"] = "This page only reads. There is no control here, deliberately: start, stop, take and skip come from a workstation.",
                ["readOnlyRefusal"] = "This page only reads. Control the channel from a workstation.",
                ["tokenRequired"] = "A token is required.",
                ["linkExpired"] = "This link has expired. Ask for a new one from the workstation.",
                ["noSuchPage"] = "No such page.",
                ["wallFailed"] = "The wall could not read the channels.",
                // Placeholders: sender host identity, channel count, day count.
                ["replica"] = "Standby: replica from {0}, {1} channel(s), {2} published day(s)",
                ["replicaMissing"] = "Standby: no replica has arrived yet",
                ["severityCritical"] = "Critical", ["severityWarning"] = "Warning", ["severityInfo"] = "Info",
                ["stateIdle"] = "Stopped", ["stateReady"] = "Ready to start",
                ["stateArming"] = "Starting", ["stateOnAir"] = "On air",
                ["stateDegraded"] = "On air, degraded", ["stateRecovering"] = "On air, recovering",
                ["stateStopping"] = "Stopping", ["stateFailed"] = "Failed",
            },
            [Russian] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["endpointStopped"] = "Остановлен", ["endpointConnecting"] = "Подключение",
                ["endpointWriting"] = "Передача", ["endpointReconnecting"] = "Повторное подключение",
                ["endpointFailed"] = "Ошибка", ["endpointConnected"] = "Подключён",
                ["confidenceNone"] = "Подтверждения выдачи нет",
                ["confidenceProduced"] = "Сформировано локально; доставка не подтверждена",
                ["confidenceLocalWrite"] = "Отправлено с этого компьютера",
                ["confidencePeer"] = "Получатель подключён",
                ["confidenceReceiver"] = "Подтверждено приёмником",
                ["confidenceConfirmed"] = "Подтверждено",
                ["title"] = "LantaNix Playout — стена",
                ["heading"] = "LantaNix Playout",
                ["hostLine"] = "Хост {0} · протокол {1} · схема {2} · {3} UTC",
                ["noChannels"] = "Ни один канал не работает.",
                ["now"] = "Сейчас", ["next"] = "Далее", ["source"] = "Источник",
                ["sourceFallback"] = "аварийный резерв", ["error"] = "Ошибка",
                ["required"] = "обязательная", ["none"] = "—",
                ["filler"] = "Заполнитель", ["slate"] = "Заставка канала", ["preview"] = "Превью",
                ["controlRecording"] = "Контрольная запись",
                ["footer"] = "Эта страница только показывает. Управления здесь нет намеренно: запуск, остановка, переключение и пропуск — с рабочей станции.",
                ["readOnlyRefusal"] = "Эта страница только показывает. Управляйте каналом с рабочей станции.",
                ["tokenRequired"] = "Нужен токен.",
                ["linkExpired"] = "Ссылка истекла. Запросите новую с рабочей станции.",
                ["noSuchPage"] = "Такой страницы нет.",
                ["wallFailed"] = "Стена не смогла прочитать каналы.",
                ["replica"] = "Резерв: реплика от {0}, каналов {1}, дней опубликовано {2}",
                ["replicaMissing"] = "Резерв: реплика ещё не пришла",
                ["severityCritical"] = "Критично", ["severityWarning"] = "Внимание", ["severityInfo"] = "Сведение",
                ["stateIdle"] = "Остановлен", ["stateReady"] = "Готов к старту",
                ["stateArming"] = "Запускается", ["stateOnAir"] = "В эфире",
                ["stateDegraded"] = "В эфире, с потерями", ["stateRecovering"] = "В эфире, восстанавливается",
                ["stateStopping"] = "Останавливается", ["stateFailed"] = "Сбой",
            },
            [Ukrainian] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["endpointStopped"] = "Зупинено", ["endpointConnecting"] = "Підключення",
                ["endpointWriting"] = "Передавання", ["endpointReconnecting"] = "Повторне підключення",
                ["endpointFailed"] = "Помилка", ["endpointConnected"] = "Підключено",
                ["confidenceNone"] = "Підтвердження видачі немає",
                ["confidenceProduced"] = "Сформовано локально; доставку не підтверджено",
                ["confidenceLocalWrite"] = "Надіслано з цього комп’ютера",
                ["confidencePeer"] = "Отримувача підключено",
                ["confidenceReceiver"] = "Підтверджено приймачем",
                ["confidenceConfirmed"] = "Підтверджено",
                ["title"] = "LantaNix Playout — стіна",
                ["heading"] = "LantaNix Playout",
                ["hostLine"] = "Хост {0} · протокол {1} · схема {2} · {3} UTC",
                ["noChannels"] = "Жоден канал не працює.",
                ["now"] = "Зараз", ["next"] = "Далі", ["source"] = "Джерело",
                ["sourceFallback"] = "аварійний резерв", ["error"] = "Помилка",
                ["required"] = "обов'язкова", ["none"] = "—",
                ["filler"] = "Заповнювач", ["slate"] = "Заставка каналу", ["preview"] = "Прев'ю",
                ["controlRecording"] = "Контрольний запис",
                ["footer"] = "Ця сторінка лише показує. Керування тут немає навмисно: запуск, зупинка, перемикання та пропуск — з робочої станції.",
                ["readOnlyRefusal"] = "Ця сторінка лише показує. Керуйте каналом з робочої станції.",
                ["tokenRequired"] = "Потрібен токен.",
                ["linkExpired"] = "Посилання застаріло. Запросіть нове з робочої станції.",
                ["noSuchPage"] = "Такої сторінки немає.",
                ["wallFailed"] = "Стіна не змогла прочитати канали.",
                ["replica"] = "Резерв: репліка від {0}, каналів {1}, днів опубліковано {2}",
                ["replicaMissing"] = "Резерв: репліка ще не надійшла",
                ["severityCritical"] = "Критично", ["severityWarning"] = "Увага", ["severityInfo"] = "Відомість",
                ["stateIdle"] = "Зупинений", ["stateReady"] = "Готовий до старту",
                ["stateArming"] = "Запускається", ["stateOnAir"] = "В ефірі",
                ["stateDegraded"] = "В ефірі, з втратами", ["stateRecovering"] = "В ефірі, відновлюється",
                ["stateStopping"] = "Зупиняється", ["stateFailed"] = "Збій",
            },
        };

    /// <summary>
    /// The key must be non-blank; the language may be null or blank and then means English.
    /// Get("now", "ru-RU") normalises to "ru" and returns "Сейчас"; Get("now", "de") finds no
    /// German table and returns "Now"; a key absent from English too comes back unchanged.
    /// </summary>
    public static string Get(string key, string language)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (Table.TryGetValue(Normalise(language), out var values) && values.TryGetValue(key, out var text))
            return text;
        return Table[English].TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>A state caption; an unknown state renders as itself.</summary>
    public static string State(string state, string language)
    {
        // Prefix and value are joined as they are, so State("OnAir", "en") reads "stateOnAir" and
        // returns "On air", while State("onAir", "en") finds nothing and returns "onAir". For a
        // supported language only that language's table decides whether the key exists; an
        // unsupported language is checked against English.
        var key = "state" + state;
        return Table.GetValueOrDefault(Normalise(language), Table[English]).ContainsKey(key) ? Get(key, language) : state;
    }

    /// <summary>Endpoint state and output confidence captions; an unknown value
    /// renders as itself.</summary>
    public static string EndpointState(string state, string language) =>
        Caption("endpoint", state, language);

    /// <summary>
    /// Confidence("Peer", "uk") builds "confidencePeer" and returns "Отримувача підключено";
    /// EndpointState("Writing", "en") returns "Sending".
    /// </summary>
    public static string Confidence(string confidence, string language) =>
        Caption("confidence", confidence, language);

    /// <summary>
    /// Shared by EndpointState and Confidence, with the same existence test as State, after which
    /// Get supplies the text.
    /// </summary>
    private static string Caption(string prefix, string value, string language)
    {
        var key = prefix + value;
        return Table.GetValueOrDefault(Normalise(language), Table[English]).ContainsKey(key) ? Get(key, language) : value;
    }

    /// <summary>Parses an Accept-Language value into the supported language, in
    /// descending quality, falling back to the given language and then
    /// English. Handles tags such as "ru-RU", region subtags and q-values.</summary>
    public static string PickLanguage(string acceptLanguage, string fallback)
    {
        // For "de-DE, uk;q=0.9, ru;q=0.8" the candidates are de (dropped, no table), uk at 0.9 and
        // ru at 0.8, so "uk" wins; equal qualities keep header order, and entries with q=0 are
        // excluded.
        if (!string.IsNullOrWhiteSpace(acceptLanguage))
        {
            foreach (var item in acceptLanguage.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select((value, order) =>
                {
                    var parts = value.Split(';', StringSplitOptions.TrimEntries);
                    // A missing or unparseable q-value leaves quality at 1; q is parsed with the
                    // invariant culture, so "0.5" means one half on any machine locale, and a
                    // later q parameter in the same entry overrides an earlier one.
                    var quality = 1d;
                    foreach (var parameter in parts.Skip(1))
                        if (parameter.StartsWith("q=", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(
                                parameter[2..],
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out var parsed))
                            quality = parsed;
                    // Split always yields at least one part, so parts[0] exists; a wildcard "*"
                    // stays "*" and is dropped by the table check, while an entry with an empty
                    // tag such as ";q=0.5" normalises to English.
                    return (Tag: Normalise(parts[0]), Quality: quality, Order: order);
                })
                .Where(item => item.Quality > 0 && Table.ContainsKey(item.Tag))
                .OrderByDescending(item => item.Quality)
                .ThenBy(item => item.Order))
                return item.Tag;
        }
        // Reached when the header is blank or names no supported language with positive quality; a
        // fallback of "ru-RU" gives "ru", while "de" or null gives English.
        var candidate = Normalise(fallback);
        return Table.ContainsKey(candidate) ? candidate : English;
    }

    /// <summary>Reduces a BCP-47 tag to its primary subtag: "ru-RU" -> "ru".</summary>
    private static string Normalise(string language)
    {
        // Null, empty or whitespace tags mean English, which is why Get and PickLanguage accept a
        // null language.
        if (string.IsNullOrWhiteSpace(language))
            return English;
        var normalised = language.Trim().ToLowerInvariant();
        // Either '-' or '_' separates subtags, so "RU_ru" becomes "ru". Because the separator must
        // be past position 0, a tag that begins with one, such as "-ru", is kept whole and matches
        // no table.
        var dash = normalised.IndexOfAny(['-', '_']);
        return dash > 0 ? normalised[..dash] : normalised;
    }
}
