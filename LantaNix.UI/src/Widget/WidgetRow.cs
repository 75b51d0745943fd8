using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Widget;

/// <summary>
/// Display row of the compact widget (common-behaviors §2.5.4). Wraps one
/// <see cref="ModuleModel"/> and exposes the fields the widget shows,
/// including a short bitrate history.
/// </summary>
public sealed partial class WidgetRow : ObservableObject
{
    /// <summary>
    /// 60 samples, i.e. the last 60 widget ticks.
    /// </summary>
    internal const int SparkCapacity = 60;

    private readonly List<double> _sparkBuffer = new(SparkCapacity);

    /// <summary>
    /// Generated properties raise change notifications for the widget bindings.
    /// </summary>
    [ObservableProperty] private string _groupProgress = "";
    [ObservableProperty] private IReadOnlyList<double> _spark = Array.Empty<double>();
    [ObservableProperty] private bool _showSpark = true;

    public WidgetRow(ModuleModel module, int depth)
    {
        Module = module;
        Depth = depth;
    }

    public ModuleModel Module { get; }

    public int Depth { get; }

    /// <summary>Indentation mirrors the main window's group tree hierarchy.</summary>
    public Avalonia.Thickness RowMargin => new(6 + Depth * 12, 2, 6, 0);

    public bool IsGroup => Module.IsGroup;
    public bool IsOnBackup => Module.IsOnBackup;
    public int RestartCounter => Module.RestartCounter;

    /// <summary>
    /// One sample per widget tick: the current bitrate of a running module,
    /// zero for groups and stopped modules. Only the last
    /// <see cref="SparkCapacity"/> samples are kept.
    /// </summary>
    public void PushSample()
    {
        // Groups always record zero, even when their children are running.
        var sample = !IsGroup && Module.IsRunning ? Module.CurrentBitrate : 0;
        _sparkBuffer.Add(sample);
        if (_sparkBuffer.Count > SparkCapacity)
        {
            // Drops the oldest samples; normally only one, since one is added per call.
            _sparkBuffer.RemoveRange(0, _sparkBuffer.Count - SparkCapacity);
        }

        // A new array each tick, so the bound property changes and the view never sees the buffer
        // being modified.
        Spark = _sparkBuffer.ToArray();
    }

    /// <summary>Re-raise the derived flags in lockstep with a snapshot refresh.</summary>
    public void RefreshDerived()
    {
        // These getters read straight through to the module and raise nothing on their own, so the
        // change notifications are raised here.
        OnPropertyChanged(nameof(IsOnBackup));
        OnPropertyChanged(nameof(RestartCounter));
    }
}
