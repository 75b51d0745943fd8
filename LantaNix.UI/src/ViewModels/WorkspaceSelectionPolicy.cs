namespace LantaNix.UI.ViewModels;

/// <summary>
/// Pure policy for choosing the active module workspace.  The caller owns
/// persistence and Avalonia property notification so the policy remains testable.
/// </summary>
public static class WorkspaceSelectionPolicy
{
    /// <summary>
    /// Always returns Transcoder. The persisted value and access flag do not affect the result.
    /// </summary>
    public static WorkspaceMode Restore(string? persistedValue, bool canAccessPlayout)
        => WorkspaceMode.Transcoder;

    /// <summary>
    /// Playout is monitored at startup only with access, and then if it is already active or it has
    /// data.
    /// </summary>
    public static bool MonitorAtStartup(bool canAccessPlayout, WorkspaceMode current, bool hasPlayoutData)
        => canAccessPlayout && (current == WorkspaceMode.Playout || hasPlayoutData);

    /// <summary>
    /// Switches to Playout only from Transcoder with access. Every other case lands on Transcoder.
    /// </summary>
    public static WorkspaceMode Toggle(WorkspaceMode current, bool canAccessPlayout)
        => current == WorkspaceMode.Transcoder && canAccessPlayout ? WorkspaceMode.Playout : WorkspaceMode.Transcoder;

    /// <summary>
    /// Applies the monitor policy.
    /// </summary>
    public static void Activate(WorkspaceMode value, PlayoutWorkspaceViewModel playout,
        Action notifyWorkspaceChanged)
    {
        ArgumentNullException.ThrowIfNull(playout);
        ArgumentNullException.ThrowIfNull(notifyWorkspaceChanged);
        // The active flag is set and the change is announced before monitoring starts, so
        // listeners see the new workspace first.
        playout.IsWorkspaceActive = value == WorkspaceMode.Playout;
        notifyWorkspaceChanged();
        if (value == WorkspaceMode.Playout) playout.StartMonitoring();
    }
}
