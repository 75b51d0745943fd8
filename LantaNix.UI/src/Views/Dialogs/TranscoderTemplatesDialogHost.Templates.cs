using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>Item templates of the template dialog's lists and choice boxes.</summary>
public partial class TranscoderTemplatesDialogHost
{
    /// <summary>A library entry: name, what it outputs, its description and when it changed.</summary>
    private static IDataTemplate CreateEntryTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            var updated = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            updated.Bind(TextBlock.TextProperty, new Binding("Updated"));
            updated.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            Grid.SetColumn(updated, 1);
            var summary = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            summary.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            var description = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
            description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            return new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8, Children = { name, updated } },
                    summary,
                    description
                }
            };
        });

    private static IDataTemplate CreateApplyRawModeTemplate() => CreateChoiceTemplate();

    private static IDataTemplate CreateCaptureModeTemplate() => CreateChoiceTemplate();

    private static IDataTemplate CreateImportModeTemplate() => CreateChoiceTemplate();

    /// <summary>A TranscoderTemplateChoice shows its name.</summary>
    private static IDataTemplate CreateChoiceTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") });

    /// <summary>A template output and the current output it lands on.</summary>
    private static IDataTemplate CreateMappingTemplate() =>
        CreateSelectionRow(new FuncDataTemplate<object>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") }));

    /// <summary>A device role and the local device chosen for it.</summary>
    private static IDataTemplate CreateDeviceTemplate() =>
        CreateSelectionRow(new FuncDataTemplate<object>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Caption") }));

    private static IDataTemplate CreateSelectionRow(IDataTemplate choiceTemplate) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            var choices = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, ItemTemplate = choiceTemplate };
            choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
            choices.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selected") { Mode = BindingMode.TwoWay });
            Grid.SetColumn(choices, 1);
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("200,*"),
                ColumnSpacing = 10,
                Margin = new Thickness(0, 2, 0, 2),
                Children = { label, choices }
            };
        });
}
