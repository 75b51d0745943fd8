/*
 * Builds, in code, the control trees for several data-templated rows in the playout workspace: an
 * output endpoint row, a read-only context text row, a media thumbnail row and a horizontal items
 * panel. Each builder creates a new container, adds its children and binds their properties to
 * paths on the row's DataContext. Fonts and button content come from GetResourceObservable, so
 * they follow resource lookup from wherever the row sits in the tree. None of the builders reads
 * the serviceProvider argument.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Pages;

public partial class PlayoutWorkspaceView : UserControl
{
	private partial class RowBuilders
	{
		public static object BuildOutputEndpointRow(IServiceProvider serviceProvider)
		{
			// The columns are the protocol badge (Auto), the name stack (*), the destination (2*,
			// which gets twice the name's share of the leftover width), the state badge (Auto) and
			// the edit button (Auto).
			var grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,*,2*,Auto,Auto"),
				ColumnSpacing = 9,
				Margin = new Thickness(2, 4, 2, 4)
			};

			// The protocol badge never calls Grid.SetColumn, so it stays in the default column 0.
			var protocolBadge = new StatusBadge();
			grid.Children.Add(protocolBadge);
			protocolBadge.Bind(StatusBadge.TextProperty, new Binding("ProtocolText"));
			protocolBadge.Tone = "Info";
			protocolBadge.VerticalAlignment = VerticalAlignment.Center;

			var nameStack = new StackPanel();
			grid.Children.Add(nameStack);
			Grid.SetColumn(nameStack, 1);
			nameStack.Spacing = 1;
			nameStack.VerticalAlignment = VerticalAlignment.Center;

			var nameText = new TextBlock();
			nameStack.Children.Add(nameText);
			nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
			nameText.FontWeight = FontWeight.SemiBold;
			nameText.TextTrimming = TextTrimming.CharacterEllipsis;

			var requirementText = new TextBlock();
			nameStack.Children.Add(requirementText);
			requirementText.Bind(TextBlock.TextProperty, new Binding("RequirementText"));
			requirementText.Classes.Add("operator-help");

			var destinationText = new TextBlock();
			grid.Children.Add(destinationText);
			Grid.SetColumn(destinationText, 2);
			destinationText.Bind(TextBlock.TextProperty, new Binding("DestinationText"));
			destinationText.FontFamily = new FontFamily("Consolas");
			// The font size is resolved from the "PlayoutFontXS" resource in the scope the text
			// block is attached to, and it updates if that resource changes.
			destinationText.Bind(TextBlock.FontSizeProperty, destinationText.GetResourceObservable("PlayoutFontXS"));
			destinationText.TextTrimming = TextTrimming.CharacterEllipsis;
			destinationText.VerticalAlignment = VerticalAlignment.Center;

			var stateBadge = new StatusBadge();
			grid.Children.Add(stateBadge);
			Grid.SetColumn(stateBadge, 3);
			stateBadge.Bind(StatusBadge.TextProperty, new Binding("StateText"));
			stateBadge.Bind(StatusBadge.ToneProperty, new Binding("StateTone"));
			stateBadge.VerticalAlignment = VerticalAlignment.Center;

			var editButton = new Button();
			grid.Children.Add(editButton);
			Grid.SetColumn(editButton, 4);
			editButton.Bind(ContentControl.ContentProperty, editButton.GetResourceObservable("playoutEdit"));
			// The "#" prefix resolves the path from the element named PlayoutWorkspaceRoot, not
			// from the row, so every row shares the workspace's command.
			editButton.Bind(Button.CommandProperty, new Binding("#PlayoutWorkspaceRoot.DataContext.EditOutputEndpointCommand"));
			// An empty Binding passes the row's own DataContext item as the command parameter,
			// which tells the command which endpoint to edit.
			editButton.Bind(Button.CommandParameterProperty, new Binding());
			editButton.Classes.Add("operator-secondary");

			return grid;
		}

		public static object BuildContextTextRow(IServiceProvider serviceProvider)
		{
			var panel = new StackPanel
			{
				Spacing = 3,
				Margin = new Thickness(0, 0, 0, 8)
			};

			var contextText = new TextBlock();
			panel.Children.Add(contextText);
			contextText.Bind(TextBlock.TextProperty, new Binding("Context"));
			contextText.Classes.Add("operator-help");
			contextText.TextWrapping = TextWrapping.Wrap;

			var textBox = new TextBox();
			panel.Children.Add(textBox);
			// OneWay stops edits from flowing back to Text. Together with IsReadOnly, the box only
			// displays the item's text.
			textBox.Bind(TextBox.TextProperty, new Binding("Text") { Mode = BindingMode.OneWay });
			textBox.IsReadOnly = true;
			textBox.TextWrapping = TextWrapping.Wrap;

			return panel;
		}

		public static object BuildMediaThumbnailRow(IServiceProvider serviceProvider)
		{
			var grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,*"),
				ColumnSpacing = 7,
				Margin = new Thickness(0, 3, 0, 3)
			};

			var thumbnail = new FileThumbnail();
			grid.Children.Add(thumbnail);
			// A fixed 52×30 size keeps the Auto thumbnail column the same width in every row, so
			// the titles line up.
			thumbnail.Width = 52;
			thumbnail.Height = 30;
			thumbnail.Bind(FileThumbnail.SourcePathProperty, new Binding("ThumbnailPath"));

			var textStack = new StackPanel();
			grid.Children.Add(textStack);
			Grid.SetColumn(textStack, 1);
			textStack.Spacing = 1;
			textStack.VerticalAlignment = VerticalAlignment.Center;

			var titleText = new TextBlock();
			textStack.Children.Add(titleText);
			titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
			titleText.TextTrimming = TextTrimming.CharacterEllipsis;

			var durationText = new TextBlock();
			textStack.Children.Add(durationText);
			durationText.Bind(TextBlock.TextProperty, new Binding("DurationText"));
			durationText.Classes.Add("operator-help");

			return grid;
		}

		public static object BuildHorizontalItemsPanel(IServiceProvider serviceProvider)
		{
			var panel = new StackPanel();
			// Template priority makes these values defaults, so a local value set on the panel
			// later still takes precedence over them.
			panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
			panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
			return panel;
		}
	}
}
