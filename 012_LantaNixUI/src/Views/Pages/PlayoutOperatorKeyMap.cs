using Avalonia.Input;
using System.Windows.Input;
namespace LantaNix.UI.Views.Pages;

/// <summary>
/// Operator key lookup for the playout screen, delegating to the shared shortcut registry.
/// </summary>
internal static class PlayoutOperatorKeyMap
{
    /// <summary>
    /// Always passes bare keys allowed and editing mode on; returns the registry result's command.
    /// </summary>
    public static ICommand? Resolve(ViewModels.PlayoutWorkspaceViewModel viewModel, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        LantaNix.UI.ViewModels.PlayoutKeyRegistry.Resolve(viewModel, key, modifiers, allowBareKeys: true, isEditing: true).Command;
}
