/*
 * Builds in code the visual tree for one webhook entry of a settings list: a rounded panel holding
 * a header row and a grid of event checkboxes. Each control binds to the row's data context, which
 * supplies IsEnabled, Url and the Notify flags. The test and remove buttons take their commands
 * from the enclosing ItemsControl's data context and pass the row's own item as the parameter.
 * Labels and brushes are resource observables, so they update when the named resources change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace LantaNix.UI.Views.Pages
{
    public partial class SettingsView : UserControl
    {
        private partial class WebhookRowBuilder
        {
            /// <summary>
            /// Creates a fresh tree on every call and returns its root Border; serviceProvider is
            /// not read here.
            /// </summary>
            public static object BuildWebhookRow(IServiceProvider serviceProvider)
            {
                var root = new Border
                {
                    CornerRadius = new CornerRadius(4, 4, 4, 4),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 2, 0, 2)
                };
                // A resource observable is used rather than a one-time lookup because the border
                // is not yet in a tree when built; the brush resolves once it is attached.
                root.Bind(Border.BackgroundProperty, root.GetResourceObservable("SectionBg"));

                var panel = new StackPanel { Spacing = 6 };
                root.Child = panel;

                // Column 0 holds the checkbox, column 1 the URL taking all remaining width, and
                // columns 2 and 3 the buttons sized to their content.
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
                panel.Children.Add(header);

                var enabledBox = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(enabledBox, 0);
                enabledBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
                header.Children.Add(enabledBox);

                // Because the URL sits in the star column, character ellipsis trims a long address
                // instead of pushing the buttons out of view.
                var urlText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Consolas,Menlo,monospace"),
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(urlText, 1);
                urlText.Classes.Add("sentry-mask");
                urlText.Bind(TextBlock.TextProperty, new Binding("Url"));
                header.Children.Add(urlText);

                var testButton = new Button
                {
                    FontSize = 11,
                    Padding = new Thickness(8, 3, 8, 3),
                    CornerRadius = new CornerRadius(3, 3, 3, 3),
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Margin = new Thickness(0, 0, 4, 0)
                };
                Grid.SetColumn(testButton, 2);
                testButton.Bind(ContentControl.ContentProperty, testButton.GetResourceObservable("settingsTestWebhook"));
                testButton.Bind(TemplatedControl.BorderBrushProperty, testButton.GetResourceObservable("PrimaryBrush"));
                testButton.Bind(TemplatedControl.ForegroundProperty, testButton.GetResourceObservable("PrimaryBrush"));
                // The command lives on the list's view model, not on the webhook item, so the
                // binding must climb out of the row.
                testButton.Bind(Button.CommandProperty, CreateListCommandBinding("TestWebhookCommand"));
                // A Binding with no path targets the DataContext itself, so the command receives
                // the whole webhook item to act on.
                testButton.Bind(Button.CommandParameterProperty, new Binding());
                header.Children.Add(testButton);

                var removeButton = new Button { Content = "x" };
                Grid.SetColumn(removeButton, 3);
                removeButton.Classes.Add("removeBtn");
                removeButton.Bind(Button.CommandProperty, CreateListCommandBinding("RemoveWebhookCommand"));
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                header.Children.Add(removeButton);

                // Three columns for eleven checkboxes give four rows, the last holding two; the
                // left margin indents them under the header text.
                var events = new UniformGrid
                {
                    Columns = 3,
                    Margin = new Thickness(28, 0, 0, 0)
                };
                panel.Children.Add(events);

                events.Children.Add(CreateNotifyBox("settingsNotifyStart", "NotifyOnStart"));
                events.Children.Add(CreateNotifyBox("settingsNotifyStop", "NotifyOnStop"));
                events.Children.Add(CreateNotifyBox("settingsNotifyError", "NotifyOnError"));
                events.Children.Add(CreateNotifyBox("settingsNotifyBackup", "NotifyOnBackup"));
                events.Children.Add(CreateNotifyBox("settingsNotifyProgramStart", "NotifyOnProgramStart"));
                events.Children.Add(CreateNotifyBox("settingsNotifyProgramStop", "NotifyOnProgramStop"));
                events.Children.Add(CreateNotifyBox("settingsNotifyStreamAnalysis", "NotifyOnStreamAnalysis"));
                events.Children.Add(CreateNotifyBox("settingsNotifyScte35AdStart", "NotifyOnScte35AdStart"));
                events.Children.Add(CreateNotifyBox("settingsNotifyScte35AdEnd", "NotifyOnScte35AdEnd"));
                events.Children.Add(CreateNotifyBox("settingsNotifyOnFailover", "NotifyOnFailover"));
                events.Children.Add(CreateNotifyBox("settingsNotifyOnUpdate", "NotifyOnUpdate"));

                // The local functions below are static, so they capture no state from this method.
                return root;

                // Looks up the nearest ItemsControl ancestor and reads the command from its
                // DataContext; "TestWebhookCommand" becomes the path
                // "DataContext.TestWebhookCommand".
                static Binding CreateListCommandBinding(string commandName)
                {
                    return new Binding("DataContext." + commandName)
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(ItemsControl)
                        }
                    };
                }

                // The label text comes from the resource under resourceKey, and the checked state
                // binds to the item property named by path.
                static CheckBox CreateNotifyBox(string resourceKey, string path)
                {
                    var box = new CheckBox
                    {
                        FontSize = 11,
                        Margin = new Thickness(0, 0, 8, 2)
                    };
                    box.Bind(ContentControl.ContentProperty, box.GetResourceObservable(resourceKey));
                    box.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
                    return box;
                }
            }
        }
    }
}
