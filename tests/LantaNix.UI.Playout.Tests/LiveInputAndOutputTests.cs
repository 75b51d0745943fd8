using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Playout.Tests;

/// <summary>Live inputs and outputs of one channel through the workspace view model, the real client and the host.</summary>
public class LiveInputAndOutputTests
{
    private static async Task RunWithChannelAsync(Func<PlayoutWorkspaceViewModel, Task> job)
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            workspace.BeginChannelSetupCommand.Execute(null);
            workspace.NewChannelName = "Inputs";
            await workspace.SaveChannelCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            await workspace.EnterChannelCommand.ExecuteAsync(workspace.ChannelGroups.SelectMany(group => group.Channels).Single());
            await job(workspace);
        }
        finally
        {
            foreach (var channel in workspace.ChannelGroups.SelectMany(group => group.Channels).ToArray())
            {
                workspace.OpenChannelCommand.Execute(channel);
                workspace.BeginDeleteChannelCommand.Execute(null);
                await workspace.ConfirmDeleteChannelCommand.ExecuteAsync(null);
            }
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }

    private static int FreeUdpPort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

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
        var port = FreeUdpPort();
        await workspace.ShowLiveInputsSectionCommand.ExecuteAsync(null);
        workspace.BeginAddLiveInputCommand.Execute(null);
        await SaveLiveInputAsync(workspace, "Feed", "Udp", $"udp://127.0.0.1:{port}");
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        var feed = Assert.Single(workspace.LiveInputs);

        // Nothing sends yet: the probe reports the input as not connected.
        await workspace.ProbeLiveInputCommand.ExecuteAsync(feed);
        Assert.False(workspace.LastLiveInputProbe!.Connected);

        using var sender = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -re -f lavfi -i testsrc=s=320x240:r=25 -f lavfi -i sine -t 60 -c:v mpeg2video -c:a mp2 -f mpegts udp://127.0.0.1:{port}?pkt_size=1316")
            { RedirectStandardError = true })!;
        try
        {
            await workspace.ProbeLiveInputCommand.ExecuteAsync(feed);
            Assert.True(workspace.LastLiveInputProbe!.Connected, workspace.LastLiveInputProbe.Detail);
        }
        finally { sender.Kill(); }

        workspace.EditLiveInputCommand.Execute(feed);
        await SaveLiveInputAsync(workspace, "Feed two", "Udp", $"udp://127.0.0.1:{port}");
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        Assert.Equal("Feed two", Assert.Single(workspace.LiveInputs).Name);

        // An SRT passphrase needs the machine's secret store, which exists only on Windows.
        workspace.BeginAddLiveInputCommand.Execute(null);
        workspace.LiveInputPassphrase = "a-long-passphrase";
        await SaveLiveInputAsync(workspace, "Contribution", "Srt", "srt://127.0.0.1:9000");
        Assert.NotNull(workspace.SetupErrorText);
        Assert.Single(workspace.LiveInputs);

        workspace.EditLiveInputCommand.Execute(workspace.LiveInputs.Single());
        workspace.BeginDeleteLiveInputCommand.Execute(null);
        await workspace.ConfirmDeleteLiveInputCommand.ExecuteAsync(null);
        Assert.Empty(workspace.LiveInputs);
    });
}
