using Avalonia.Headless.XUnit;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Playout.Tests;

/// <summary>A channel's schedule through the workspace view model, the real client and the host.</summary>
public class ScheduleWorkspaceTests
{
    private static async Task<PlayoutWorkspaceViewModel> OpenWithChannelAsync()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            if (!workspace.ChannelGroups.SelectMany(group => group.Channels).Any())
            {
                workspace.BeginChannelSetupCommand.Execute(null);
                workspace.NewChannelName = "Main";
                await workspace.SaveChannelCommand.ExecuteAsync(null);
            }
            await workspace.EnterChannelCommand.ExecuteAsync(workspace.ChannelGroups.SelectMany(group => group.Channels).Single());
            return workspace;
        }
        catch
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
            throw;
        }
    }

    private static async Task AddBlockAsync(PlayoutWorkspaceViewModel workspace, string name, string duration)
    {
        workspace.BeginAddScheduleBlockCommand.Execute(null);
        workspace.ScheduleBlockName = name;
        workspace.ScheduleBlockTargetDuration = duration;
        await workspace.SaveScheduleBlockCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
    }

    [AvaloniaFact]
    public async Task DraftSavesUndoesAndValidatesAndAFreshHostReadsItBack()
    {
        var workspace = await OpenWithChannelAsync();
        try
        {
            await workspace.CreateScheduleCommand.ExecuteAsync(null);
            Assert.True(workspace.HasScheduleDraft);
            await AddBlockAsync(workspace, "Morning", "00:30:00:00");
            await AddBlockAsync(workspace, "Noon", "01:00:00:00");
            Assert.Equal(["Morning", "Noon"], workspace.ScheduleBlocks.Select(block => block.Source.Name));

            await workspace.UndoScheduleEditCommand.ExecuteAsync(null);
            Assert.Equal(["Morning"], workspace.ScheduleBlocks.Select(block => block.Source.Name));
            await workspace.RedoScheduleEditCommand.ExecuteAsync(null);
            Assert.Equal(2, workspace.ScheduleBlocks.Count);

            await workspace.ValidateScheduleCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // The issues are listed; a channel without its emergency fallback media cannot publish.
            Assert.Contains(workspace.ScheduleIssues, issue => issue.Code == "block.underrun" && issue.IsWarning);
            Assert.Contains(workspace.ScheduleIssues, issue => issue.Code == "channel.fallback.not_set" && issue.IsBlocking);
            Assert.False(workspace.CanPublishSchedule);
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }

        // A fresh host on the same playout.db holds the channel and the saved draft.
        var reopened = await OpenWithChannelAsync();
        try
        {
            Assert.True(reopened.HasScheduleDraft);
            Assert.Equal(["Morning", "Noon"], reopened.ScheduleBlocks.Select(block => block.Source.Name));
        }
        finally
        {
            // A channel with schedule days is deleted only together with them.
            reopened.OpenChannelCommand.Execute(reopened.ChannelGroups.SelectMany(group => group.Channels).Single());
            reopened.BeginDeleteChannelCommand.Execute(null);
            await reopened.ConfirmDeleteChannelCommand.ExecuteAsync(null);
            Assert.True(reopened.CanDeleteChannelWithDays);
            await reopened.ConfirmDeleteChannelWithDaysCommand.ExecuteAsync(null);
            Assert.Empty(reopened.ChannelGroups.SelectMany(group => group.Channels));
            await PlayoutHostFixture.StopHostAsync(reopened);
        }
    }
}
