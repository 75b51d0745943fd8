using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Platform;

namespace LantaNix.Modules.Sdk;

/// <summary>
/// Represents a module instance that bridges the persisted configuration (and the
/// right-hand config panel the user edits) with a running module driver. One
/// <c>ModuleModel</c> is created per module declared in a config file.
///
/// The properties with an underscore-backed field and an
/// <see cref="ObservableProperty"/> attribute are the typed configuration the
/// generic config panel exposes. <see cref="ExtraConfig"/> is the escape hatch for
/// any <c>config.&lt;key&gt;</c> value the typed surface does not cover (so nothing
/// is lost on a load → save round-trip).
/// </summary>
public partial class ModuleModel : ObservableObject
{
	// Bumps for the duration of an InitWithConfig → Load pass. The config panel checks
	// this in its dirty handler, so merely binding loaded values back into the UI never
	// marks the configuration as changed — only real user edits do.
	private int _configurationUpdateDepth;

	/// <summary>
	/// True while a configuration (re)load is writing values into this model. Async
	/// work started across an <c>await</c> must check this around each UI/disk
	/// mutation so a stop request that arrived while a module was starting stays
	/// dominant instead of being clobbered by a late fallback write.
	/// </summary>
	[JsonIgnore]
	public bool IsApplyingConfiguration => _configurationUpdateDepth > 0;

	/// <summary>
	/// Applies a configuration (re)load — <paramref name="edit"/> writes raw values
	/// into this model's properties — with config-change tracking suppressed.
	/// Property changes still fire; they just no longer count as user edits, and
	/// <see cref="IsApplyingConfiguration"/> is true for runtime owners that need to
	/// ignore otherwise legitimate setter saves.
	/// </summary>
	public void EditConfiguration(Action edit)
	{
		// The same lock as SetConfig and PublishExtraConfig, so a background publish cannot
		// interleave with a load that is halfway through.
		lock (ConfigurationSyncRoot)
		{
			// A depth counter rather than a flag, so nested EditConfiguration calls on the same
			// thread (the lock is reentrant) keep IsApplyingConfiguration true until the outermost
			// call returns.
			_configurationUpdateDepth++;
			try
			{
				edit();
			}
			finally
			{
				// Runs even when edit throws, so a failed load cannot leave change tracking
				// suppressed for good.
				_configurationUpdateDepth--;
			}
		}
	}

	/// <summary>
	/// Atomically replaces <see cref="ExtraConfig"/> with a copy of
	/// <paramref name="values"/> and raises the standard property-changed event.
	/// Driver runtimes use it to publish background file/source changes without
	/// exposing the mutable dictionary itself.
	/// </summary>
	public void PublishExtraConfig(IReadOnlyDictionary<string, string> values)
	{
		lock (ConfigurationSyncRoot)
		{
			// The copy uses a case-insensitive comparer, so keys differing only in case collapse
			// into one entry; the caller's dictionary is never held, so later edits to it do not
			// reach this model.
			_extraConfig = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
			// Raised inside the lock, so handlers run while ConfigurationSyncRoot is held; a
			// handler that waits on another thread taking this lock would deadlock.
			OnPropertyChanged(nameof(ExtraConfig));
		}
	}

	// Unique, stable identity for the lifetime of the application. Assigned once
	// (when the model is created or restored from the config) and never changed,
	// even when the module is renamed — painted group headers and the separator
	// beneath them are attached to this id rather than the (mutable) name.
	[ObservableProperty]
	private string _id = Guid.NewGuid().ToString("N");

	private string _name = "";

	public string Name
	{
		get => _name;
		// Null becomes empty and whitespace is trimmed, so a pasted name with stray spaces is
		// stored clean and compares equal to the trimmed one.
		set => SetProperty(ref _name, (value ?? "").Trim());
	}

	private string _type = "";

	public string Type
	{
		get => _type;
		set => SetProperty(ref _type, (value ?? "").Trim());
	}

	private string _description = "";

	public string Description
	{
		get => _description;
		set => SetProperty(ref _description, (value ?? "").Trim());
	}

	private string _status = "stopped";

