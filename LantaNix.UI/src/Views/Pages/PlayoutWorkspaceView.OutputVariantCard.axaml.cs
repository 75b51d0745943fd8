/*
 * Builds in code the card that shows one output variant. Every text, badge state and endpoint list
 * comes from bindings on the card's DataContext, and styling comes from named resources. The card
 * has a header row of name and format, technical and audio text, a state badge, and
 * add-destination and edit buttons. Below a divider sit either a placeholder or the endpoint rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LantaNix.UI.Controls;
using LantaNix.UI.ViewModels;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
#pragma warning disable CA1416 // Validate platform compatibility

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    /// <summary>
    /// Returns a new, unshared control tree on each call, so it can serve as an item template. It
    /// relies on the container to set the variant as DataContext.
    /// </summary>
    private Control BuildOutputVariantCard()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 9),
            Padding = new Thickness(12)
        };
        // Dynamic resources let the card's colours follow theme changes at runtime instead of
        // being fixed when the card is built.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBg"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorder"));

        var body = new StackPanel { Spacing = 9 };
        card.Child = body;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,2*,Auto,Auto,Auto"),
            ColumnSpacing = 9
        };
        body.Children.Add(header);

        var titlePanel = new StackPanel { Spacing = 2 };
        header.Children.Add(titlePanel);

        var nameText = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        titlePanel.Children.Add(nameText);

        var formatText = new TextBlock();
        formatText.Bind(TextBlock.TextProperty, new Binding("FormatText"));
        formatText.Classes.Add("operator-help");
        titlePanel.Children.Add(formatText);

        var technicalPanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(technicalPanel, 1);
        header.Children.Add(technicalPanel);

        var technicalText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        technicalText.Bind(TextBlock.TextProperty, new Binding("TechnicalDisplayText"));
        // Technical text is trimmed with an ellipsis, so the tooltip shows the same bound text in
        // full.
        technicalText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontXS"));
        technicalText.Bind(ToolTip.TipProperty, new Binding("TechnicalDisplayText"));
        technicalPanel.Children.Add(technicalText);

        var audioText = new TextBlock();
        audioText.Bind(TextBlock.TextProperty, new Binding("AudioLayoutText"));
        audioText.Classes.Add("operator-help");
        technicalPanel.Children.Add(audioText);

        var stateBadge = new StatusBadge { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(stateBadge, 2);
        stateBadge.Bind(StatusBadge.TextProperty, new Binding("StateText"));
        stateBadge.Bind(StatusBadge.ToneProperty, new Binding("StateTone"));
        header.Children.Add(stateBadge);

        var addDestinationButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(addDestinationButton, 3);
        addDestinationButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("playoutOutputDestinationAdd"));
        // The card's DataContext is the variant, so the command is looked up through the element
        // named PlayoutWorkspaceRoot and its DataContext. This binding fails if no element with
        // that name is in scope.
        addDestinationButton.Bind(Button.CommandProperty, new Binding("DataContext.BeginAddOutputEndpointCommand") { ElementName = "PlayoutWorkspaceRoot" });
        // A Binding with no path passes the whole DataContext, the variant this card shows, as the
        // command argument.
        addDestinationButton.Bind(Button.CommandParameterProperty, new Binding());
        addDestinationButton.Classes.Add("operator-secondary");
        header.Children.Add(addDestinationButton);

        var editButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(editButton, 4);
        editButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("playoutEdit"));
        // Like the add button, this takes its command from the workspace root and its parameter
        // from the card's own variant.
        editButton.Bind(Button.CommandProperty, new Binding("DataContext.EditOutputVariantCommand") { ElementName = "PlayoutWorkspaceRoot" });
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        editButton.Classes.Add("operator-secondary");
        header.Children.Add(editButton);

        var divider = new Border { Height = 1 };
        divider.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBorder"));
        body.Children.Add(divider);

        var noDestinationsText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 4)
        };
        noDestinationsText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("playoutOutputNoDestinations"));
        noDestinationsText.Classes.Add("operator-help");
        // The leading ! negates the boolean, so this placeholder shows only when the variant
        // reports no endpoints.
        noDestinationsText.Bind(Visual.IsVisibleProperty, new Binding("!HasEndpoints"));
        body.Children.Add(noDestinationsText);

        var endpointList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildOutputEndpointRow())
        };
        endpointList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Endpoints"));
        // This uses the same flag as the placeholder but in the opposite sense, so the list and
        // the empty-state text replace each other.
        endpointList.Bind(Visual.IsVisibleProperty, new Binding("HasEndpoints"));
        body.Children.Add(endpointList);

        return card;
    }
}
