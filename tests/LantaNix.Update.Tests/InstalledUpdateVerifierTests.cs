/*
 * Tests InstalledUpdateVerifier against in-memory full packages. ReadAsync takes the expected file
 * list from a package whose id, version and channel match. VerifyAndHoldAsync compares an
 * installed folder with that list and, on success, returns a disposable hold. Each test instance
 * gets its own temporary current folder, which Install fills and Dispose removes. Package is also
 * reused by the update service and loopback feed tests.
 */
using System.IO.Compression;
using System.Text;
using LantaNix.Update;

namespace LantaNix.Update.Tests;

public sealed class InstalledUpdateVerifierTests : IDisposable
{
    private readonly string _current = Directory.CreateTempSubdirectory("lantanix-current-").FullName;

    /// <summary>A Velopack-shaped full package: a nuspec and the app's files under lib/app/.</summary>
    internal static MemoryStream Package(string channel = "win-x64", params (string Name, string Text)[] files)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after disposing the archive, which is when the zip's
        // central directory is written. The rewind at the end lets readers start at byte 0.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Add(string name, string text)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
            Add("LantaNix.nuspec", $"<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd\"><metadata><id>LantaNix</id><version>2.0.0</version><channel>{channel}</channel></metadata></package>");
            // Without explicit files the package holds two app files, which is why ReadAsync
            // reports a FileCount of 2; the nuspec is not counted.
            foreach (var (name, text) in files.Length > 0 ? files : [("lib/app/LantaNix.UI.Desktop.exe", "exe"), ("lib/app/runtimes/a.dll", "dll")])
                Add(name, text);
        }
        stream.Position = 0;
        return stream;
    }

    private void Install(string relative, string text)
    {
        var path = Path.Combine(_current, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public async Task Installed_tree_matching_the_package_is_verified_and_a_changed_or_missing_file_is_not()
    {
        var expected = await InstalledUpdateVerifier.ReadAsync(Package(), "LantaNix", "2.0.0", "win-x64", CancellationToken.None);
        Assert.Equal(2, expected.FileCount);

        // Installed paths are relative to the app root, matching entries under lib/app/; the hold
        // is disposed straight away so the files are not kept held.
        Install("LantaNix.UI.Desktop.exe", "exe");
        Install("runtimes/a.dll", "dll");
        (await expected.VerifyAndHoldAsync(_current, CancellationToken.None)).Dispose();

        // A change of letter case alone is enough to fail verification.
        Install("runtimes/a.dll", "DLL");
        await Assert.ThrowsAsync<InvalidDataException>(() => expected.VerifyAndHoldAsync(_current, CancellationToken.None));
        File.Delete(Path.Combine(_current, "runtimes/a.dll"));
        await Assert.ThrowsAsync<InvalidDataException>(() => expected.VerifyAndHoldAsync(_current, CancellationToken.None));
    }

    [Fact]
    public async Task Package_for_another_release_or_with_an_unsafe_name_is_refused()
    {
        // The channel must match exactly, so win-x64-playout is refused when win-x64 is wanted.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            InstalledUpdateVerifier.ReadAsync(Package("win-x64-playout"), "LantaNix", "2.0.0", "win-x64", CancellationToken.None));
        // An entry name containing .. is refused as early as ReadAsync.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            InstalledUpdateVerifier.ReadAsync(Package("win-x64", ("lib/app/../Update.exe", "x")), "LantaNix", "2.0.0", "win-x64", CancellationToken.None));
    }

    public void Dispose() => Directory.Delete(_current, recursive: true);
}
