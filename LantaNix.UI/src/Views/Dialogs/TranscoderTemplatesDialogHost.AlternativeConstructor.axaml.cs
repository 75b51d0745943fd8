/*
 * Builds the templates dialog host by loading its XAML, giving it a new view model as data
 * context, finding five named text editors, passing each to ConfigureEditor and then setting a
 * monospace font on the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI.ViewModels;
using CoreTranscoderExecutableCandidate = LantaNix.Core.TranscoderExecutableCandidate;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;

namespace LantaNix.UI.Views.Dialogs;

public partial class TranscoderTemplatesDialogHost : UserControl
{
    /// <summary>
    /// These fields are nullable because FindControl returns null when the loaded XAML has no
    /// control with that name.
    /// </summary>
    private readonly TextEditor? _commandLineEditor;
    private readonly TextEditor? _commandLinePreviewEditor;
    private readonly TextEditor? _argumentSuggestionsEditor;
    private readonly TextEditor? _variableHelpEditor;
    private readonly TextEditor? _testResultEditor;

    public TranscoderTemplatesDialogHost()
    {
        // Must run before the FindControl calls, since those lookups only see controls that this
        // XAML load creates.
        InitializeComponent();
        DataContext = new TranscoderTemplatesDialogViewModel();

        _commandLineEditor = this.FindControl<TextEditor>("CommandLineEditor");
        _commandLinePreviewEditor = this.FindControl<TextEditor>("CommandLinePreviewEditor");
        _argumentSuggestionsEditor = this.FindControl<TextEditor>("ArgumentSuggestionsEditor");
        _variableHelpEditor = this.FindControl<TextEditor>("VariableHelpEditor");
        _testResultEditor = this.FindControl<TextEditor>("TestResultEditor");

        ConfigureEditor(_commandLineEditor);
        ConfigureEditor(_commandLinePreviewEditor);
        ConfigureEditor(_argumentSuggestionsEditor);
        ConfigureEditor(_variableHelpEditor);
        ConfigureEditor(_testResultEditor);

        // Fonts are tried in list order, ending at the generic monospace family, and child
        // controls inherit this unless they set their own.
        FontFamily = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, Liberation Mono, monospace");
        FontSize = 12;
    }
}
