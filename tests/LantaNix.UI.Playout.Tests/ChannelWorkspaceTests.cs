/*
 * Walks one channel and its groups through their life cycle with the playout workspace view model
 * against a host started by PlayoutHostFixture. Each step sets the workspace's edit fields, runs a
 * save, move or delete command, then reads SetupErrorText and the rebuilt ChannelGroups to see
 * what the host accepted. Refused steps are checked as much as accepted ones: a second channel, a
 * rename before on-air media is chosen, and deleting a group that still holds a channel. The
 * finally block stops the host whether or not an assertion fails.
 */
using Avalonia.Headless.XUnit;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Playout.Tests;

/// <summary>Channels and groups through the workspace view model, the real client and the host.</summary>
public class ChannelWorkspaceTests
{
    /// <summary>
    /// Flattens every group's channels into one array, so counts and Single checks cover channels
    /// in all groups at once.
    /// </summary>
    private static PlayoutChannelItemViewModel[] Channels(PlayoutWorkspaceViewModel workspace) =>
        workspace.ChannelGroups.SelectMany(group => group.Channels).ToArray();

    [AvaloniaFact]
    public async Task ChannelAndGroupLifeCycleHoldsTheFreeTiersOneChannel()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            // A group is created first so the channel can later be placed into it.
            workspace.BeginGroupSetupCommand.Execute(null);
            workspace.NewGroupName = "News";
            await workspace.SaveGroupCommand.ExecuteAsync(null);
            Assert.Contains(workspace.GroupOptions, option => option.Name == "News");

            workspace.BeginChannelSetupCommand.Execute(null);
            workspace.NewChannelName = "One";
            await workspace.SaveChannelCommand.ExecuteAsync(null);
            // A null SetupErrorText means the host accepted the save.
            Assert.Null(workspace.SetupErrorText);
            var channel = Assert.Single(Channels(workspace));
            Assert.Equal("One", channel.Name);

            // The Free tier keeps one playout channel: the host refuses a second.
            workspace.BeginChannelSetupCommand.Execute(null);
            workspace.NewChannelName = "Two";
            await workspace.SaveChannelCommand.ExecuteAsync(null);
            // The refusal shows up only as SetupErrorText; the channel list stays at one.
            Assert.NotNull(workspace.SetupErrorText);
            Assert.Single(Channels(workspace));

            // Renaming or placing the channel is a reconfiguration: it needs the channel's on-air media first.
            workspace.OpenChannelCommand.Execute(channel);
            workspace.EditedChannelName = "One renamed";
            workspace.SelectedPlacementGroupOption = workspace.GroupOptions.Single(option => option.Name == "News");
            await workspace.SaveChannelPlacementCommand.ExecuteAsync(null);
            Assert.NotNull(workspace.SetupErrorText);
            // The refused save leaves the stored name untouched, so the list still shows "One".
            Assert.Equal("One", Assert.Single(Channels(workspace)).Name);
            // Cancelling drops the pending edit before the settings are opened with on-air media
            // below.
            workspace.CancelSetupCommand.Execute(null);

            // With its slate, fallback and filler picked from the library, the rename and placement go through.
            await ScheduleWorkspaceTests.OpenSettingsWithOnAirMediaAsync(workspace, channel);
            workspace.EditedChannelName = "One renamed";
            workspace.SelectedPlacementGroupOption = workspace.GroupOptions.Single(option => option.Name == "News");
            await workspace.SaveChannelPlacementCommand.ExecuteAsync(null);
            // Passing the error text as the message puts the host's reason in the failure output
            // when the save is unexpectedly refused.
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // The channel is read again after the save, so the Contains lookup below uses the item
            // now in the groups.
            channel = Assert.Single(Channels(workspace));
            Assert.Equal(("One renamed", "News"), (channel.Name, workspace.ChannelGroups.Single(group => group.Channels.Contains(channel)).Name));

            // Groups are renamed and change places in the list.
            workspace.BeginGroupSetupCommand.Execute(null);
            workspace.NewGroupName = "Sport";
            await workspace.SaveGroupCommand.ExecuteAsync(null);
            workspace.OpenGroupCommand.Execute(workspace.ChannelGroups.Single(group => group.Name == "News"));
            workspace.EditedGroupName = "Headlines";
            await workspace.SaveGroupChangesCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // Before the move the groups read "Headlines", "Sport"; MoveGroupEarlier on "Sport"
            // swaps them to "Sport", "Headlines".
            Assert.Equal(["Headlines", "Sport"], workspace.ChannelGroups.Select(group => group.Name));
            await workspace.MoveGroupEarlierCommand.ExecuteAsync(workspace.ChannelGroups.Single(group => group.Name == "Sport"));
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            Assert.Equal(["Sport", "Headlines"], workspace.ChannelGroups.Select(group => group.Name));
            // The channel is read again after the group changes so the delete at the end acts on
            // the item now listed.
            channel = Assert.Single(Channels(workspace));

            // A group that holds a channel stays; an empty one is deleted.
            workspace.OpenGroupCommand.Execute(workspace.ChannelGroups.Single(group => group.Name == "Headlines"));
            workspace.BeginDeleteGroupCommand.Execute(null);
            await workspace.ConfirmDeleteGroupCommand.ExecuteAsync(null);
            // "Headlines" holds the channel, so its delete is refused and it stays in the list.
            Assert.NotNull(workspace.SetupErrorText);
            workspace.OpenGroupCommand.Execute(workspace.ChannelGroups.Single(group => group.Name == "Sport"));
            workspace.BeginDeleteGroupCommand.Execute(null);
            await workspace.ConfirmDeleteGroupCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // "Sport" holds nothing, so it goes and drops out of the group options too.
            Assert.DoesNotContain(workspace.GroupOptions, option => option.Name == "Sport");

            workspace.OpenChannelCommand.Execute(channel);
            workspace.BeginDeleteChannelCommand.Execute(null);
            await workspace.ConfirmDeleteChannelCommand.ExecuteAsync(null);
            // With the channel deleted no channel remains in any group.
            Assert.Empty(Channels(workspace));
        }
        finally
        {
            // Stopping the host in finally keeps a failed assertion from leaving the host running.
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }
}
