using System.Runtime.InteropServices;
using LantaNix.Core.Abstractions.Platform;

namespace LantaNix.Update;

/// <summary>
/// Admits a starting program into its installation: on Windows it takes the installation's
/// shared runtime lease, which an update in progress or one left unverified refuses; the lease is
/// held until the returned guard is disposed. Elsewhere there is no installation barrier and the
/// start is admitted without a guard.
/// </summary>
public static class UpdateStartupGuard
{
    public static bool TryAcquire(string baseDirectory, Action<string> showMessage, out IDisposable? guard)
    {
        guard = null;
        if (!OperatingSystem.IsWindows())
            return true;
        try
        {
            guard = InstallationUpdateBarrier.ForExecutableDirectory(baseDirectory).AcquireRuntime();
            return true;
        }
        catch (Exception ex) when (ex is InstallationUpdateUnresolvedException or InstallationUninstalledException)
        {
            showMessage(ex.Message);
            return false;
        }
        catch (IOException)
        {
            // The exclusive update lease is held: the updater is replacing the installation.
            showMessage("An update is being installed. Start the application again when it has finished.");
            return false;
        }
    }

    /// <summary>Tells the user why the program did not start: a message box on Windows, standard error elsewhere.</summary>
    public static void ShowMessage(string message)
    {
        if (OperatingSystem.IsWindows())
            _ = MessageBoxW(IntPtr.Zero, message, "LantaNix", 0x10);
        else
            Console.Error.WriteLine(message);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