	public string Status
	{
		get => _status;
		set
		{
			// IsRunning is computed from _status, so it is raised only when the trimmed value
			// really changed.
			if (SetProperty(ref _status, (value ?? "").Trim()))
				OnPropertyChanged(nameof(IsRunning));
		}
	}

	[JsonIgnore]
	public bool IsRunning => _status == "active";

	// --- Module groups ---

	/// <summary>
	/// Id of the containing module group, or empty when this module sits at the
	/// top level. Persisted as an <c>env.group_id</c> config value.
	/// </summary>
	[ObservableProperty]
	private string _groupId = "";

	/// <summary>
	/// IsVisibleInMainList depends on GroupId, so bindings need this extra notification. A change
	/// of Type (and so of IsGroup) raises no such notification.
	/// </summary>
	partial void OnGroupIdChanged(string value) => OnPropertyChanged(nameof(IsVisibleInMainList));

	/// <summary>
	/// True when this module is itself a group (logical container) rather than a
	/// runnable platform module. Group modules carry no runtime, no process and use
	/// their own dedicated editor; <see cref="Type"/> is always <c>"group"</c>.
	/// </summary>
	[JsonIgnore]
	public bool IsGroup => Type == "group";

	/// <summary>
	/// True when this row belongs at the top level of the module list — every
	/// ordinary module that is not currently nested inside a group. Member modules
	/// are excluded: they are rendered inside their parent group's children list
	/// instead. The main ListBox binds to this so a group's members are never
	/// listed twice (once under the group and once at root level).
	/// </summary>
	[JsonIgnore]
	public bool IsVisibleInMainList => !IsGroup && string.IsNullOrEmpty(GroupId);

	/// <summary>
	/// Persisted child order for this group, as module ids. Only meaningful when
	/// <see cref="IsGroup"/> is true. Empty for non-group modules and for groups
	/// whose order has never been recorded (which falls back to creation order).
	/// Written to <c>group_children</c> in the config so the drag-defined order
	/// survives a restart.
	/// </summary>
	public ObservableCollection<string> ChildModuleIds { get; set; } = new();

	/// <summary>
	/// Live child modules of this group, resolved from <see cref="ChildModuleIds"/>
	/// against the application's module collection. Only populated for group
	/// modules; renders nested inside the group row.
	/// </summary>
	[JsonIgnore]
	public ObservableCollection<ModuleModel> Children { get; } = new();

	/// <summary>
	/// Per-group color tag shown as an accent on the group row. Empty when the
	/// group has no explicit color.
	/// </summary>
	[ObservableProperty]
	private string _groupColor = "";

	/// <summary>
	/// Expanded/collapsed state of this group in the main list. Only
	/// meaningful when <see cref="IsGroup"/> is true.
	/// </summary>
	[ObservableProperty]
	[property: JsonIgnore]
	private bool _isGroupExpanded = false;

	/// <summary>
	/// Runtime-only: true while this module is locked by the license key — see
	/// <c>LantaNix.Panel.Services.LicenseService.GetBlockReason</c>. Never persisted
	/// (the block always re-evaluates against the current key/expiry on app launch).
	/// A locked module's every start/restart path refuses to actually launch.
	/// </summary>
	[ObservableProperty]
	[property: JsonIgnore]
	private bool _isLicenseBlocked = false;

	/// <summary>
	/// Per-module restart counter surfaced in the module list. The shell bumps it
	/// from the driver's restart callback so the number updates coherently on the
	/// UI thread — the driver's <c>ExtraConfig</c> dictionary is not a bindable
	/// notification carrier, so mirroring the count here is what makes the displayed
	/// restart count correct (rather than stale or missing) while restarts accrue.
	/// </summary>
	[ObservableProperty]
	private int _restartCounter = 0;

	/// <summary>
	/// Restart toggle from the Restart mixin: when false the driver does not restart the
	/// process on errors or unexpected exit (it just stops). Defaults on, like the desktop.
	/// </summary>
	[ObservableProperty]
	private bool _isRestart = true;

	/// <summary>
	/// When true the driver waits (doubling, up to a cap) between launching the process
	/// and the first health check, so a slow-to-start scheduler is not declared dead and
	/// restarted in a loop. The wait is re-armed (and backs off) after every start/restart
	/// so ongoing checks scale with real uptime. Defaults on, like the desktop.
	/// </summary>
	[ObservableProperty]
	private bool _enableBackoffDelay = true;

