/*
 * Defines minimize and closing choices. Each enum starts at zero, so Normal and CloseNow are the
 * defaults, and ShowThenAsk sits between Ask and CloseWithoutAsking.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Dialogs;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.Widget;

public enum MinimizeAction
{
    Normal,
    CompactView,
    HideToTray
}

public enum ClosingDecision
{
    CloseNow,
    Ask,
    ShowThenAsk,
    CloseWithoutAsking
}
