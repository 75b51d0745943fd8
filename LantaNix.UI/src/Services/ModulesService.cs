/*
 * Names two desired module states and three module commands: Start, Stop and Restart.
 */
using LantaNix.Core.Services;
using Microsoft.Extensions.Logging;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Services;

public enum ModuleDesiredState
{
    Stopped,
    Running
}

public enum ModuleCommandKind
{
    Start,
    Stop,
    Restart
}
