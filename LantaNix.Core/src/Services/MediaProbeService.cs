/*
 * Runs ffmpeg as a child process against a media address and turns its stderr log into a short
 * ProbeResult. ProbeAsync decodes one second into a null output and reads the first video and
 * audio stream lines from the log. GrabFrameAsync writes a single frame to a file and judges
 * success by that file existing with a non-zero size. Both go through RunAsync, which enforces the
 * timeout and kills the process tree. When nothing useful is found, both fall back to ExtractError
 * to pick a readable line from the log.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LantaNix.Core.Services;

public sealed class MediaProbeService
{
    /// <summary>
    /// Captures the codec name after "Video:" and the first "WxH" run of 2 to 5 digits that follows
    /// it. For example, "Stream #0:0: Video: h264 (High), yuv420p, 1920x1080" gives codec h264, w
    /// 1920 and h 1080.
    /// </summary>
    static readonly Regex VideoLine = new(@"Stream #\d+:\d+.*?: Video: (?<codec>[A-Za-z0-9_]+).*?(?<w>\d{2,5})x(?<h>\d{2,5})", RegexOptions.Compiled);
    static readonly Regex AudioLine = new(@"Stream #\d+:\d+.*?: Audio: (?<codec>[A-Za-z0-9_]+)", RegexOptions.Compiled);

    public async Task<ProbeResult> ProbeAsync(string ffmpegPath, string url, TimeSpan timeout, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return new ProbeResult(false, "", "empty address");
        // "-t 1" limits decoding to one second and "-f null -" discards the output, so only the
        // log matters. "-loglevel info" keeps the Stream lines that the regexes read.
        var args = "-hide_banner -loglevel info -i " + QuoteArg(url) + " -t 1 -f null -";
        var (_, stderr, timedOut) = await RunAsync(ffmpegPath, args, timeout, ct);
        if (timedOut) return new ProbeResult(false, "", "no response within the timeout");

        var vm = VideoLine.Match(stderr);
        var am = AudioLine.Match(stderr);
        // One matching stream is enough. Video 1280x720 h264 with audio aac gives "1280x720 h264 +
        // aac", and audio alone gives just "aac".
        if (vm.Success || am.Success)
        {
            var parts = new List<string>();
            if (vm.Success) parts.Add($"{vm.Groups["w"].Value}x{vm.Groups["h"].Value} {vm.Groups["codec"].Value}");
            if (am.Success) parts.Add(am.Groups["codec"].Value);
            return new ProbeResult(true, string.Join(" + ", parts), "");
        }
        return new ProbeResult(false, "", ExtractError(stderr));
    }

    public async Task<ProbeResult> GrabFrameAsync(string ffmpegPath, string url, int width, string destination, TimeSpan timeout, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return new ProbeResult(false, "", "empty address");
        // "scale=W:-2" makes ffmpeg derive the height from the aspect ratio, rounded to an even
        // number. A width of zero or less keeps the source size.
        var scale = width > 0 ? $" -vf \"scale={width}:-2\"" : "";
        var args = $"-hide_banner -loglevel info -i {QuoteArg(url)} -frames:v 1{scale} -y {QuoteArg(destination)}";
        var (code, stderr, timedOut) = await RunAsync(ffmpegPath, args, timeout, ct);
        if (timedOut) return new ProbeResult(false, "", "no response within the timeout");

        var fi = new FileInfo(destination);
        // Success is judged by the output file rather than the exit code. The size is shown in
        // whole KB, so 45000 bytes gives "43 KB".
        if (fi.Exists && fi.Length > 0) return new ProbeResult(true, $"{fi.Length / 1024} KB", "");
        return new ProbeResult(false, "", ExtractError(stderr, code));
    }

    /// <summary>
    /// Wraps the value in double quotes using the Windows command-line escaping rules. Backslashes
    /// stay single unless they come before a quote or the closing quote. For example, C:\dir\
    /// becomes "C:\dir\\" and a"b becomes "a\"b".
    /// </summary>
    private static string QuoteArg(string value)
    {
        var sb = new System.Text.StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\') { backslashes++; continue; }
            // Pending backslashes before a quote are doubled plus one so that the quote itself
            // stays literal; before any other character they are written unchanged.
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(c);
        }
        // Trailing backslashes are doubled so that they cannot escape the closing quote.
        sb.Append('\\', backslashes * 2).Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Starts the executable, or "ffmpeg" from PATH when no path is given. It returns the exit
    /// code, the stderr text and whether the wait was cancelled. A failed start or any other
    /// exception yields code -1 with a message in place of stderr.
    /// </summary>
    private static async Task<(int code, string stderr, bool timedOut)> RunAsync(string ffmpegPath, string args, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = string.IsNullOrWhiteSpace(ffmpegPath) ? "ffmpeg" : ffmpegPath,
            Arguments = args,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        Process? proc = null;
        var stderr = new System.Text.StringBuilder();
        try
        {
            proc = Process.Start(psi);
            if (proc is null) return (-1, "cannot start ffmpeg", false);

            // Both pipes are drained concurrently before waiting, so a full output buffer cannot
            // block the child.
            var readErr = proc.StandardError.ReadToEndAsync(ct);
            var readOut = proc.StandardOutput.ReadToEndAsync(ct);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            // Cancellation from either the timeout or ct lands in the catch below, and both are
            // reported as timed out.
            try { await proc.WaitForExitAsync(timeoutCts.Token); }
            catch (OperationCanceledException)
            {
                KillQuietly(proc);
                return (-1, stderr.ToString(), true);
            }
            stderr.Append(await readErr);
            return (proc.ExitCode, stderr.ToString(), false);
        }
        catch (Exception ex)
        {
            return (-1, ex.Message, false);
        }
        finally
        {
            // Runs on every path, so a still-running process tree is killed and the handle
            // released even after an exception.
            if (proc is not null) { KillQuietly(proc); proc.Dispose(); }
        }
    }

    private static void KillQuietly(Process p)
    {
        // Exceptions from a process that has already exited or cannot be accessed are ignored.
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
    }

    /// <summary>
    /// Scans from the last line backwards, skipping progress ("frame=") and prompt lines. It
    /// returns the latest line containing a known failure word, otherwise the last non-empty line.
    /// Empty stderr gives the exit-code message, which reads "-1" when ProbeAsync omits the code.
    /// </summary>
    private static string ExtractError(string stderr, int exitCode = -1)
    {
        var lines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            var l = lines[i];
            if (l.StartsWith("frame=", StringComparison.Ordinal)) continue;
            if (l.StartsWith("Press [q]", StringComparison.Ordinal)) continue;
            if (l.Contains("Error", StringComparison.OrdinalIgnoreCase)
                || l.Contains("Invalid", StringComparison.OrdinalIgnoreCase)
                || l.Contains("failed", StringComparison.OrdinalIgnoreCase)
                || l.Contains("refused", StringComparison.OrdinalIgnoreCase)
                || l.Contains("No such", StringComparison.OrdinalIgnoreCase)
                || l.Contains("timed out", StringComparison.OrdinalIgnoreCase))
                return l;
        }
        return lines.Count > 0 ? lines[^1] : $"ffmpeg exited with {exitCode}";
    }
}
