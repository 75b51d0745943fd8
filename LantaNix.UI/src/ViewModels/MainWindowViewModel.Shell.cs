/*
 * Turns a transcoder template, and optionally a plan for applying it, into titled, colour-accented
 * sections of label/value rows for a read-only preview. Build emits the sections in a fixed order:
 * an optional raw-mode banner, the input, one section per output, the controls, and, when a plan
 * is given, a result summary. Caption maps a few sentinel values to localized words and hands all
 * other values to OptionLabels. The records and the mapping row carry template choices and list
 * entries for the UI.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public sealed record TranscoderTemplatePreviewRow(string Label, string Value);

public sealed record TranscoderTemplatePreviewSection(
    string Title,
    IBrush Accent,
    IReadOnlyList<TranscoderTemplatePreviewRow> Rows);

internal static class TranscoderTemplatePreview
{
    private static string T(string key) => TranscoderTemplateText.Get(key);

    /// <summary>
    /// Matching is case-insensitive, so "COPY" gives T("Copy"); any other value is passed to
    /// OptionLabels.Text with its original casing.
    /// </summary>
    internal static string Caption(string value) => value.ToLowerInvariant() switch
    {
        "auto" => T("Auto"),
        "source" => T("Source"),
        "none" => T("NoVideo"),
        "copy" => T("Copy"),
        "disable" => T("Off"),
        _ => OptionLabels.Text(value),
    };

    internal static IReadOnlyList<TranscoderTemplatePreviewSection> Build(
        LantaNix.Modules.BuiltIn.Transcoder.Templates.TranscoderTemplate value,
        LantaNix.Modules.BuiltIn.Transcoder.Templates.TranscoderTemplatePlan? plan = null)
    {
        var sections = new List<TranscoderTemplatePreviewSection>();
        // With a plan, raw mode follows the plan's CustomArgs entry, and a missing or empty entry
        // counts as not raw; without a plan it follows the template's own custom arguments.
        var raw = plan is null
            ? value.Settings.CustomArgs.Length > 0
            : !string.IsNullOrEmpty(plan.Extra.GetValueOrDefault("CustomArgs"));
        if (raw)
        {
            // Added first so the raw-mode warning heads the list.
            sections.Add(new TranscoderTemplatePreviewSection(T("RawMode"), Avalonia.Media.Brush.Parse("#9A6D20"), new[] {
                new TranscoderTemplatePreviewRow(T("ModeLabel"), T("RawOverrideHint")),
            }));
        }

        var input = new List<TranscoderTemplatePreviewRow> {
            new(T("InputTypeLabel"), Caption(value.Settings.InputStreamType)),
            new(T("LatencyLabel"), value.Settings.StreamLatency + " " + Localization.Get("uiMilliseconds", "ms")),
            new(T("Decoder"), value.Settings.HwAccel == "none" ? "CPU" : value.Settings.HwAccel),
            new(T("Deinterlace"), Caption(value.Settings.Deinterlace)),
            new(T("Denoise"), T(value.Settings.EnableDenoise ? "On" : "Off")),
            new(T("AudioTrack"), Caption(value.Settings.AudioTrack)),
        };
        // Address rows appear only when the template carries addresses, here and for each output.
        if (value.IncludesAddresses) input.Add(new(T("AddressLabel"), TranscoderTemplateText.Address(value.Settings.InputStreamLink)));
        sections.Add(new(T("Input"), Avalonia.Media.Brush.Parse("#337DA6"), input));

        foreach (var output in value.Outputs)
        {
            var profile = output.Profile;
            // A custom resolution shows width × height, with a zero height shown as Auto, e.g.
            // 1280 and 0 give "1280×Auto"; the object cast lets both branches of the conditional
            // share one type.
            var rows = new List<TranscoderTemplatePreviewRow>
            {
                new(T("VideoLabel"), Caption(profile.VideoCodec) + " · " + (profile.Resolution == "custom" ? profile.CustomWidth + "×" + (profile.CustomHeight == 0 ? T("Auto") : (object)profile.CustomHeight) : Caption(profile.Resolution))),
                new(T("FpsLabel"), Caption(profile.Fps)),
                new(profile.RateMode == "quality" ? T("Quality") : T("BitrateLabel"), profile.RateMode == "quality" ? profile.QualityLevel.ToString() : profile.VideoBitrate),
                new(T("AudioLabel"), Caption(profile.AudioCodec) + " · " + profile.AudioBitrate),
                new(T("AudioChannelsLabel"), profile.AudioChannels == 0 ? T("Source") : profile.AudioChannels.ToString()),
                new(T("AudioRateLabel"), profile.AudioSampleRate == 0 ? T("Source") : profile.AudioSampleRate + " " + Localization.Get("uiHertz", "Hz")),
                new(T("ContainerLabel"), Caption(profile.Container)),
                new(T("Gop"), profile.Gop.ToString()),
            };
            if (value.IncludesAddresses) rows.Add(new(T("AddressLabel"), TranscoderTemplateText.Address(profile.Url)));
            if (!profile.Enabled) rows.Add(new(T("StatusLabel"), T("Disabled")));
            // Unnamed outputs get a generated name from their position in Outputs; named ones show
            // as Output · name.
            var name = string.IsNullOrWhiteSpace(profile.Name) ? TranscoderTemplateText.OutputName(profile.Name, value.Outputs.IndexOf(output)) : T("Output") + " · " + profile.Name;
            sections.Add(new(name, Avalonia.Media.Brush.Parse("#25866B"), rows));
        }

        var control = new List<TranscoderTemplatePreviewRow> {
            new(T("AddressesLabel"), T(value.IncludesAddresses ? "AddressesIncluded" : "AddressesOmitted")),
            new(T("ControlLabel"), T(value.IncludesControls ? "ControlsIncluded" : "ControlsOmitted")),
        };
        // Only these keys are listed, in this order, and only when controls are included and the
        // key is present; JSON true and false become On and Off, and other kinds use their JSON
        // text.
        foreach (var key in new[] { "IsRestart", "EnableBackup", "CheckMinFPS", "MinFPS", "ScheduledRestartEnabled" })
        {
            if (value.IncludesControls && value.Controls.TryGetValue(key, out var kept))
                control.Add(new(T("Control_" + key), kept.ValueKind == System.Text.Json.JsonValueKind.True ? T("On") : kept.ValueKind == System.Text.Json.JsonValueKind.False ? T("Off") : kept.ToString()));
        }
        // Keyed on the template's own custom arguments, not the plan's, so this row shows even
        // when raw mode came out false from the plan.
        if (value.Settings.CustomArgs.Length > 0)
            control.Add(new(T("RawMode"), T("RawCommandHidden")));
        sections.Add(new(T("ControlLabel"), Avalonia.Media.Brush.Parse("#9A6D20"), control));

        if (plan is not null)
        {
            // In raw mode no per-output result is listed, only the override hint.
            if (raw)
            {
                sections.Add(new(T("Result"), Avalonia.Media.Brush.Parse("#6856A5"), new[] {
                    new TranscoderTemplatePreviewRow(T("ModeLabel"), T("RawOverrideHint")),
                }));
            }
            else
            {
                var rows = new List<TranscoderTemplatePreviewRow> {
                    new(T("Input"), TranscoderTemplateText.Address(plan.Extra.GetValueOrDefault("InputStreamLink"))),
                };
                // Pairs the plan's extra settings with the earlier module id, controls and status,
                // so its profiles list the outputs as they would be after applying.
                var after = new LantaNix.Modules.BuiltIn.Transcoder.Templates.TranscoderTemplateSnapshot(plan.Before.ModuleId, plan.Extra, plan.Before.Controls, plan.Before.Status).Profiles();
                rows.AddRange(after.Select((profile, index) =>
                    new TranscoderTemplatePreviewRow(string.IsNullOrWhiteSpace(profile.Name) ? TranscoderTemplateText.OutputName(profile.Name, index) : T("Output") + " · " + profile.Name, TranscoderTemplateText.Address(profile.Url) + " · " + Caption(profile.VideoCodec))));
                // Shows the output count before and after, e.g. "2 → 3".
                rows.Add(new(T("OutputTotalLabel"), plan.Before.Profiles().Count + " → " + after.Count));
                sections.Add(new(T("Result"), Avalonia.Media.Brush.Parse("#6856A5"), rows));
            }
        }
        return sections;
    }
}
public sealed record TranscoderTemplateChoice(string Id, string Name);

public sealed record TranscoderTemplateEntry(
    LantaNix.Modules.BuiltIn.Transcoder.Templates.TranscoderTemplate Value,
    bool IsBuiltin,
    string Name,
    string Description)
{
    /// <summary>
    /// Joins the resolution labels with duplicates removed in first-seen order, so two 1080p
    /// outputs and one 720p output give two labels.
    /// </summary>
    public string Summary => string.Join(" · ", Value.Outputs
        .Select(output => OptionLabels.Text(output.Profile.Resolution))
        .Distinct());
    public bool HasDescription => Description.Length > 0;
    /// <summary>
    /// Built-in templates show no time; others show UpdatedAt in local time, in the current
    /// culture's short "g" date-time format.
    /// </summary>
    public string Updated => IsBuiltin ? "" : Value.UpdatedAt.ToLocalTime()
        .ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}

public sealed partial class TranscoderTemplateMappingRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so a row built without choices can still be enumerated.
    /// </summary>
    public IReadOnlyList<TranscoderTemplateChoice> Choices { get; init; } = Array.Empty<TranscoderTemplateChoice>();
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private TranscoderTemplateChoice? _selected;

    public event Action? Changed;
    /// <summary>
    /// The generated Selected setter calls this only when the value actually changes, so Changed
    /// fires once per real change of selection.
    /// </summary>
    partial void OnSelectedChanged(TranscoderTemplateChoice? value) => Changed?.Invoke();
}
