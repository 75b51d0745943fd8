using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;

namespace LantaNix.UI.Views.Components.Modules;

/// <summary>
/// Best-effort "Check source" helper for the module forms: a Test button probes the
/// address currently typed in the form and reports whether a stream answers. Results
/// are advisory feedback next to the button.
/// </summary>
internal static class FormProbe
{
    /// <summary>
    /// One shared instance serves every form for the life of the process.
    /// </summary>
    private static readonly MediaProbeService Probe = new();

    /// <summary>
    /// ffmpeg binary the probe runs through: the form path wins, then the app-wide
    /// ffmpeg path, then a PATH lookup.
    /// </summary>
    public static string ResolveFfmpeg(string? formPath, IAppService? appService) =>
        string.IsNullOrWhiteSpace(formPath) ? appService?.FfmpegPath ?? "ffmpeg" : formPath;

    public static async Task RunCheckAsync(Button button, TextBlock status, string ffmpegPath, string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            Show(status, Localization.Get("probeNoUrl", "Enter an address first"), false);
            return;
        }

        button.IsEnabled = false;
        Show(status, Localization.Get("probeChecking", "Checking…"), null);
        try
        {
            // Each check is limited to 15 seconds.
            var result = await Probe.ProbeAsync(ffmpegPath, url, TimeSpan.FromSeconds(15));
            Show(
                status,
                result.Ok
                    ? Localization.Get("probeOk", "Stream found") + ": " + result.Summary
                    : Localization.Get("probeFailed", "No stream") + ": " + result.Error,
                result.Ok);
        }
        catch (Exception ex)
        {
            // An unexpected exception is shown as raw text in the warning color instead of
            // escaping to the caller.
            Show(status, ex.Message, false);
        }
        finally
        {
            // Re-enabled in finally so the button comes back after success, failure or an
            // exception.
            button.IsEnabled = true;
        }
    }

    public static void Show(TextBlock status, string text, bool? ok = null)
    {
        status.Text = text;
        status.IsVisible = !string.IsNullOrEmpty(text);
        // null means in progress or neutral and gets grey; false covers both a missing address and
        // a failed probe.
        status.Foreground = ok is true
            ? new SolidColorBrush(Color.Parse("#2e7d32"))   // soft green
            : ok is false
                ? new SolidColorBrush(Color.Parse("#b5892f"))   // muted amber
                : new SolidColorBrush(Color.Parse("#888888"));
    }
}
