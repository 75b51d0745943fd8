/*
 * Builds in code one row for an as-run entry: start time, title with an optional note, duration, a
 * result badge and a button to add a note. Every binding except the button's command resolves
 * against the row's own DataContext, so the row keeps no state. The command comes from the
 * workspace root's DataContext, found by element name, and the entry goes along as its parameter.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using LantaNix.UI.Controls;
using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using LantaNix.Core.Abstractions;
using LantaNix.UI.ViewModels;
using System;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
    private Control BuildAsRunEntryRow()
    {
        // Columns, left to right: 100 fixed for the start time, star width for the title, 90 fixed
        // for the duration, then the badge and the button sized to their content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("100,2*,90,Auto,Auto"),
            ColumnSpacing = 9,
            Margin = new Thickness(0, 4, 0, 4)
        };

        var startedText = new TextBlock { FontFamily = new FontFamily("Consolas") };
        row.Children.Add(startedText);
        startedText.Bind(TextBlock.TextProperty, new Binding("StartedText"));
        // Font size follows the resource observable, so it updates if the resource value changes
        // after the row is built.
        startedText.Bind(TextBlock.FontSizeProperty, startedText.GetResourceObservable("PlayoutFontXS"));

        var titlePanel = new StackPanel { Spacing = 1 };
        row.Children.Add(titlePanel);
        Grid.SetColumn(titlePanel, 1);

        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titlePanel.Children.Add(titleText);
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.Bind(ToolTip.TipProperty, new Binding("EventId"));

        var noteText = new TextBlock();
        titlePanel.Children.Add(noteText);
        noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
        noteText.Classes.Add("operator-help");
        // The note line is hidden while HasNote is false, leaving only the title.
        noteText.Bind(IsVisibleProperty, new Binding("HasNote"));

        var durationText = new TextBlock { FontFamily = new FontFamily("Consolas") };
        row.Children.Add(durationText);
        Grid.SetColumn(durationText, 2);
        durationText.Bind(TextBlock.TextProperty, new Binding("DurationText"));
        durationText.Bind(TextBlock.FontSizeProperty, durationText.GetResourceObservable("PlayoutFontXS"));

        var resultBadge = new StatusBadge();
        row.Children.Add(resultBadge);
        Grid.SetColumn(resultBadge, 3);
        resultBadge.Bind(StatusBadge.TextProperty, new Binding("ResultText"));
        resultBadge.Bind(StatusBadge.ToneProperty, new Binding("Tone"));

        var addNoteButton = new Button { Padding = new Thickness(4) };
        row.Children.Add(addNoteButton);
        Grid.SetColumn(addNoteButton, 4);
        addNoteButton.Classes.Add("operator-icon");
        // The command lives on the root's DataContext, not on the entry. The row is built in code,
        // so this view's name scope is passed in explicitly so that #PlayoutWorkspaceRoot can be
        // resolved.
        addNoteButton.Bind(Button.CommandProperty, new Binding("#PlayoutWorkspaceRoot.DataContext.BeginAsRunNoteCommand")
        {
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        });
        // An empty-path binding passes the row's DataContext, the entry itself, as the command
        // parameter.
        addNoteButton.Bind(Button.CommandParameterProperty, new Binding());
        addNoteButton.Bind(ToolTip.TipProperty, addNoteButton.GetResourceObservable("playoutAsRunAddNote"));

        var editIcon = new PathIcon
        {
            Data = this.FindResource("IconEdit") as Geometry,
            Width = 14,
            Height = 14
        };
        addNoteButton.Content = editIcon;

        return row;
    }
}
