/*
 * Produces a stable 16-character machine identifier by hashing an OS-provided machine ID with
 * SHA-256. When no ID can be read, it hashes the machine name plus the user name instead.
 * GetMachineId computes this once under a lock and caches it, and IsMachineIdReliable triggers the
 * same computation and reports whether the OS ID was found. Each platform reader catches its own
 * errors and returns null, so the fallback takes over.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using LantaNix.Core.Abstractions.Services;
using Microsoft.Win32;

namespace LantaNix.Core.Services;

/// <summary>
/// Cross-platform hardware identifier:
/// Windows → HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid
/// Linux   → /etc/machine-id (or /var/lib/dbus/machine-id)
/// macOS   → IOPlatformUUID via ioreg
/// Fallback: MachineName + UserName
/// Result is SHA-256 hashed and truncated to 16 hex chars (8 bytes).
/// </summary>
public sealed class HardwareIdService : IHardwareIdService
{
    private string? _cached;
    private bool _reliable;
    private readonly object _lock = new();

    public string GetMachineId()
    {
        // Double-checked: the unlocked read avoids locking after the first call, and the check
        // inside the lock stops two racing callers from computing twice.
        if (_cached is not null) return _cached;
        lock (_lock)
        {
            if (_cached is not null) return _cached;
            var raw = ReadPlatformIdentifier();
            // Recorded together with the hash so IsMachineIdReliable reports which input produced
            // it.
            _reliable = raw is not null;
            _cached = HashShort(raw ?? Fallback());
            return _cached;
        }
    }

    /// <summary>False while the fallback (name+user pair) is in use.</summary>
    public bool IsMachineIdReliable
    {
        get
        {
            // Forces the computation so _reliable is meaningful even before anyone asked for the
            // ID.
            GetMachineId();
            return _reliable;
        }
    }

    private static string? ReadPlatformIdentifier()
    {
        try
        {
            // Only these three systems are read; any other OS, or an exception, yields null and
            // thus the fallback.
            if (OperatingSystem.IsWindows()) return ReadWindowsMachineGuid();
            if (OperatingSystem.IsLinux()) return ReadLinuxMachineId();
            if (OperatingSystem.IsMacOS()) return ReadMacIoPlatformUuid();
        }
        catch { /* fall through */ }
        return null;
    }

    /// <summary>
    /// Depends on the current machine name and user, so it changes if either changes; this is why
    /// it counts as unreliable.
    /// </summary>
    private static string Fallback() => Environment.MachineName + "|" + Environment.UserName;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadWindowsMachineGuid()
    {
        try
        {
            // Only a non-blank string value is accepted; anything else falls through to running
            // reg.exe.
            if (Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid",
                    null) is string g && g.Trim().Length > 0)
                return g.Trim();
        }
        catch { /* fall through to reg.exe */ }

        try
        {
            // reg prints a line containing the value name, "REG_SZ" and then the GUID; the text
            // after REG_SZ is taken.
            string outText = RunProcess("reg",
                "query HKLM\\SOFTWARE\\Microsoft\\Cryptography /v MachineGuid", 10_000);
            foreach (var line in outText.Split('\n', '\r'))
            {
                int idx = line.IndexOf("REG_SZ", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // 6 is the length of "REG_SZ", so the slice starts right after it.
                    string v = line[(idx + 6)..].Trim();
                    if (v.Length > 0) return v;
                }
            }
        }
        catch { /* fall through */ }

        return null;
    }

    private static string? ReadLinuxMachineId()
    {
        // The systemd path is tried first, then the D-Bus location; the first existing non-empty
        // file wins.
        foreach (var p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(p))
                {
                    string t = File.ReadAllText(p).Trim();
                    if (t.Length > 0) return t;
                }
            }
            catch { /* try next */ }
        }
        return null;
    }

    private static string? ReadMacIoPlatformUuid()
    {
        try
        {
            string tool = RunProcess("ioreg",
                "-rd1 -c IOPlatformExpertDevice", 3_000);
            foreach (var line in tool.Split('\n'))
            {
                // The value lies between the first double quote after '=' and the last double
                // quote on the line.
                if (!line.Contains("IOPlatformUUID")) continue;
                int eq = line.IndexOf('=');
                int q1 = line.IndexOf('"', eq + 1);
                int q2 = line.LastIndexOf('"');
                if (q1 >= 0 && q2 > q1)
                    return line[(q1 + 1)..q2];
            }
        }
        catch { /* fall through */ }
        return null;
    }

    private static string RunProcess(string fileName, string arguments, int timeoutMs)
    {
        using var p = Process.Start(new ProcessStartInfo
        {
            FileName               = fileName,
            Arguments              = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true
        });
        if (p is null) return "";
        // On timeout the process is killed and an empty string is returned, which the callers
        // treat as no identifier found.
        if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { /* best effort */ } return ""; }
        // Read AFTER exit, within the timeout: the caller declares 3000-10000 ms
        // and expects the command to be killed if it overruns.
        return p.StandardOutput.ReadToEnd();
    }

    private static string HashShort(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        var sb = new StringBuilder(16);
        // Only the first 8 of the 32 hash bytes are kept, each as two uppercase hex digits, giving
        // 16 characters.
        for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("X2"));
        return sb.ToString();
    }
}
