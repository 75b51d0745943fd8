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
}
