/*
 * Builds in code the display row for a media quality-control job, plus a plain name item. Every
 * field reads from the row's DataContext through bindings: title, mode, error, state badge,
 * progress and button visibility. The Cancel and Retry buttons instead take their commands from
 * the DataContext of the enclosing PlayoutWorkspaceView and pass the row's job in as the
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private static Control BuildMediaQualityControlJobItem()
    {
        // The text stack takes the space left over. The badge and actions size to their content,
        // and the progress bar gets a fixed 130 px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,Auto,130,Auto"),
            ColumnSpacing = 9.0,
            Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
        };
        // The whole row follows the job's IsVisible flag, so a hidden job draws nothing.
        grid.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var textPanel = new StackPanel { Spacing = 2.0 };
        grid.Children.Add(textPanel);

        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("MediaTitle"));
        textPanel.Children.Add(titleText);

        var modeText = new TextBlock();
        modeText.Bind(TextBlock.TextProperty, new Binding("ModeText"));
        modeText.Classes.Add("operator-help");
        textPanel.Children.Add(modeText);

        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorText.Classes.Add("operator-help");
        errorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LogErrorBrush"));
        // IsNotNull only checks for null, so an empty string still shows an empty error line.
        errorText.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull });
        textPanel.Children.Add(errorText);

        var statusBadge = new StatusBadge();
        Grid.SetColumn(statusBadge, 1);
        statusBadge.Bind(StatusBadge.TextProperty, new Binding("StateText"));
        statusBadge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));
        grid.Children.Add(statusBadge);

        // ProgressPercent is read on a 0–100 scale; for example, 25 fills a quarter of the 130 px
        // bar.
        var progressBar = new ProgressBar
        {
            Minimum = 0.0,
            Maximum = 100.0,
            MinWidth = 0.0,
            Height = 6.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(progressBar, 2);
        progressBar.Bind(ProgressBar.ValueProperty, new Binding("ProgressPercent"));
        grid.Children.Add(progressBar);

        // This grid has no rows or columns, so both buttons share one cell and CanCancel/CanRetry
        // decide which one appears.
        var actions = new Grid();
        Grid.SetColumn(actions, 3);
        grid.Children.Add(actions);

        actions.Children.Add(CreateMediaQualityControlButton(
            "playoutMediaQcCancel",
            "DataContext.CancelMediaQualityControlCommand",
            "CanCancel"));
        actions.Children.Add(CreateMediaQualityControlButton(
            "playoutMediaQcRetry",
            "DataContext.RetryMediaQualityControlCommand",
            "CanRetry"));

        return grid;
    }

    private static Button CreateMediaQualityControlButton(string contentResourceKey, string commandPath, string visibilityPath)
    {
        var button = new Button();
        button.Bind(ContentControl.ContentProperty, new DynamicResourceExtension(contentResourceKey));
        // The row's DataContext is the job, so the binding walks up to the view and reads the
        // command from its DataContext.
        button.Bind(Button.CommandProperty, new Binding(commandPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PlayoutWorkspaceView) }
        });
        // An empty binding passes the row's own DataContext, so the command receives the job it
        // should act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The path, such as CanCancel, is read from the job item and not from the view.
        button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        button.Classes.Add("operator-secondary");
        return button;
    }

    /// <summary>
    /// Shows the Name property of whatever item it is bound to.
    /// </summary>
    private static Control BuildNamedItem()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }
}
