/*
 * Avalonia control that creates its own transcoder templates view model and binds its markup to
 * it.
 */
using Avalonia.Controls;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Views.Dialogs;

public partial class TranscoderTemplatesDialogHost : UserControl
{
    public TranscoderTemplatesViewModel ViewModel { get; } = new();

    public TranscoderTemplatesDialogHost()
    {
        InitializeComponent();
        // Bindings resolve against the same instance that ViewModel exposes.
        DataContext = ViewModel;
    }
}
