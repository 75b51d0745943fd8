/*
 * Same two members and values as WorkspaceKind, but a distinct type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LantaNix.UI.ViewModels;

public enum WorkspaceMode
{
    Transcoder,
    Playout
}
