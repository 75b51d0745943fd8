/*
 * Defines two media picker enums: five owners, with None as the default zero value, and seven
 * targets, with ScheduleEvent as the default.
 */
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;

namespace LantaNix.UI.ViewModels;

public enum PlayoutMediaPickerOwner
{
    None,
    ScheduleBlockEditor,
    ScheduleEventEditor,
    ChannelEditor,
    FirstAir
}

public enum PlayoutMediaPickerTarget
{
    ScheduleEvent,
    BlockFiller,
    DefaultSlate,
    Fallback,
    Filler,
    GraphicsLogo,
    FirstAirSlate
}