	// Bring the config model into parity with the Windows Panel's per-module settings
	// (the driver already consumes most of these): the autostart toggle the dashboard bolt
	// and Start/Stop/Restart all hinge on, plus a read-only surface for the health-check,
	// restart, failover and FFmpeg-priority values an operator should be able to review.
	[ObservableProperty]
	private bool _isAutostart = false;

	private bool _checkMinFPS = true;

	public bool CheckMinFPS
	{
		get => _checkMinFPS;
		// For a "web radio" module the stored value is always forced to false. The check uses the
		// type at the moment of setting, so a value set before Type is assigned keeps whatever was
		// passed in.
		set => SetProperty(ref _checkMinFPS, _type == "web radio" ? false : value);
	}

	[ObservableProperty]
	private bool _checkSpeed = false;

	[ObservableProperty]
	private bool _checkFreezes = true;

	[ObservableProperty]
	private bool _enableDiscontinuityCheck = true;

	[ObservableProperty]
	private bool _enableBackup = false;

	[ObservableProperty]
	[property: JsonIgnore]
	private bool _isSelectedBackupConfig = false;

	[ObservableProperty]
	private int _failoverAfterRestarts = 2;

	[ObservableProperty]
	private bool _autoReturnToPrimary = true;

	[ObservableProperty]
	[property: JsonIgnore]
	private bool _isOnBackup = false;

	[ObservableProperty]
	private int _processStartDelay = 500;

	[ObservableProperty]
	private int _processExistCheckStartDelay = 10000;

	[ObservableProperty]
	private int _errorCheckStartDelay = 10000;

	[ObservableProperty]
	private int _freezesCheckStartDelay = 10000;

	[ObservableProperty]
	private int _maxNumberOfErrors = 10;

	[ObservableProperty]
	private int _maxNumberOfRestarts = 5;

	[ObservableProperty]
	private int _minFPS = 24;

	[ObservableProperty]
	private int _maxNumberOfMinFps = 10;

	[ObservableProperty]
	private double _minSpeed = 0.9;

	[ObservableProperty]
	private int _maxNumberOfMinSpeed = 10;

	[ObservableProperty]
	private int _maxNumberOfFreezes = 25;

	[ObservableProperty]
	private int _healthWarmupSeconds = 45;

	[ObservableProperty]
	private string _backupSoftware = "";

	private string _backupConfig = "";

	public string BackupConfig
	{
		get => _backupConfig;
		set => SetProperty(ref _backupConfig, (value ?? "").Trim());
	}

	/// <summary>
	/// CPU processor group (NUMA node) the module's FFmpeg process runs on — 0 is node 0,
	/// and so on (ProcessAffinity driver option). Empty/0 no pin. Editable numeric.
	/// </summary>
	[ObservableProperty]
	private uint _selectedNuma = 0;

	[ObservableProperty]
	private ProcessPriority _priority = ProcessPriority.AboveNormal;

	private string _previewUrl = "";

	public string PreviewUrl
	{
		get => _previewUrl;
		set => SetProperty(ref _previewUrl, (value ?? "").Trim());
	}

	/// <summary>Timeout in seconds the driver waits when executing commands (TimeoutWhenExecuteCommand); 0/empty disables.</summary>
	[ObservableProperty]
	private int _networkTimeout = 5;

	[ObservableProperty]
	private bool _scheduledRestartEnabled = false;

	[ObservableProperty]
	private int _scheduledRestartEveryValue = 1;

	private string _scheduledRestartEveryUnit = "hours";

	public string ScheduledRestartEveryUnit
	{
		get => _scheduledRestartEveryUnit;
		set => SetProperty(ref _scheduledRestartEveryUnit, (value ?? "").Trim());
	}

	/// <summary>
	/// Unit labels for the Scheduled Restart "Every" unit dropdown (English
	/// literals — this file deliberately avoids translation lookups).
	/// </summary>
	public static string[] TimeUnitValues { get; } = new[] { "seconds", "minutes", "hours", "days" };

	/// <summary>Pipe-separated weekday numbers (0=Sunday … 6=Saturday) for the "Weekly" unit.</summary>
	private string _scheduledRestartDaysOfWeek = "";

