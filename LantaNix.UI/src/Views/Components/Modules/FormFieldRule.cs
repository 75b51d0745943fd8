/*
 * Defines None plus thirty named field rules, covering numbers, network addresses, media settings,
 * clock times and day lists. Members take implicit values in declaration order, so inserting one
 * shifts every later value and changes any stored or compared number.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.UI.Views.Dialogs;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Components;
using Avalonia.Threading;

namespace LantaNix.UI.Views.Components.Modules;

public enum FormFieldRule
{
    /// <summary>
    /// None is zero, so an unset FormFieldRule field or a default instance holds None.
    /// </summary>
    None,
    Integer,
    NonNegativeInteger,
    UnsignedInteger,
    PositiveInteger,
    NonNegativeNumber,
    Speed,
    DbThreshold,
    DbIntegerThreshold,
    Port,
    Latency,
    Bitrate,
    FrameRate,
    CaptureFrameRate,
    AudioTrack,
    IpAddress,
    StreamAddress,
    StreamDestination,
    HttpAddress,
    CameraAddress,
    Bandwidth,
    Quality,
    Dimension,
    Gop,
    AudioChannels,
    SampleRate,
    GpuIndex,
    RestartInterval,
    ClockTime,
    DaysOfWeekList,
    DaysOfMonthList
}
