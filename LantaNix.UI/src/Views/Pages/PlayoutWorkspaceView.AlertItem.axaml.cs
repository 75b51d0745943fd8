/*
 * Builds, in code, the card that shows one operations alert, with every text bound to the alert
 * item that becomes the card's data context. The header shows a severity badge and a count. A
 * scroller registered in the caller's name scope holds the message and optional detail. Time and
 * state lines follow, then an acknowledge button. That button reaches past the item to the page
 * view model's command through this view's own name scope, and passes the item along as the
 * parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private Control BuildOperationsAlertItem(INameScope nameScope)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9),
            Margin = new Thickness(0, 0, 0, 6)
        };
        // Dynamic resources rather than fixed brushes let the card follow theme resource changes
        // at runtime.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBg"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorder"));

        var content = new StackPanel { Spacing = 5 };
        card.Child = content;

        var header = new WrapPanel();
        content.Children.Add(header);

        var severity = new StatusBadge { Margin = new Thickness(0, 0, 6, 0) };
        severity.Bind(StatusBadge.TextProperty, new Binding("SeverityText"));
        severity.Bind(StatusBadge.ToneProperty, new Binding("Tone"));
        header.Children.Add(severity);

        var count = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center
        };
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        header.Children.Add(count);

        // MaxHeight 160 keeps a long message or detail from stretching the card; past that height
        // the text scrolls vertically, and horizontal scrolling is disabled so wrapping still
        // applies.
        var scroller = new ScrollViewer
        {
            Name = "OperationsAlertTextScroller",
            MaxHeight = 160,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Registering the scroller in the supplied scope makes it findable by name there, so that
        // scope must not already hold this name.
        nameScope.Register("OperationsAlertTextScroller", scroller);
        content.Children.Add(scroller);

        var textPanel = new StackPanel { Spacing = 5 };
        scroller.Content = textPanel;

        var message = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("PlayoutFontM"));
        message.Bind(ToolTip.TipProperty, new Binding("Message"));
        message.Bind(AutomationProperties.HelpTextProperty, new DynamicResourceExtension("playoutOperationsAlerts"));
        textPanel.Children.Add(message);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("operator-help");
        // IsNotNull hides the detail only when it is null; an empty string still leaves the line
        // visible.
        detail.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = ObjectConverters.IsNotNull });
        textPanel.Children.Add(detail);

        var occurred = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        occurred.Bind(TextBlock.TextProperty, new Binding("OccurredText"));
        occurred.Classes.Add("operator-help");
        occurred.Bind(ToolTip.TipProperty, new Binding("OccurredText"));
        content.Children.Add(occurred);

        var state = new TextBlock { TextWrapping = TextWrapping.Wrap };
        state.Bind(TextBlock.TextProperty, new Binding("StateText"));
        state.Classes.Add("operator-help");
        content.Children.Add(state);

        // This scope belongs to the view, not to the per-item nameScope parameter, and is where
        // the root element named in the command binding below is looked up.
        var viewScope = NameScope.GetNameScope(this);
        var acknowledge = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(7, 3, 7, 3)
        };
        acknowledge.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("playoutAlertAcknowledge"));
        // The path starts at the element named PlayoutWorkspaceRoot, so it binds to the page's
        // command even though the card's own DataContext is the alert item.
        acknowledge.Bind(Button.CommandProperty, new Binding("#PlayoutWorkspaceRoot.DataContext.BeginAcknowledgeAlertCommand")
        {
            NameScope = new WeakReference<INameScope?>(viewScope)
        });
        // A path-less binding passes the alert item itself as the command parameter.
        acknowledge.Bind(Button.CommandParameterProperty, new Binding());
        acknowledge.Bind(Visual.IsVisibleProperty, new Binding("CanAcknowledge"));
        acknowledge.Classes.Add("operator-secondary");
        content.Children.Add(acknowledge);

        return card;
    }
}
