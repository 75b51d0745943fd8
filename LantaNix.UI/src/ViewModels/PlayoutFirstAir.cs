using System.Globalization;
using System.Text;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>What the first-air setup is asked to build: one channel from one source to one destination.</summary>
public sealed record FirstAirRequest(string ChannelName, string FormatPreset, string SourceUrl, string? DestinationUrl);

/// <summary>One choice the setup made on the operator's behalf, shown once it has run.</summary>
public sealed record FirstAirChoice(string Label, string Value);

/// <summary>The first-air form's starting values.</summary>
public static class LocalFirstAirDefaults
{
    public const string RecommendedChannelName = "Channel 1";
    public const int SrtLatencyMilliseconds = 120;
}

/// <summary>The rules behind the first-air setup: which addresses it accepts and what it picks for the new channel.</summary>
public static class PlayoutFirstAir
{
    public const string DayStart = "06:00";

    /// <summary>"Srt", "Rtmp", "Rtsp", "Udp" or "Hls" (an http(s) .m3u8 playlist); null for anything else.</summary>
    public static string? ResolveSourceProtocol(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)) return null;
        return uri.Scheme.ToLowerInvariant() switch
        {
            "srt" => "Srt",
            "rtmp" => "Rtmp",
            "rtsp" => "Rtsp",
            "udp" => "Udp",
            "http" or "https" when uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) => "Hls",
            _ => null,
        };
    }

    /// <summary>"Udp", "Srt" or "Rtmp"; null for anything else, an empty address included.</summary>
    public static string? ResolveDestinationProtocol(string? url)
    {
        var protocol = ResolveSourceProtocol(url);
        return protocol is "Udp" or "Srt" or "Rtmp" ? protocol : null;
    }

    /// <summary>The first thing wrong with the request, or null: "name", "source", "destination-missing" or "destination".</summary>
    public static string? Validate(FirstAirRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ChannelName)) return "name";
        if (ResolveSourceProtocol(request.SourceUrl) is null) return "source";
        if (string.IsNullOrWhiteSpace(request.DestinationUrl)) return "destination-missing";
        return ResolveDestinationProtocol(request.DestinationUrl) is null ? "destination" : null;
    }

    /// <summary>Latency 20–8000 ms; a mode written in the address must be the chosen one.</summary>
    public static bool ValidSrtSettings(string? url, string mode, int latencyMilliseconds)
    {
        if (latencyMilliseconds is < 20 or > 8000) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0].Equals("mode", StringComparison.OrdinalIgnoreCase)
                && !Uri.UnescapeDataString(parts[1]).Equals(mode, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>No passphrase, or 10–79 UTF-8 bytes without control characters.</summary>
    public static bool ValidSrtPassphrase(string passphrase) =>
        passphrase.Length == 0
        || (Encoding.UTF8.GetByteCount(passphrase) is >= 10 and <= 79 && !passphrase.Any(char.IsControl));

    public static int ConnectTimeoutMilliseconds(string? protocol) => protocol == "Hls" ? 10_000 : 5_000;

    public static double FrameRate(string formatPreset) => Preset(formatPreset).FrameRate;

    public static long FullDayFrames(string formatPreset) => (long)Math.Round(FrameRate(formatPreset) * 24 * 60 * 60);

    /// <summary>A software H.264 rate that suits the picture size.</summary>
    public static int SuggestedVideoBitrateKbps(string formatPreset) => Preset(formatPreset).Height switch
    {
        >= 2160 => 20_000,
        >= 1080 => 8_000,
        >= 720 => 5_000,
        _ => 2_500,
    };

    /// <summary>The broadcast day in progress in the channel's zone, days starting at <see cref="DayStart"/>.</summary>
    public static string CurrentBroadcastDate(DateTimeOffset utcNow, string timeZoneId)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        var local = TimeZoneInfo.ConvertTime(utcNow, zone);
        var day = DateOnly.FromDateTime(local.DateTime);
        if (TimeOnly.FromDateTime(local.DateTime) < TimeOnly.Parse(DayStart, CultureInfo.InvariantCulture)) day = day.AddDays(-1);
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static IEnumerable<FirstAirChoice> DescribeChoices(FirstAirRequest request)
    {
        var preset = Preset(request.FormatPreset);
        yield return new(Localization.Get("playoutFirstAirChoiceFormat", "Picture"), $"{preset.Width}×{preset.Height}, {preset.FrameRate:0.##} fps");
        yield return new(Localization.Get("playoutFirstAirChoiceTimeZone", "Time zone"), TimeZoneInfo.Local.DisplayName);
        yield return new(Localization.Get("playoutFirstAirChoiceDayStart", "Broadcast day starts"), DayStart);
        yield return new(Localization.Get("playoutFirstAirChoiceSource", "Source"), $"{ResolveSourceProtocol(request.SourceUrl)?.ToUpperInvariant()} {request.SourceUrl}");
        yield return new(Localization.Get("playoutFirstAirChoiceOutput", "Output"),
            $"H.264 {SuggestedVideoBitrateKbps(request.FormatPreset)} kbps, AAC 128 kbps → {request.DestinationUrl}");
        yield return new(Localization.Get("playoutFirstAirChoiceRecovery", "After a failure"), Localization.Get("playoutRecoverySlate", "Show the slate and wait"));
    }

    private static PlayoutFormatPresets.Preset Preset(string formatPreset) =>
        PlayoutFormatPresets.All.FirstOrDefault(preset => preset.Id == formatPreset) ?? PlayoutFormatPresets.All[0];
}
