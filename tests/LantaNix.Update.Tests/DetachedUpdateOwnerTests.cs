/*
 * Checks the refusals of the detached update owner. The helper program, launched through dotnet
 * with an unknown flag or (off Windows) even the protocol flag, must exit with code 2 and mention
 * the private update protocol. RunAsync must throw on a bad request line without writing any
 * output, and must also refuse to run inside the installation and off Windows. Requests come from
 * UpdateJournalTests.Request and are serialised with the owner's own JSON options, so each bad
 * line differs from a good one only by its intended damage.
 */
using System.Diagnostics;
using System.Text.Json;
using LantaNix.Update;

namespace LantaNix.Update.Tests;

public sealed class DetachedUpdateOwnerTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "lantanix-install");

    [Fact]
    public async Task Helper_program_refuses_a_launch_outside_its_private_protocol_with_exit_2()
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "LantaNix.Update.Owner.dll");
        foreach (var args in new[] { new[] { "--stdio-v1" }, ["--other"] })
        {
            // Reading stderr to the end before waiting for exit keeps the child from blocking on a
            // full pipe.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(helper);
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            // Off Windows even the right flag is refused, as the program says.
            Assert.Equal(2, process.ExitCode);
            Assert.Contains("private update protocol", error);
        }
    }

    /// <summary>
    /// Four bad lines: an empty line, a bare protocol version, a package name that climbs out of
    /// its folder, and an unknown Extra property added by brace replacement.
    /// </summary>
    public static TheoryData<string> BadRequests => new()
    {
        "",
        "{\"ProtocolVersion\":1}",
        Line(UpdateJournalTests.Request(Root) with { PackageFileName = "../Update.exe" }),
        Line(UpdateJournalTests.Request(Root)).Replace("}", ",\"Extra\":1}"),
    };

    private static string Line(DetachedUpdateRequest request) => JsonSerializer.Serialize(request, DetachedUpdateOwner.RequestJson);

    [Theory]
    [MemberData(nameof(BadRequests))]
    public async Task Owner_refuses_a_request_it_cannot_trust_before_touching_the_installation(string line)
    {
        var output = new StringWriter();
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            DetachedUpdateOwner.RunAsync(new StringReader(line), output, AppContext.BaseDirectory, CancellationToken.None));
        Assert.Empty(output.ToString());
    }

    [Fact]
    public async Task Owner_refuses_to_run_inside_the_installation_and_off_Windows()
    {
        var line = Line(UpdateJournalTests.Request(Root));
        // Using a folder under Root as the base directory puts the owner inside the installation.
        // InvalidOperationException is expected even off Windows, so this check comes before the
        // platform check.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            DetachedUpdateOwner.RunAsync(new StringReader(line), TextWriter.Null, Path.Combine(Root, "current"), CancellationToken.None));
        if (!OperatingSystem.IsWindows())
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() =>
                DetachedUpdateOwner.RunAsync(new StringReader(line), TextWriter.Null, AppContext.BaseDirectory, CancellationToken.None));
    }
}
