using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using LantaNix.Core.Abstractions.Platform;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace LantaNix.Update;

/// <summary>
/// Admits a starting program into its installation: on Windows it takes the installation's
/// shared runtime lease, which an update in progress or one left unverified refuses; the lease is
/// held until the returned guard is disposed. An update left unverified is first handed to
/// <see cref="InterruptedUpdateRecovery"/> with its release as the feed describes it. Elsewhere
/// there is no installation barrier and the start is admitted without a guard.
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
        catch (InstallationUpdateUnresolvedException ex)
        {
            if (TryRecover(baseDirectory))
                return TryAcquire(baseDirectory, showMessage, out guard);
            showMessage(ex.Message);
            return false;
        }
        catch (InstallationUninstalledException ex)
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

    /// <summary>
    /// Recovers the update named by the pending marker when its journal, the installed files and
    /// the feed's full release all agree; any doubt leaves the installation refused.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool TryRecover(string baseDirectory)
    {
        try
        {
            var barrier = InstallationUpdateBarrier.ForExecutableDirectory(baseDirectory);
            var operationId = Guid.ParseExact(File.ReadLines(barrier.PendingPath).Skip(1).First(), "D");
            using var first = JsonDocument.Parse(File.ReadLines(Path.Combine(barrier.RootDirectory, $"lantanix-update-{operationId:N}.jsonl")).First());
            string Field(string name) => first.RootElement.GetProperty(name).GetString() ?? "";
            var channel = Field("Channel");
            var feed = VelopackChannel.ResolveFeedUrl(channel);
            IUpdateSource source = Uri.TryCreate(feed, UriKind.Absolute, out var uri) && !uri.IsFile
                ? new SimpleWebSource(uri)
                : new SimpleFileSource(new DirectoryInfo(uri?.LocalPath ?? feed));
            var release = source.GetReleaseFeed(NullVelopackLogger.Instance, Field("ApplicationId"), channel, null, null)
                .GetAwaiter().GetResult().Assets
                .Single(asset => asset.Type == VelopackAssetType.Full && asset.FileName == Field("PackageFileName"));
            InterruptedUpdateRecovery.RecoverAsync(baseDirectory, operationId, release, channel).GetAwaiter().GetResult();
            return true;
        }
        catch (Exception)
        {
            // Whatever stopped the recovery, the installation stays refused and the user is told.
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
