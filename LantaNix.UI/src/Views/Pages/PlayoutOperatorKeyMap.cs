using Avalonia.Input;
using System.Windows.Input;
namespace LantaNix.UI.Views.Pages;

/// <summary>
/// Operator key lookup for the playout screen, delegating to the shared shortcut registry.
/// </summary>
internal static class PlayoutOperatorKeyMap
{
    /// <summary>
    /// Always treats the workspace as active and the schedule table as focused; returns the registry result's command.
    /// </summary>
    public static ICommand? Resolve(ViewModels.PlayoutWorkspaceViewModel viewModel, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        LantaNix.UI.ViewModels.PlayoutKeyRegistry.Resolve(viewModel, key, modifiers, focusInScheduleTable: true, workspaceActive: true).Command;
}
