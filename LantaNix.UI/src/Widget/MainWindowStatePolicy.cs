namespace LantaNix.UI.Widget;

/// <summary>
/// What closing the main window should do, depending on its visibility.
/// </summary>
public enum ClosingDecision
{
    /// <summary>The user already confirmed; close for real.</summary>
    CloseNow,
    /// <summary>Visible - the window itself asks what to do (quit / to tray / cancel).</summary>
    Ask,
    /// <summary>Hidden - quit without asking and without bringing the window back.</summary>
    CloseWithoutAsking,
    /// <summary>Hidden - bring the window back first, then ask. Attended use still asks.</summary>
    ShowThenAsk
}

/// <summary>
/// What the main window's minimize button should do when "minimize to tray" is on.
/// </summary>
public enum MinimizeAction
{
    /// <summary>Regular taskbar minimize.</summary>
    Normal,
    /// <summary>Hide into the tray - the widget is not yet known to be worth showing.</summary>
    HideToTray,
    /// <summary>Hide and show the on-top, non-activating widget instead.</summary>
    CompactView
}

/// <summary>
/// Pure decisions behind the main window's hide/show-for-real switch
/// (common-behaviors §2.3). Kept pure so the tray ↔ widget policy is
/// testable without Avalonia windows.
/// </summary>
public static class MainWindowStatePolicy
{
    /// <summary>
    /// Confirmation wins over visibility; canShow is looked at only when the window is hidden and
    /// unconfirmed.
    /// </summary>
    public static ClosingDecision DecideClosing(bool isVisible, bool confirmed, bool canShow)
    {
        if (confirmed)
        {
            return ClosingDecision.CloseNow;
        }

        if (isVisible)
        {
            return ClosingDecision.Ask;
        }

        // Hidden and cannot be shown: quit directly, since there is no window to ask with.
        return canShow ? ClosingDecision.ShowThenAsk : ClosingDecision.CloseWithoutAsking;
    }

    /// <summary>
    /// Playout workspace (redesign 8.3) overrides the auto-hide policy: the
    /// workspace is a foreground window in its own right, so minimizing it -
    /// or switching to it - must never vanish it behind the compact widget or
    /// the tray. Only the regular taskbar minimize applies.
    /// </summary>
    public static MinimizeAction DecideMinimize(bool minimizeToTray, bool playoutWorkspaceActive, bool showCompact)
    {
        // Either condition alone forces a plain minimize, whatever showCompact says.
        if (!minimizeToTray || playoutWorkspaceActive)
        {
            return MinimizeAction.Normal;
        }

        return showCompact ? MinimizeAction.CompactView : MinimizeAction.HideToTray;
    }
}
