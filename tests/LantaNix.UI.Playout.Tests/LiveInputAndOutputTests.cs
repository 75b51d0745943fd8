/*
 * Exercises one channel's live inputs and output variants, plus the first-air setup, through the
 * playout workspace view model against a host from PlayoutHostFixture. RunWithChannelAsync creates
 * and enters a single channel, hands the workspace to a test body, then deletes every channel and
 * stops the host even when the body throws. The live input test sends a real MPEG-TS stream with
 * an ffmpeg process to a loopback UDP port so the probe can see it connect. Each step sets edit
 * fields on the workspace, runs a command and checks SetupErrorText or the probe result.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Playout.Tests;

/// <summary>Live inputs and outputs of one channel through the workspace view model, the real client and the host.</summary>
public class LiveInputAndOutputTests
{
    /// <summary>
    /// The channel must be entered before the job runs, because the live input and output sections
    /// act on the entered channel.
    /// </summary>
    private static async Task RunWithChannelAsync(Func<PlayoutWorkspaceViewModel, Task> job)
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            workspace.BeginChannelSetupCommand.Execute(null);
            workspace.NewChannelName = "Inputs";
            await workspace.SaveChannelCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // Single fails here if the host kept anything other than exactly one channel.
            await workspace.EnterChannelCommand.ExecuteAsync(workspace.ChannelGroups.SelectMany(group => group.Channels).Single());
            await job(workspace);
        }
        finally
        {
            // ToArray copies the channels first, since each delete changes the groups being
            // walked.
            foreach (var channel in workspace.ChannelGroups.SelectMany(group => group.Channels).ToArray())
            {
                workspace.OpenChannelCommand.Execute(channel);
                workspace.BeginDeleteChannelCommand.Execute(null);
                await workspace.ConfirmDeleteChannelCommand.ExecuteAsync(null);
            }
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused loopback port; the socket is
    /// disposed on return, freeing the port for the host and the sender to use.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Fills the live input form and saves it; Single on the protocol options throws unless exactly
    /// one option has that Id, such as "Udp" or "Srt".
    /// </summary>
    private static async Task SaveLiveInputAsync(PlayoutWorkspaceViewModel workspace, string name, string protocol, string uri)
    {
        workspace.LiveInputName = name;
        workspace.SelectedLiveInputProtocol = workspace.LiveInputProtocolOptions.Single(option => option.Id == protocol);
        workspace.LiveInputSourceUri = uri;
        await workspace.SaveLiveInputCommand.ExecuteAsync(null);
    }

    [AvaloniaFact]
    public Task LiveInputIsCreatedProbedOnALoopbackStreamUpdatedAndDeleted() => RunWithChannelAsync(async workspace =>
    {
        // The same port is used for the input's URI and for the ffmpeg sender below, so the probe
        // listens where the stream arrives.
        var port = FreeUdpPort();
        await workspace.ShowLiveInputsSectionCommand.ExecuteAsync(null);
        workspace.BeginAddLiveInputCommand.Execute(null);
        await SaveLiveInputAsync(workspace, "Feed", "Udp", $"udp://127.0.0.1:{port}");
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        var feed = Assert.Single(workspace.LiveInputs);

        // Nothing sends yet: the probe reports the input as not connected.
        await workspace.ProbeLiveInputCommand.ExecuteAsync(feed);
        // LastLiveInputProbe holds the result of the most recent probe; Connected is false while
        // nothing is sending.
        Assert.False(workspace.LastLiveInputProbe!.Connected);

        // ffmpeg generates a 320x240, 25 fps test pattern and a sine tone, encodes them as MPEG-2
        // video and MP2 audio in MPEG-TS, and sends them in real time (-re) for at most 60
        // seconds.
        using var sender = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -re -f lavfi -i testsrc=s=320x240:r=25 -f lavfi -i sine -t 60 -c:v mpeg2video -c:a mp2 -f mpegts udp://127.0.0.1:{port}?pkt_size=1316")
            { RedirectStandardError = true })!;
        try
        {
            await workspace.ProbeLiveInputCommand.ExecuteAsync(feed);
            // On failure, the probe's Detail becomes the assertion message.
            Assert.True(workspace.LastLiveInputProbe!.Connected, workspace.LastLiveInputProbe.Detail);
        }
        finally { sender.Kill(); }

        workspace.EditLiveInputCommand.Execute(feed);
        // Saving after EditLiveInput updates the existing input in place; the list still holds one
        // input, now named "Feed two".
        await SaveLiveInputAsync(workspace, "Feed two", "Udp", $"udp://127.0.0.1:{port}");
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        Assert.Equal("Feed two", Assert.Single(workspace.LiveInputs).Name);

        // The Free tier keeps one live input per channel.
        workspace.BeginAddLiveInputCommand.Execute(null);
        await SaveLiveInputAsync(workspace, "Second", "Udp", $"udp://127.0.0.1:{port}");
        // A second input is refused and the list stays at one.
        Assert.NotNull(workspace.SetupErrorText);
        Assert.Single(workspace.LiveInputs);

        // SRT is received by the pinned native SRT runtime (a Windows srt.dll), not laid out here: the probe says so.
        workspace.EditLiveInputCommand.Execute(workspace.LiveInputs.Single());
        // The connect timeout is set while editing, before the input is saved as SRT below.
        workspace.LiveInputConnectTimeoutMilliseconds = 250;
        await SaveLiveInputAsync(workspace, "Contribution", "Srt", "srt://127.0.0.1:9000");
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        await workspace.ProbeLiveInputCommand.ExecuteAsync(workspace.LiveInputs.Single());
        // Only the start of Detail is checked, since the text after it can vary.
        Assert.StartsWith("The SRT source failed during connection", workspace.LastLiveInputProbe!.Detail);

        // An SRT passphrase needs the machine's secret store, which exists only on Windows.
        workspace.EditLiveInputCommand.Execute(workspace.LiveInputs.Single());
        workspace.LiveInputPassphrase = "a-long-passphrase";
        await SaveLiveInputAsync(workspace, "Contribution", "Srt", "srt://127.0.0.1:9000");
        // The expected text comes from PlayoutHostCodes.Describe for the host's code, so the test
        // follows any change to the wording shown for that code.
        Assert.Equal(PlayoutHostCodes.Describe("live_input.authentication.protection_unavailable", null), workspace.SetupErrorText);

        workspace.EditLiveInputCommand.Execute(workspace.LiveInputs.Single());
        workspace.BeginDeleteLiveInputCommand.Execute(null);
        await workspace.ConfirmDeleteLiveInputCommand.ExecuteAsync(null);
        // Deleting goes through two commands, BeginDelete then ConfirmDelete, with the input
        // opened for editing first.
        Assert.Empty(workspace.LiveInputs);
    });

    [AvaloniaFact]
    public Task OutputVariantAndEndpointAreEditedAndPreflightReportsTheirIssues() => RunWithChannelAsync(async workspace =>
    {
        // Capabilities come from the host's encoder probe of Debian's ffmpeg.
        await workspace.ShowOutputsSectionCommand.ExecuteAsync(null);
        // The codec and encoder option lists must be filled once the outputs section is shown.
        Assert.NotEmpty(workspace.OutputVideoCodecOptions);
        Assert.NotEmpty(workspace.OutputEncoderOptions);

        workspace.BeginAddOutputVariantCommand.Execute(null);
        workspace.OutputVariantName = "Main";
        await workspace.SaveOutputVariantCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        var variant = Assert.Single(workspace.OutputVariants);

        // A variant with nowhere to send reports it in preflight.
        await workspace.RunOutputPreflightCommand.ExecuteAsync(null);
        // The preflight messages without an endpoint are kept to compare with the run after the
        // endpoint is added.
        var withoutEndpoint = workspace.OutputPreflightIssues.Select(issue => issue.Message).ToArray();
        Assert.NotEmpty(withoutEndpoint);

        // The endpoint is added under the variant passed as the command parameter.
        workspace.BeginAddOutputEndpointCommand.Execute(variant);
        workspace.OutputEndpointName = "Loopback";
        workspace.SelectedOutputProtocol = workspace.OutputProtocolOptions.Single(option => option.Id == "Udp");
        workspace.OutputDestination = $"udp://127.0.0.1:{FreeUdpPort()}";
        await workspace.SaveOutputEndpointCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        // The nested Single calls require exactly one variant holding exactly one endpoint.
        var endpoint = Assert.Single(Assert.Single(workspace.OutputVariants).Endpoints);

        workspace.EditOutputEndpointCommand.Execute(endpoint);
        workspace.OutputEndpointName = "Loopback two";
        await workspace.SaveOutputEndpointCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        Assert.Equal("Loopback two", Assert.Single(workspace.OutputVariants.Single().Endpoints).Name);

        workspace.EditOutputVariantCommand.Execute(workspace.OutputVariants.Single());
        workspace.OutputVariantName = "Main HD";
        await workspace.SaveOutputVariantCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        Assert.Equal("Main HD", workspace.OutputVariants.Single().Name);

        await workspace.RunOutputPreflightCommand.ExecuteAsync(null);
        // Only a change in the message list is asserted, not a particular list of messages.
        Assert.NotEqual(withoutEndpoint, workspace.OutputPreflightIssues.Select(issue => issue.Message).ToArray());

        // The endpoint is deleted before its variant, and each delete needs its item opened for
        // editing first.
        workspace.EditOutputEndpointCommand.Execute(workspace.OutputVariants.Single().Endpoints.Single());
        workspace.BeginDeleteOutputEndpointCommand.Execute(null);
        await workspace.ConfirmDeleteOutputEndpointCommand.ExecuteAsync(null);
        Assert.Empty(workspace.OutputVariants.Single().Endpoints);
        workspace.EditOutputVariantCommand.Execute(workspace.OutputVariants.Single());
        workspace.BeginDeleteOutputVariantCommand.Execute(null);
        await workspace.ConfirmDeleteOutputVariantCommand.ExecuteAsync(null);
        Assert.Empty(workspace.OutputVariants);
    });

    [AvaloniaFact]
    public async Task FirstAirSrtPreflightStopsSetupBeforeAnyChannelExists()
    {
        // This test opens the workspace itself instead of using RunWithChannelAsync, because it
        // checks that no channel exists.
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            workspace.BeginFirstAirCommand.Execute(null);
            workspace.FirstAirChannelName = "First";
            workspace.FirstAirSourceUrl = "srt://127.0.0.1:9000";
            workspace.FirstAirDestinationUrl = "srt://127.0.0.1:9001";
            // RunFirstAir takes a channel name, a source URL and a destination URL; here both URLs
            // are SRT.
            await workspace.RunFirstAirCommand.ExecuteAsync(null);

            // The pinned native SRT runtime the host checks is not laid out beside Debian's ffmpeg.
            Assert.True(workspace.IsFirstAirStatusError);
            // The status text has to contain the host's described text for this code, so other
            // text may surround it.
            Assert.Contains(PlayoutHostCodes.Describe("first_air.srt_runtime_unavailable", null), workspace.FirstAirStatusText);
            // The failed check stops setup before a channel is created, so no group holds any
            // channel.
            Assert.Empty(workspace.ChannelGroups.SelectMany(group => group.Channels));
        }
        finally
        {
            // Only the host is stopped here; no channel was created that would need deleting.
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }
}
