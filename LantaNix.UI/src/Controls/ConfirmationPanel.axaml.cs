/*
 * A user control with two styled string properties, Title and Message, whose CLR wrappers read and
 * write the Avalonia property system so markup can bind or style them.
 */
using Avalonia;
using Avalonia.Controls;

namespace LantaNix.UI.Controls;

public partial class ConfirmationPanel : UserControl
{
    /// <summary>
    /// No default is given, so Title reads null until set.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ConfirmationPanel, string>(nameof(Title));

    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<ConfirmationPanel, string>(nameof(Message));

    public ConfirmationPanel()
    {
        // Builds the control's content from its XAML markup.
        InitializeComponent();
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }
}
