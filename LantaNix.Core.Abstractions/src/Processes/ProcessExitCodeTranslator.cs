namespace LantaNix.Core.Abstractions.Processes;

/// <summary>
/// Utility to translate process exit codes into human-readable hints.
/// Recognises both Unix-convention codes (0-255) and Windows NTSTATUS
/// codes returned as int32.
/// </summary>
public static class ProcessExitCodeTranslator
{
	/// <summary>
	/// Captures an optional minus sign and digits, and matches any letter case.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex ExitCodePattern =
		new(@"exited with code (-?\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns a human-readable hint for a process exit code, or null when
    /// the code is 0 (normal exit) or -1.
    /// </summary>
    public static string? Describe(int exitCode)
    {
        // The exit code is reinterpreted as unsigned before formatting, so -1 shows as 0xFFFFFFFF.
        var hex = $"0x{unchecked((uint)exitCode):X8}";
        return exitCode switch
        {
            0 => null,
            -1 => null,

            // NTSTATUS codes returned as negative int32 (Windows convention)
            -1073741819 => $"{hex} STATUS_ACCESS_VIOLATION — the process crashed reading/writing invalid memory (segfault). Could be a corrupt binary, an incompatible codec, or a driver issue.",
            -1073741515 => $"{hex} STATUS_DLL_NOT_FOUND — the executable could not load one of its DLL dependencies. Check that the Program path points to a complete FFmpeg build with all its .dll files in the same folder.",
            -1073741511 => $"{hex} STATUS_ENTRYPOINT_NOT_FOUND — a DLL was found but doesn't export a symbol the .exe needs. Usually means the bundled DLLs are a wrong version.",
            -1073741701 => $"{hex} STATUS_INVALID_IMAGE_FORMAT — 32/64-bit mismatch or a DLL is corrupted. Make sure the .exe and its DLLs are the same bitness as your OS.",
            -1073741502 => $"{hex} STATUS_DLL_INIT_FAILED — a DLL loaded but its initialization crashed. Runtime conflict with another loaded module.",
            -1073741571 => $"{hex} STATUS_STACK_OVERFLOW — the process ran out of stack (infinite recursion or huge local buffer).",
            -1073741510 => $"{hex} STATUS_CONTROL_C_EXIT — process was killed by Ctrl+C / console control event.",
            -1073740791 => $"{hex} STATUS_STACK_BUFFER_OVERRUN — /GS cookie check failed; the process detected memory corruption and aborted.",
            1073807364 => $"{hex} DBG_TERMINATE_PROCESS — the process was terminated from outside (TerminateProcess by another process, a job object or the host), not by its own error.",

            // Unix-style codes
            1 => $"{hex} (1) Generic error — FFmpeg failed. Check the stderr tail for the real reason.",
            2 => $"{hex} (2) Misuse of shell built-ins / bad arguments.",
            69 => $"{hex} (69) Service unavailable — often a refused connection to the input URL.",
            126 => $"{hex} (126) Cannot execute — permission denied or not an executable.",
            127 => $"{hex} (127) Command not found — usually the Program path is wrong.",
            130 => $"{hex} (130) Terminated by SIGINT (Ctrl+C).",
            137 => $"{hex} (137) Killed by SIGKILL (OOM killer or explicit kill -9).",
            139 => $"{hex} (139) Segmentation fault (SIGSEGV).",
            143 => $"{hex} (143) Terminated by SIGTERM.",
            255 => $"{hex} (255) Generic failure — often ffprobe / ffmpeg couldn't find the input.",

            _ => $"{hex} ({exitCode}) — unrecognized exit code."
        };
    }

    /// <summary>
    /// Append a hex + human-readable interpretation to a log line containing
    /// "exited with code N".
    /// </summary>
    public static string Explain(string text)
    {
        // Null, empty or whitespace input comes back as it was.
        if (string.IsNullOrWhiteSpace(text)) return text;

        // Only the first "exited with code" occurrence is explained.
        var m = ExitCodePattern.Match(text);
        if (!m.Success) return text;

        // The code is parsed as long so that unsigned-style values above int.MaxValue still parse.
        if (!long.TryParse(m.Groups[1].Value, out var code)) return text;
        // Both signed and unsigned 32-bit forms are accepted. Anything outside that range is left
        // untouched.
        if (code < int.MinValue || code > uint.MaxValue) return text;

        // The unchecked cast wraps unsigned values, so 4294967295 becomes -1 and gets no hint.
        var hint = Describe((int)code);
        if (hint == null) return text;

        // Avoid duplicating the hint if it's already in the string
        if (text.Contains(hint, StringComparison.Ordinal)) return text;

        // Trailing whitespace is trimmed so the hint follows the text directly.
        return text.TrimEnd() + " — " + hint;
    }
}
