/*
 * Defines four template actions. Browse, Save and Manage share names and values 0 to 2 with
 * TranscoderTemplateDialogMode, while Undo, at 3, lines up numerically with that enum's Import, so
 * a plain cast between the two types turns Undo into Import.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Search;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.UI.Services;
using LantaNix.UI.Views.Dialogs;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Components;

namespace LantaNix.UI.Views.Components.Modules;

public enum TranscoderTemplateAction
{
    Browse,
    Save,
    Manage,
    Undo
}
