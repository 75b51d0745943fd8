/*
 * Validates text typed into module form TextBoxes against a per-box rule and shows any failure
 * through DataValidationErrors. A box gets its rule either from the attached Rule property
 * directly or from AttachKnownFields, which looks the box name up in the static table. Every
 * change of Rule runs Attach, which hooks TextChanged and LostFocus once per box and validates at
 * once. Each check goes through the pure Validate switch, which trims the text, skips empty values
 * and hands off to parsing helpers and generated regexes, returning a localized message or null.
 * All shared state is static: the name table, the property registrations and the regexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace LantaNix.UI.Views.Components.Modules;

/// <summary>
/// Inline validation for the Stream, Filters and Inputs module forms. A TextBox can
/// declare a rule either with the FormFieldValidation.Rule attached property or by
/// using one of the known field names (AttachKnownFields). Messages surface
/// through the standard DataValidationErrors binding, so they render below the box
/// without any layout change. Empty values are never flagged.
/// </summary>
public sealed partial class FormFieldValidation : AvaloniaObject
{
    /// <summary>Rules keyed by the control names used across the module forms.</summary>
    private static readonly IReadOnlyDictionary<string, FormFieldRule> KnownFieldRules =
        new Dictionary<string, FormFieldRule>(StringComparer.Ordinal)
        {
            // Inputs module
            ["FrequencyBox"] = FormFieldRule.PositiveInteger,
            ["InputBufferBox"] = FormFieldRule.PositiveInteger,
            ["InlineInputBufferBox"] = FormFieldRule.PositiveInteger,
            ["ZmqPortBox"] = FormFieldRule.Port,
            ["InlineZmqPortBox"] = FormFieldRule.Port,
            ["FramerateBox"] = FormFieldRule.CaptureFrameRate,
            ["RegionXBox"] = FormFieldRule.Integer,
            ["RegionYBox"] = FormFieldRule.Integer,
            ["RegionWBox"] = FormFieldRule.PositiveInteger,
            ["RegionHBox"] = FormFieldRule.PositiveInteger,
            ["GopBox"] = FormFieldRule.Gop,
            // Stream module
            ["LatencyBox"] = FormFieldRule.Latency,
            ["StreamLatencyBox"] = FormFieldRule.Latency,
            ["InlineStreamLatencyBox"] = FormFieldRule.Latency,
            ["AudioTrackBox"] = FormFieldRule.AudioTrack,
            ["MaxbwBox"] = FormFieldRule.Bandwidth,
            ["StatsPacketsBox"] = FormFieldRule.NonNegativeInteger,
            ["ArchiveDaysBox"] = FormFieldRule.NonNegativeInteger,
            ["InlineArchiveDaysBox"] = FormFieldRule.NonNegativeInteger,
            ["SegmentTimeBox"] = FormFieldRule.PositiveInteger,
            ["InlineSegmentTimeBox"] = FormFieldRule.PositiveInteger,
            ["IntervalBox"] = FormFieldRule.PositiveInteger,
            ["WidthBox"] = FormFieldRule.PositiveInteger,
            ["RetentionBox"] = FormFieldRule.NonNegativeInteger,
            ["ChannelBox"] = FormFieldRule.PositiveInteger,
            ["InlineChannelBox"] = FormFieldRule.PositiveInteger,
            ["VideoBitrateBox"] = FormFieldRule.Bitrate,
            ["InlineVideoBitrateBox"] = FormFieldRule.Bitrate,
            ["AudioBitrateBox"] = FormFieldRule.Bitrate,
            ["InputInterfaceBox"] = FormFieldRule.IpAddress,
            ["InlineInputInterfaceBox"] = FormFieldRule.IpAddress,
            ["OutputInterfaceBox"] = FormFieldRule.IpAddress,
            ["InlineOutputInterfaceBox"] = FormFieldRule.IpAddress,
            ["LocalAddrBox"] = FormFieldRule.IpAddress,
            ["WebhookServerBox"] = FormFieldRule.HttpAddress,
            // Camera capture device address
            ["CameraRtspBox"] = FormFieldRule.CameraAddress,
            ["InlineCameraRtspBox"] = FormFieldRule.CameraAddress,
            // Filters module
            ["InputUrlBox"] = FormFieldRule.StreamAddress,
            ["OutputUrlBox"] = FormFieldRule.StreamAddress,
            ["InputStreamBox"] = FormFieldRule.StreamAddress,
            ["InlineInputStreamBox"] = FormFieldRule.StreamAddress,
            ["StreamOutputBox"] = FormFieldRule.StreamAddress,
            ["InlineStreamOutputBox"] = FormFieldRule.StreamAddress,
            ["OutputStreamBox"] = FormFieldRule.StreamAddress,
            ["InlineOutputStreamBox"] = FormFieldRule.StreamAddress,
            // Protocol Destinations module
            ["Output128kBox"] = FormFieldRule.StreamAddress,
            ["InlineOutput128kBox"] = FormFieldRule.StreamAddress,
            ["Output64kBox"] = FormFieldRule.StreamAddress,
            ["InlineOutput64kBox"] = FormFieldRule.StreamAddress,
            ["Output32kBox"] = FormFieldRule.StreamAddress,
            ["InlineOutput32kBox"] = FormFieldRule.StreamAddress,
            ["Output720Box"] = FormFieldRule.StreamAddress,
            ["InlineOutput720Box"] = FormFieldRule.StreamAddress,
            ["Output480Box"] = FormFieldRule.StreamAddress,
            ["InlineOutput480Box"] = FormFieldRule.StreamAddress,
            ["Output360Box"] = FormFieldRule.StreamAddress,
            ["InlineOutput360Box"] = FormFieldRule.StreamAddress
        };

    /// <summary>
    /// Defaults to None. Any change of this value on a TextBox runs Attach through the static
    /// constructor's handler. Setting it back to None clears shown errors, because Validate returns
    /// null for None, but the event handlers stay hooked.
    /// </summary>
    public static readonly AttachedProperty<FormFieldRule> RuleProperty =
        AvaloniaProperty.RegisterAttached<FormFieldValidation, TextBox, FormFieldRule>(
            "Rule", FormFieldRule.None);

    /// <summary>
    /// Per-box flag so the two event handlers are added only once. Without it, each rule change
    /// would stack another pair of handlers on the same box.
    /// </summary>
    private static readonly AttachedProperty<bool> IsHookedProperty =
        AvaloniaProperty.RegisterAttached<FormFieldValidation, TextBox, bool>("IsHooked");

    /// <summary>
    /// Not instantiated; the type exists as the owner for RegisterAttached and as a host for static
    /// helpers.
    /// </summary>
    private FormFieldValidation()
    {
    }

    static FormFieldValidation()
    {
        // AddClassHandler<TextBox> limits the handler to TextBox targets, and it fires on every
        // value change, including the first set from XAML or AttachKnownFields.
        RuleProperty.Changed.AddClassHandler<TextBox>((box, _) => Attach(box));
    }

    /// <summary>
    /// Get/Set pair that lets markup use the FormFieldValidation.Rule attached syntax.
    /// </summary>
    public static void SetRule(AvaloniaObject target, FormFieldRule value) => target.SetValue(RuleProperty, value);
    public static FormFieldRule GetRule(AvaloniaObject target) => target.GetValue(RuleProperty);

    /// <summary>Wire every TextBox whose name matches a known module field rule.</summary>
    public static void AttachKnownFields(Control root)
    {
        // Walks the logical tree only at call time, so it must run after the form content exists;
        // boxes added later are not visited.
        foreach (var textBox in root.GetLogicalDescendants().OfType<TextBox>())
        {
            var rule = KnownRuleFor(textBox.Name);
            // Names without a known rule are left untouched, so a rule set in markup survives; a
            // known name overrides any rule already set.
            if (rule != FormFieldRule.None)
                SetRule(textBox, rule);
        }
    }

    /// <summary>
    /// Unnamed boxes (null name) get None. The lookup is ordinal and case-sensitive, so
    /// "zmqPortBox" would not match.
    /// </summary>
    internal static FormFieldRule KnownRuleFor(string? controlName) =>
        controlName is not null && KnownFieldRules.TryGetValue(controlName, out var rule)
            ? rule
            : FormFieldRule.None;

    /// <summary>
    /// Error message for a candidate value under a rule, or null when the value is
    /// empty or valid. Pure function: it can be called directly without touching
    /// the visual tree.
    /// </summary>
    internal static string? Validate(FormFieldRule rule, string? raw)
    {
        // Null is treated as empty, and trimming makes " 8080 " validate as 8080.
        var value = (raw ?? "").Trim();
        // Empty input never produces an error, so this code does not enforce required fields.
        if (rule == FormFieldRule.None || value.Length == 0)
            return null;

        // Unlisted rule values fall to the final arm and are accepted. Example: Port with "70000"
        // makes IsInteger(value, 1, 65535) fail and returns the port message. CaptureFrameRate
        // differs from FrameRate: it allows no keywords or fractions and needs at least 1.
        return rule switch
        {
            FormFieldRule.Integer => IsInteger(value) ? null : L("validationInteger", "Enter a whole number."),
            FormFieldRule.NonNegativeInteger => IsInteger(value, 0) ? null : L("validationNonNegativeInteger", "Enter a whole number of 0 or greater."),
            FormFieldRule.UnsignedInteger => IsInteger(value, 0, 0xFFFFFFFF) ? null : L("validationUnsignedInteger", "Enter a whole number from 0 to 4294967295."),
            FormFieldRule.PositiveInteger => IsInteger(value, 1) ? null : L("validationPositiveInteger", "Enter a whole number greater than 0."),
            FormFieldRule.NonNegativeNumber => IsFiniteNumber(value, 0) ? null : L("validationNonNegativeNumber", "Enter a number of 0 or greater."),
            FormFieldRule.Speed => IsFiniteNumber(value, 0, 100) ? null : L("validationSpeed", "Enter a speed from 0 to 100."),
            FormFieldRule.DbThreshold => IsFiniteNumber(value, -200, 0) ? null : L("validationDbThreshold", "Enter a level from -200 to 0 dB."),
            FormFieldRule.DbIntegerThreshold => IsInteger(value, -200, 0) ? null : L("validationDbIntegerThreshold", "Enter a whole-number level from -200 to 0 dB."),
            FormFieldRule.Port => IsInteger(value, 1, 65535) ? null : L("validationPort", "Enter a port from 1 to 65535."),
            FormFieldRule.Latency => IsInteger(value, 0, 3600000) ? null : L("validationLatency", "Enter latency from 0 to 3600000 ms."),
            FormFieldRule.Bitrate => BitrateRegex().IsMatch(value) ? null : L("validationBitrate", "Use a bitrate such as 128k, 6M, or 128000."),
            FormFieldRule.FrameRate => IsFrameRate(value) ? null : L("validationFrameRate", "Use source, auto, a positive number, or a fraction such as 30000/1001."),
            FormFieldRule.CaptureFrameRate =>
                double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var captureRate)
                && double.IsFinite(captureRate) && captureRate >= 1 && captureRate <= 240
                    ? null
                    : L("validationCaptureFrameRate", "Enter a frame rate from 1 to 240."),
            FormFieldRule.AudioTrack => value.Equals("auto", StringComparison.OrdinalIgnoreCase)
                || IsInteger(value, 0)
                    ? null
                    : L("validationAudioTrack", "Use auto or a track number of 0 or greater."),
            FormFieldRule.IpAddress => IPAddress.TryParse(value, out _) ? null : L("validationIpAddress", "Enter a valid IPv4 or IPv6 address."),
            FormFieldRule.StreamAddress => IsStreamAddress(value) ? null : L("validationStreamAddress", "Enter a stream URL or host:port."),
            FormFieldRule.StreamDestination => StreamAddressRegex().IsMatch(value)
                ? null
                : L("validationStreamDestination", "Enter an output URL with a protocol, for example rtmp://host/live."),
            FormFieldRule.HttpAddress => IsHttpAddress(value) ? null : L("validationHttpAddress", "Enter a valid http:// or https:// address."),
            FormFieldRule.CameraAddress => IsCameraAddress(value) ? null : L("validationCameraAddress", "Enter an RTSP address or camera host[:port]."),
            FormFieldRule.Bandwidth => IsBandwidth(value) ? null : L("validationBandwidth", "Enter -1 or a whole number of 0 or greater."),
            FormFieldRule.Quality => IsInteger(value, 0, 63) ? null : L("validationQuality", "Enter a quality level from 0 to 63."),
            FormFieldRule.Dimension => IsInteger(value, 0, 16384) ? null : L("validationDimension", "Enter 0 (source) or a size up to 16384 pixels."),
            FormFieldRule.Gop => IsInteger(value, 1, 10000) ? null : L("validationGop", "Enter a GOP size from 1 to 10000."),
            FormFieldRule.AudioChannels => IsInteger(value, 0, 32) ? null : L("validationAudioChannels", "Enter 0 (source) or a channel count up to 32."),
            FormFieldRule.SampleRate => IsSampleRate(value) ? null : L("validationSampleRate", "Enter 0 (source) or a sample rate from 8000 to 384000 Hz."),
            FormFieldRule.GpuIndex => IsInteger(value, 0) ? null : L("validationGpuIndex", "Enter a GPU index of 0 or greater."),
            FormFieldRule.RestartInterval => IsInteger(value, 0, 1000000) ? null : L("validationRestartInterval", "Enter an interval from 0 to 1000000."),
            FormFieldRule.ClockTime => TimeOnly.TryParseExact(value, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)
                ? null
                : L("validationClockTime", "Use 24-hour time in HH:mm format."),
            FormFieldRule.DaysOfWeekList => IsIntegerList(value, 0, 6)
                ? null : L("validationDaysOfWeek", "Enter comma-separated day numbers from 0 (Sunday) to 6 (Saturday)."),
            FormFieldRule.DaysOfMonthList => IsIntegerList(value, 1, 31)
                ? null : L("validationDaysOfMonth", "Enter comma-separated day numbers from 1 to 31."),
            _ => null
        };
    }

    /// <summary>
    /// Runs on every rule change, not only the first, so a new rule is applied to the current text
    /// at once.
    /// </summary>
    private static void Attach(TextBox box)
    {
        if (!box.GetValue(IsHookedProperty))
        {
            // The flag is set before subscribing, so a later Attach on the same box only
            // revalidates.
            box.SetValue(IsHookedProperty, true);
            // The handlers read the rule again on each event through ValidateControl, so a later
            // rule change needs no rehooking.
            box.TextChanged += (_, _) => ValidateControl(box);
            box.LostFocus += (_, _) => ValidateControl(box);
        }

        // Validates immediately so text already in the box is checked against the new rule.
        ValidateControl(box);
    }

    private static void ValidateControl(TextBox box)
    {
        var message = Validate(GetRule(box), box.Text);
        // Passing null clears the error display; a one-element array shows the single message
        // below the box.
        DataValidationErrors.SetErrors(box, message is null ? null : new object[] { message });
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign but no separators or
    /// decimals, so "1,000" and "1.0" fail. Values outside the long range fail parsing rather than
    /// overflowing.
    /// </summary>
    private static bool IsInteger(string value, long min = long.MinValue, long max = long.MaxValue) =>
        long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
        && parsed >= min && parsed <= max;

    /// <summary>
    /// Float accepts exponents, so "1e2" parses as 100 and passes Speed. IsFinite is needed because
    /// TryParse succeeds on "Infinity" and "NaN".
    /// </summary>
    private static bool IsFiniteNumber(string value, double min, double max = double.MaxValue) =>
        double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
        && double.IsFinite(parsed) && parsed >= min && parsed <= max;

    /// <summary>Comma-separated list of integers, each inside [min, max].</summary>
    private static bool IsIntegerList(string value, int min, int max)
    {
        // TrimEntries turns "1, 3 ,5" into "1","3","5". A trailing comma, as in "1,2,", yields an
        // empty entry that the Length check rejects.
        var parts = value.Split(',', StringSplitOptions.TrimEntries);
        return parts.Length > 0 && parts.All(p => p.Length > 0 && IsInteger(p, min, max));
    }

    /// <summary>source | auto | positive number | positive fraction num/den.</summary>
    private static bool IsFrameRate(string value)
    {
        // Keywords match in any case, so "Source" and "AUTO" pass.
        if (value.Equals("source", StringComparison.OrdinalIgnoreCase)
            || value.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return true;

        var slash = value.IndexOf('/');
        // Taken only for exactly one slash that is not the first character. Input like "a/b/c"
        // skips this branch and then fails the plain parse below.
        if (slash > 0 && slash == value.LastIndexOf('/'))
        {
            if (double.TryParse(value[..slash], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var num)
                && double.TryParse(value[(slash + 1)..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var den)
                && num > 0d
                && den > 0d)
            {
                // Example: "30000/1001" gives about 29.97, which is at most 240, so it passes.
                // "1/0" is rejected earlier by den > 0.
                return num / den <= 240d;
            }

            // A single slash with unparsable or non-positive parts is rejected without trying the
            // whole-value parse.
            return false;
        }

        // A plain rate must lie in (0, 240]; "0" and "241" fail.
        return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rate)
            && rate > 0d && rate <= 240d;
    }

    private static bool IsHttpAddress(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && !string.IsNullOrWhiteSpace(uri.Host);

    /// <summary>FFmpeg protocol URL or plain host[:port] endpoint.</summary>
    private static bool IsStreamAddress(string value)
    {
        if (StreamAddressRegex().IsMatch(value))
            return true;

        var match = HostPortRegex().Match(value);
        return match.Success && IsInteger(match.Groups["port"].Value, 1, 65535);
    }

    /// <summary>RTSP URL for network cameras, or a bare host[:port] camera endpoint.</summary>
    private static bool IsCameraAddress(string value)
    {
        // Rejects whitespace anywhere before either branch runs.
        if (value.Any(char.IsWhiteSpace))
            return false;

        return value.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase)
            ? StreamAddressRegex().IsMatch(value)
            : CameraHostRegex().IsMatch(value);
    }

    /// <summary>
    /// Only the exact literal "-1" is allowed below zero; "-2" fails.
    /// </summary>
    private static bool IsBandwidth(string value) =>
        value == "-1" || IsInteger(value, 0);

    /// <summary>0 (keep source) or a sample rate in Hz.</summary>
    private static bool IsSampleRate(string value) =>
        IsInteger(value, 0, 0) || IsInteger(value, 8000, 384000);

    private static string L(string key, string fallback) => Localization.Get(key, fallback);

    /// <summary>
    /// Accepts a positive integer or decimal without a leading zero, or a 0.x value with a nonzero
    /// digit, plus one optional k/M/G suffix in either case. "128k", "1.5M" and "0.5M" pass; "0",
    /// "012k" and "128kb" fail.
    /// </summary>
    [GeneratedRegex(@"^(?:[1-9]\d*(?:\.\d+)?|0\.\d*[1-9]\d*)[kKmMgG]?$", RegexOptions.CultureInvariant)]
    private static partial Regex BitrateRegex();

    /// <summary>
    /// The scheme must start with a letter, followed by letters, digits, '+', '.' or '-'. The part
    /// after "://" must be non-empty with no whitespace or double quote.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9+.-]*://[^\s""]+$", RegexOptions.CultureInvariant)]
    private static partial Regex StreamAddressRegex();

    /// <summary>
    /// The host is a bracketed IPv6 made of hex digits and colons (for example "[::1]:9000") or a
    /// name starting with a letter or digit. The port is required, and an optional ?query may
    /// follow.
    /// </summary>
    [GeneratedRegex(@"^(?:\[[0-9A-Fa-f:]+\]|[A-Za-z0-9][A-Za-z0-9.-]*):(?<port>\d{1,5})(?:\?\S*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex HostPortRegex();

    /// <summary>
    /// Unlike HostPortRegex, the name must also end with a letter or digit, the port is optional,
    /// and a /path may follow; a single character such as "c" is a valid host.
    /// </summary>
    [GeneratedRegex(@"^(?:\[[0-9A-Fa-f:]+\]|[A-Za-z0-9](?:[A-Za-z0-9.-]*[A-Za-z0-9])?)(?::\d{1,5})?(?:/\S*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex CameraHostRegex();
}
