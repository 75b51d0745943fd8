/*
 * Defines four schedule copy sources and five schedule row states. Both enums start at zero, so
 * Yesterday and Future are their default values.
 */
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Search;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.CodeCompletion;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;

namespace LantaNix.UI.ViewModels;

public enum PlayoutScheduleCopySource
{
    Yesterday,
    SameWeekdayLastWeek,
    LastMonday,
    PickADate
}

public enum PlayoutScheduleRowState
{
    Future,
    Played,
    OnAir,
    Next,
    Protected
}
