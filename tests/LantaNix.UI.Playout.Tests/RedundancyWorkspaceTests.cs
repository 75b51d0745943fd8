using Avalonia.Headless.XUnit;

namespace LantaNix.UI.Playout.Tests;

/// <summary>The redundancy form's save through the workspace view model, the real client and the host.</summary>
public class RedundancyWorkspaceTests
{
    [AvaloniaFact]
    public async Task AKeyIsRefusedOffWindowsBeforeTheSettingsAndABlankKeySavesThem()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            await workspace.OpenRedundancyCommand.ExecuteAsync(null);
            workspace.RedundancyIntervalSeconds = "60";
            workspace.RedundancyKey = "a-pair-key-of-some-length";
            await workspace.SaveRedundancyCommand.ExecuteAsync(null);
            // Only Windows' machine protection can hold the key; the refusal stops the save before the settings.
            Assert.True(workspace.IsRedundancyStatusError);
            Assert.Equal("This machine cannot protect a stored secret, so encrypted sources are refused.", workspace.RedundancyStatusText);
            await workspace.OpenRedundancyCommand.ExecuteAsync(null);
            Assert.Equal(("900", false), (workspace.RedundancyIntervalSeconds, workspace.RedundancyHasStoredKey));

            // With the key box blank the settings are saved and a fresh read shows them.
            workspace.RedundancyIntervalSeconds = "60";
            await workspace.SaveRedundancyCommand.ExecuteAsync(null);
            Assert.False(workspace.IsRedundancyStatusError, workspace.RedundancyStatusText);
            await workspace.OpenRedundancyCommand.ExecuteAsync(null);
            Assert.Equal("60", workspace.RedundancyIntervalSeconds);
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }

    [AvaloniaFact]
    public async Task SwitchoverAndReturnToPrimaryShowTheFreeTiersRefusal()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            await workspace.OpenRedundancyCommand.ExecuteAsync(null);
            workspace.BeginSwitchoverCommand.Execute(null);
            Assert.True(workspace.IsSwitchoverConfirmationOpen);
            await workspace.ConfirmSwitchoverCommand.ExecuteAsync(null);
            Assert.Equal("entitlement.free.redundancy", workspace.SetupErrorCode);
            Assert.Equal("A standby server (1+1 redundancy) comes with a paid licence. Activate one to set it up.", workspace.SetupErrorText);
            workspace.CancelSwitchoverCommand.Execute(null);

            workspace.BeginReturnToPrimaryCommand.Execute(null);
            Assert.True(workspace.IsReturnToPrimaryConfirmationOpen);
            await workspace.ConfirmReturnToPrimaryCommand.ExecuteAsync(null);
            // The confirmation clears the last refusal before it asks; the host refuses again.
            Assert.Equal("entitlement.free.redundancy", workspace.SetupErrorCode);
            workspace.CancelReturnToPrimaryCommand.Execute(null);
            Assert.False(workspace.IsSwitchoverConfirmationOpen || workspace.IsReturnToPrimaryConfirmationOpen);
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }
}
