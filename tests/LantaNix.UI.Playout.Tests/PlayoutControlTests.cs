using System.IO.Compression;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Pages;

namespace LantaNix.UI.Playout.Tests;

/// <summary>
/// Playout control, operations, reports, backup and demo content through the workspace view model,
/// the real client and the host: one channel filled with the host's demo content from Debian's ffmpeg.
/// </summary>
public class PlayoutControlTests
{
    /// <summary>The save and open dialogs answer with a file in a scratch folder.</summary>
    private sealed class ScratchDialog : IFileDialogService
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("lantanix-playout-files-").FullName;
        public Task<string?> SaveFileAsync(string title, string suggestedFileName, string filterName, string filterPattern) =>
            Task.FromResult<string?>(Path.Combine(Folder, suggestedFileName));
        public Task<string?> OpenFileAsync(string title, string filterName, string filterPattern) => Task.FromResult<string?>(null);
        public Task<string?> OpenFolderAsync(string title) => Task.FromResult<string?>(Folder);
    }

    private static async Task RunWithDemoChannelAsync(Func<PlayoutWorkspaceViewModel, ScratchDialog, Task> job, PlayoutWorkspaceViewModel? fresh = null)
    {
        var workspace = fresh ?? await PlayoutHostFixture.OpenAsync();
        var dialog = new ScratchDialog();
        typeof(PlayoutWorkspaceViewModel).GetField("_fileDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(workspace, dialog);
        try
        {
            workspace.BeginChannelSetupCommand.Execute(null);
            workspace.NewChannelName = "Demo";
            await workspace.SaveChannelCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            await workspace.EnterChannelCommand.ExecuteAsync(workspace.ChannelGroups.SelectMany(group => group.Channels).Single());

            workspace.BeginFillWithDemoContentCommand.Execute(null);
            Assert.True(workspace.IsDemoContentConfirmationOpen);
            await workspace.ConfirmFillWithDemoContentCommand.ExecuteAsync(null);
            Assert.True(workspace.HasDemoContentResult);
            // The result line opens with the channel's broadcast date (its zone, not UTC).
            Assert.Contains(": 15 clip(s)", workspace.DemoContentResultText);
            await job(workspace, dialog);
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

    [AvaloniaFact]
    public async Task StartRunsUpToTheWindowsPipeAndTheControlsSayWhatTheHostAnswers()
    {
        // The workspace view on a fresh workspace, before any step, shows no setup error (the closed copy-day dialog reads no date).
        var fresh = await PlayoutHostFixture.OpenAsync();
        var view = new PlayoutWorkspaceView { DataContext = fresh };
        var window = new Window { Content = view };
        window.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LantaNix.UI")) { Source = new Uri("avares://LantaNix.UI/Resources/Theme.axaml") });
        window.Show();
        Assert.True(fresh.SetupErrorText is null, fresh.SetupErrorText);
        await RunWithDemoChannelAsync(async (workspace, _) =>
        {
            // The user's step before a start: an output profile with a loopback UDP endpoint.
            await workspace.ShowOutputsSectionCommand.ExecuteAsync(null);
            workspace.BeginAddOutputVariantCommand.Execute(null);
            workspace.OutputVariantName = "Main";
            await workspace.SaveOutputVariantCommand.ExecuteAsync(null);
            workspace.BeginAddOutputEndpointCommand.Execute(workspace.OutputVariants.Single());
            workspace.OutputEndpointName = "Loopback";
            workspace.SelectedOutputProtocol = workspace.OutputProtocolOptions.Single(option => option.Id == "Udp");
            using (var port = new System.Net.Sockets.UdpClient(0))
                workspace.OutputDestination = $"udp://127.0.0.1:{((System.Net.IPEndPoint)port.Client.LocalEndPoint!).Port}";
            await workspace.SaveOutputEndpointCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);

            // Start and its confirmation through the workspace view's own buttons.
            await ((IAsyncRelayCommand)view.FindControl<Button>("StartChannelButton")!.Command!).ExecuteAsync(null);
            var confirm = view.FindControl<Button>("ConfirmChannelStartButton")!;
            Assert.True(confirm.IsEffectivelyVisible, workspace.SetupErrorText);
            Assert.True(workspace.ChannelPreflightCanStart, string.Join("; ", workspace.ChannelPreflightIssues.Select(issue => issue.Code + " " + issue.Message)));
            await ((IAsyncRelayCommand)confirm.Command!).ExecuteAsync(null);
            // Validation, the day's execution plan and the preflight ran; the output's own refusal ends the start.
            Assert.Equal("host.command.failed", workspace.SetupErrorCode);
            Assert.EndsWith("The current raw named-pipe Playout output adapter is Windows-only.", workspace.SetupErrorDetails);
            var error = view.FindControl<TextBlock>("SetupErrorTextBlock")!;
            Assert.True(error.IsEffectivelyVisible);
            Assert.Contains("Windows-only", error.Text);
            Assert.False(workspace.ChannelPreflightCanStart);
            // The runtime poll waits while the confirmation is open; closed, the refresh reads the host's state.
            workspace.CloseDialogCommand.Execute(null);
            await workspace.RefreshCommand.ExecuteAsync(null);
            Assert.Equal("Failed", workspace.ChannelRuntime?.State);
            Assert.True(workspace.CanBeginChannelStart);

            // The transport acts only on air: each control leaves the refused channel as it is.
            Assert.False(workspace.CanHoldChannel || workspace.CanResumeChannel || workspace.CanBeginTakeNext
                || workspace.CanBeginSkipNext || workspace.CanReturnToLive || workspace.CanBeginChannelStop);
            await workspace.HoldChannelCommand.ExecuteAsync(null);
            await workspace.ResumeChannelCommand.ExecuteAsync(null);
            await workspace.TakeNextNowCommand.ExecuteAsync(null);
            workspace.BeginSkipNextCommand.Execute(null);
            await workspace.ConfirmSkipNextCommand.ExecuteAsync(null);
            await workspace.ReturnToLiveCommand.ExecuteAsync(null);
            workspace.BeginChannelStopCommand.Execute(null);
            Assert.False(workspace.IsSkipConfirmationOpen || workspace.IsChannelStopConfirmationOpen);
            await workspace.ConfirmChannelStopCommand.ExecuteAsync(null);
            // A stop (the confirmation's own command) clears the failed channel back to Idle.
            Assert.True(workspace.SetupErrorCode is null, workspace.SetupErrorDetails);
            Assert.Equal("Idle", workspace.ChannelRuntime?.State);

            // A refused redundancy save (a key off Windows) shows in the view's error colour.
            await workspace.OpenRedundancyCommand.ExecuteAsync(null);
            workspace.RedundancyKey = "a-pair-key-of-some-length";
            await workspace.SaveRedundancyCommand.ExecuteAsync(null);
            var status = view.FindControl<TextBlock>("RedundancyStatusErrorTextBlock")!;
            Assert.True(status.IsEffectivelyVisible, workspace.RedundancyStatusText);
            Assert.Same(view.FindResource("LogErrorBrush"), status.Foreground);
        }, fresh);
    }

    [AvaloniaFact]
    public Task OperationsViewExportsTheGuideAndTheReportAndCollectsASupportBundle() => RunWithDemoChannelAsync(async (workspace, dialog) =>
    {
        // As-run rows and alerts come from an on-air run, which stops at the Windows pipe here:
        // the host's own database writer puts one of each in place, as a run would.
        var channelId = workspace.ActiveChannel!.Id;
        var at = DateTimeOffset.UtcNow;
        var database = new SqlitePlayoutDatabase(Path.Combine(PlayoutHostFixture.DataDirectory, "playout.db"));
        await database.AppendAsRunAsync(new PlayoutAsRunEntry("as-run-1", channelId, workspace.ScheduleDateText, "plan-1",
            "action-1", null!, 0, 250, at.AddSeconds(-10), at, 0, 250, "Completed", null, "run-1", at));
        await database.RaiseAlertAsync(channelId + ":test", channelId, "Warning", "output.outage", "playoutAlertOutputOutage",
            "Loopback", "run-1", at, CancellationToken.None);

        await workspace.RefreshOperationsCommand.ExecuteAsync(null);
        Assert.Equal("Active alerts: 1", workspace.OperationsAlertCountText);
        workspace.BeginAcknowledgeAlertCommand.Execute(workspace.OperationsAlerts.Single());
        workspace.AlertAcknowledgementComment = "Seen";
        await workspace.ConfirmAcknowledgeAlertCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        Assert.Equal("Acknowledged", workspace.OperationsAlerts.Single().State);
        workspace.BeginAsRunNoteCommand.Execute(workspace.OperationsAsRun.Single());
        workspace.AsRunNoteComment = "Checked";
        await workspace.ConfirmAsRunNoteCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        Assert.Equal("Checked", workspace.OperationsAsRun.Single().Note);

        // The XMLTV guide of the demo day, the operations report and the support bundle, saved through the dialog.
        await workspace.ExportEpgCommand.ExecuteAsync(null);
        Assert.False(workspace.IsExportStatusError, workspace.ExportStatusText);
        Assert.Contains("<programme ", File.ReadAllText(Directory.GetFiles(dialog.Folder, "epg-*.xml").Single()));
        await workspace.ExportOperationsCommand.ExecuteAsync(null);
        Assert.False(workspace.IsExportStatusError, workspace.ExportStatusText);
        Assert.Contains("Checked", File.ReadAllText(Path.Combine(dialog.Folder, "playout-operations.csv")));
        await workspace.CollectSupportBundleCommand.ExecuteAsync(null);
        Assert.False(workspace.IsSupportBundleStatusError, workspace.SupportBundleStatusText);
        using var bundle = ZipFile.OpenRead(Directory.GetFiles(dialog.Folder, "lantanix-playout-support-*.zip").Single());
        Assert.Superset(new HashSet<string> { "bundle-manifest.json", "database-check.json", "as-run.csv", "open-alerts.json", "channel-list.json", "runtime-manifest.json" },
            bundle.Entries.Select(entry => entry.FullName).ToHashSet());
        Assert.Contains(bundle.Entries, entry => entry.FullName.StartsWith("host-logs/"));
    });

    [AvaloniaFact]
    public Task GraphicsPresetIsSavedAppliedAndDeletedAndTheBrandingPreviewIsRendered() => RunWithDemoChannelAsync(async (workspace, _) =>
    {
        // The demo day is published with its logo, clock and crawl; the graphics section opens a draft of it.
        await workspace.ShowGraphicsSectionCommand.ExecuteAsync(null);
        await workspace.CreateNextScheduleDraftCommand.ExecuteAsync(null);
        Assert.True(workspace.CurrentScheduleDraft?.SecondaryEvents?.Length > 1, workspace.SetupErrorText);

        workspace.NewBrandingPresetName = "Demo look";
        await workspace.SaveBrandingPresetCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        Assert.Equal("Demo look", Assert.Single(workspace.BrandingPresets).Name);

        // The host renders the day's layers over a frame of the channel.
        await workspace.RenderBrandingPreviewCommand.ExecuteAsync(null);
        Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
        Assert.True(File.Exists(workspace.BrandingPrecisePreviewPath));

        // The preset (F9) on a new day: the Free tier's one layer a day refuses its three layers.
        workspace.ScheduleDateText = DateOnly.Parse(workspace.ScheduleDateText).AddDays(1).ToString("yyyy-MM-dd");
        await workspace.ShowGraphicsSectionCommand.ExecuteAsync(null);
        await workspace.CreateScheduleCommand.ExecuteAsync(null);
        Assert.Empty(workspace.CurrentScheduleDraft!.SecondaryEvents ?? []);
        await workspace.InsertBrandingPresetAtCommand.ExecuteAsync(0);
        Assert.Equal("entitlement.free.graphics", workspace.SetupErrorCode);
        Assert.Empty(workspace.CurrentScheduleDraft!.SecondaryEvents ?? []);

        workspace.BeginDeleteBrandingPresetCommand.Execute(null);
        Assert.True(workspace.IsBrandingPresetDeleteConfirmationOpen);
        await workspace.ConfirmDeleteBrandingPresetCommand.ExecuteAsync(null);
        Assert.Empty(workspace.BrandingPresets);
    });

    [AvaloniaFact]
    public async Task HostShutdownIsConfirmedAndTheHostStops()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            var shown = new List<string>();
            workspace.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(workspace.HostShutdownStatusText)) shown.Add(workspace.HostShutdownStatusText);
            };
            workspace.ShowDiagnosticsCommand.Execute(null);
            workspace.BeginHostShutdownCommand.Execute(null);
            Assert.True(workspace.IsHostShutdownConfirmationOpen);
            // Nothing is on air, so the host accepts and stops.
            await workspace.ConfirmHostShutdownCommand.ExecuteAsync(null);
            Assert.True(workspace.SetupErrorText is null, workspace.SetupErrorText);
            Assert.Equal(["Shutting down the playout host…", ""], shown);
            Assert.False(workspace.IsHostShutdownConfirmationOpen);
            Assert.Equal(("Unavailable", "The playout host is not running."), (workspace.HostStatusText, workspace.HostStatusDetails));
            await PlayoutHostFixture.WaitForHostExitAsync();
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }

    [AvaloniaFact]
    public async Task DatabaseBackupIsRestoredAndTheHostListsItsFonts()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        typeof(PlayoutWorkspaceViewModel).GetField("_fileDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(workspace, new ScratchDialog());
        try
        {
            await workspace.CreateDatabaseBackupCommand.ExecuteAsync(null);
            Assert.False(workspace.IsMaintenanceStatusError, workspace.MaintenanceStatusText);
            Assert.True(File.Exists(workspace.SelectedBackupPath));
            await workspace.RestoreDatabaseBackupCommand.ExecuteAsync(null);
            Assert.False(workspace.IsMaintenanceStatusError, workspace.MaintenanceStatusText);

            // fc-list's families reach the font picker once the host is ready.
            for (var i = 0; i < 20 && workspace.GraphicsFontFamilies.Count == 0; i++) await Task.Delay(250);
            Assert.NotEmpty(workspace.GraphicsFontFamilies);
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }
}
