using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using LantaNix.UI.Views.Pages;

namespace LantaNix.UI.Playout.Tests;

/// <summary>The workspace view on the real host: a job run through the view's own controls.</summary>
public partial class PlayoutControlTests
{
    [AvaloniaFact]
    public Task StartFromTheViewConfirmsAndShowsTheHostsWindowsOnlyRefusal() => RunWithDemoChannelAsync(async (workspace, _) =>
    {
        await workspace.ShowOutputsSectionCommand.ExecuteAsync(null);
        workspace.BeginAddOutputVariantCommand.Execute(null);
        workspace.OutputVariantName = "Main";
        await workspace.SaveOutputVariantCommand.ExecuteAsync(null);
        workspace.BeginAddOutputEndpointCommand.Execute(workspace.OutputVariants.Single());
        workspace.OutputEndpointName = "Loopback";
        workspace.SelectedOutputProtocol = workspace.OutputProtocolOptions.Single(option => option.Id == "Udp");
        workspace.OutputDestination = "udp://127.0.0.1:1";
        await workspace.SaveOutputEndpointCommand.ExecuteAsync(null);

        var view = new PlayoutWorkspaceView { DataContext = workspace };
        new Window { Content = view }.Show();
        await ((IAsyncRelayCommand)view.FindControl<Button>("StartChannelButton")!.Command!).ExecuteAsync(null);
        var confirm = view.FindControl<Button>("ConfirmChannelStartButton")!;
        Assert.True(confirm.IsEffectivelyVisible, workspace.SetupErrorText);
        await ((IAsyncRelayCommand)confirm.Command!).ExecuteAsync(null);
        var error = view.FindControl<TextBlock>("SetupErrorTextBlock")!;
        Assert.True(error.IsEffectivelyVisible);
        Assert.Contains("Windows-only", error.Text);
    });
}
