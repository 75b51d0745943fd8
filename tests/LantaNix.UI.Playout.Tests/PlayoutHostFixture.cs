using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using LantaNix.Core.Abstractions.Services;
using LantaNix.UI.Desktop.Services;
using LantaNix.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(LantaNix.UI.Playout.Tests.PlayoutHostFixture))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaNix.UI.Playout.Tests;

/// <summary>
/// The workspace behind the desktop's gate: the desktop's services under a scratch home (so the
/// launcher's data folder, ~/.lantanix/playout, is a temporary one), Debian's ffmpeg laid out where
/// the launcher points --runtime, and the real host started by DesktopPlayoutHostLauncher.
/// </summary>
public sealed class PlayoutHostFixture
{
    private static readonly Lazy<IServiceProvider> Services = new(() =>
    {
        var home = Path.Combine(Path.GetTempPath(), "lantanix-playout-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        // The pipe's Unix socket lies in the temp folder: the run's own keeps another run's host apart.
        Environment.SetEnvironmentVariable("TMPDIR", home);
        LayOutRuntime(Path.Combine(AppContext.BaseDirectory, "playout-runtime", "ffmpeg-8.0.1"));
        var program = typeof(LantaNix.UI.Desktop.App).Assembly.GetType("LantaNix.UI.Desktop.Program")!;
        return (IServiceProvider)program.GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
    });

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string DataDirectory => Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".lantanix", "playout");

    private static int? _hostProcessId;

    /// <summary>
    /// A workspace as MainViewModel builds it, connected to the host the launcher started; a fresh one
    /// starts on an empty data folder, so each test owns the Free tier's one channel.
    /// </summary>
    public static async Task<PlayoutWorkspaceViewModel> OpenAsync(bool fresh = true)
    {
        var auth = Services.Value.GetRequiredService<IAuthService>();
        if (fresh && _hostProcessId is { } left) await EndAsync(left);
        if (fresh && Directory.Exists(DataDirectory)) Directory.Delete(DataDirectory, true);
        var launcher = new DesktopPlayoutHostLauncher();
        var launch = await launcher.EnsureStartedAsync();
        Assert.True(launch.Succeeded, launch.ErrorMessage);
        _hostProcessId ??= launch.ProcessId;
        var workspace = new PlayoutWorkspaceViewModel(launcher: launcher, accessProvider: auth.GetPlayoutAccess);
        // The pipe answers while the host is still starting; the workspace polls as its monitor would.
        for (var i = 0; i < 60 && !workspace.IsHostReady; i++)
        {
            await workspace.RefreshCommand.ExecuteAsync(null);
            if (!workspace.IsHostReady) await Task.Delay(500);
        }
        if (!workspace.IsHostReady) await StopHostAsync(workspace);
        Assert.True(workspace.IsHostReady, $"{workspace.HostStatusText}: {workspace.HostStatusDetails}");
        return workspace;
    }

    /// <summary>Ends the host the launcher started with SIGTERM, as at a shutdown of the machine.</summary>
    public static async Task StopHostAsync(PlayoutWorkspaceViewModel workspace)
    {
        await workspace.DisposeAsync();
        if (_hostProcessId is { } id) await EndAsync(id);
    }

    /// <summary>Waits for the host to end by itself (a shutdown it accepted); the next OpenAsync starts another.</summary>
    public static async Task WaitForHostExitAsync()
    {
        try
        {
            using var host = Process.GetProcessById(_hostProcessId!.Value);
            await host.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        }
        catch (ArgumentException)
        {
            // Already ended and reaped.
        }
        _hostProcessId = null;
    }

    private static async Task EndAsync(int id)
    {
        _hostProcessId = null;
        using var host = Process.GetProcessById(id);
        Process.Start("kill", ["-TERM", id.ToString()])!.WaitForExit();
        await host.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
    }

    // README's layout: links to Debian's tools and a runtime-manifest.json with their SHA-256 and version.
    private static void LayOutRuntime(string directory)
    {
        Directory.CreateDirectory(directory);
        var files = new List<object>();
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var path = Path.Combine(directory, tool);
            if (!File.Exists(path)) File.CreateSymbolicLink(path, "/usr/bin/" + tool);
            using var stream = File.OpenRead(path);
            var version = Process.Start(new ProcessStartInfo(path, "-version") { RedirectStandardOutput = true })!
                .StandardOutput.ReadLine()!.Split(' ')[2];
            files.Add(new { Tool = tool, Path = tool, Sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), Version = version });
        }
        File.WriteAllText(Path.Combine(directory, "runtime-manifest.json"), JsonSerializer.Serialize(new
        {
            SchemaVersion = 1, RuntimeVersion = "debian", SourceUrl = "apt:ffmpeg", ArchiveSha256 = "", Files = files
        }));
    }
}
