/*
 * Drives PlayoutWorkspaceViewModel through its commands against a host started by
 * PlayoutHostFixture, under Avalonia's headless test runner. The helpers open a workspace on its
 * single channel, creating "Main" if there is none, add blocks, import clips through the
 * MediaLibraryTests helpers, and assign on-air media. Commands follow the order the UI uses: a
 * Begin command opens an editor, properties are set, then a Save or Confirm command sends the
 * change. Each test stops its host in a finally block. The first test then opens a second host
 * with fresh: false to read the stored channel and day back.
 */
using Avalonia.Headless.XUnit;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Playout.Tests;

/// <summary>A channel's schedule through the workspace view model, the real client and the host.</summary>
public class ScheduleWorkspaceTests
{
    /// <summary>
    /// fresh decides whether the host starts on a new store or reopens the existing one. The
    /// channel must end up as the only one, because Single fails on zero or several.
    /// </summary>
    private static async Task<PlayoutWorkspaceViewModel> OpenWithChannelAsync(bool fresh = true)
    {
        var workspace = await PlayoutHostFixture.OpenAsync(fresh);
        try
        {
            // A reopened host already holds the channel, so one is created only when the list is
            // empty.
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
            // Stops the host when setup fails, so a broken setup leaves no running host behind,
            // then rethrows the original failure.
            await PlayoutHostFixture.StopHostAsync(workspace);
            throw;
        }
    }

    /// <summary>
    /// duration is a timecode in hours, minutes, seconds and frames. A save error shows as the
    /// assertion message.
    /// </summary>
    private static async Task AddBlockAsync(PlayoutWorkspaceViewModel workspace, string name, string duration)
    {
        workspace.BeginAddScheduleBlockCommand.Execute(null);
        workspace.ScheduleBlockName = name;
        workspace.ScheduleBlockTargetDuration = duration;
        await workspace.SaveScheduleBlockCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
    }

    /// <summary>Imports a short lavfi clip through the media library and waits until it stands there.</summary>
    private static async Task<PlayoutMediaItemViewModel> ImportClipAsync(PlayoutWorkspaceViewModel workspace, string title)
    {
        workspace.BeginMediaImportCommand.Execute(null);
        // Each title gets its own folder from ClipFolder, so separate imports do not share files.
        workspace.AddPendingMediaFiles([MediaLibraryTests.MakeClip(MediaLibraryTests.ClipFolder(title), title + ".mp4")]);
        await workspace.ConfirmMediaImportCommand.ExecuteAsync(null);
        // The import finishes in the background; the helper waits until the item appears in the
        // library.
        return await MediaLibraryTests.WaitForItemAsync(workspace, title);
    }

    /// <summary>Imports a short clip and opens the channel's settings with it picked as slate, fallback and filler.</summary>
    internal static async Task OpenSettingsWithOnAirMediaAsync(PlayoutWorkspaceViewModel workspace, PlayoutChannelItemViewModel channel)
    {
        // One clip serves all three roles.
        var clip = await ImportClipAsync(workspace, "slate");
        workspace.OpenChannelCommand.Execute(channel);
        // Each pick command opens the media picker for its own role. Selecting the clip fills that
        // role and the loop moves on to the next one.
        foreach (var pick in new[] { workspace.PickDefaultSlateCommand, workspace.PickFallbackCommand, workspace.PickFillerCommand })
        {
            await pick.ExecuteAsync(null);
            Assert.True(workspace.IsMediaPickerOpen);
            workspace.SelectEventMediaCommand.Execute(clip);
        }
        // Only the fallback display is checked, as it stands for all three roles.
        Assert.Equal("slate", workspace.EditedFallbackDisplay);
    }

