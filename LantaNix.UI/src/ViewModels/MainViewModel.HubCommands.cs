/*
 * Handles JSON strings and ids arriving from the hub, and group actions on the module list.
 * SetModuleConfigFromHub parses an object that either wraps its fields in "data" or holds them
 * flat. It finds the module by id and handles groups separately. For other modules it writes typed
 * properties, then known config keys, then the type's own keys, then every other field through
 * SetConfig. AddModuleFromHub creates the module first and then feeds its new id back through that
 * same method. The group actions copy the child list before acting and work through it one module
 * at a time.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using AvaloniaEdit.Document;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.UI.Services;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LantaNix.Modules.Sdk;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using global::Avalonia.Platform.Storage;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;

namespace LantaNix.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ===========================================================
    //  Hub-targeted helpers
    // ===========================================================

    public void SetModuleConfigFromHub(string json)
    {
        // Any exception, including malformed JSON, is logged by the catch below and not rethrown;
        // fields applied before the failure stay applied, so a bad field leaves a partial update.
        try
        {
            // The document is disposed when the method returns, so JsonElements taken from it,
            // such as data, are valid only inside this call.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or null id becomes "", so only a module whose Id is empty could match.
            var id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() ?? "" : "";
            // Accepts both {"id","type","data":{...}} and a flat object whose fields sit beside id
            // and type.
            var data = root.TryGetProperty("data", out var dataEl) ? dataEl : root;

            // The first module with this Id wins; an unknown id returns quietly without logging.
            var module = Items.Modules.FirstOrDefault(m => m.Id == id);
            if (module == null) return;

            // The type is compared case-insensitively; groups take only name, description and
            // color and never reach the config keys or the catch-all loop.
            bool isGroup = string.Equals(type, "group", StringComparison.OrdinalIgnoreCase);
            if (isGroup)
            {
                if (data.TryGetProperty("name", out var name))               module.Name = name.GetString() ?? module.Name;
                if (data.TryGetProperty("description", out var desc))         module.Description = desc.GetString() ?? module.Description;
                // A JSON null keeps the current value instead of blanking it; the return at the
                // end of this line ends group handling.
                if (data.TryGetProperty("color", out var color))              module.GroupColor = color.GetString() ?? module.GroupColor;                return;
            }

            // Common fields
            if (data.TryGetProperty("processName", out var pn))               module.Description = pn.GetString() ?? module.Description;
            // A key that is absent leaves its property untouched; each reader is also handed the
            // module's current value.
            if (data.TryGetProperty("isRestart", out var ir))                 module.IsRestart = JsonSettingRead.ReadBool(ir, module.IsRestart);
            if (data.TryGetProperty("isAutostart", out var ias))              module.IsAutostart = JsonSettingRead.ReadBool(ias, module.IsAutostart);
            if (data.TryGetProperty("enableBackup", out var eb))              module.EnableBackup = JsonSettingRead.ReadBool(eb, module.EnableBackup);
            if (data.TryGetProperty("enableBackoffDelay", out var ebd))       module.EnableBackoffDelay = JsonSettingRead.ReadBool(ebd, module.EnableBackoffDelay);
            // This key also writes EnableBackup and runs after enableBackup, so with
            // {"enableBackup":true,"isSelectedBackupConfig":false} the result is false.
            if (data.TryGetProperty("isSelectedBackupConfig", out var isbc))  module.EnableBackup = JsonSettingRead.ReadBool(isbc, module.EnableBackup);
            if (data.TryGetProperty("checkMinFPS", out var cmf))               module.CheckMinFPS = JsonSettingRead.ReadBool(cmf, module.CheckMinFPS);
            if (data.TryGetProperty("checkSpeed", out var cs))                 module.CheckSpeed = JsonSettingRead.ReadBool(cs, module.CheckSpeed);
            if (data.TryGetProperty("checkFreezes", out var cf))               module.CheckFreezes = JsonSettingRead.ReadBool(cf, module.CheckFreezes);
            if (data.TryGetProperty("processStartDelay", out var psd))        module.ProcessStartDelay = JsonSettingRead.ReadInt(psd, module.ProcessStartDelay);
            if (data.TryGetProperty("processExistCheckStartDelay", out var pecd)) module.ProcessExistCheckStartDelay = JsonSettingRead.ReadInt(pecd, module.ProcessExistCheckStartDelay);
            if (data.TryGetProperty("errorCheckStartDelay", out var ecsd))    module.ErrorCheckStartDelay = JsonSettingRead.ReadInt(ecsd, module.ErrorCheckStartDelay);
            if (data.TryGetProperty("freezesCheckStartDelay", out var fcsd))  module.FreezesCheckStartDelay = JsonSettingRead.ReadInt(fcsd, module.FreezesCheckStartDelay);
            if (data.TryGetProperty("maxNumberOfErrors", out var mnoe))       module.MaxNumberOfErrors = JsonSettingRead.ReadInt(mnoe, module.MaxNumberOfErrors);
            if (data.TryGetProperty("minFPS", out var minFPSEl))              module.MinFPS = JsonSettingRead.ReadInt(minFPSEl, module.MinFPS);
            if (data.TryGetProperty("maxNumberOfMinFps", out var mnomf))     module.MaxNumberOfMinFps = JsonSettingRead.ReadInt(mnomf, module.MaxNumberOfMinFps);
            if (data.TryGetProperty("minSpeed", out var minSpeedEl))          module.MinSpeed = JsonSettingRead.ReadDouble(minSpeedEl, module.MinSpeed);
            if (data.TryGetProperty("maxNumberOfMinSpeed", out var mnoms))   module.MaxNumberOfMinSpeed = JsonSettingRead.ReadInt(mnoms, module.MaxNumberOfMinSpeed);
            if (data.TryGetProperty("maxNumberOfFreezes", out var mnof))      module.MaxNumberOfFreezes = JsonSettingRead.ReadInt(mnof, module.MaxNumberOfFreezes);
            if (data.TryGetProperty("maxNumberOfRestarts", out var mnor))    module.MaxNumberOfRestarts = JsonSettingRead.ReadInt(mnor, module.MaxNumberOfRestarts);
            if (data.TryGetProperty("healthWarmupSeconds", out var hws))
                module.HealthWarmupSeconds = JsonSettingRead.ReadInt(hws, module.HealthWarmupSeconds);
            // Unlike the group fields, a JSON null here sets "". GetString throws on a number or
            // bool element, which ends the whole update in the outer catch.
            if (data.TryGetProperty("backupSoftware", out var bs))           module.BackupSoftware = bs.GetString() ?? "";
            if (data.TryGetProperty("backupConfig", out var backupCfgEl))    module.BackupConfig = backupCfgEl.GetString() ?? "";
            if (data.TryGetProperty("failoverAfterRestarts", out var foar))   module.FailoverAfterRestarts = JsonSettingRead.ReadInt(foar, module.FailoverAfterRestarts);
            if (data.TryGetProperty("autoReturnToPrimary", out var arp))      module.AutoReturnToPrimary = JsonSettingRead.ReadBool(arp, module.AutoReturnToPrimary);
            if (data.TryGetProperty("priority", out var priEl))
            {
                // A number is cast straight to the enum, so an integer with no named member is
                // kept. A string is parsed case-insensitively. An unknown name throws into the
                // inner catch, leaving Priority unchanged while later fields still apply. Other
                // value kinds are ignored.
                try { if (priEl.ValueKind == JsonValueKind.Number) module.Priority = (ProcessPriority)JsonSettingRead.ReadInt(priEl, (int)module.Priority); else if (priEl.ValueKind == JsonValueKind.String) module.Priority = Enum.Parse<ProcessPriority>(priEl.GetString() ?? "Normal", true); } catch { }
            }
            // This has its own try, so a bad NUMA value skips only this field.
            if (data.TryGetProperty("selectedNuma", out var numeEl))           try { module.SelectedNuma = JsonSettingRead.ReadUInt(numeEl, module.SelectedNuma); } catch { }
            if (data.TryGetProperty("networkTimeout", out var ntEl))      module.NetworkTimeout = JsonSettingRead.ReadInt(ntEl, module.NetworkTimeout);
            if (data.TryGetProperty("previewUrl", out var purEl))         module.PreviewUrl = purEl.GetString() ?? "";
            if (data.TryGetProperty("enableDiscontinuityCheck", out var edc))  module.EnableDiscontinuityCheck = JsonSettingRead.ReadBool(edc, module.EnableDiscontinuityCheck);
            if (data.TryGetProperty("enableStreamAnalysis", out var esa))      module.EnableStreamAnalysis = JsonSettingRead.ReadBool(esa, module.EnableStreamAnalysis);
            if (data.TryGetProperty("analysisStartDelay", out var asd))        module.AnalysisStartDelay = JsonSettingRead.ReadInt(asd, module.AnalysisStartDelay);
            if (data.TryGetProperty("analysisCheckBlackFrames", out var bf))   module.AnalysisCheckBlackFrames = JsonSettingRead.ReadBool(bf, module.AnalysisCheckBlackFrames);
            if (data.TryGetProperty("maxBlackFrameViolations", out var mbf))   module.MaxBlackFrameViolations = JsonSettingRead.ReadInt(mbf, module.MaxBlackFrameViolations);
            if (data.TryGetProperty("blackFrameDuration", out var bfd))        module.BlackFrameDuration = JsonSettingRead.ReadDouble(bfd, module.BlackFrameDuration);
            if (data.TryGetProperty("analysisCheckSilence", out var sil))      module.AnalysisCheckSilence = JsonSettingRead.ReadBool(sil, module.AnalysisCheckSilence);
            if (data.TryGetProperty("maxSilenceViolations", out var msil))     module.MaxSilenceViolations = JsonSettingRead.ReadInt(msil, module.MaxSilenceViolations);
            if (data.TryGetProperty("silenceDuration", out var sild))          module.SilenceDuration = JsonSettingRead.ReadDouble(sild, module.SilenceDuration);
            if (data.TryGetProperty("silenceNoiseThreshold", out var snt))     module.SilenceNoiseThreshold = JsonSettingRead.ReadInt(snt, module.SilenceNoiseThreshold);
            if (data.TryGetProperty("analysisCheckFreeze", out var fr))        module.AnalysisCheckFreeze = JsonSettingRead.ReadBool(fr, module.AnalysisCheckFreeze);
            if (data.TryGetProperty("maxFreezeViolations", out var mfr))       module.MaxFreezeViolations = JsonSettingRead.ReadInt(mfr, module.MaxFreezeViolations);
            if (data.TryGetProperty("analysisCheckVolume", out var vol))       module.AnalysisCheckVolume = JsonSettingRead.ReadBool(vol, module.AnalysisCheckVolume);
            if (data.TryGetProperty("maxVolumeViolations", out var mvol))      module.MaxVolumeViolations = JsonSettingRead.ReadInt(mvol, module.MaxVolumeViolations);
            if (data.TryGetProperty("minVolumeLUFS", out var mlufs))           module.MinVolumeLUFS = JsonSettingRead.ReadDouble(mlufs, module.MinVolumeLUFS);
            if (data.TryGetProperty("analysisRestartOnProblems", out var ar))  module.AnalysisRestartOnProblems = JsonSettingRead.ReadBool(ar, module.AnalysisRestartOnProblems);
            if (data.TryGetProperty("enableScte35Detection", out var edcScte))  module.EnableScte35Detection = JsonSettingRead.ReadBool(edcScte, module.EnableScte35Detection);
            if (data.TryGetProperty("scheduledRestartEnabled", out var srEnabled))
                module.ScheduledRestartEnabled = JsonSettingRead.ReadBool(srEnabled, module.ScheduledRestartEnabled);
            if (data.TryGetProperty("scheduledRestartEveryValue", out var srEveryVal))
                module.ScheduledRestartEveryValue = JsonSettingRead.ReadInt(srEveryVal, module.ScheduledRestartEveryValue);
            // A null unit falls back to "hours" rather than "".
            if (data.TryGetProperty("scheduledRestartEveryUnit", out var srEveryUnit))
                module.ScheduledRestartEveryUnit = srEveryUnit.GetString() ?? "hours";
            if (data.TryGetProperty("scheduledRestartDaysOfWeek", out var srDow))
                module.ScheduledRestartDaysOfWeek = srDow.GetString() ?? "";
            if (data.TryGetProperty("scheduledRestartDaysOfMonth", out var srDom))
                module.ScheduledRestartDaysOfMonth = srDom.GetString() ?? "";
            if (data.TryGetProperty("scheduledRestartAt", out var srAt))
                module.ScheduledRestartAt = srAt.GetString() ?? "";
            if (data.TryGetProperty("lastScheduledRestartUtc", out var srLast))
                module.LastScheduledRestartUtc = srLast.GetString() ?? "";
            if (data.TryGetProperty("useGlobalErrorPatterns", out var useGep))
                module.UseGlobalErrorPatterns = JsonSettingRead.ReadBool(useGep, module.UseGlobalErrorPatterns);
            // Patterns are replaced only when the value is an array. The list is cleared first, so
            // the hub's list replaces the old one instead of merging, and ["err","","timeout"]
            // leaves two entries.
            if (data.TryGetProperty("localErrorPatterns", out var lepEl) && lepEl.ValueKind == JsonValueKind.Array)
            {
                module.LocalErrorPatterns.Clear();
                foreach (var item in lepEl.EnumerateArray())
                {
                    // A non-string item makes GetString throw. The list then stays cleared or only
                    // partly filled, and the outer catch logs the error.
                    var pattern = item.GetString();
                    if (!string.IsNullOrWhiteSpace(pattern))
                        module.LocalErrorPatterns.Add(pattern);
                }
            }

            // Common config fields
            if (data.TryGetProperty("app", out var appEl))                module.SetConfig("ProcessingAppPath", appEl.GetString() ?? "");
            // These camelCase hub keys are stored under the module's PascalCase config names.
            if (data.TryGetProperty("config", out var cfgEl))             module.SetConfig("ProcessingAppConfig", cfgEl.GetString() ?? "");
            if (data.TryGetProperty("inputStream", out var isEl))         module.SetConfig("InputStreamLink", isEl.GetString() ?? "");
            if (data.TryGetProperty("recordFolder", out var rfEl))        module.SetConfig("RecordFolder", rfEl.GetString() ?? "");
            // GetRawText keeps the JSON text as written: 30 is stored as "30", but the string "30"
            // is stored with its quotes.
            if (data.TryGetProperty("archiveDeepDays", out var adEl))     module.SetConfig("ArchiveDays", adEl.GetRawText());
            if (data.TryGetProperty("streamType", out var stEl))          module.SetConfig("InputStreamType", stEl.GetString() ?? "");
            if (data.TryGetProperty("interfaceAddress", out var iaEl))    module.SetConfig("InputInterfaceAddress", iaEl.GetString() ?? "");
            if (data.TryGetProperty("latency", out var latEl))            module.SetConfig("StreamLatency", latEl.GetRawText());

            // Type-specific config
            foreach (var key in GetTypeSpecificKeys(type))
            {
                // TryGetProperty is case-sensitive, so only the exact PascalCase names listed for
                // the type match here. Because this step runs after the common fields,
                // "InputStreamLink" overrides "inputStream" when both are sent.
                if (data.TryGetProperty(key, out var el))
                {
                    // Strings are unwrapped, numbers keep their text and booleans become
                    // "true"/"false". Arrays, objects and null are stored as raw JSON, so an
                    // "Outputs" array is saved as its JSON text.
                    var val = el.ValueKind switch
                    {
                        JsonValueKind.String => el.GetString() ?? "",
                        JsonValueKind.Number => el.GetRawText(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        _ => el.GetRawText()
                    };
                    // Whether SetConfig stores the key in ExtraConfig or in a typed property
                    // decides what the catch-all loop below finds.
                    module.SetConfig(key, val);
                }
            }

            // Any remaining properties go to ExtraConfig
            foreach (var prop in data.EnumerateObject())
            {
                // Names in _commonFields are skipped, so keys already handled above are not
                // written twice under a capitalized name.
                if (IsCommonField(prop.Name)) continue;
                // The first letter is capitalized: "segmentTime" becomes "SegmentTime". An empty
                // property name makes the index throw, and the outer catch logs it.
                var key = char.ToUpperInvariant(prop.Name[0]) + prop.Name[1..];
                // If ExtraConfig already holds the name as sent but not the capitalized form, the
                // name as sent is used, so an existing lower-case key is updated instead of being
                // duplicated.
                if (!module.ExtraConfig.ContainsKey(key) && module.ExtraConfig.ContainsKey(prop.Name)) key = prop.Name;
                // Unlike the type-specific step, arrays, objects and null map to "" here and are
                // dropped below. PascalCase keys already set above are written again with the same
                // value.
                var val = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString() ?? "",
                    JsonValueKind.Number => prop.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => ""
                };
                // An empty value is skipped, so sending "" cannot clear an existing entry through
                // this loop.
                if (!string.IsNullOrEmpty(val))
                    module.SetConfig(key, val);
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the caller gets no sign of failure.
            _loggerService.Error("MainViewModel", $"Failed to set module config from Hub: {ex.Message}");
        }
    }

    /// <summary>
    /// The type is matched in lower case, and several aliases share one list. An unknown type gets
    /// an empty array, so only the common fields and the catch-all loop apply.
    /// </summary>
    private static string[] GetTypeSpecificKeys(string type) => type.ToLowerInvariant() switch
    {
        "custom process" => new[] { "ProcessingAppPath", "ProcessingAppConfig" },
        "stream recorder" => new[] { "ProcessingAppPath", "InputStreamLink", "InputStreamType", "InputInterfaceAddress", "StreamLatency", "RecordFolder", "ArchiveDays", "SegmentTime", "OutputFormat", "CustomArgs" },
        "input directshow" or "input direct show" or "input device capture" => new[] { "ProcessingAppPath", "VideoDevice", "AudioDevice", "InterlaceInput", "Fps", "PixelFormat", "Resolution", "Aspect", "Deinterlacing", "FrameSize", "ZmqPort", "InputBuffer", "PixelFormatTranscoding", "VideoCodec", "EncoderDevice", "VideoBitrate", "AudioTrack", "StreamOutput", "StreamOutputLink" },
        "web transcoder hd" => new[] { "ProcessingAppPath", "InputStreamLink", "InputStreamType", "OutputStreamType", "StreamLatency", "InputInterfaceAddress", "OutputInterfaceAddress", "OutputStreamLink720", "OutputStreamLink480", "OutputStreamLink360", "Deinterlacing", "VideoCodec", "EncoderDevice", "AudioCodec", "TranscoderStandart", "EnableDenoise", "CustomArgs" },
        "web radio" => new[] { "ProcessingAppPath", "InputStreamLink", "InputStreamType", "OutputStreamType", "StreamLatency", "InputInterfaceAddress", "OutputInterfaceAddress", "OutputStreamLink128", "OutputStreamLink64", "OutputStreamLink32", "EnableStreamLink128", "EnableStreamLink64", "EnableStreamLink32", "AudioCodec", "CustomArgs" },
        "controlled custom process" => new[] { "ProcessingAppPath", "ProcessingAppConfig", "WebhookServer", "WebhookTriggerParam", "WebhookFrequency" },
        "srt gateway" => new[] { "ProcessingAppPath", "Engine", "InputUrl", "OutputUrl", "Mode", "InputMode", "OutputMode", "Latency", "Passphrase", "PbKeyLen", "StreamId", "Maxbw", "LocalAddr", "StatsReportPackets", "StatsFormat", "AutoReconnect", "LogLevel", "CustomArgs" },
        "relay" => new[] { "ProcessingAppPath", "InputStreamLink", "InputStreamType", "InputInterfaceAddress", "StreamLatency", "Outputs", "CustomArgs" },
        "screen capture" => new[] { "ProcessingAppPath", "CaptureEngine", "CaptureTarget", "MonitorIndex", "WindowTitle", "RegionX", "RegionY", "RegionWidth", "RegionHeight", "ShowRegionBorder", "Framerate", "DrawMouse", "AudioDevice", "AudioDevice2", "VideoCodec", "EncoderDevice", "VideoBitrate", "Gop", "AudioCodec", "AudioBitrate", "OutputUrl", "CustomArgs" },
        "thumbnail" => new[] { "ProcessingAppPath", "InputStreamLink", "InputStreamType", "InputInterfaceAddress", "StreamLatency", "IntervalSeconds", "Width", "Mode", "OutputFolder", "RetentionDays", "CustomArgs" },
        "transcoder" => new[] { "ProcessingAppPath", "InputStreamLink", "InputStreamType", "InputInterfaceAddress", "StreamLatency", "HwAccel", "HwAccelDevice", "EncoderDevice", "Deinterlace", "EnableDenoise", "AudioTrack", "Profiles", "CustomArgs" },
        "webcam transcoder" or "webcam 720p" or "webcam transcoder 720p" => new[] { "ProcessingAppPath", "CameraType", "CameraRtspLink", "CameraUsername", "CameraPassword", "CameraChannel", "OutputStreamLink", "OverlayImagePath", "ExternalAudioSource", "VideoCodec", "EncoderDevice", "AudioCodec", "Resolution", "OverlayPosition", "CustomArgs" },
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Membership in _commonFields decides which incoming names the catch-all loop passes over.
    /// </summary>
    private static bool IsCommonField(string name) => _commonFields.Contains(name);

    /// <summary>
    /// Creates a module of the requested type, then applies the rest of the JSON by calling
    /// SetModuleConfigFromHub.
    /// </summary>
    public void AddModuleFromHub(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The type defaults to "custom process" when it is missing or null.
            var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() ?? "custom process" : "custom process";
            // A null result means the module was not created; the warning gives the reasons the
            // log text names.
            var module = Items.AddModule(type);
            if (module is null)
            {
                _loggerService.Warning("MainViewModel", $"AddModuleFromHub: failed to create module of type '{type}' (limit reached or type not allowed)");
                return;
            }
            // After adding, set the rest via the same JSON
            var data = root.TryGetProperty("data", out var dataEl) ? dataEl : root;
            // The anonymous object serializes to {"id":...,"type":...,"data":{...}}, the wrapped
            // form SetModuleConfigFromHub reads. The generated Id replaces any id the hub sent,
            // and data is serialized while the document is still open.
            var configJson = JsonSerializer.Serialize(new { id = module.Id, type, data });
            // This call catches its own errors, so a bad field leaves the new module with partial
            // settings and does not reach the catch below.
            SetModuleConfigFromHub(configJson);
        }
        catch (Exception ex)
        {
            _loggerService.Error("MainViewModel", $"Failed to add module from Hub: {ex.Message}");
        }
    }

    /// <summary>
    /// Removal goes through RemoveModuleCommand, the same command path as the UI; an unknown id
    /// does nothing.
    /// </summary>
    public void RemoveModuleFromHub(string moduleId)
    {
        var module = Items.Modules.FirstOrDefault(m => m.Id == moduleId);
        if (module != null)
            RemoveModuleCommand.Execute(module);
    }

    /// <summary>
    /// Returns null for an unknown id, otherwise the JSON of the snapshot built by
    /// ItemsViewModel.SerializeModule.
    /// </summary>
    public string? GetModuleConfigJson(string moduleId)
    {
        var module = Items.Modules.FirstOrDefault(m => m.Id == moduleId);
        if (module == null) return null;
        var snapshot = ItemsViewModel.SerializeModule(module);
        return JsonSerializer.Serialize(snapshot);
    }

    /// <summary>
    /// Returns the whole settings object loaded from the store as JSON, or null after logging if
    /// loading or serializing fails.
    /// </summary>
    public string? GetConfigFileJson(string key)
    {
        try
        {
            var settings = _configStore.LoadSettings();
            return JsonSerializer.Serialize(settings);
        }
        catch (Exception ex)
        {
            _loggerService.Error("MainViewModel", $"Failed to get config file JSON: {ex.Message}");
            return null;
        }
    }

    public void SetConfigFileFromHub(string json)
    {
        try
        {
            // Case-insensitive matching lets camelCase hub JSON bind to the settings properties.
            // The literal null gives a null result, and the method then returns without saving.
            var settings = JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (settings == null) return;
            _configStore.SaveSettings(settings);
            // The settings form reloads from the store, as after a restore, so its save keeps the hub's values.
            Dispatcher.UIThread.Post(SettingsVm.LoadSettings);
        }
        catch (Exception ex)
        {
            _loggerService.Error("MainViewModel", $"Failed to set config from Hub: {ex.Message}");
        }
    }

    /// <summary>
    /// arg has the form "moduleId:groupId", for example "a1:g7". An id containing ':' yields more
    /// than two parts and the move is rejected.
    /// </summary>
    public void MoveModuleToGroupFromHub(string arg)
    {
        var parts = arg.Split(':');
        if (parts.Length != 2) return;
        var module = Items.Modules.FirstOrDefault(m => m.Id == parts[0]);
        // The target must be a group; a plain module id as target, or an unknown id on either
        // side, cancels the move quietly.
        var group = Items.Modules.FirstOrDefault(m => m.Id == parts[1] && m.IsGroup);
        if (module != null && group != null)
            Items.MoveToGroup(module, group);
    }

    /// <summary>
    /// An unknown id is ignored; otherwise the module goes to the top level.
    /// </summary>
    public void MoveModuleToRootFromHub(string moduleId)
    {
        var module = Items.Modules.FirstOrDefault(m => m.Id == moduleId);
        if (module != null)
            Items.MoveToRoot(module);
    }

    // ===========================================================
    //  Group actions
    // ===========================================================

    private List<ModuleModel> ChildrenOf(ModuleModel group) => Items.GetGroupChildren(group.Id).ToList();

    /// <summary>
    /// Restarts run one after another, each awaited before the next starts.
    /// </summary>
    [RelayCommand]
    private async Task RestartGroup(ModuleModel group)
    {
        // Any status other than exactly "stopped" counts as running, and the list is copied before
        // any restart begins.
        var running = ChildrenOf(group).Where(m => m.Status != "stopped").ToList();
        _loggerService.Info(group.Name, $"Restarting {running.Count} running module(s) of the group");
        foreach (var module in running)
            await RestartModule(module);
    }

    /// <summary>Counts the children with autostart / auto-restart enabled.</summary>
    public (int on, int total) GroupFlagState(ModuleModel group, GroupFlag flag)
    {
        // Returns (on, total): 2 of 5 children with the flag gives (2, 5), and an empty group
        // gives (0, 0).
        var children = ChildrenOf(group);
        return (children.Count(m => Read(m, flag)), children.Count);
    }

    /// <summary>
    /// Any flag other than Autostart writes IsRestart. The autostart reminder is refreshed
    /// afterwards so it reflects the new values.
    /// </summary>
    public void SetGroupFlag(ModuleModel group, GroupFlag flag, bool on)
    {
        var children = ChildrenOf(group);
        foreach (var module in children)
        {
            if (flag == GroupFlag.Autostart) module.IsAutostart = on;
            else module.IsRestart = on;
        }
        _loggerService.Info(group.Name, $"{flag} {(on ? "on" : "off")} for {children.Count} module(s) of the group");
        RefreshAutostartReminder();
    }

    /// <summary>
    /// Uses the same flag-to-property mapping as SetGroupFlag, so counts and writes always agree.
    /// </summary>
    private static bool Read(ModuleModel module, GroupFlag flag) =>
        flag == GroupFlag.Autostart ? module.IsAutostart : module.IsRestart;

    /// <summary>
    /// A null target moves every child to the top level. A target that is not a group, or is the
    /// group itself, makes the call return with nothing moved.
    /// </summary>
    public void MoveGroupModules(ModuleModel group, ModuleModel? target)
    {
        if (target is not null && (!target.IsGroup || target.Id == group.Id)) return;
        // The children are copied before moving, so the moves cannot disturb the loop.
        var children = ChildrenOf(group);
        foreach (var module in children)
        {
            if (target is null) Items.MoveToRoot(module);
            else Items.MoveToGroup(module, target);
        }
        _loggerService.Info(group.Name, $"Moved {children.Count} module(s) to {target?.Name ?? "the top level"}");
    }

    /// <summary>Deletes the group and every module it contains, children first.</summary>
    [RelayCommand]
    private async Task RemoveGroupWithModules(ModuleModel group)
    {
        // The child list is taken before anything is removed. Children are removed one by one,
        // each awaited, and the group itself is removed last.
        var children = ChildrenOf(group);
        _loggerService.Info(group.Name, $"Removing the group with its {children.Count} module(s)");
        foreach (var child in children)
            await RemoveModule(child);
        await RemoveModule(group);
    }
}
