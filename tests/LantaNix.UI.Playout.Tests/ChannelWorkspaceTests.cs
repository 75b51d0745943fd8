using Avalonia.Headless.XUnit;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Playout.Tests;

/// <summary>Channels and groups through the workspace view model, the real client and the host.</summary>
public class ChannelWorkspaceTests
{
    private static PlayoutChannelItemViewModel[] Channels(PlayoutWorkspaceViewModel workspace) =>
        workspace.ChannelGroups.SelectMany(group => group.Channels).ToArray();

    [AvaloniaFact]
    public async Task ChannelAndGroupLifeCycleHoldsTheFreeTiersOneChannel()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            workspace.BeginGroupSetupCommand.Execute(null);
            workspace.NewGroupName = "News";
            await workspace.SaveGroupCommand.ExecuteAsync(null);
            Assert.Contains(workspace.GroupOptions, option => option.Name == "News");

            workspace.BeginChannelSetupCommand.Execute(null);
            workspace.NewChannelName = "One";
            await workspace.SaveChannelCommand.ExecuteAsync(null);
            Assert.Null(workspace.SetupErrorText);
            var channel = Assert.Single(Channels(workspace));
            Assert.Equal("One", channel.Name);

            // The Free tier keeps one playout channel: the host refuses a second.
            workspace.BeginChannelSetupCommand.Execute(null);
            workspace.NewChannelName = "Two";
            await workspace.SaveChannelCommand.ExecuteAsync(null);
            Assert.NotNull(workspace.SetupErrorText);
            Assert.Single(Channels(workspace));

            // Renaming or placing the channel is a reconfiguration: it needs the channel's on-air media first.
            workspace.OpenChannelCommand.Execute(channel);
            workspace.EditedChannelName = "One renamed";
            workspace.SelectedPlacementGroupOption = workspace.GroupOptions.Single(option => option.Name == "News");
            await workspace.SaveChannelPlacementCommand.ExecuteAsync(null);
            Assert.NotNull(workspace.SetupErrorText);
            Assert.Equal("One", Assert.Single(Channels(workspace)).Name);
            workspace.CancelSetupCommand.Execute(null);

            workspace.OpenChannelCommand.Execute(channel);
            workspace.BeginDeleteChannelCommand.Execute(null);
            await workspace.ConfirmDeleteChannelCommand.ExecuteAsync(null);
            Assert.Empty(Channels(workspace));
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }
}