	public string ScheduledRestartDaysOfWeek
	{
		get => _scheduledRestartDaysOfWeek;
		set => SetProperty(ref _scheduledRestartDaysOfWeek, (value ?? "").Trim());
	}

	/// <summary>Pipe-separated month days (1–31) for the "Monthly" unit.</summary>
	private string _scheduledRestartDaysOfMonth = "";

	public string ScheduledRestartDaysOfMonth
	{
		get => _scheduledRestartDaysOfMonth;
		set => SetProperty(ref _scheduledRestartDaysOfMonth, (value ?? "").Trim());
	}

	/// <summary>Restart anchor time HH:mm (24h), the upstream RestartAt grid (00:00–23:30 step 30).</summary>
	private string _scheduledRestartAt = "";

	public string ScheduledRestartAt
	{
		get => _scheduledRestartAt;
		set => SetProperty(ref _scheduledRestartAt, (value ?? "").Trim());
	}

	/// <summary>
	/// UTC timestamp of the last completed scheduled restart, persisted so a restart that
	/// came due while the panel was closed still fires on the next start (the driver arms
	/// RestartAfterTime from it). Round-trip UTC string; empty before the first restart.
	/// </summary>
	private string _lastScheduledRestartUtc = "";

	public string LastScheduledRestartUtc
	{
		get => _lastScheduledRestartUtc;
		set => SetProperty(ref _lastScheduledRestartUtc, (value ?? "").Trim());
	}

	/// <summary>
	/// Per-module log-file error substrings rendered by the Error mixin; persisted as a
	/// ';'-joined <c>errors_file_patterns_localy</c> line.
	/// </summary>
	public ObservableCollection<string> LocalErrorPatterns
	{
		get => _localErrorPatterns;
		// Null becomes a fresh empty collection, so callers can always enumerate and add to it.
		set => SetProperty(ref _localErrorPatterns, value ?? new ObservableCollection<string>());
	}

	// Backing collection for LocalErrorPatterns, declared next to its public accessor.
	private ObservableCollection<string> _localErrorPatterns = new();

	/// <summary>
	/// When true the module's global and local error patterns both apply; when false only
	/// the local ones.
	/// </summary>
	[ObservableProperty]
	private bool _useGlobalErrorPatterns = true;

	[ObservableProperty]
	private bool _enableStreamAnalysis = false;

	private string _newLocalErrorPattern = "";

	public string NewLocalErrorPattern
	{
		get => _newLocalErrorPattern;
		// Not trimmed here; AddLocalErrorPattern trims when it adds the pattern.
		set => SetProperty(ref _newLocalErrorPattern, value ?? "");
	}

	[ObservableProperty]
	private int _analysisStartDelay = 15000;

	private bool _analysisCheckBlackFrames = true;

	public bool AnalysisCheckBlackFrames
	{
		get => _analysisCheckBlackFrames;
		// Same rule as CheckMinFPS: black-frame checks are forced off for "web radio", judged by
		// the type at the moment of setting.
		set => SetProperty(ref _analysisCheckBlackFrames, _type == "web radio" ? false : value);
	}

	[ObservableProperty]
	private int _maxBlackFrameViolations = 5;

	[ObservableProperty]
	private double _blackFrameDuration = 0.5;

	[ObservableProperty]
	private bool _analysisCheckSilence = true;

	[ObservableProperty]
	private int _maxSilenceViolations = 5;

	[ObservableProperty]
	private double _silenceDuration = 1.0;

	[ObservableProperty]
	private int _silenceNoiseThreshold = -50;

	private bool _analysisCheckFreeze = true;

	public bool AnalysisCheckFreeze
	{
		get => _analysisCheckFreeze;
		// Same rule as CheckMinFPS: freeze analysis is forced off for "web radio", judged by the
		// type at the moment of setting.
		set => SetProperty(ref _analysisCheckFreeze, _type == "web radio" ? false : value);
	}

	[ObservableProperty]
	private int _maxFreezeViolations = 5;

	[ObservableProperty]
	private bool _analysisCheckVolume = false;

	[ObservableProperty]
	private int _maxVolumeViolations = 5;

