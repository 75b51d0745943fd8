/*
 * Turns a transcoder module's live configuration into a reusable template and applies templates
 * back onto modules. Capture builds the template from a snapshot. SuggestMappings and Prepare turn
 * a template plus caller options into a plan that records the module's fingerprint. Apply later
 * publishes that plan only if the fingerprint still matches, and returns an undo record that Undo
 * checks the same way. Control values that differ from the live ones on a module that is not
 * stopped are parked under PendingKey. They are applied by CommitPendingControlsBeforeStart or
 * dropped by a per-model ControlObserver when the user edits controls.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

public static class TranscoderTemplateApplication
{
    public const string MetadataPrefix = "__transcoderTemplate.";
    /// <summary>
    /// Holds serialized TranscoderTemplatePendingControls, written by Publish and removed by
    /// commit, discard, undo or a later publish.
    /// </summary>
    public const string PendingKey = "__transcoderTemplate.pendingControls";
    public const string NameKey = "__transcoderTemplate.name";
    /// <summary>
    /// Values written here are "applied", "restart-required", "undone" and "pending-cancelled".
    /// </summary>
    public const string NoticeKey = "__transcoderTemplate.notice";
    /// <summary>
    /// One observer per model, keyed weakly. GetValue creates it only on first use, so repeated
    /// Apply or ObserveControls calls never subscribe the same model twice.
    /// </summary>
    private static readonly ConditionalWeakTable<ModuleModel, ControlObserver> Observers = new();

    public static TranscoderTemplate Capture(
        ModuleModel model,
        string name,
        string description,
        bool includeAddresses,
        bool includeControls,
        TranscoderTemplateCaptureMode? mode = null,
        IReadOnlyList<TranscoderTemplateDevice>? devices = null)
    {
        var snapshot = TranscoderTemplateSnapshot.Capture(model);
        var rawCommand = snapshot.Get(nameof(TranscoderModel.CustomArgs));
        // A module with a raw command forces the caller to pick a capture mode; a null mode is
        // rejected rather than defaulted.
        if (rawCommand.Length > 0 && mode is null) throw new TranscoderTemplateException("raw-mode-choice");
        // Keeping the raw command is allowed only when addresses are included too.
        if (rawCommand.Length > 0 && mode == TranscoderTemplateCaptureMode.RawCommand && !includeAddresses)
            throw new TranscoderTemplateException("raw-command-needs-addresses");
        // A missing latency reads as "1000"; text that fails invariant-culture float parsing
        // becomes NaN instead of throwing here.
        var latency = double.TryParse(snapshot.Get(nameof(TranscoderModel.StreamLatency), "1000"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : double.NaN;
        // Addresses are blanked when excluded, and CustomArgs survives only in RawCommand mode, so
        // any other mode drops a present raw command. EnableDenoise is true only for a
        // case-insensitive "true".
        var settings = new TranscoderModel
        {
            InputStreamLink = includeAddresses ? snapshot.Get(nameof(TranscoderModel.InputStreamLink)) : "",
            InputInterfaceAddress = includeAddresses ? snapshot.Get(nameof(TranscoderModel.InputInterfaceAddress)) : "",
            InputStreamType = snapshot.Get(nameof(TranscoderModel.InputStreamType), "Auto"),
            StreamLatency = latency,
            HwAccel = snapshot.Get(nameof(TranscoderModel.HwAccel), "none"),
            HwAccelDevice = snapshot.Get(nameof(TranscoderModel.HwAccelDevice)),
            EncoderDevice = snapshot.Get(nameof(TranscoderModel.EncoderDevice)),
            Deinterlace = snapshot.Get(nameof(TranscoderModel.Deinterlace), "Disable"),
            EnableDenoise = snapshot.Get(nameof(TranscoderModel.EnableDenoise), "false").Equals("true", StringComparison.OrdinalIgnoreCase),
            AudioTrack = snapshot.Get(nameof(TranscoderModel.AudioTrack), "auto"),
            CustomArgs = mode == TranscoderTemplateCaptureMode.RawCommand ? rawCommand : ""
        };
        var template = new TranscoderTemplate
        {
            Name = name.Trim(),
            Description = description.Trim(),
            IncludesAddresses = includeAddresses,
            IncludesControls = includeControls,
            OriginModuleId = model.Id,
            Settings = settings,
            Outputs = [.. snapshot.Profiles().Select(profile =>
            {
                // The snapshot profile is mutated in place. Its source id is kept as OriginId so
                // SuggestMappings and the device-role rewrite can link template outputs back to
                // source outputs.
                var originId = profile.Id;
                profile.Id = Guid.NewGuid().ToString("N");
                // Output URLs are addresses too, so they are cleared under the same flag as the
                // input.
                if (!includeAddresses) profile.Url = "";
                return new TranscoderTemplateOutput { Id = profile.Id, OriginId = originId, Profile = profile };
            })],
            Controls = includeControls
                ? TranscoderTemplateJson.Copy(snapshot.EffectiveControls())
                : new Dictionary<string, JsonElement>()
        };
        // A null device list becomes an empty one; each device is copied through
        // TranscoderTemplateJson.Copy.
        template = template with
        {
            Devices = [..(devices ?? []).Select(TranscoderTemplateJson.Copy)]
        };
        // Rewrite device roles from source output ids to template-local ids.
        template = template with
        {
            Devices = [..template.Devices.Select(device =>
            {
                var output = template.Outputs.FirstOrDefault(o => o.OriginId == device.Role);
                // A device whose role matches no output's OriginId keeps its role unchanged.
                return output is null ? device : device with { Role = output.Id };
            })]
        };
        // Validation runs on the finished template, so Capture throws instead of returning an
        // invalid one.
        TranscoderTemplateValidation.Validate(template);
        return template;
    }

    /// <summary>
    /// Maps template output ids to current profile ids. Outputs with no confident match are simply
    /// absent, leaving the choice to the caller.
    /// </summary>
    public static Dictionary<string, string> SuggestMappings(
        TranscoderTemplateSnapshot current,
        TranscoderTemplate template)
    {
        var currentProfiles = current.Profiles();
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var output in template.Outputs)
        {
            // Matching by origin id only makes sense when the template was captured from this same
            // module.
            var sameOrigin = template.OriginModuleId == current.ModuleId
                ? currentProfiles.FirstOrDefault(profile => profile.Id == output.OriginId)
                : null;
            if (sameOrigin is not null)
            {
                result[output.Id] = sameOrigin.Id;
                continue;
            }
            // Name matching needs the name to be unique among template outputs and to match
            // exactly one current profile, both case-insensitively, and it must not be empty. For
            // example, template outputs "HD" and "hd" count 2, so neither is mapped.
            if (template.Outputs.Count(candidate => candidate.Profile.Name
                .Equals(output.Profile.Name, StringComparison.OrdinalIgnoreCase)) == 1
                && currentProfiles.Where(profile => profile.Name
                    .Equals(output.Profile.Name, StringComparison.OrdinalIgnoreCase)).ToArray() is [{ } target]
                && output.Profile.Name.Length > 0)
                result[output.Id] = target.Id;
        }
        return result;
    }

    /// <summary>
    /// Works on a copy of the template, so caller-held templates are never mutated by the settings
    /// and profile changes below.
    /// </summary>
    public static TranscoderTemplatePlan Prepare(
        ModuleModel model,
        TranscoderTemplate template,
        TranscoderTemplateApplyOptions options,
        TranscoderTemplateHardwareInventory? inventory)
    {
        var copy = TranscoderTemplateJson.Copy(template);
        TranscoderTemplateValidation.Validate(copy);
        var before = TranscoderTemplateSnapshot.Capture(model);
        var settings = copy.Settings;
        var raw = settings.CustomArgs.Length > 0;
        // A raw template needs an explicit choice between its saved command and the form settings.
        if (raw && !options.UseSavedRawCommand && !options.UseFormSettingsInstead)
            throw new TranscoderTemplateException("raw-mode-choice");
        // These checks read the option flags before CustomArgs is blanked, so this combination
        // throws even when UseFormSettingsInstead is also set.
        if (raw && options.UseSavedRawCommand && options.KeepCurrentAddresses)
            throw new TranscoderTemplateException("raw-addresses");
        // Taking addresses from the template requires that it actually stored them.
        if (!options.KeepCurrentAddresses && !copy.IncludesAddresses)
            throw new TranscoderTemplateException("addresses-excluded");
        // Blanking CustomArgs here makes the hardware resolution and missing-field checks below
        // treat the template as form-based.
        if (options.UseFormSettingsInstead) settings.CustomArgs = "";
        var targets = before.Profiles();
        var usedTargets = new HashSet<string>(StringComparer.Ordinal);
        var addresses = new List<TranscodeProfile>();
        foreach (var output in copy.Outputs)
        {
            var profile = TranscoderTemplateJson.Copy(output.Profile);
            // When keeping current addresses, each output reuses a mapped current profile's id and
            // URL, so existing output identities survive. Two outputs mapped to one target are
            // rejected.
            if (options.KeepCurrentAddresses)
            {
                if (!options.OutputMappings.TryGetValue(output.Id, out var targetId))
                {
                    // An unmapped output is tolerated only when the module has no profiles. It
                    // then becomes a new profile with an empty URL; an explicit empty mapping
                    // behaves the same.
                    if (targets.Count > 0)
                        throw new TranscoderTemplateException("mapping-required", output.Id);
                    targetId = "";
                }
                var target = targetId.Length > 0
                    ? targets.FirstOrDefault(item => item.Id == targetId)
                        ?? throw new TranscoderTemplateException("mapping-required", output.Id)
                    : null;
                if (target is not null && !usedTargets.Add(target.Id))
                    throw new TranscoderTemplateException("mapping-duplicate", output.Id);
                profile.Url = target?.Url ?? "";
                profile.Id = target?.Id ?? Guid.NewGuid().ToString("N");
            }
            else
            {
                // The template's URL is kept, but a fresh id avoids colliding with any profile id
                // in the module.
                profile.Id = Guid.NewGuid().ToString("N");
            }
            // Hardware resolution is skipped for raw commands and is keyed by the template output
            // id, not the new profile id.
            if (settings.CustomArgs.Length == 0)
                TranscoderTemplateHardware.ResolveOutput(profile, output.Id, copy, options, inventory);
            addresses.Add(profile);
        }
        // Settings-level hardware is resolved after every output, so it sees the full resolved
        // profile list.
        if (settings.CustomArgs.Length == 0)
            TranscoderTemplateHardware.ResolveSettings(settings, addresses, copy, options, inventory);
        // Starting from the current Extra keeps unrelated keys; template fields then overwrite
        // theirs. Latency is written in invariant culture, matching how Capture parses it.
        var extra = new Dictionary<string, string>(before.Extra, StringComparer.OrdinalIgnoreCase)
        {
            [nameof(TranscoderModel.InputStreamLink)] = options.KeepCurrentAddresses
                ? before.Get(nameof(TranscoderModel.InputStreamLink)) : settings.InputStreamLink,
            [nameof(TranscoderModel.InputInterfaceAddress)] = options.KeepCurrentAddresses
                ? before.Get(nameof(TranscoderModel.InputInterfaceAddress)) : settings.InputInterfaceAddress,
            [nameof(TranscoderModel.InputStreamType)] = settings.InputStreamType,
            [nameof(TranscoderModel.StreamLatency)] = settings.StreamLatency.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [nameof(TranscoderModel.HwAccel)] = settings.HwAccel,
            [nameof(TranscoderModel.HwAccelDevice)] = settings.HwAccelDevice,
            [nameof(TranscoderModel.EncoderDevice)] = settings.EncoderDevice,
            [nameof(TranscoderModel.Deinterlace)] = settings.Deinterlace,
            [nameof(TranscoderModel.EnableDenoise)] = settings.EnableDenoise ? "true" : "false",
            [nameof(TranscoderModel.AudioTrack)] = settings.AudioTrack,
            ["Profiles"] = JsonSerializer.Serialize(addresses, TranscoderTemplateJson.Options),
            [nameof(TranscoderModel.CustomArgs)] = settings.CustomArgs
        };
        // Missing fields are reported in the plan but do not block it.
        var missing = MissingFields(extra);
        Dictionary<string, JsonElement>? controls = null;
        // Template controls overlay the current effective controls key by key, so controls the
        // template lacks keep their current values. Without controls the plan carries null and
        // Publish leaves controls alone.
        if (copy.IncludesControls)
        {
            controls = TranscoderTemplateJson.Copy(before.EffectiveControls());
            foreach (var pair in copy.Controls) controls[pair.Key] = pair.Value.Clone();
        }
        // The fingerprint of the pre-plan state lets Apply detect any edit made between Prepare
        // and Apply.
        return new TranscoderTemplatePlan(before, before.Fingerprint(), extra, controls, copy.Id, copy.Name, missing);
    }

    /// <summary>
    /// Returns null only if EditConfiguration did not run the callback to completion.
    /// </summary>
    public static TranscoderTemplateUndo? Apply(
        ModuleModel model,
        TranscoderTemplatePlan plan,
        Func<bool>? targetStillExists = null)
    {
        TranscoderTemplateUndo? undo = null;
        model.EditConfiguration(() =>
        {
            // With no callback, the existence check is skipped, because null?.Invoke() == false is
            // false.
            if (model.Id != plan.Before.ModuleId || model.Type != "transcoder" ||
                targetStillExists?.Invoke() == false)
                throw new TranscoderTemplateException("module-gone");
            var currentSnapshot = TranscoderTemplateSnapshot.Capture(model);
            if (currentSnapshot.Fingerprint() != plan.ExpectedFingerprint)
                throw new TranscoderTemplateException("module-changed");
            var current = currentSnapshot;
            // Publish mutates the dictionary it gets, so a copy keeps plan.Extra intact.
            Publish(model, new Dictionary<string, string>(plan.Extra, StringComparer.OrdinalIgnoreCase),
                plan.Controls);
            model.SetConfig(NameKey, plan.TemplateName);
            // Ensures later user edits to controls cancel any pending values this apply left
            // behind.
            Observers.GetValue(model, static module => new ControlObserver(module));
            // The undo fingerprint is taken after the name is set, so any later change to the
            // module makes Undo refuse.
            undo = new TranscoderTemplateUndo(current, TranscoderTemplateSnapshot.Capture(model).Fingerprint());
        });
        return undo;
    }

    /// <summary>
    /// Restores the pre-apply Extra and controls through Publish. On a running module the restored
    /// controls therefore become pending again rather than applied.
    /// </summary>
    public static void Undo(ModuleModel model, TranscoderTemplateUndo undo)
        => model.EditConfiguration(() =>
        {
            if (model.Id != undo.Before.ModuleId ||
                TranscoderTemplateSnapshot.Capture(model).Fingerprint() != undo.ExpectedFingerprint)
                throw new TranscoderTemplateException("undo-conflict");
            var extra = new Dictionary<string, string>(undo.Before.Extra, StringComparer.OrdinalIgnoreCase);
            // Pending controls captured in the earlier state are not revived.
            extra.Remove(PendingKey);
            Publish(model, extra, undo.Before.EffectiveControls());
            // Overrides the applied/restart-required notice that Publish just wrote.
            model.SetConfig(NoticeKey, "undone");
        });

    /// <summary>
    /// Any stale pending entry is dropped first. Controls are applied at once when the module is
    /// stopped or already has identical controls by hash. Otherwise they are stored as pending,
    /// together with the hash of the live controls as the baseline.
    /// </summary>
    private static void Publish(ModuleModel model, Dictionary<string, string> extra,
        Dictionary<string, JsonElement>? controls)
    {
        if (controls is not null)
        {
            TranscoderTemplateControls.Validate(controls);
            extra.Remove(PendingKey);
            if (model.Status != "stopped" &&
                ControlHash(controls) != ControlHash(TranscoderTemplateControls.Capture(model)))
                extra[PendingKey] = JsonSerializer.Serialize(new TranscoderTemplatePendingControls(
                    ControlHash(TranscoderTemplateControls.Capture(model)), controls), TranscoderTemplateJson.Options);
            else TranscoderTemplateControls.Apply(model, controls);
        }
        // The notice depends only on status, so a running module gets "restart-required" even when
        // no controls were given.
        extra[NoticeKey] = model.Status == "stopped" ? "applied" : "restart-required";
        model.PublishExtraConfig(extra);
    }

    /// <summary>
    /// Does nothing for non-transcoder modules or when nothing is pending.
    /// </summary>
    public static void CommitPendingControlsBeforeStart(ModuleModel model)
    {
        if (model.Type != "transcoder") return;
        model.EditConfiguration(() =>
        {
            var json = model.GetConfig(PendingKey);
            if (json.Length == 0) return;
            var pending = ParsePending(json);
            // If the live controls changed after the pending values were recorded, it throws and
            // leaves the pending entry in place.
            if (pending.Baseline != ControlHash(TranscoderTemplateControls.Capture(model)))
                throw new TranscoderTemplateException("pending-control-changed");
            TranscoderTemplateControls.Apply(model, pending.Values);
            var extra = new Dictionary<string, string>(model.ExtraConfig, StringComparer.OrdinalIgnoreCase);
            extra.Remove(PendingKey);
            extra[NoticeKey] = "applied";
            model.PublishExtraConfig(extra);
        });
    }

    public static void ObserveControls(ModuleModel model)
    {
        if (model.Type == "transcoder")
            Observers.GetValue(model, static module => new ControlObserver(module));
    }

    /// <summary>
    /// Writes the "pending-cancelled" notice even when nothing was pending; ControlObserver checks
    /// first.
    /// </summary>
    public static void DiscardPendingControls(ModuleModel model)
    {
        model.EditConfiguration(() =>
        {
            var extra = new Dictionary<string, string>(model.ExtraConfig, StringComparer.OrdinalIgnoreCase);
            extra.Remove(PendingKey);
            extra[NoticeKey] = "pending-cancelled";
            model.PublishExtraConfig(extra);
        });
    }

    /// <summary>
    /// Skips changes made while a configuration is being applied, so Apply and Commit never cancel
    /// their own pending values.
    /// </summary>
    private sealed class ControlObserver
    {
        private readonly ModuleModel _model;
        public ControlObserver(ModuleModel model)
        {
            _model = model;
            model.PropertyChanged += OnChanged;
            // Any change to the error-pattern collection cancels, whatever the item.
            model.LocalErrorPatterns.CollectionChanged += (_, _) => CancelIfPending();
        }
        private void CancelIfPending()
        {
            if (!_model.IsApplyingConfiguration && _model.GetConfig(PendingKey).Length > 0)
                DiscardPendingControls(_model);
        }
        private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_model.IsApplyingConfiguration || !TranscoderTemplateControls.Names.Contains(e.PropertyName)) return;
            CancelIfPending();
        }
    }

    /// <summary>
    /// 64 is the length of a ControlHash result: 32 SHA-256 bytes as hex. Malformed JSON is
    /// reported as the same "invalid-pending" error as structural problems.
    /// </summary>
    internal static TranscoderTemplatePendingControls ParsePending(string json)
    {
        try
        {
            var value = JsonSerializer.Deserialize<TranscoderTemplatePendingControls>(json, TranscoderTemplateJson.Options)
                ?? throw new TranscoderTemplateException("invalid-pending");
            if (value.Values is null || value.Baseline is not { Length: 64 })
                throw new TranscoderTemplateException("invalid-pending");
            TranscoderTemplateControls.Validate(value.Values);
            return value;
        }
        catch (JsonException)
        {
            throw new TranscoderTemplateException("invalid-pending");
        }
    }

    /// <summary>
    /// Sorting keys ordinally makes the hash independent of dictionary insertion order. The result
    /// is 64 uppercase hex characters.
    /// </summary>
    internal static string ControlHash(IReadOnlyDictionary<string, JsonElement> controls)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            controls.OrderBy(pair => pair.Key, StringComparer.Ordinal)))));

    /// <summary>
    /// A non-empty raw command means nothing is reported missing. Unparseable Profiles returns only
    /// "outputs", skipping the input result already found.
    /// </summary>
    public static IReadOnlyList<string> MissingFields(IReadOnlyDictionary<string, string> extra)
    {
        if (extra.TryGetValue(nameof(TranscoderModel.CustomArgs), out var raw) && raw.Length > 0) return [];
        var missing = new List<string>();
        if (!extra.TryGetValue(nameof(TranscoderModel.InputStreamLink), out var input) ||
            string.IsNullOrWhiteSpace(input))
            missing.Add("input");
        List<TranscodeProfile>? outputs;
        try
        {
            outputs = JsonSerializer.Deserialize<List<TranscodeProfile>>(
                extra.GetValueOrDefault("Profiles", "[]"), TranscoderTemplateJson.Options);
        }
        catch (JsonException)
        {
            return ["outputs"];
        }
        // An absent Profiles key reads as "[]", giving no enabled output and so "outputs".
        if (outputs is null || outputs.Any(output => output is null) ||
            !outputs.Any(output => output.Enabled))
            missing.Add("outputs");
        else
            for (var i = 0; i < outputs.Count; i++)
            {
                // Only enabled outputs with blank URLs are listed, by name or by 1-based position.
                // An unnamed second profile gives "output:#2".
                if (!outputs[i].Enabled || !string.IsNullOrWhiteSpace(outputs[i].Url)) continue;
                missing.Add("output:" + (string.IsNullOrWhiteSpace(outputs[i].Name)
                    ? "#" + (i + 1) : outputs[i].Name));
            }
        return missing;
    }
}

/// <summary>
/// Pairs a name key and a description key with a template.
/// </summary>
public sealed record BuiltinTranscoderTemplate(
    string NameKey,
    string DescriptionKey,
    TranscoderTemplate Template);
