/*
 * Fills Avalonia combo boxes for choosing a video codec, an encoder GPU and a decoder GPU, and
 * reads the chosen values back. Each populate method rebuilds the items as ComboBoxItems tagged
 * with stable values. It then tries to restore the saved value by tag; when that fails, it appends
 * a marked placeholder for a non-blank saved value, otherwise it selects the first item. Encoder
 * and device probes are awaited against the ffmpeg path, and a probe failure is swallowed and
 * treated as having no information or no devices. The decoder version can also discard its result
 * through shouldApply when the selection moved on during the await.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.IO;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Services;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.BuiltIn.Transcoder;

namespace LantaNix.UI.Views.Components.Modules;

internal static class VideoHardwareForm
{
    /// <summary>
    /// Fills the codec combo with what this platform can do. Hardware codecs are probed against
    /// the ffmpeg in use and left out when it lacks them. The saved codec is
    /// restored — or kept listed (marked unavailable) when it isn't installed, so opening a
    /// preset never silently rewrites the user's choice.
    /// </summary>
    public static async Task PopulateCodecsAsync(
        ComboBox combo,
        string saved,
        string ffmpegPath,
        EncoderProbe? encoderProbe,
        bool includeCopy,
        bool includeNoVideo = false)
    {
        // Null means no probe information, which leaves every hardware codec listed.
        IReadOnlyDictionary<string, bool>? verdicts = null;
        if (encoderProbe != null && File.Exists(ffmpegPath))
        {
            // A failed probe leaves verdicts null, so the list is shown unfiltered instead of
            // empty.
            try
            {
                verdicts = await encoderProbe.ProbeAsync(
                    ffmpegPath, VideoCodecCatalog.HardwareEncoders, false, default);
            }
            catch { }
        }

        var names = VideoCodecCatalog.DisplayNamesForCurrentPlatform(includeNoVideo, includeCopy);
        combo.Items.Clear();
        foreach (var name in names)
        {
            var entry = VideoCodecCatalog.Resolve(name);
            // A hardware codec is dropped only when the probe explicitly reports its encoder as
            // unavailable; encoders missing from the result are kept.
            if (VideoCodecCatalog.IsHardware(name)
                && verdicts != null
                && verdicts.TryGetValue(entry.Encoder, out var ok)
                && !ok)
                continue;
            combo.Items.Add(OptionLabels.CreateChoice(name));
        }

        var restored = SelectTag(combo, saved);
        // The placeholder carries the saved value as its tag, so SelectedTag returns it unchanged
        // and the saved choice is not rewritten.
        if (!restored && !string.IsNullOrWhiteSpace(saved))
        {
            var missing = new ComboBoxItem
            {
                Content = OptionLabels.Text(saved)
                          + " (" + Localization.Get("hardwareUnavailableShort", "unavailable") + ")",
                Tag = saved,
            };
            combo.Items.Add(missing);
            combo.SelectedItem = missing;
        }
        else if (!restored && combo.ItemCount > 0)
        {
            // Reached when nothing matched and the saved value is blank.
            combo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// GPU-selector row: visible for hardware backends. Discovery runs at most once per backend —
    /// the result is cached by <see cref="HardwareVideoDeviceProbe"/>.
    /// </summary>
    public static async Task PopulateDevicesAsync(
        ComboBox combo,
        Avalonia.Controls.Control panel,
        string codec,
        string saved,
        string ffmpegPath,
        HardwareVideoDeviceProbe? deviceProbe)
    {
        // The "software" backend hides the whole device row, but the combo is still rebuilt.
        var backend = HardwareVideoPipeline.BackendKey(codec);
        var selectable = backend != "software";
        panel.IsVisible = selectable;

        combo.Items.Clear();
        // The Auto entry is always first with an empty tag, so a blank saved value matches it
        // through SelectTag.
        combo.Items.Add(new ComboBoxItem
        {
            Content = Localization.Get("hardwareDeviceAuto", "Auto (FFmpeg)"),
            Tag = "",
        });

        // The cache is checked first; discovery runs only for a selectable backend with no cached
        // list and an ffmpeg file present.
        var cached = deviceProbe?.GetCached(backend);
        if (selectable && cached == null && deviceProbe != null && File.Exists(ffmpegPath))
        {
            try
            {
                cached = await deviceProbe.DiscoverAsync(ffmpegPath, backend, false, default);
            }
            catch
            {
                // On failure the combo offers only Auto, plus a placeholder if a device was saved.
                cached = Array.Empty<HardwareVideoDevice>();
            }
        }

        foreach (var device in cached ?? Array.Empty<HardwareVideoDevice>())
        {
            // For nvenc a selector of "1" is labelled through the localized "NVIDIA #{0}" format;
            // other backends show the backend key followed by the selector.
            combo.Items.Add(new ComboBoxItem
            {
                Content = $"{device.DisplayName}  ({DeviceNumberLabel(backend, device.Selector)})",
                Tag = device.Selector,
            });
        }

        ToolTip.SetTip(combo, NumberingHint(backend));
        var restored = SelectTag(combo, saved);
        // Unlike the decoder version, the placeholder is added even when the row is hidden.
        if (!restored && !string.IsNullOrWhiteSpace(saved))
        {
            var missing = new ComboBoxItem
            {
                Content = saved + " (" + Localization.Get("hardwareDeviceMissing", "not detected") + ")",
                Tag = saved,
            };
            combo.Items.Add(missing);
            combo.SelectedItem = missing;
        }
        else if (!restored)
        {
            // Falls back to Auto, which is always at index 0.
            combo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Decoder GPU-selector row: visible only for decoders that accept an explicit device, with
    /// its own cached device list.
    /// </summary>
    public static async Task PopulateDecoderDevicesAsync(
        ComboBox combo,
        Avalonia.Controls.Control panel,
        string decoder,
        string saved,
        string ffmpegPath,
        HardwareVideoDeviceProbe? deviceProbe,
        Func<bool>? shouldApply = null)
    {
        // The backend and selectability come from the decoder catalog, not from BackendKey as for
        // encoders.
        var backend = HardwareAccelerationCatalog.DeviceDiscoveryBackend(decoder);
        var selectable = HardwareAccelerationCatalog.SupportsExplicitDevice(decoder);

        // Stays null for decoders without explicit devices, which leaves only the Auto entry.
        IReadOnlyList<HardwareVideoDevice>? cached = null;
        if (selectable)
        {
            cached = deviceProbe?.GetCached(backend);
            if (cached == null && deviceProbe != null && File.Exists(ffmpegPath))
            {
                try
                {
                    cached = await deviceProbe.DiscoverAsync(ffmpegPath, backend, false, default);
                }
                catch
                {
                    cached = Array.Empty<HardwareVideoDevice>();
                }
            }
        }

        // Codec selection can change while discovery is awaited. Never let a stale task for an
        // older selection overwrite the visibility and device choices for the current selection.
        if (shouldApply != null && !shouldApply())
            return;

        // The UI is touched only after the shouldApply check above, so an abandoned call leaves
        // the controls as they were.
        panel.IsVisible = selectable;
        combo.Items.Clear();
        combo.Items.Add(new ComboBoxItem
        {
            Content = Localization.Get("hardwareDeviceAuto", "Auto (FFmpeg)"),
            Tag = ""
        });

        foreach (var device in cached ?? Array.Empty<HardwareVideoDevice>())
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = DeviceNumberLabel(backend, device.Selector) + " — " + device.DisplayName,
                Tag = device.Selector,
            });
        }
        ToolTip.SetTip(combo, NumberingHint(backend));

        var restored = SelectTag(combo, saved);
        // A saved device is kept as a placeholder only when the row is visible; otherwise the
        // selection falls back to Auto.
        if (!restored && selectable && !string.IsNullOrWhiteSpace(saved))
        {
            var missing = new ComboBoxItem
            {
                Content = saved + " (" + Localization.Get("hardwareDeviceMissing", "not detected") + ")",
                Tag = saved
            };
            combo.Items.Add(missing);
            combo.SelectedItem = missing;
        }
        else if (!restored)
        {
            combo.SelectedIndex = 0;
        }
    }

    /// <summary>The selected item's stored value (tag), or an empty string.</summary>
    public static string SelectedTag(ComboBox combo)
        => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

    /// <summary>
    /// The stable codec key — tag first, label fallback for entries built before
    /// tag-backed options existed, so the result doesn't depend on the UI language.
    /// </summary>
    public static string SelectedCodec(ComboBox combo)
        => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString()
           ?? OptionLabels.Value(combo.SelectedItem) ?? "";

    /// <summary>
    /// Compares tags case-insensitively and selects the first match; items that are not
    /// ComboBoxItems are skipped. On no match it returns false and leaves the current selection
    /// alone.
    /// </summary>
    private static bool SelectTag(ComboBox combo, string value)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem entry
                && string.Equals(entry.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = entry;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The same wording is used in both device combos, with a different order of label and name in
    /// each.
    /// </summary>
    internal static string DeviceNumberLabel(string backend, string selector)
        => backend == "nvenc"
            ? string.Format(
                Localization.Get("hardwareDeviceNvidiaNumber", "NVIDIA #{0}"),
                selector)
            : backend + " " + selector;

    /// <summary>
    /// Returns null for every backend other than nvenc, and that null is what SetTip receives for
    /// them.
    /// </summary>
    internal static string? NumberingHint(string backend)
        => backend == "nvenc"
            ? Localization.Get(
                "hardwareDeviceNvidiaNumberingHint",
                "The number counts NVIDIA cards only, as FFmpeg's -gpu does. It can differ from Task Manager, where an onboard or server video adapter takes GPU 0.")
            : null;
}
