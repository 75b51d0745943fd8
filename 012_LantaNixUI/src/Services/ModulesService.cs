using LantaNix.Core.Models.Config;
using LantaNix.Core.Services;
using LantaNix.Core.Services.Social;
using LantaNix.Modules;
using Microsoft.Extensions.Logging;
using LantaNix.UI.Services.Social;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Windows;
using LantaNix.UI.Services.RtmpIngest;
using LantaNix.UI.Services.WebcamPreview;
using LantaNix.UI.Services.WebRtcCamera;
using LantaNix.UI.Services.AudioEngine;

namespace LantaNix.UI.Services;

/// <summary>
/// The state a module should be in, as opposed to the state it currently reports.
/// </summary>
public enum ModuleDesiredState
{
    Stopped,
    Running
}

/// <summary>
/// Operator command for a module; Restart is its own kind rather than a Stop followed by a Start.
/// </summary>
public enum ModuleCommandKind
{
    Start,
    Stop,
    Restart
}