	[ObservableProperty]
	private double _minVolumeLUFS = -40.0;

	[ObservableProperty]
	private bool _analysisRestartOnProblems = true;

	[ObservableProperty]
	private bool _enableScte35Detection = false;

	/// <summary>Per-module driver-specific config — any <c>config.&lt;key&gt;</c> not covered by the typed surface above.</summary>
	private Dictionary<string, string> _extraConfig = new(StringComparer.OrdinalIgnoreCase);

	public Dictionary<string, string> ExtraConfig
	{
		get => _extraConfig;
		set
		{
			// A dictionary that already compares OrdinalIgnoreCase is stored as is and shared with
			// the caller; any other dictionary is copied, so lookups here are always
			// case-insensitive. Null becomes an empty map.
			var map = value == null
				? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				: value.Comparer == StringComparer.OrdinalIgnoreCase
					? value
					: new Dictionary<string, string>(value, StringComparer.OrdinalIgnoreCase);

			// Unlike SetConfig and PublishExtraConfig, this setter takes no lock and raises no
			// property change, so bindings on ExtraConfig are not told about the new map.
			_extraConfig = map;
		}
	}

	/// <summary>The raw <c>data</c> JSON node of the legacy config file, kept so fields the shell does not model survive a round-trip.</summary>
	[JsonIgnore]
	public JsonElement? LegacyData { get; set; }

	// --- Stream analysis exposure (ffprobe results the badges bind to) ---

	[ObservableProperty]
	[property: JsonIgnore]
	private int _analysisBlackCount = 0;

	[ObservableProperty]
	[property: JsonIgnore]
	private int _analysisSilenceCount = 0;

	[ObservableProperty]
	[property: JsonIgnore]
	private int _analysisFreezeCount = 0;

	[ObservableProperty]
	[property: JsonIgnore]
	private int _analysisVolumeCount = 0;

	[ObservableProperty]
	[property: JsonIgnore]
	private int _scte35EventCount = 0;

	[ObservableProperty]
	[property: JsonIgnore]
	private bool _scte35InAdBreak = false;

	/// <summary>
	/// Last FPS parsed from the module runtime's live FFmpeg <c>-progress pipe:1</c> feed —
	/// the liveness signal the FPS health check (<see cref="CheckMinFPS"/>) is driven from.
	/// </summary>
	[ObservableProperty]
	[property: JsonIgnore]
	private double _currentFps = 0;

	[ObservableProperty]
	[property: JsonIgnore]
	private double _currentBitrate = 0;

	/// <summary>Delta of FFmpeg's cumulative <c>drop_frames</c>/<c>dup_frames</c> counters since the last progress tick (the desktop badge value).</summary>
	[ObservableProperty]
	[property: JsonIgnore]
	private int _currentDrop = 0;

	[ObservableProperty]
	[property: JsonIgnore]
	private double _currentSpeed = 0;

	[ObservableProperty]
	[property: JsonIgnore]
	private string _currentUptime = "00:00:00";

	public void ResetAnalysisCounters()
	{
		// Only the four analysis badge counters are reset; the SCTE-35 counters and the live FPS,
		// bitrate, speed and drop values keep their values.
		AnalysisBlackCount = 0;
		AnalysisSilenceCount = 0;
		AnalysisFreezeCount = 0;
		AnalysisVolumeCount = 0;
	}

	// --- Process output ---

	[JsonIgnore]
	public ObservableCollection<ProcessOutputLine> ProcessOutput { get; } = new();

	/// <summary>
	/// The cap AddProcessOutputLine trims to; ClearProcessOutput empties the log regardless of it.
	/// </summary>
	[JsonIgnore]
	private const int MaxOutputLines = 200;

	[ObservableProperty]
	[property: JsonIgnore]
	private bool _isOutputExpanded = false;

	/// <summary>
	/// Runtime-only: whether the module's settings editor (the full typed config panel)
	/// is rendered below its row. Persisted desktop-side as a per-module
	/// <c>settings_expanded=&lt;bool&gt;</c> property line, which became a kept extra when
	/// the panel moved to the standalone JSON file — without promoting it to a typed flag
	/// here the expanded editor snapped shut on every configuration reload.
	/// </summary>
	[ObservableProperty]
	[property: JsonIgnore]
	private bool _isSettingsExpanded = false;

