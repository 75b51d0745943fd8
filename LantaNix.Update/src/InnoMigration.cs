using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace LantaNix.Update;

/// <summary>
/// Moves a machine from the older Inno Setup installation to the Velopack one: removes the Inno
/// copy through its own silent uninstaller, once, and points autostart entries that still start the
/// old copy at the running executable.
/// </summary>
[SupportedOSPlatform("windows")]
public static class InnoMigration
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string DoneFile = "inno-migration.done";

    /// <summary>
    /// Null when there was nothing to do (no Inno copy, or already tried); "ok" when the copy was
    /// removed; otherwise a short failure code.
    /// </summary>
    public static string? Run(string dataPath)
    {
        var done = Path.Combine(dataPath, DoneFile);
        if (File.Exists(done))
            return null;
        var uninstaller = FindUninstaller();
        if (uninstaller is null)
            return null;
        string result;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(uninstaller)
            {
                ArgumentList = { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART" },
                UseShellExecute = false,
            });
            if (process is null)
                result = "not_started";
            else if (!process.WaitForExit(TimeSpan.FromMinutes(5)))
                result = "timeout";
            else
                result = process.ExitCode == 0 ? "ok" : "exit_" + process.ExitCode;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            result = "not_started";
        }
        // Tried once: a failed removal is reported, not repeated at every start.
        File.WriteAllText(done, result);
        return result;
    }

    /// <summary>Rewrites Run entries that start another copy of this executable so they start this one.</summary>
    public static void RepointAutostart(string currentExe, Action<Exception>? onError = null)
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (run is null)
                return;
            var name = Path.GetFileName(currentExe);
            foreach (var value in run.GetValueNames())
            {
                if (run.GetValue(value) is not string command)
                    continue;
                var (exe, arguments) = SplitCommand(command);
                if (!string.Equals(Path.GetFileName(exe), name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFullPath(exe), Path.GetFullPath(currentExe), StringComparison.OrdinalIgnoreCase))
                    continue;
                run.SetValue(value, $"\"{currentExe}\"{arguments}");
            }
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
        }
    }

    /// <summary>The quiet uninstaller of an Inno Setup entry ("..._is1") for this product.</summary>
    private static string? FindUninstaller()
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var root = hive.OpenSubKey(UninstallKey);
            if (root is null)
                continue;
            foreach (var keyName in root.GetSubKeyNames().Where(k => k.EndsWith("_is1", StringComparison.OrdinalIgnoreCase)))
            {
                using var key = root.OpenSubKey(keyName);
                if (key?.GetValue("DisplayName") is string display &&
                    display.StartsWith("LantaNix", StringComparison.OrdinalIgnoreCase) &&
                    key.GetValue("UninstallString") is string command)
                {
                    var exe = SplitCommand(command).Exe;
                    if (File.Exists(exe))
                        return exe;
                }
            }
        }
        return null;
    }

    private static (string Exe, string Arguments) SplitCommand(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            return end < 0 ? (command.Trim('"'), "") : (command[1..end], command[(end + 1)..]);
        }
        var exeIndex = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeIndex < 0 ? (command, "") : (command[..(exeIndex + 4)], command[(exeIndex + 4)..]);
    }
}