    [AvaloniaFact]
    public async Task DraftSavesUndoesValidatesPublishesAndAFreshHostReadsItBack()
    {
        var workspace = await OpenWithChannelAsync();
        try
        {
            // The day needs a draft before blocks can be added.
            await workspace.CreateScheduleCommand.ExecuteAsync(null);
            Assert.True(workspace.HasScheduleDraft);
            await AddBlockAsync(workspace, "Morning", "00:30:00:00");
            await AddBlockAsync(workspace, "Noon", "01:00:00:00");
            Assert.Equal(["Morning", "Noon"], workspace.ScheduleBlocks.Select(block => block.Source.Name));

            // Undo removes the last added block, "Noon", and redo brings it back.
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

            // With its slate, fallback and filler set in the channel settings, the day validates and publishes.
            await OpenSettingsWithOnAirMediaAsync(workspace, workspace.ChannelGroups.SelectMany(group => group.Channels).Single());
            // Settings are saved, then the channel is entered again so the schedule view reloads
            // with them.
            await workspace.SaveChannelPlacementCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            await workspace.EnterChannelCommand.ExecuteAsync(workspace.ChannelGroups.SelectMany(group => group.Channels).Single());
            // The morning block gets the clip as its event, picked from the library.
            workspace.BeginQuickAddScheduleEventCommand.Execute(workspace.ScheduleBlocks[0]);
            workspace.SelectedScheduleQuickAddItem = workspace.ScheduleQuickAddResults.Single(item => item.Title == "slate");
            await workspace.ConfirmScheduleQuickAddCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // Confirming leaves the quick-add panel open, so it is closed before the checks.
            workspace.CancelScheduleQuickAddCommand.Execute(null);
            Assert.Equal("slate", Assert.Single(workspace.ScheduleBlocks[0].Source.Events).Title);
            await workspace.ValidateScheduleCommand.ExecuteAsync(null);
            // On failure, the message lists the codes of the blocking issues.
            Assert.True(workspace.CanPublishSchedule, string.Join("; ", workspace.ScheduleIssues.Where(issue => issue.IsBlocking).Select(issue => issue.Code)));
            // Publishing needs its Begin and Confirm steps in that order.
            workspace.BeginPublishScheduleCommand.Execute(null);
            await workspace.ConfirmPublishScheduleCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            Assert.True(workspace.HasPublishedSchedule);
        }
        finally
        {
            // The host is stopped before reopening, so the second host starts on the stored data
            // alone.
            await PlayoutHostFixture.StopHostAsync(workspace);
        }

        // A fresh host on the same playout.db holds the channel and the published day.
        var reopened = await OpenWithChannelAsync(fresh: false);
        try
        {
            Assert.True(reopened.HasPublishedSchedule);
            // Publishing consumed the draft, leaving only the published version.
            Assert.False(reopened.HasScheduleDraft);
            Assert.Equal(["Morning", "Noon"], reopened.CurrentPublishedSchedule!.Blocks.Select(block => block.Name));
            Assert.Equal("slate", Assert.Single(reopened.CurrentPublishedSchedule.Blocks[0].Events).Title);

            // A published day stays as evidence of what aired (archived, its plan kept): the channel is not deleted with it.
            reopened.OpenChannelCommand.Execute(reopened.ChannelGroups.SelectMany(group => group.Channels).Single());
            reopened.BeginDeleteChannelCommand.Execute(null);
            // The plain delete is refused because the channel has days, which offers the delete
            // with days. That is refused too, because one day is published, so an error shows and
            // the channel stays.
            await reopened.ConfirmDeleteChannelCommand.ExecuteAsync(null);
            Assert.True(reopened.CanDeleteChannelWithDays);
            await reopened.ConfirmDeleteChannelWithDaysCommand.ExecuteAsync(null);
            Assert.NotNull(reopened.SetupErrorText);
            Assert.Single(reopened.ChannelGroups.SelectMany(group => group.Channels));
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(reopened);
        }
    }

    private static string[] BlockNames(PlayoutWorkspaceViewModel workspace) =>
        workspace.ScheduleBlocks.Select(block => block.Source.Name).ToArray();

