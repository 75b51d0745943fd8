/*
 * Builds the issue rows in code, along with a one-row, seven-column items panel. Each row is a
 * two-by-two grid. The top holds a severity icon and the wrapped message. Under the message sits a
 * button that sends the issue to the workspace's channel-settings command.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    /// <summary>
    /// The item and name scope arguments are ignored, so a new row is built for each item and its
    /// bindings resolve against the row's DataContext.
    /// </summary>
    private IDataTemplate CreateIssueItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildIssueRow());

    /// <summary>
    /// Seven columns in one row place up to seven items side by side in equal-width cells.
    /// </summary>
    private static ITemplate<Panel?> CreateSevenColumnItemsPanel() =>
        new FuncTemplate<Panel?>(() => new UniformGrid
        {
            Columns = 7,
            Rows = 1
        });

    private Control BuildIssueRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 7,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var errorIcon = new PathIcon
        {
            Data = this.FindResource("IconError") as Geometry,
            Width = 12,
            Height = 12
        };
        errorIcon.Bind(Visual.IsVisibleProperty, new Binding("IsBlocking"));
        errorIcon.Bind(PathIcon.ForegroundProperty, errorIcon.GetResourceObservable("LogErrorBrush"));
        row.Children.Add(errorIcon);

        var warningIcon = new PathIcon
        {
            Data = this.FindResource("IconWarning") as Geometry,
            Width = 12,
            Height = 12
        };
        // Both icons share cell (0,0) and bind opposite values of IsBlocking, so only one shows:
        // the error icon for blocking issues, the warning icon otherwise.
        warningIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsBlocking"));
        // Brushes bind as resource observables and follow resource changes, whereas the geometries
        // are read once through FindResource.
        warningIcon.Bind(PathIcon.ForegroundProperty, warningIcon.GetResourceObservable("LogWarningBrush"));
        row.Children.Add(warningIcon);

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Bind(TextBlock.FontSizeProperty, message.GetResourceObservable("PlayoutFontXS"));
        row.Children.Add(message);

        var openSettings = new Button
        {
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetRow(openSettings, 1);
        Grid.SetColumn(openSettings, 1);
        openSettings.Classes.Add("operator-secondary");
        openSettings.Bind(Visual.IsVisibleProperty, new Binding("CanOpenChannelSettings"));
        openSettings.Bind(ContentControl.ContentProperty, openSettings.GetResourceObservable("playoutIssueOpenChannelSettings"));
        var scope = NameScope.GetNameScope(this);
        // The command lives on the workspace's DataContext rather than on the issue, so it is
        // reached through the element named PlayoutWorkspaceRoot in this view's name scope.
        openSettings.Bind(Button.CommandProperty, new Binding("#PlayoutWorkspaceRoot.DataContext.OpenChannelSettingsForIssueCommand")
        {
            NameScope = new WeakReference<INameScope?>(scope)
        });
        // An empty Binding yields the row's own DataContext, so the issue is passed as the
        // parameter.
        openSettings.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(openSettings);

        return row;
    }
}
