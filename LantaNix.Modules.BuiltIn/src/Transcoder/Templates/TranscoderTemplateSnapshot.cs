using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

/// <summary>
/// A transcoder module's configuration at one moment: its extra config (the form values and the
/// "Profiles" JSON), its control values and its status.
/// </summary>
public sealed record TranscoderTemplateSnapshot(
    string ModuleId,
    IReadOnlyDictionary<string, string> Extra,
    Dictionary<string, JsonElement> Controls,
    string Status)
{
    public static TranscoderTemplateSnapshot Capture(ModuleModel model)
    {
        lock (model.ConfigurationSyncRoot)
        {
            return new TranscoderTemplateSnapshot(
                model.Id,
                new Dictionary<string, string>(model.ExtraConfig, StringComparer.OrdinalIgnoreCase),
                TranscoderTemplateControls.Capture(model),
                model.Status);
        }
    }

    /// <summary>
    /// A missing or empty value reads as <paramref name="defaultValue"/>, as the module itself
    /// treats it.
    /// </summary>
    public string Get(string key, string defaultValue = "")
        => Extra.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : defaultValue;

    /// <summary>The outputs as the transcoder module reads them from "Profiles".</summary>
    public List<TranscodeProfile> Profiles() => TranscoderModule.ParseProfiles(Get("Profiles", "[]"));

    /// <summary>
    /// The control values with any pending template controls laid over them: what the module will
    /// run with once the pending values are committed.
    /// </summary>
    public Dictionary<string, JsonElement> EffectiveControls()
    {
        var controls = TranscoderTemplateJson.Copy(Controls);
        var pending = Get(TranscoderTemplateApplication.PendingKey);
        if (pending.Length > 0)
        {
            foreach (var pair in TranscoderTemplateApplication.ParsePending(pending).Values)
                controls[pair.Key] = pair.Value.Clone();
        }
        return controls;
    }

    /// <summary>Hash of the module id, extra config and controls; equal when nothing changed.</summary>
    public string Fingerprint()
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            ModuleId,
            Extra = Extra.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).ThenBy(pair => pair.Key, StringComparer.Ordinal).ToArray(),
            Controls = Controls.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray()
        }))));
}