    [AvaloniaFact]
    public async Task TemplateAndCopiedDayLayOutNewDaysThatTheWeekViewShows()
    {
        var workspace = await OpenWithChannelAsync();
        try
        {
            // The first day's date is kept as text, to be picked later as the copy source.
            var sourceDate = workspace.ScheduleDateText;
            await workspace.CreateScheduleCommand.ExecuteAsync(null);
            await AddBlockAsync(workspace, "Magazine", "00:45:00:00");

            await workspace.OpenScheduleTemplatesCommand.ExecuteAsync(null);
            workspace.ScheduleTemplateName = "Weekday";
            // The template is saved from the open day and takes its Magazine block.
            await workspace.SaveScheduleTemplateCommand.ExecuteAsync(null);
            var template = Assert.Single(workspace.ScheduleTemplates);

            // The template lays out the next day.
            await workspace.NextScheduleDayCommand.ExecuteAsync(null);
            Assert.Empty(workspace.ScheduleBlocks);
            workspace.SelectedScheduleTemplate = template;
            await workspace.ApplyScheduleTemplateCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            Assert.Equal(["Magazine"], BlockNames(workspace));

            // The day after is copied from the first day.
            await workspace.NextScheduleDayCommand.ExecuteAsync(null);
            workspace.BeginCopyScheduleDayCommand.Execute(null);
            // The picked-date source copies from an explicit date, here the first day parsed in
            // invariant culture.
            workspace.SelectedScheduleCopySource = workspace.ScheduleCopySources.Single(option => option.Id == "PickADate");
            workspace.ScheduleCopyPickedDate = DateTime.Parse(sourceDate, System.Globalization.CultureInfo.InvariantCulture);
            await workspace.ConfirmCopyScheduleDayCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            Assert.Equal(["Magazine"], BlockNames(workspace));

            workspace.ShowScheduleWeekViewCommand.Execute(null);
            // The week is refreshed and awaited here, so the checks below see loaded data.
            await workspace.RefreshScheduleWeekAsync(CancellationToken.None);
            // Only the third day, the one open now, is marked as open; it is a draft holding the
            // one copied block.
            var openDay = Assert.Single(workspace.ScheduleWeekDays, day => day.IsOpenDay);
            Assert.True(openDay.IsDraft && openDay.BlockCount == 1, openDay.State);
            Assert.Equal(7, workspace.ScheduleWeekDays.Count);

            workspace.BeginDeleteScheduleTemplateCommand.Execute(template);
            await workspace.ConfirmDeleteScheduleTemplateCommand.ExecuteAsync(null);
            Assert.Empty(workspace.ScheduleTemplates);

            // Days never published are deleted together with their channel.
            workspace.OpenChannelCommand.Execute(workspace.ChannelGroups.SelectMany(group => group.Channels).Single());
            workspace.BeginDeleteChannelCommand.Execute(null);
            await workspace.ConfirmDeleteChannelWithDaysCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // All three days were drafts, so all are deleted along with the channel: the first
            // day, the templated day and the copied day.
            Assert.Equal(3, workspace.DeletedScheduleDayCount);
            Assert.Empty(workspace.ChannelGroups.SelectMany(group => group.Channels));
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }

    [AvaloniaFact]
    public async Task PreviewingRulesOfAChannelWithoutRulesShowsTheEmptyStateAndNoError()
    {
        var workspace = await OpenWithChannelAsync();
        try
        {
            await workspace.CreateScheduleCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);

            await workspace.PreviewScheduleRulesCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // With no rules, the preview is empty and flagged as empty, and no error is shown.
            Assert.True(workspace.IsScheduleRulePreviewEmpty);
            Assert.Empty(workspace.ScheduleRulePreview);
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }

    [AvaloniaFact]
    public async Task RulesAreOrderedTogglesAndLayOutTheDraftFromTheLibrary()
    {
        var workspace = await OpenWithChannelAsync();
        try
        {
            var clip = await ImportClipAsync(workspace, "promo");
            workspace.EditMediaAssetCommand.Execute(clip);
            // The category is what the slot rule selects by. The channel is entered again
            // afterwards so the schedule view reloads.
            workspace.MediaAssetCategory = "Promos";
            await workspace.SaveMediaAssetCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            await workspace.EnterChannelCommand.ExecuteAsync(workspace.ChannelGroups.SelectMany(group => group.Channels).Single());
            await workspace.CreateScheduleCommand.ExecuteAsync(null);

            // A slot rule through the editor, then the default fill rule after it.
            workspace.BeginAddScheduleRuleCommand.Execute(null);
            workspace.ScheduleRuleName = "Evening promos";
            workspace.ScheduleRuleCategory = "Promos";
            (workspace.ScheduleRuleMonday, workspace.ScheduleRuleTuesday, workspace.ScheduleRuleWednesday, workspace.ScheduleRuleThursday,
                workspace.ScheduleRuleFriday, workspace.ScheduleRuleSaturday, workspace.ScheduleRuleSunday) = (true, true, true, true, true, true, true);
            await workspace.SaveScheduleRuleCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // The default fill rule is appended after the slot rule.
            await workspace.CreateDefaultFillRuleCommand.ExecuteAsync(null);
            Assert.Equal(2, workspace.ScheduleRules.Count);
            var fill = workspace.ScheduleRules[1];
            // Moving the fill rule earlier puts it first, and the toggle then disables it. This
            // leaves only the slot rule to produce the preview.
            await workspace.MoveScheduleRuleEarlierCommand.ExecuteAsync(fill);
            Assert.Equal(fill.Id, workspace.ScheduleRules[0].Id);
            await workspace.ToggleScheduleRuleCommand.ExecuteAsync(workspace.ScheduleRules[0]);
            Assert.False(workspace.ScheduleRules[0].Enabled);

            // The enabled slot rule places the promo at 19:00; applying it adds a block to the draft.
            await workspace.PreviewScheduleRulesCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            var placement = Assert.Single(workspace.ScheduleRulePreview);
            Assert.Equal("promo", placement.Title);
            await workspace.ApplyScheduleRulesCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            var block = Assert.Single(workspace.ScheduleBlocks);
            // The single event points to the imported clip's revision.
            Assert.Equal(clip.RevisionId, Assert.Single(block.Source.Events).SourceReferenceId);

            // The fill rule is found by id, since moving it changed the list order.
            workspace.BeginDeleteScheduleRuleCommand.Execute(workspace.ScheduleRules.Single(rule => rule.Id == fill.Id));
            await workspace.ConfirmDeleteScheduleRuleCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            // Only the slot rule remains.
            Assert.Equal(["Evening promos"], workspace.ScheduleRules.Select(rule => rule.Name));
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }
}
