using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>A yes/cancel question. Result is true only when the operator confirmed.</summary>
public sealed class ConfirmDialog : Window
{
    public bool Result { get; private set; }

    public ConfirmDialog(string message)
    {
        Title = "LantaNix";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // IsDefault lets Enter confirm. IsCancel lets Escape close with Result left false.
        var yes = new Button { Content = Localization.Get("uiYes", "Yes"), IsDefault = true };
        // Result is set only here, so closing the window any other way reports false.
        yes.Click += (_, _) => { Result = true; Close(); };
        var cancel = new Button { Content = Localization.Get("uiCancel", "Cancel"), IsCancel = true };
        cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, yes } }
            }
        };
    }
}
