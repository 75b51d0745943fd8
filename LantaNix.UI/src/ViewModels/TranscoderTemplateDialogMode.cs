/*
 * Defines seven transcoder template dialog modes; Browse is zero and so the default. The first
 * three names and values match TranscoderTemplateAction, whose fourth member is Undo rather than
 * Import.
 */
using System.Runtime.CompilerServices;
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
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;

namespace LantaNix.UI.ViewModels;

public enum TranscoderTemplateDialogMode
{
    Browse,
    Save,
    Manage,
    Import,
    Export,
    Confirm,
    Error
}
