/*
 * Defines two workspace kinds; Transcoder is zero and the default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LantaNix.UI.ViewModels;

public enum WorkspaceKind
{
    Transcoder,
    Playout
}
