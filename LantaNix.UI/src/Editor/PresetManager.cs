/*
 * Keeps ffmpeg command presets for the editor: a fixed static list of built-ins plus user presets
 * held in memory and written to presets.json in a data folder. The constructor loads the file.
 * Save and Delete change the in-memory list first and then rewrite the whole file through Persist,
 * which serializes only user presets, so built-ins never reach disk. Read and write failures are
 * swallowed, and a file that cannot be read is copied to a .bak before a later save overwrites it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using PresetList = System.Collections.Generic.List<LantaNix.UI.Editor.PresetManager.FfmpegPreset>;

namespace LantaNix.UI.Editor;

/// <summary>
/// Bundled starting points for the common transcoder jobs plus user-saved presets persisted
/// in presets.json; built-ins are always available and cannot be deleted.
/// </summary>
public sealed class PresetManager {
        /// <summary>
        /// Replaced wholesale by Load. Save inserts at the front, so the most recently saved preset
        /// comes first.
        /// </summary>
        private List<FfmpegPreset> _presets = new();
        private readonly string _presetsPath;
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
        /// <summary>
        /// A constant stamp keeps built-in CreatedUtc values identical on every run.
        /// </summary>
        private static readonly DateTime BuiltInStamp = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Starter presets shown before (and independently of) any user-saved ones.</summary>
        public static IReadOnlyList<FfmpegPreset> BuiltIn { get; } = new[]
        {
            new FfmpegPreset("builtin-rtmp-restream", "RTMP restream", "restream",
                "-i \"<INPUT>\" -map 0:v:0 -map \"0:a:0?\" -c:v copy -c:a aac -b:a 128k -f flv \"<OUTPUT>\"", BuiltInStamp),
            new FfmpegPreset("builtin-srt-out", "SRT output", "restream",
                "-i \"<INPUT>\" -map 0 -c copy -f mpegts \"srt://<HOST>:<PORT>?pkt_size=1316&latency=200&transtype=live\"", BuiltInStamp),
            new FfmpegPreset("builtin-hls-repack", "HLS repackage", "package",
                "-i \"<INPUT>\" -map 0 -c copy -f hls -hls_time 6 -hls_list_size 6 -hls_flags delete_segments \"<OUTPUT>/index.m3u8\"", BuiltInStamp),
            new FfmpegPreset("builtin-recorder", "Recorder (hourly files)", "record",
                "-i \"<INPUT>\" -map 0 -c copy -f segment -segment_time 3600 -strftime 1 \"<FOLDER>/%Y-%m-%d_%H-%M-%S.ts\"", BuiltInStamp),
            new FfmpegPreset("builtin-transcode-720", "Transcode to 720p", "transcode",
                "-i \"<INPUT>\" -map 0:v:0 -map \"0:a:0?\" -vf \"" + LantaNix.Modules.BuiltIn.Transcoder.TranscodeScaleFilter.FixedFrame(1280, 720) + "\" -c:v libx264 -preset veryfast -b:v 3000k -maxrate 3000k -bufsize 6000k -g 50 -c:a aac -b:a 128k -f flv \"<OUTPUT>\"", BuiltInStamp),
        };

        /// <summary>Display name; built-ins resolve through <see cref="Localization"/> when a key exists.</summary>
        public static string DisplayName(FfmpegPreset preset) {
            // Contains uses record value equality, so a preset is treated as built-in only when
            // all five fields equal a built-in's, not just its Id.
            if (!BuiltIn.Contains(preset)) {
                return preset.Name;
            }
            var key = preset.Id switch {
                "builtin-rtmp-restream" => "editorPresetRtmpRelay",
                "builtin-srt-out" => "editorPresetSrtOutput",
                "builtin-hls-repack" => "editorPresetHlsRepack",
                "builtin-recorder" => "editorPresetRecorder",
                "builtin-transcode-720" => "editorPresetTranscode720",
                _ => string.Empty,
            };
            return Localization.Get(key, preset.Name);
        }

        /// <summary>
        /// A positional record, so two presets are equal when every field matches; the same
        /// property names are used as JSON keys.
        /// </summary>
        public sealed record FfmpegPreset(string Id, string Name, string Category, string Config, DateTime CreatedUtc);

        public PresetManager(string dataPath) {
            _presetsPath = Path.Combine(dataPath, "presets.json");
            Load();
        }

        /// <summary>
        /// Builds a new list on each access, so callers get a snapshot with built-ins first.
        /// </summary>
        public IReadOnlyList<FfmpegPreset> Presets => BuiltIn.Concat(_presets).ToList();

        /// <summary>
        /// Returns the live list itself, so readers see later Save, Delete and Load changes.
        /// </summary>
        public IReadOnlyList<FfmpegPreset> UserPresets => _presets;

        /// <summary>Reload user presets from disk.</summary>
        public void Load() {
            try {
                // A missing file leaves the current list untouched; in the constructor that is the
                // empty initial list.
                if (File.Exists(_presetsPath)) {
                    var json = File.ReadAllText(_presetsPath);
                    // A file holding JSON null yields an empty list rather than null.
                    _presets = JsonSerializer.Deserialize<List<FfmpegPreset>>(json, JsonOpts) ?? new PresetList();
                }
            }
            catch {
                _presets = new PresetList();
                // Keep a copy of the unreadable file so the next save does not discard its contents.
                try {
                    if (File.Exists(_presetsPath)) {
                        // Overwrites any earlier .bak, so only the most recent unreadable file is
                        // kept.
                        File.Copy(_presetsPath, _presetsPath + ".bak", true);
                    }
                }
                catch {
                    // The original stays in place if the copy cannot be made
                }
            }
        }

        public void Save(FfmpegPreset preset) {
            // Acts as an upsert: saving a preset whose Id already exists replaces it and moves it
            // to the front.
            _presets.RemoveAll(p => p.Id == preset.Id);
            _presets.Insert(0, preset);
            Persist();
        }

        /// <summary>Built-in presets cannot be deleted.</summary>
        public void Delete(string presetId) {
            // Built-in Ids return without touching the list or the file.
            if (presetId.StartsWith("builtin-", StringComparison.Ordinal)) {
                return;
            }
            // The file is rewritten even when no preset had this Id.
            _presets.RemoveAll(p => p.Id == presetId);
            Persist();
        }

        public FfmpegPreset CreatePreset(string name, string category, string config)
            => new(Guid.NewGuid().ToString("N"), name, category, config, DateTime.UtcNow);

        private void Persist() {
            try {
                // Creates the data folder on first save when it does not exist yet.
                var dir = Path.GetDirectoryName(_presetsPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }
                // Only user presets are written. If writing fails, the in-memory list still holds
                // the change.
                var json = JsonSerializer.Serialize(_presets, JsonOpts);
                File.WriteAllText(_presetsPath, json);
            }
            catch {
                // Ignore persistence errors in UI
            }
        }

        private static PresetManager? _instance;

        /// <summary>Shared instance backed by the editor's working folder.</summary>
        public static PresetManager Instance {
            get {
                // Created on first access and reused afterwards. On Windows it uses a fixed
                // folder; elsewhere it uses a .lantanix folder in the user's home directory.
                _instance ??= new PresetManager(OperatingSystem.IsWindows()
                    ? @"C:\Transcoder"
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lantanix"));
                return _instance;
            }
        }
}
