/*
 * Checks a template's encoder and decoder settings against the devices and codecs present on this
 * machine, and rewrites the device fields to selectors that exist here. A caller-supplied
 * DeviceChoices entry for a role wins and is only validated. Otherwise the saved codec must be
 * available, and a saved device is re-resolved by Match. Match looks up the template's saved
 * device for that role and backend, then requires exactly one inventory device with the same
 * display name. ResolveOutput handles each output's own encoder. ResolveSettings handles the
 * decoder and the single shared encoder device. Failures throw TranscoderTemplateException with a
 * code and the role.
 */
using System.Linq;
using LantaNix.Core.Services;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

/// <summary>
/// An empty Selector means no specific device.
/// </summary>
public sealed record TranscoderTemplateDeviceChoice(string Codec, string Selector);

public sealed class TranscoderTemplateHardwareInventory
{
    public IReadOnlyList<HardwareVideoDevice> Devices { get; init; } = [];
    /// <summary>
    /// By default only software codec names count as available, matched without regard to case.
    /// </summary>
    public IReadOnlySet<string> AvailableCodecs { get; init; } = VideoCodecCatalog.DisplayNames.Where(name => !VideoCodecCatalog.IsHardware(name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// By default "none" and "auto" are the only available decoders.
    /// </summary>
    public IReadOnlySet<string> AvailableDecoders { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "none", "auto" };
}

public static class TranscoderTemplateHardware
{
    public static void ResolveOutput(TranscodeProfile profile, string role, TranscoderTemplate template, TranscoderTemplateApplyOptions options, TranscoderTemplateHardwareInventory inventory)
    {
        // The role string keys the caller's per-output choices.
        if (options.DeviceChoices.TryGetValue(role, out var choice))
        {
            if (!inventory.AvailableCodecs.Contains(choice.Codec)) throw new TranscoderTemplateException("device-unavailable", role);
            if (VideoCodecCatalog.IsHardware(choice.Codec))
            {
                // Only NVENC codecs may carry a per-output selector. Other hardware codecs must
                // leave it empty and take the shared encoder device in ResolveSettings.
                if (Backend(choice.Codec) != "nvenc" && choice.Selector.Length > 0) throw new TranscoderTemplateException("invalid-device", role);
                RequireSelector(Backend(choice.Codec), choice.Selector, inventory, role);
            }
            else if (choice.Selector.Length != 0) throw new TranscoderTemplateException("invalid-device", role);
            profile.VideoCodec = choice.Codec;
            profile.EncoderDevice = choice.Selector;
            return;
        }
        // The saved codec must exist here; an NVENC codec on a machine whose inventory lacks it
        // gives "device-required".
        if (!inventory.AvailableCodecs.Contains(profile.VideoCodec)) throw new TranscoderTemplateException("device-required", role);
        // Non-NVENC outputs lose any saved device. An NVENC output with a saved device is
        // re-matched by display name, and one with an empty device stays empty.
        if (Backend(profile.VideoCodec) != "nvenc") profile.EncoderDevice = "";
        else if (profile.EncoderDevice.Length > 0) profile.EncoderDevice = Match(Backend(profile.VideoCodec), role, template, inventory);
    }

    public static void ResolveSettings(TranscoderModel settings, IReadOnlyList<TranscodeProfile> outputs, TranscoderTemplate template, TranscoderTemplateApplyOptions options, TranscoderTemplateHardwareInventory inventory)
    {
        // The decoder choice uses the fixed role key "decoder".
        if (options.DeviceChoices.TryGetValue("decoder", out var decoder))
        {
            if (!inventory.AvailableDecoders.Contains(decoder.Codec)) throw new TranscoderTemplateException("device-unavailable", "decoder");
            if (decoder.Codec is "none" or "auto")
            {
                if (decoder.Selector.Length > 0) throw new TranscoderTemplateException("invalid-device", "decoder");
            }
            else RequireSelector(DecoderBackend(decoder.Codec), decoder.Selector, inventory, "decoder");
            settings.HwAccel = decoder.Codec;
            settings.HwAccelDevice = decoder.Selector;
        }
        else
        {
            if (!inventory.AvailableDecoders.Contains(settings.HwAccel)) throw new TranscoderTemplateException("device-required", "decoder");
            // With "none" or "auto" the saved device field is left as it is; any other decoder
            // with a saved device is re-matched.
            if (settings.HwAccel is not ("none" or "auto") && settings.HwAccelDevice.Length > 0) settings.HwAccelDevice = Match(DecoderBackend(settings.HwAccel), "decoder", template, inventory);
        }

        // Keeps the hardware outputs that depend on the shared encoder device: every non-NVENC
        // hardware output, and NVENC outputs with no selector of their own.
        var hardware = outputs.Where(output => VideoCodecCatalog.IsHardware(output.VideoCodec) && (VideoCodecCatalog.BackendOf(output.VideoCodec) != VideoCodecCatalog.EncoderBackend.Nvenc || output.EncoderDevice.Length == 0)).ToArray();
        if (hardware.Length == 0)
        {
            // With no such outputs the shared device is cleared.
            settings.EncoderDevice = "";
            return;
        }
        if (options.DeviceChoices.TryGetValue("encoder", out var encoder))
        {
            // One selector must exist under each output's backend, so outputs on two backends need
            // a device with that selector under both. An empty selector passes.
            foreach (var output in hardware) RequireSelector(Backend(output.VideoCodec), encoder.Selector, inventory, "encoder");
            settings.EncoderDevice = encoder.Selector;
        }
        else if (settings.EncoderDevice.Length > 0)
        {
            // The match uses the first output's backend, and the result is then checked against
            // every output.
            var selector = Match(Backend(hardware[0].VideoCodec), "encoder", template, inventory);
            foreach (var output in hardware) RequireSelector(Backend(output.VideoCodec), selector, inventory, "encoder");
            settings.EncoderDevice = selector;
        }
    }

    /// <summary>
    /// The enum name in lowercase, e.g. Nvenc becomes "nvenc", which is compared with the
    /// inventory's backend strings.
    /// </summary>
    public static string Backend(string codec) => VideoCodecCatalog.BackendOf(codec).ToString().ToLowerInvariant();
    /// <summary>
    /// "d3d11va" maps to "d3d11"; every other name passes through unchanged.
    /// </summary>
    public static string DecoderBackend(string decoder) => decoder switch { "cuda" => "nvenc", "d3d11va" => "d3d11", _ => decoder };

    private static string Match(string backend, string role, TranscoderTemplate template, TranscoderTemplateHardwareInventory inventory)
    {
        // The first saved device for this role and backend is used. A missing entry or an empty
        // display name gives "device-required".
        var saved = template.Devices.FirstOrDefault(device => device.Role == role && device.Backend == backend);
        if (saved is null || saved.DisplayName.Length == 0) throw new TranscoderTemplateException("device-required", role);
        var matches = inventory.Devices.Where(device => device.Backend == backend && device.DisplayName == saved.DisplayName).ToArray();
        // Zero matches fail, and so do several, e.g. two cards with the same display name, because
        // the choice would be ambiguous.
        if (matches.Length != 1) throw new TranscoderTemplateException("device-required", role);
        return matches[0].Selector;
    }

    private static void RequireSelector(string backend, string selector, TranscoderTemplateHardwareInventory inventory, string role)
    {
        // An empty selector means no device and is accepted without a lookup.
        if (selector.Length == 0) return;
        if (!inventory.Devices.Any(device => device.Backend == backend && device.Selector == selector))
            throw new TranscoderTemplateException("device-unavailable", role);
    }
}
