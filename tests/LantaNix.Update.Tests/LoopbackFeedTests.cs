/*
 * Runs one test through a live loopback server. The served package starts out tampered by flipping
 * its last byte, so the first download must fail and leave no file. The real bytes are then
 * served, and the same download must succeed byte for byte. A background loop answers the releases
 * JSON, the package and telemetry posts. Dispose closes the listener, clears the telemetry
 * variable and deletes the temporary folders.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;
using Velopack;
using Velopack.Locators;

namespace LantaNix.Update.Tests;

/// <summary>
/// The desktop's own path: UpdateService built as Program.cs builds it, against a Velopack feed
/// and a telemetry endpoint served by one HttpListener on 127.0.0.1.
/// </summary>
public sealed class LoopbackFeedTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("lantanix-data-").FullName;
    private readonly string _packages = Directory.CreateTempSubdirectory("lantanix-packages-").FullName;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Completes with the first telemetry body; continuations run asynchronously so the awaiting
    /// test does not run inside the listener loop.
    /// </summary>
    private readonly TaskCompletionSource<string> _telemetry = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The listener reads this field on each .nupkg request, so reassigning it changes what the
    /// next download receives.
    /// </summary>
    private byte[] _served = [];

    [Fact]
    public async Task Periodic_check_offers_the_newer_release_and_reports_it_and_the_download_refuses_a_tampered_package()
    {
        var package = InstalledUpdateVerifierTests.Package().ToArray();
        var asset = new
        {
            PackageId = "LantaNix", Version = "2.0.0", Type = "Full", FileName = "LantaNix-2.0.0-full.nupkg",
            SHA1 = Convert.ToHexString(SHA1.HashData(package)), SHA256 = Convert.ToHexString(SHA256.HashData(package)), Size = package.LongLength,
        };
        var releases = JsonSerializer.SerializeToUtf8Bytes(new { Assets = new[] { asset } });
        var tampered = (byte[])package.Clone();
        // Flipping the last byte keeps the size the same while both hashes stop matching the
        // feed's asset entry.
        tampered[^1] ^= 0xFF;
        _served = tampered;
        var feed = Serve(releases);
        // Program.cs runs VelopackApp first; the test's locator stands for an installed 1.0.0.
        VelopackApp.Build().SetLocator(new TestVelopackLocator("LantaNix", "1.0.0", _packages, null)).SetAutoApplyOnStartup(false).Run();
        // Set before UpdateService is built so that its telemetry goes to this listener.
        Environment.SetEnvironmentVariable("LANTANIX_TELEMETRY_URL", feed + "telemetry");
        using var service = new UpdateService(new UpdateServiceTests.Logger(), updateUrl: feed, channel: "win-x64", dataPath: _data);
        var checkedOnce = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        service.Checked += (_, _) => checkedOnce.TrySetResult();

        service.StartPeriodicChecks();
        await checkedOnce.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("2.0.0", service.Available?.Version);
        Assert.Contains("update_available", await _telemetry.Task.WaitAsync(TimeSpan.FromSeconds(20)));

        Assert.False(await service.DownloadAsync());
        Assert.False(File.Exists(Path.Combine(_packages, "LantaNix-2.0.0-full.nupkg")));

        _served = package;
        Assert.True(await service.DownloadAsync());
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(_packages, "LantaNix-2.0.0-full.nupkg")));
    }

    private string Serve(byte[] releases)
    {
        // Random.Shared.Next excludes its upper bound, so the port falls between 20000 and 59999.
        var prefix = $"http://127.0.0.1:{Random.Shared.Next(20000, 60000)}/";
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                if (path == "/telemetry")
                    _telemetry.TrySetResult(await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync());
                // Paths ending in .json get the releases, paths ending in .nupkg get the current
                // _served bytes, and everything else, telemetry included, gets an empty body.
                var body = path.EndsWith(".json") ? releases : path.EndsWith(".nupkg") ? _served : [];
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return prefix;
    }

    public void Dispose()
    {
        _listener.Close();
        Environment.SetEnvironmentVariable("LANTANIX_TELEMETRY_URL", null);
        Directory.Delete(_data, recursive: true);
        Directory.Delete(_packages, recursive: true);
    }
}
