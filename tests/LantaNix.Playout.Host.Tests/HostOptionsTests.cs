/*
 * Tests host command-line parsing (case-insensitive names, the last value winning, range checks)
 * and the single-instance lock on a data folder.
 */
using LantaNix.Playout.Host;

namespace LantaNix.Playout.Host.Tests;

public class HostOptionsTests
{
    [Fact]
    public void Parse_reads_name_value_pairs_case_insensitively_with_the_last_value_winning()
    {
        // "--DATA first" followed by "--data data" leaves "data": names match in any case and a
        // later value replaces an earlier one.
        var options = HostOptions.Parse(["--DATA", "first", "--data", "data", "--pipe", "test-pipe", "--runtime", "rt",
            "--run-for-seconds", "5", "--encoder-probe-seconds", "9", "--service-mode", "TRUE", "--language", "de"]);

        // Directory options are resolved to full paths.
        Assert.Equal(Path.GetFullPath("data"), options.DataDirectory);
        Assert.Equal(Path.GetFullPath("rt"), options.RuntimeDirectory);
        Assert.Equal("test-pipe", options.PipeName);
        Assert.Equal(TimeSpan.FromSeconds(5), options.RunFor);
        Assert.Equal(9, options.EncoderProbeSeconds);
        Assert.True(options.ServiceMode);
        Assert.Equal("de", options.Language);
        Assert.Equal(Path.Combine(options.DataDirectory, "playout.db"), options.DatabasePath);
        // "TRUE" enables service mode, but "yes" leaves it off.
        Assert.False(HostOptions.Parse(["--service-mode", "yes"]).ServiceMode);
    }

    [Theory]
    [InlineData("--data")]
    [InlineData("data", "dir")]
    [InlineData("--pipe", "a/b")]
    [InlineData("--run-for-seconds", "0")]
    [InlineData("--run-for-seconds", "604801")]
    [InlineData("--run-for-seconds", "soon")]
    [InlineData("--encoder-probe-seconds", "601")]
    public void Parse_refuses_malformed_or_out_of_range_options(params string[] args)
    {
        // Cases are a name with no value, a bare word without dashes, a pipe name containing a
        // slash, run seconds of 0, 604801 or a non-number, and probe seconds of 601.
        Assert.ThrowsAny<Exception>(() => HostOptions.Parse(args));
    }
}

public class StartupSequenceTests
{
    [Fact]
    public void Only_one_host_holds_a_data_folder_at_a_time()
    {
        // A fresh temporary folder, so no other holder of the lock exists.
        var data = Directory.CreateTempSubdirectory("lantanix-lock-").FullName;
        using (var first = StartupSequence.TryAcquireSingleInstance(data))
        {
            Assert.NotNull(first);
            // While the first lock is held, a second attempt returns null rather than throwing.
            Assert.Null(StartupSequence.TryAcquireSingleInstance(data));
        }
        // Disposing the first holder releases the folder, so it can be taken again.
        using var again = StartupSequence.TryAcquireSingleInstance(data);
        Assert.NotNull(again);
    }
}
