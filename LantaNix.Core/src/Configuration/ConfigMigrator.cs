/*
 * Converts a v2 data folder to the v3 layout in one pass. Migrate parses db.json as a Newtonsoft
 * JObject, copies the global fields into a fresh AppSettings, and passes the root to
 * MigrateModules, which builds each module out of plain dictionaries. Typed module fields go
 * through small helpers that add a key only when the v2 value is present. String settings go into
 * an extraConfig map, filled first from V2DataKeyMap by MigrateV2DataBlock and then from top-level
 * keys by MigrateExtra. The result is serialized with System.Text.Json, and Migrate catches every
 * exception, so a failed run reports nothing to its caller.
 */
using System.Globalization;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using LantaNix.Core.Abstractions.Configuration;

// Reads the v2 db.json and writes a v3 config.json. The original file is copied to db.json.v2.bak.
// Per-module settings are read both from the v2 data.* block (mapped per module type) and from
// top-level keys of the same name.
//
// Module types without an entry in the data-key map keep no data.* settings.

namespace LantaNix.Core.Configuration;

/// <summary>
/// Has no mutable state: V2DataKeyMap is built once by the static initializer and only read
/// afterwards. Its type keys are all lowercase so that they match the trimmed, lowercased type that
/// MigrateModules looks up.
/// </summary>
public static class ConfigMigrator
{
    // Maps v2 data-block keys to v3 extraConfig keys per module type.
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> V2DataKeyMap = new()
    {
        ["custom process"] = new Dictionary<string, string>
        {
            ["app"]    = "processingAppPath",
            ["config"] = "processingAppConfig",
        },
        ["controlled custom process"] = new Dictionary<string, string>
        {
            ["app"]                 = "processingAppPath",
            ["config"]              = "processingAppConfig",
            ["webhookServer"]       = "webhookServer",
            ["webhookTriggerParam"] = "webhookTriggerParam",
            ["webhookFrequency"]    = "webhookFrequency",
        },
        ["stream recorder"] = new Dictionary<string, string>
        {
            ["app"]              = "processingAppPath",
            ["recordFolder"]     = "recordFolder",
            ["archiveDeepDays"]  = "archiveDeepDays",
            ["inputStream"]      = "inputStreamLink",
            ["streamType"]       = "inputStreamType",
            ["interfaceAddress"] = "inputInterfaceAddress",
            ["segmentTime"]      = "segmentTime",
            ["outputFormat"]     = "outputFormat",
        },
        ["web radio"] = new Dictionary<string, string>
        {
            ["app"]                     = "processingAppPath",
            ["inputStreamType"]         = "inputStreamType",
            ["outputStreamType"]        = "outputStreamType",
            ["inputStreamLink"]         = "inputStreamLink",
            ["streamLatency"]           = "streamLatency",
            ["inputInterfaceAddress"]   = "inputInterfaceAddress",
            ["outputInterfaceAddress"]  = "outputInterfaceAddress",
            ["outputStreamLink128k"]    = "outputStreamLink128",
            ["outputStreamLink64k"]     = "outputStreamLink64",
            ["outputStreamLink32k"]     = "outputStreamLink32",
            ["enableStreamLink128k"]    = "enableStreamLink128",
            ["enableStreamLink64k"]     = "enableStreamLink64",
            ["enableStreamLink32k"]     = "enableStreamLink32",
        },
        ["web transcoder hd"] = new Dictionary<string, string>
        {
            ["app"]                    = "processingAppPath",
            ["inputStreamType"]        = "inputStreamType",
            ["outputStreamType"]       = "outputStreamType",
            ["inputStreamLink"]        = "inputStreamLink",
            ["streamLatency"]          = "streamLatency",
            ["inputInterfaceAddress"]  = "inputInterfaceAddress",
            ["outputInterfaceAddress"] = "outputInterfaceAddress",
            ["outputStreamLink720"]    = "outputStreamLink720",
            ["outputStreamLink480"]    = "outputStreamLink480",
            ["outputStreamLink360"]    = "outputStreamLink360",
            ["deinterlacing"]          = "deinterlacing",
            ["videoCodec"]             = "videoCodec",
            ["audioCodec"]             = "audioCodec",
            ["transcoderStandart"]     = "transcoderStandart",
        },
        ["input directshow"] = new Dictionary<string, string>
        {
            ["app"]                    = "processingAppPath",
            ["videoDevice"]            = "videoDevice",
            ["audioDevice"]            = "audioDevice",
            ["fps"]                    = "fps",
            ["pixelFormat"]            = "pixelFormat",
            ["resolution"]             = "resolution",
            ["aspect"]                 = "aspect",
            ["deinterlacing"]          = "deinterlacing",
            ["frameSize"]              = "frameSize",
            ["zmqPort"]                = "zmqPort",
            ["inputBuffer"]            = "inputBuffer",
            ["pixelFormatTranscoding"] = "pixelFormatTranscoding",
            ["audioTrack"]             = "audioTrack",
            ["streamOutputLink"]       = "streamOutputLink",
            ["interlaceInput"]         = "interlaceInput",
        },
        ["webcam transcoder 720p"] = new Dictionary<string, string>
        {
            ["app"]                    = "processingAppPath",
            ["inputStreamType"]        = "inputStreamType",
            ["videoCodec"]             = "videoCodec",
            ["standart"]               = "standart",
            ["outputStreamType"]       = "outputStreamType",
            ["latency"]                = "latency",
            ["outputStreamLink720p"]   = "outputStreamLink720p",
            ["outputStreamLink480p"]   = "outputStreamLink480p",
            ["outputStreamLink360p"]   = "outputStreamLink360p",
            ["outputInterfaceAddress"] = "outputInterfaceAddress",
            ["cameraType"]             = "cameraType",
            ["syncLevel"]              = "syncLevel",
            ["aspect"]                 = "aspect",
            ["cameraAddress"]          = "cameraAddress",
            ["cameraLogin"]            = "cameraLogin",
            ["cameraPassword"]         = "cameraPassword",
            ["cameraStreamType"]       = "cameraStreamType",
            ["cameraRTSPPort"]         = "cameraRTSPPort",
            ["cameraStreamN"]          = "cameraStreamN",
            ["isExternalAudio"]        = "isExternalAudio",
            ["isOverlay"]              = "isOverlay",
            ["overlayPath"]            = "overlayPath",
            ["overlayX"]               = "overlayX",
            ["overlayY"]               = "overlayY",
            ["overlayPositionLeftTop"]     = "overlayPositionLeftTop",
            ["overlayPositionLeftBottom"]  = "overlayPositionLeftBottom",
            ["overlayPositionRightTop"]    = "overlayPositionRightTop",
            ["overlayPositionRightBottom"] = "overlayPositionRightBottom",
            ["externalAudioStreamType"]    = "externalAudioStreamType",
            ["externalAudioStreamLink"]    = "externalAudioStreamLink",
            ["externalAudioFile"]          = "externalAudioFile",
            ["externalAudioStreamOptionStream"] = "externalAudioStreamOptionStream",
            ["externalAudioStreamOptionFile"]   = "externalAudioStreamOptionFile",
            ["audioInterfaceAddress"]      = "audioInterfaceAddress",
        },
    };