	/// <summary>
	/// All values of <see cref="ProcessPriority"/>, exposed on the model so the panel's
	/// priority <c>ComboBox</c> can bind its <c>ItemsSource</c> to them.
	/// </summary>
	public static ProcessPriority[] PriorityValues { get; } = Enum.GetValues<ProcessPriority>();

	public void AddProcessOutputLine(string line)
	{
		try
		{
			// Every catch below swallows the exception, so a dropped line is never reported; the
			// line may or may not be added, depending on where the failure hit.
			ProcessOutput.Add(new ProcessOutputLine
			{
				TimestampUtc = DateTime.UtcNow,
				Line = line,
			});

			// A loop rather than a single removal, so the log is trimmed back to 200 lines even if
			// it somehow grew by more than one; with the cap at 200, line 201 pushes out the
			// oldest.
			while (ProcessOutput.Count > MaxOutputLines)
				ProcessOutput.RemoveAt(0);

			// LastOutputLine is computed from ProcessOutput, so it has to be raised by hand after
			// every append.
			OnPropertyChanged(nameof(LastOutputLine));
		}
		catch (ArgumentOutOfRangeException)
		{
			// Ignore transient collection-change notification mismatches.
		}
		catch (InvalidOperationException)
		{
			// Ignore transient view/layout notifications.
		}
		catch (NullReferenceException)
		{
			// A reentrant collection-change can be dropped once the row is torn down.
		}
	}

	[JsonIgnore]
	public string? LastOutputLine => ProcessOutput.Count > 0
		? ProcessOutput[ProcessOutput.Count - 1].Line
		: null;

	public void ClearProcessOutput()
	{
		try
		{
			// Like AddProcessOutputLine, this drops notification exceptions without reporting
			// them.
			ProcessOutput.Clear();
		}
		catch (ArgumentOutOfRangeException)
		{
			// Ignore transient collection-change notification mismatches.
		}
		catch (InvalidOperationException)
		{
			// Ignore transient view/layout notifications.
		}
		catch (NullReferenceException)
		{
			// A reentrant collection-change can be dropped once the row is torn down.
		}
	}

	[RelayCommand]
	public void AddLocalErrorPattern()
	{
		var pattern = NewLocalErrorPattern.Trim();
		// Duplicates are matched exactly and case-sensitively after trimming, so "Error" and
		// "error" can both be stored; blank input is ignored.
		if (string.IsNullOrEmpty(pattern) || LocalErrorPatterns.Contains(pattern))
			return;
		// Inserted at index 0, so the newest pattern shows first.
		LocalErrorPatterns.Insert(0, pattern);
		// Cleared only when the add succeeds; a rejected duplicate stays in the box.
		NewLocalErrorPattern = "";
	}

	public void RemoveLocalErrorPattern(string pattern)
	{
		// Removes the first exact match only; a pattern that is not present is a no-op.
		LocalErrorPatterns.Remove(pattern);
	}

	public string GetConfig(string key, string defaultValue = "")
	{
		// Reads without taking ConfigurationSyncRoot; a missing key returns defaultValue, and a
		// stored empty string is returned as is.
		return _extraConfig.TryGetValue(key, out var v) ? v : defaultValue;
	}

	/// <summary>
	/// Typed read of an extra-config value: a missing key, or a value that does not convert to
	/// <typeparamref name="T"/> (invariant culture), returns defaultValue.
	/// </summary>
	public T GetConfig<T>(string key, T defaultValue = default!)
	{
		if (!_extraConfig.TryGetValue(key, out var v)) return defaultValue;
		if (v is T same) return same;
		try { return (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
		catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return defaultValue; }
	}

	public void SetConfig(string key, string value)
	{
		lock (ConfigurationSyncRoot)
		{
			// Adds the key or overwrites it, matching keys without regard to case.
			_extraConfig[key] = value;
			OnPropertyChanged(nameof(ExtraConfig));
		}
	}

	/// <summary>
	/// Serializes configuration writes from the UI thread and from driver/module tasks
	/// that load or persist values.
	/// </summary>
	[JsonIgnore]
	public object ConfigurationSyncRoot { get; } = new();
}
