/*
 * Tests UpdateService against a local directory feed. Service writes a full 2.0.0 package and its
 * releases.win-x64.json file. It then builds the service with a factory for a
 * VerifiedUpdateManager whose locator stands for an installed 1.0.0 with its own packages folder.
 * The tests cover finding and downloading the release, a checksum mismatch, and install refusals:
 * with no admission hooks, with a gate that says no, and off Windows. Logger is a logger whose
 * every method does nothing, and the loopback tests share it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Update;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace LantaNix.Update.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _feed = Directory.CreateTempSubdirectory("lantanix-feed-").FullName;
    private readonly string _packages = Directory.CreateTempSubdirectory("lantanix-packages-").FullName;

    /// <summary>A local release feed (a Velopack releases file beside the package) with one full 2.0.0 release.</summary>
    private UpdateService Service(string? sha256 = null)
    {
        var package = InstalledUpdateVerifierTests.Package().ToArray();
        File.WriteAllBytes(Path.Combine(_feed, "LantaNix-2.0.0-full.nupkg"), package);
        var asset = new
        {
            PackageId = "LantaNix", Version = "2.0.0", Type = "Full", FileName = "LantaNix-2.0.0-full.nupkg",
            SHA1 = Convert.ToHexString(SHA1.HashData(package)), SHA256 = sha256 ?? Convert.ToHexString(SHA256.HashData(package)), Size = package.LongLength,
        };
        File.WriteAllText(Path.Combine(_feed, "releases.win-x64.json"), JsonSerializer.Serialize(new { Assets = new[] { asset } }));
        return new UpdateService(new Logger(), _feed, "win-x64", () => new VerifiedUpdateManager(
            new SimpleFileSource(new DirectoryInfo(_feed)), new UpdateOptions { ExplicitChannel = "win-x64" },
            new TestVelopackLocator("LantaNix", "1.0.0", _packages, null)));
    }

    [Fact]
    public async Task Check_finds_the_newer_release_and_download_verifies_it_into_the_packages_folder()
    {
        using var service = Service();

        Assert.True(await service.CheckForUpdateAsync());
        Assert.Equal("2.0.0", service.AvailableVersion);
        Assert.True(await service.DownloadAsync());
        Assert.True(File.Exists(Path.Combine(_packages, "LantaNix-2.0.0-full.nupkg")));
    }

    [Fact]
    public async Task Download_with_a_checksum_the_package_does_not_match_fails()
    {
        // The feed's SHA256 differs from the package's own, so the download is expected to fail.
        using var service = Service(sha256: new string('0', 64));
        Assert.False(await service.DownloadAsync());
    }

    [Fact]
    public async Task Install_is_held_back_without_admission_and_refused_by_the_gate_and_off_Windows()
    {
        using var service = Service();
        // With no gate or handoff hooks set, install is expected to return Blocked.
        Assert.Equal(UpdateInstallOutcome.Blocked, await service.DownloadAndInstallAsync());

        // The gate refuses with a code. NotReady is expected, with that code kept in
        // LastBlockingCode. RequestExitForUpdate throws if called, which proves that no exit was
        // requested.
        service.MaintenanceGate = _ => Task.FromResult(new MaintenanceVerdict(false, "update.rtmp_running"));
        service.PrepareHandoff = _ => Task.FromResult(new UpdateMaintenanceAdmission(MaintenanceVerdict.Allowed, new MemoryStream()));
        service.RequestExitForUpdate = () => throw new InvalidOperationException("exit must not be requested");
        Assert.Equal(UpdateInstallOutcome.NotReady, await service.DownloadAndInstallAsync());
        Assert.Equal("update.rtmp_running", service.LastBlockingCode);

        if (OperatingSystem.IsWindows())
            return;
        // Off Windows an allowed gate still ends in Failed, with update.failed as the blocking
        // code.
        service.MaintenanceGate = _ => Task.FromResult(MaintenanceVerdict.Allowed);
        Assert.Equal(UpdateInstallOutcome.Failed, await service.DownloadAndInstallAsync());
        Assert.Equal("update.failed", service.LastBlockingCode);
    }

    public void Dispose()
    {
        Directory.Delete(_feed, recursive: true);
        Directory.Delete(_packages, recursive: true);
    }

    internal sealed class Logger : ILoggerService
    {
        public void Log(string source, int logLevel, string message, Exception? exception = null) { }
        public void Trace(string source, string message) { }
        public void Debug(string source, string message) { }
        public void Info(string source, string message) { }
        public void Warning(string source, string message) { }
        public void Error(string source, string message, Exception? exception = null) { }
        public void Fatal(string source, string message, Exception? exception = null) { }
        public void Error(string source, string message, Exception exception, object context) { }
        public void Reconfigure() { }
    }
}