    /// <summary>
    /// Returns true only when the v2 file exists and the v3 file does not. A folder holding both
    /// db.json and config.json gives false, so a completed migration is not repeated.
    /// </summary>
    public static bool NeedsMigration(string dataPath)
    {
        string v2Db = Path.Combine(dataPath, "db.json");
        string v3Config = Path.Combine(dataPath, "config.json");
        return File.Exists(v2Db) && !File.Exists(v3Config);
    }

    /// <summary>
    /// Does not test for config.json itself. WriteAllText replaces an existing one, and only
    /// NeedsMigration checks for it.
    /// </summary>
    public static void Migrate(string dataPath)
    {
        string v2Db = Path.Combine(dataPath, "db.json");
        string v3Config = Path.Combine(dataPath, "config.json");
        string bakPath = Path.Combine(dataPath, "db.json.v2.bak");

        // With no db.json there is nothing to read, so the method returns without writing
        // anything.
        if (!File.Exists(v2Db)) return;

        try
        {
            // Malformed JSON throws here, and the outer catch swallows it before any file is
            // written.
            JObject v2Root = JObject.Parse(File.ReadAllText(v2Db));
            var v3 = new AppSettings();

            // Settings
            v3.ServerName = v2Root.Value<string>("serverName") ?? Environment.MachineName;
            // A missing or null key falls back to a fixed default; for example, a db.json without
            // "language" gives "en". A value that cannot be converted, such as a non-numeric
            // displayLogsLimit, throws and ends the whole migration through the outer catch.
            v3.Language = v2Root.Value<string?>("language") ?? "en";
            v3.IsAutostart = v2Root.Value<bool?>("isAutostart") ?? true;
            v3.Logs.DisplayLimit = v2Root.Value<int?>("displayLogsLimit") ?? 200;

            // Hub
            var v2Hub = v2Root["hub"] as JObject;
            // The "as JObject" cast treats a non-object hub value the same as a missing one. In
            // that case the Hub values stay as AppSettings constructs them, and the literal
            // defaults below apply only when the object exists but lacks a key.
            if (v2Hub != null)
            {
                v3.Hub.Enabled = v2Hub.Value<bool?>("enabled") ?? false;
                v3.Hub.Url = v2Hub.Value<string?>("url") ?? "http://127.0.0.1:8051";
                v3.Hub.Secret = v2Hub.Value<string?>("secret") ?? "";
                v3.Hub.Name = v2Hub.Value<string?>("name") ?? "";
            }

            // Notifications
            var v2Notif = v2Root["notifications"] as JObject;
            // Same rule as the hub block: every field falls back to false or an empty string only
            // when the notifications object is present.
            if (v2Notif != null)
            {
                v3.Notifications.WebhooksEnabled = v2Notif.Value<bool?>("webhooksEnabled") ?? false;
                v3.Notifications.TelegramEnabled = v2Notif.Value<bool?>("telegramEnabled") ?? false;
                v3.Notifications.TelegramBotToken = v2Notif.Value<string?>("telegramBotToken") ?? "";
                v3.Notifications.TelegramChatId = v2Notif.Value<string?>("telegramChatId") ?? "";
                v3.Notifications.TelegramTopicId = v2Notif.Value<string?>("telegramTopicId") ?? "";
                v3.Notifications.TelegramNotifyOnStart = v2Notif.Value<bool?>("telegramNotifyOnStart") ?? false;
                v3.Notifications.TelegramNotifyOnStop = v2Notif.Value<bool?>("telegramNotifyOnStop") ?? false;
                v3.Notifications.TelegramNotifyOnError = v2Notif.Value<bool?>("telegramNotifyOnError") ?? false;
                v3.Notifications.TelegramNotifyOnBackup = v2Notif.Value<bool?>("telegramNotifyOnBackup") ?? false;
                v3.Notifications.TelegramNotifyOnProgramStart = v2Notif.Value<bool?>("telegramNotifyOnProgramStart") ?? false;
                v3.Notifications.TelegramNotifyOnProgramStop = v2Notif.Value<bool?>("telegramNotifyOnProgramStop") ?? false;
            }

            // Backups
            var v2Backups = v2Root["backups"] as JObject;
            // Default numbers used when a key is absent inside the backups object: 30 days of
            // local and remote retention, a 5-minute interval and port 21.
            if (v2Backups != null)
            {
                v3.Backups.LocalPath = v2Backups.Value<string?>("localPath") ?? "backups";
                v3.Backups.KeepDays = v2Backups.Value<int?>("keepDays") ?? 30;
                v3.Backups.RemoteKeepDays = v2Backups.Value<int?>("remoteKeepDays") ?? 30;
                v3.Backups.Scope = v2Backups.Value<string?>("scope") ?? "all";
                v3.Backups.IntervalMinutes = v2Backups.Value<int?>("intervalMinutes") ?? 5;
                v3.Backups.RemoteEnabled = v2Backups.Value<bool?>("remoteEnabled") ?? false;
                v3.Backups.RemoteType = v2Backups.Value<string?>("remoteType") ?? "FTP";
                v3.Backups.Host = v2Backups.Value<string?>("host") ?? "";
                v3.Backups.Port = v2Backups.Value<int?>("port") ?? 21;
                v3.Backups.User = v2Backups.Value<string?>("user") ?? "";
                v3.Backups.Password = v2Backups.Value<string?>("password") ?? "";
                v3.Backups.RemotePath = v2Backups.Value<string?>("remotePath") ?? "/";
            }

            // Error patterns
            var v2ErrorPatterns = v2Root["errorPatterns"] as JArray;
            // When errorPatterns is absent or not an array, the patterns AppSettings starts with
            // are kept unchanged.
            if (v2ErrorPatterns != null)
            {
                // Clearing first means the v2 list replaces the starting patterns instead of being
                // appended to them.
                v3.ErrorPatterns.Clear();
                // Null and empty entries are dropped; for example, ["timeout", null, ""] becomes
                // just "timeout".
                foreach (string? p in v2ErrorPatterns.Select(p => p.Value<string?>() ?? "").Where(s => !string.IsNullOrEmpty(s)))
                {
                    v3.ErrorPatterns.Add(p!);
                }
            }

            // Modules
            string settingsJson = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["settings"] = v3,
                ["modules"] = MigrateModules(v2Root),
            }, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            });

            // config.json is written before the backup copy. If the write throws, config.json does
            // not exist and NeedsMigration stays true. If only the copy throws, config.json
            // already exists and NeedsMigration returns false.
            File.WriteAllText(v3Config, settingsJson);
            // db.json itself is never deleted or moved; the .bak file is a copy, and overwrite:
            // true replaces a backup left by an earlier run.
            File.Copy(v2Db, bakPath, overwrite: true);
        }
        catch
        {
            // Migration failure → leave db.json in place
        }
    }

    /// <summary>
    /// Each v2 item becomes a dictionary with id, name, type, isRestart, isAutostart, description
    /// and a moduleConfig dictionary. Because everything is typed object, System.Text.Json writes
    /// each value by its runtime type.
    /// </summary>
    private static List<object> MigrateModules(JObject v2Root)
    {
        var modules = new List<object>();
        var items = v2Root["items"] as JArray;
        // A missing or non-array "items" key yields an empty list, so the output still contains a
        // modules key, holding an empty array.
        if (items == null) return modules;

        foreach (JToken item in items)
        {
            // The try is per item, so one item that throws is left out while the others are still
            // migrated.
            try
            {
                var module = new Dictionary<string, object>();

                // An item without an id gets a new GUID in "N" format: 32 hex digits with no
                // hyphens.
                module["id"] = item.Value<string?>("id") ?? Guid.NewGuid().ToString("N");
                module["name"] = item.Value<string?>("name") ?? "";
                // The type is stored exactly as written in v2. Only the lookup copy at v2Type is
                // trimmed and lowercased.
                module["type"] = item.Value<string?>("type") ?? "";
                module["isRestart"] = item.Value<bool?>("isRestart") ?? false;
                module["isAutostart"] = item.Value<bool?>("isAutostart") ?? false;
                module["description"] = item.Value<string?>("description") ?? "";

                // Keys are added to cfg only when the v2 item supplies them, so an absent setting
                // is left out of moduleConfig rather than written as a default.
                var cfg = new Dictionary<string, object>();

                // Common typed fields
                MigrateInt(item, cfg, "processStartDelay");
                MigrateInt(item, cfg, "processExistCheckStartDelay");
                MigrateInt(item, cfg, "errorCheckStartDelay");
                MigrateInt(item, cfg, "freezesCheckStartDelay");
                MigrateInt(item, cfg, "maxNumberOfErrors");
                MigrateInt(item, cfg, "minFPS");
                MigrateInt(item, cfg, "maxNumberOfMinFps");
                // Read as a double, so an integer such as 3 is stored as 3.0; the same applies to
                // the other MigrateDouble keys.
                MigrateDouble(item, cfg, "minSpeed");
                MigrateInt(item, cfg, "maxNumberOfMinSpeed");
                MigrateInt(item, cfg, "maxNumberOfFreezes");
                MigrateInt(item, cfg, "maxNumberOfRestarts");
                MigrateBool(item, cfg, "checkMinFPS");
                MigrateBool(item, cfg, "checkSpeed");
                MigrateBool(item, cfg, "checkFreezes");
                MigrateBool(item, cfg, "enableBackup");
                MigrateString(item, cfg, "backupSoftware");
                MigrateString(item, cfg, "backupConfig");
                MigrateInt(item, cfg, "priority");
                MigrateInt(item, cfg, "networkTimeout");
                MigrateString(item, cfg, "previewUrl");

                // Scheduled restart
                MigrateBool(item, cfg, "scheduledRestartEnabled");
                MigrateInt(item, cfg, "scheduledRestartEveryValue");
                MigrateString(item, cfg, "scheduledRestartEveryUnit");
                MigrateString(item, cfg, "scheduledRestartDaysOfWeek");
                MigrateString(item, cfg, "scheduledRestartDaysOfMonth");
                MigrateString(item, cfg, "scheduledRestartAt");

                // Stream analysis
                MigrateBool(item, cfg, "enableStreamAnalysis");
                MigrateInt(item, cfg, "analysisStartDelay");
                MigrateBool(item, cfg, "analysisCheckBlackFrames");
                MigrateInt(item, cfg, "maxBlackFrameViolations");
                MigrateDouble(item, cfg, "blackFrameDuration");
                MigrateBool(item, cfg, "analysisCheckSilence");
                MigrateInt(item, cfg, "maxSilenceViolations");
                MigrateDouble(item, cfg, "silenceDuration");
                MigrateInt(item, cfg, "silenceNoiseThreshold");
                MigrateBool(item, cfg, "analysisCheckFreeze");
                MigrateInt(item, cfg, "maxFreezeViolations");
                MigrateBool(item, cfg, "analysisCheckVolume");
                MigrateDouble(item, cfg, "minVolumeLUFS");
                MigrateBool(item, cfg, "analysisRestartOnProblems");
                MigrateBool(item, cfg, "enableScte35Detection");

                // Group ownership — preserved so a v2 user's groupings survive the upgrade.
                MigrateString(item, cfg, "groupId");
                MigrateString(item, cfg, "groupColor");

                // Extra config — v3 JSON keys (read by the module implementations)
                var extra = new Dictionary<string, string>();
                // Normalising makes the lookup tolerant of case and padding; for example, " Stream
                // Recorder " becomes "stream recorder" and matches the map.
                string v2Type = ((item.Value<string?>("type")) ?? string.Empty).Trim().ToLowerInvariant();
                var v2Data = item["data"] as JObject;
                // A missing or non-object data value skips the map step, and extra is then filled
                // only from top-level keys.
                if (v2Data != null) MigrateV2DataBlock(v2Type, v2Data, extra);

                // Top-level fields of the same key, used when data.* did not supply them.
                MigrateExtra(item, extra, "processingAppPath");
                MigrateExtra(item, extra, "processingAppConfig");
                MigrateExtra(item, extra, "inputStreamLink");
                MigrateExtra(item, extra, "outputStreamLink720");
                MigrateExtra(item, extra, "outputStreamLink480");
                MigrateExtra(item, extra, "outputStreamLink360");
                MigrateExtra(item, extra, "outputStreamLink128");
                MigrateExtra(item, extra, "outputStreamLink64");
                MigrateExtra(item, extra, "outputStreamLink32");
                MigrateExtra(item, extra, "recordFolder");
                MigrateExtra(item, extra, "archiveDeepDays");
                MigrateExtra(item, extra, "segmentTime");
                MigrateExtra(item, extra, "outputFormat");
                MigrateExtra(item, extra, "videoDevice");
                MigrateExtra(item, extra, "audioDevice");
                MigrateExtra(item, extra, "resolution");
                MigrateExtra(item, extra, "streamOutput");
                MigrateExtra(item, extra, "overlayImage");
                MigrateExtra(item, extra, "externalAudio");
                MigrateExtra(item, extra, "webhookServerName");
                MigrateExtra(item, extra, "webhookTriggerParam");
                MigrateExtra(item, extra, "webhookFrequency");

                // extraConfig is written only when at least one entry was found, so a module with
                // no extra settings has no extraConfig key at all.
                if (extra.Count > 0)
                {
                    cfg["extraConfig"] = extra;
                }

                // Local error patterns
                var v2LocalErrors = item["localErrorPatterns"] as JArray;
                if (v2LocalErrors != null)
                {
                    // Same filtering as the global patterns. An empty v2 array still produces an
                    // empty list, unlike a missing key, which produces no entry.
                    cfg["localErrorPatterns"] = v2LocalErrors.Select(p => p.Value<string?>() ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList();
                }

                // Composite-child wiring, carried over when present.
                var v2Children = item["childModuleIds"] as JArray;
                if (v2Children != null)
                {
                    // Null and empty ids are removed, and the rest are kept in their original
                    // order without de-duplication.
                    cfg["childModuleIds"] = v2Children
                        .Select(c => c.Value<string?>() ?? "")
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToList();
                }

                // moduleConfig is attached only after every field has been read, so an item that
                // throws partway is never added half-built.
                module["moduleConfig"] = cfg;
                modules.Add(module);
            }
            catch
            {
                // Skip unparseable modules
            }
        }

        return modules;
    }

    /// <summary>
    /// Skips the key when it is missing or null. A value that does not convert to int throws, and
    /// the item is dropped by the per-item catch.
    /// </summary>
    private static void MigrateInt(JToken item, Dictionary<string, object> cfg, string key)
    {
        int? v = item.Value<int?>(key);
        if (v.HasValue) cfg[key] = v.Value;
    }

    /// <summary>
    /// Works like MigrateInt but reads a double, so both integer and fractional JSON numbers are
    /// accepted.
    /// </summary>
    private static void MigrateDouble(JToken item, Dictionary<string, object> cfg, string key)
    {
        double? v = item.Value<double?>(key);
        if (v.HasValue) cfg[key] = v.Value;
    }

    /// <summary>
    /// Records false as well as true. Only a missing or null value leaves the key out.
    /// </summary>
    private static void MigrateBool(JToken item, Dictionary<string, object> cfg, string key)
    {
        bool? v = item.Value<bool?>(key);
        if (v.HasValue) cfg[key] = v.Value;
    }

    /// <summary>
    /// Unlike the numeric helpers, this also skips an empty string, so "" in v2 produces no key.
    /// </summary>
    private static void MigrateString(JToken item, Dictionary<string, object> cfg, string key)
    {
        string? v = item.Value<string?>(key);
        if (!string.IsNullOrEmpty(v)) cfg[key] = v;
    }

    /// <summary>
    /// The string is written as Newtonsoft converts it, and empty or null values are skipped.
    /// </summary>
    private static void MigrateExtra(JToken item, Dictionary<string, string> extra, string key)
    {
        // The lookup is case-sensitive, so only an exact key match counts as already supplied.
        if (extra.ContainsKey(key)) return; // data.* already supplied it
        string? v = item.Value<string?>(key);
        if (!string.IsNullOrEmpty(v)) extra[key] = v!;
    }

    // Copies data.<v2key> → extra[<v3key>] using the per-module map.
    // Numbers are written as invariant-culture strings so parsing does not depend on the machine's locale.
    private static void MigrateV2DataBlock(string v2Type, JObject data, Dictionary<string, string> extra)
    {
        // A type with no map entry returns here, and extra then receives only top-level keys.
        if (!V2DataKeyMap.TryGetValue(v2Type, out IReadOnlyDictionary<string, string>? keyMap))
            return;

        // Iterates the map and not the data object, so data keys that have no map entry are
        // ignored.
        foreach ((string v2Key, string v3Key) in keyMap)
        {
            JToken? token = data[v2Key];
            // An explicit JSON null is treated like a missing key.
            if (token == null || token.Type == JTokenType.Null) continue;

            string text;
            switch (token.Type)
            {
                // Strings are copied unchanged.
                case JTokenType.String:  text = token.Value<string>()!; break;
                // Booleans become lowercase "true" or "false".
                case JTokenType.Boolean: text = token.Value<bool>() ? "true" : "false"; break;
                // Integers are read as long, so large values are not truncated; for example, 86400
                // becomes "86400".
                case JTokenType.Integer: text = token.Value<long>().ToString(CultureInfo.InvariantCulture); break;
                // Invariant culture gives a dot decimal separator, so 2.5 becomes "2.5" on every
                // machine.
                case JTokenType.Float:   text = token.Value<double>().ToString(CultureInfo.InvariantCulture); break;
                // Other token kinds, such as arrays or objects, are stored as the JSON text
                // produced by token.ToString().
                default:                 text = token.ToString(); break;
            }
            // Empty text is skipped, so an empty data string does not shadow a non-empty top-level
            // key read later by MigrateExtra.
            if (!string.IsNullOrEmpty(text)) extra[v3Key] = text;
        }
    }
}
