using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>
/// Tells that a feature needs an activated licence, with the machine id to quote when buying.
/// WantsActivation is true when the operator chose to activate now.
/// </summary>
public sealed class PaywallDialog : UserControl
{
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The text is selectable so the machine id can be copied.
    /// </summary>
    private readonly SelectableTextBlock _machineId = new() { FontFamily = new FontFamily("Consolas,monospace") };

    public bool WantsActivation { get; private set; }

    public PaywallDialog()
    {
        var activate = new Button { Content = Localization.Get("paywallActivate", "Activate"), HorizontalAlignment = HorizontalAlignment.Stretch };
        // This control is not a window itself, so it closes the Window hosting it. If it is hosted
        // by anything other than a Window, nothing closes, but the flag is still set.
        activate.Click += (_, _) => { WantsActivation = true; (TopLevel.GetTopLevel(this) as Window)?.Close(); };
        var close = new Button { Content = Localization.Get("uiClose", "Close"), HorizontalAlignment = HorizontalAlignment.Stretch };
        close.Click += (_, _) => (TopLevel.GetTopLevel(this) as Window)?.Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
            Children =
            {
                _title,
                _description,
                new TextBlock { Text = Localization.Get("paywallBody", "This feature is available with an activated licence."), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = Localization.Get("indexMachineIdLabel", "Machine ID") },
                _machineId,
                activate,
                close
            }
        };
    }

    /// <summary>
    /// Until this is called, the title, description and machine id stay empty.
    /// </summary>
    public void SetContent(string featureTitle, string featureDescription, string machineId)
    {
        _title.Text = featureTitle;
        _description.Text = featureDescription;
        _machineId.Text = machineId;
    }
}
