using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.UI.ViewModels.OperationalStatus;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Models;
using LantaNix.Modules.Definitions;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// The two workspace types.
/// </summary>
public enum WorkspaceKind
{
    Transcoder,
    Playout
}
