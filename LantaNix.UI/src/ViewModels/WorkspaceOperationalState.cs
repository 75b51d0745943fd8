/*
 * Defines eight operational states; Empty is zero and so the default.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

public enum WorkspaceOperationalState
{
    Empty,
    Stopped,
    Transition,
    Running,
    Degraded,
    Error,
    Unknown,
    Stale
}
