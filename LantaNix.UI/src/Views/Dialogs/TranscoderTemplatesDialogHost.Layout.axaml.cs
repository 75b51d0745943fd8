/*
 * Builds the templates dialog's visual tree in code: class styles, then a ModalDialog whose body
 * holds library, save, import and export sections, plus feedback and footer areas. Which section
 * and buttons show is decided entirely by flags bound on the DataContext. Named controls go into
 * one NameScope, which is attached to the host and completed only after the whole tree exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Dialogs;

public partial class TranscoderTemplatesDialogHost : UserControl
{
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("template-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("template-help"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("template-primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF518FB1)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))
            }
        });
        Styles.Add(new Style(x => x.OfType<WrapPanel>().Class("template-actions").Child().OfType<Button>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 3, 8, 3)),
                new Setter(Layoutable.MinHeightProperty, 32d)
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.MinHeightProperty, 32d)
            }
        });

        var dialog = Named(nameScope, new ModalDialog(), "Dialog");
        Content = dialog;
        BindPath(dialog, ModalDialog.IsOpenProperty, "IsOpen");
        BindPath(dialog, ModalDialog.TitleProperty, "Title");
        BindPath(dialog, ModalDialog.DescriptionProperty, "Hint");
        BindPath(dialog, ModalDialog.IsBusyProperty, "IsBusy");
        BindPath(dialog, ModalDialog.CloseCommandProperty, "CloseCommand");
        BindPath(dialog, ModalDialog.ConfirmDiscardCommandProperty, "CloseCommand");
        dialog.DialogWidth = 820;
        dialog.DialogMaxWidth = 880;
        dialog.DialogMaxHeight = 820;
        dialog.BodyMaxHeight = 580;

        var body = new StackPanel { Spacing = 12 };
        dialog.Body = body;

        // Library: source switch, search, list, management actions and apply settings
        var library = new StackPanel { Spacing = 10 };
        BindPath(library, IsVisibleProperty, "IsLibrary");
        body.Children.Add(library);

        var sourceActions = new WrapPanel();
        sourceActions.Classes.Add("template-actions");
        library.Children.Add(sourceActions);

        var mineButton = Named(nameScope, new ToggleButton(), "MineButton");
        BindResource(mineButton, ContentControl.ContentProperty, "transcoderTemplateMine");
        BindPath(mineButton, Button.CommandProperty, "MineCommand");
        mineButton.Bind(ToggleButton.IsCheckedProperty, new Binding("!ShowBuiltins") { Mode = BindingMode.OneWay });
        mineButton.Margin = new Thickness(0, 3, 8, 3);
        sourceActions.Children.Add(mineButton);

        var readyButton = Named(nameScope, new ToggleButton(), "ReadyButton");
        BindResource(readyButton, ContentControl.ContentProperty, "transcoderTemplateBuiltins");
        BindPath(readyButton, Button.CommandProperty, "ReadyCommand");
        readyButton.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowBuiltins") { Mode = BindingMode.OneWay });
        readyButton.Margin = new Thickness(0, 3, 8, 3);
        sourceActions.Children.Add(readyButton);

        sourceActions.Children.Add(CreateButton("transcoderTemplateImport", "ChooseImportCommand"));

        var searchBox = Named(nameScope, new TextBox(), "SearchBox");
        BindPath(searchBox, TextBox.TextProperty, "Search");
        BindResource(searchBox, TextBox.WatermarkProperty, "transcoderTemplateSearch");
        searchBox.MaxLength = 200;
        library.Children.Add(searchBox);

        var emptyText = CreateResourceText("transcoderTemplateEmpty", "template-help");
        BindPath(emptyText, IsVisibleProperty, "!HasEntries");
        library.Children.Add(emptyText);

        var templateList = Named(nameScope, new ListBox(), "TemplateList");
        BindPath(templateList, ItemsControl.ItemsSourceProperty, "Entries");
        BindPath(templateList, SelectingItemsControl.SelectedItemProperty, "Selected");
        templateList.MaxHeight = 150;
        templateList.MinHeight = 64;
        BindPath(templateList, IsVisibleProperty, "HasEntries");
        templateList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        templateList.ItemTemplate = CreateEntryTemplate();
        library.Children.Add(templateList);

        var manageBorder = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6)
        };
        BindResource(manageBorder, Border.BackgroundProperty, "SectionBg");
        BindPath(manageBorder, IsVisibleProperty, "IsManage");
        library.Children.Add(manageBorder);

        var manageActions = new WrapPanel();
        manageActions.Classes.Add("template-actions");
        manageBorder.Child = manageActions;

        var renameButton = CreateButton("transcoderTemplateRename", "RenameCommand");
        BindPath(renameButton, IsEnabledProperty, "CanEditSelected");
        manageActions.Children.Add(renameButton);

        var copyButton = CreateButton("transcoderTemplateCopy", "CopyCommand");
        BindPath(copyButton, IsEnabledProperty, "HasSelection");
        manageActions.Children.Add(copyButton);

        var updateButton = CreateButton("transcoderTemplateUpdate", "UpdateCommand");
        BindPath(updateButton, IsEnabledProperty, "CanEditSelected");
        manageActions.Children.Add(updateButton);

        var beginExportButton = CreateButton("transcoderTemplateExport", "BeginExportCommand");
        BindPath(beginExportButton, IsEnabledProperty, "CanEditSelected");
        manageActions.Children.Add(beginExportButton);

        var deleteButton = CreateButton("transcoderTemplateDelete", "DeleteCommand");
        BindPath(deleteButton, IsEnabledProperty, "CanEditSelected");
        manageActions.Children.Add(deleteButton);

        var applySettings = new StackPanel { Spacing = 10 };
        BindPath(applySettings, IsVisibleProperty, "ShowApplySettings");
        library.Children.Add(applySettings);

        var applyRawPanel = new StackPanel { Spacing = 5 };
        BindPath(applyRawPanel, IsVisibleProperty, "SelectedHasRaw");
        applySettings.Children.Add(applyRawPanel);
        applyRawPanel.Children.Add(CreateResourceText("transcoderTemplateRawChoice", "template-label"));

        var applyRawModeBox = Named(nameScope, new ComboBox(), "ApplyRawModeBox");
        BindPath(applyRawModeBox, ItemsControl.ItemsSourceProperty, "RawModes");
        BindPath(applyRawModeBox, SelectingItemsControl.SelectedItemProperty, "ApplyRawMode");
        applyRawModeBox.ItemTemplate = CreateApplyRawModeTemplate();
        applyRawPanel.Children.Add(applyRawModeBox);

        var keepAddressesBox = Named(nameScope, new CheckBox(), "KeepAddressesBox");
        BindPath(keepAddressesBox, ToggleButton.IsCheckedProperty, "KeepCurrentAddresses");
        BindPath(keepAddressesBox, IsEnabledProperty, "SelectedHasAddresses");
        keepAddressesBox.Content = CreateWrappedText("transcoderTemplateKeepAddresses");
        applySettings.Children.Add(keepAddressesBox);

        var mappingHint = CreateResourceText("transcoderTemplateMappingHint", "template-help");
        BindPath(mappingHint, IsVisibleProperty, "ShowMappings");
        applySettings.Children.Add(mappingHint);

        var mappingsList = Named(nameScope, new ItemsControl(), "MappingsList");
        BindPath(mappingsList, ItemsControl.ItemsSourceProperty, "Mappings");
        BindPath(mappingsList, IsVisibleProperty, "ShowMappings");
        mappingsList.ItemTemplate = CreateMappingTemplate();
        applySettings.Children.Add(mappingsList);

        var hardwareLabel = CreateResourceText("transcoderTemplateHardware", "template-label");
        BindPath(hardwareLabel, IsVisibleProperty, "ShowDevices");
        applySettings.Children.Add(hardwareLabel);

        var deviceList = Named(nameScope, new ItemsControl(), "DeviceList");
        BindPath(deviceList, ItemsControl.ItemsSourceProperty, "DeviceRows");
        BindPath(deviceList, IsVisibleProperty, "ShowDevices");
        deviceList.ItemTemplate = CreateDeviceTemplate();
        applySettings.Children.Add(deviceList);

        // Save
        var saveSection = new StackPanel { Spacing = 8 };
        BindPath(saveSection, IsVisibleProperty, "IsSave");
        body.Children.Add(saveSection);

        saveSection.Children.Add(CreateResourceText("transcoderTemplateName", "template-label"));

        var nameBox = Named(nameScope, new TextBox(), "NameBox");
        BindPath(nameBox, TextBox.TextProperty, "Name");
        nameBox.MaxLength = 80;
        saveSection.Children.Add(nameBox);

        saveSection.Children.Add(CreateResourceText("transcoderTemplateDescription", "template-label"));

        var descriptionBox = Named(nameScope, new TextBox(), "DescriptionBox");
        BindPath(descriptionBox, TextBox.TextProperty, "Description");
        descriptionBox.AcceptsReturn = true;
        descriptionBox.TextWrapping = TextWrapping.Wrap;
        descriptionBox.MinHeight = 64;
        descriptionBox.MaxHeight = 140;
        descriptionBox.MaxLength = 2000;
        saveSection.Children.Add(descriptionBox);

        var saveOptions = new StackPanel { Spacing = 8 };
        BindPath(saveOptions, IsVisibleProperty, "ShowSaveOptions");
        saveSection.Children.Add(saveOptions);

        var captureRawPanel = new StackPanel { Spacing = 4 };
        BindPath(captureRawPanel, IsVisibleProperty, "HasRawSource");
        saveOptions.Children.Add(captureRawPanel);
        captureRawPanel.Children.Add(CreateResourceText("transcoderTemplateRawChoice", "template-label"));

        var captureModeBox = Named(nameScope, new ComboBox(), "CaptureModeBox");
        BindPath(captureModeBox, ItemsControl.ItemsSourceProperty, "RawModes");
        BindPath(captureModeBox, SelectingItemsControl.SelectedItemProperty, "CaptureMode");
        captureModeBox.ItemTemplate = CreateCaptureModeTemplate();
        captureRawPanel.Children.Add(captureModeBox);

        var saveAddressesBox = Named(nameScope, new CheckBox(), "SaveAddressesBox");
        BindPath(saveAddressesBox, ToggleButton.IsCheckedProperty, "SaveAddresses");
        saveAddressesBox.Content = CreateWrappedText("transcoderTemplateSaveAddresses");
        saveOptions.Children.Add(saveAddressesBox);

        saveOptions.Children.Add(CreateResourceText("transcoderTemplateSecretsHint", "template-help"));

        var saveControlsBox = Named(nameScope, new CheckBox(), "SaveControlsBox");
        BindPath(saveControlsBox, ToggleButton.IsCheckedProperty, "SaveControls");
        saveControlsBox.Content = CreateWrappedText("transcoderTemplateSaveControls");
        saveOptions.Children.Add(saveControlsBox);

        // Import
        var importSection = new StackPanel { Spacing = 8 };
        BindPath(importSection, IsVisibleProperty, "IsImport");
        body.Children.Add(importSection);

        importSection.Children.Add(CreateResourceText("transcoderTemplateImportMode", "template-label"));

        var importModeBox = Named(nameScope, new ComboBox(), "ImportModeBox");
        BindPath(importModeBox, ItemsControl.ItemsSourceProperty, "ImportModes");
        BindPath(importModeBox, SelectingItemsControl.SelectedItemProperty, "ImportMode");
        importModeBox.ItemTemplate = CreateImportModeTemplate();
        importSection.Children.Add(importModeBox);

        // Export
        var exportSection = new StackPanel { Spacing = 8 };
        BindPath(exportSection, IsVisibleProperty, "IsExport");
        body.Children.Add(exportSection);

        var exportAddressesBox = Named(nameScope, new CheckBox(), "ExportAddressesBox");
        BindPath(exportAddressesBox, ToggleButton.IsCheckedProperty, "ExportAddresses");
        exportAddressesBox.Content = CreateWrappedText("transcoderTemplateExportAddresses");
        exportSection.Children.Add(exportAddressesBox);

        exportSection.Children.Add(CreateResourceText("transcoderTemplateSecretsHint", "template-help"));

        var confirmationText = Named(nameScope, new TextBlock(), "ConfirmationText");
        BindPath(confirmationText, TextBlock.TextProperty, "Confirmation");
        BindPath(confirmationText, IsVisibleProperty, "IsConfirm");
        confirmationText.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(confirmationText);

        var previewText = Named(nameScope, new TextBlock(), "PreviewText");
        BindPath(previewText, TextBlock.TextProperty, "Preview");
        previewText.TextWrapping = TextWrapping.Wrap;
        BindPath(previewText, IsVisibleProperty, "IsImport");
        body.Children.Add(previewText);

        var previewSections = Named(nameScope, new ItemsControl(), "PreviewSections");
        BindPath(previewSections, ItemsControl.ItemsSourceProperty, "PreviewSections");
        BindPath(previewSections, IsVisibleProperty, "ShowStructuredPreview");
        previewSections.ItemTemplate = CreatePreviewSectionTemplate();
        body.Children.Add(previewSections);

        // Feedback
        var feedback = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 8)
        };
        dialog.Feedback = feedback;

        var readinessText = Named(nameScope, new TextBlock(), "ReadinessText");
        BindPath(readinessText, TextBlock.TextProperty, "Readiness");
        readinessText.TextWrapping = TextWrapping.Wrap;
        BindPath(readinessText, IsVisibleProperty, "HasReadiness");
        feedback.Children.Add(readinessText);

        var feedbackText = Named(nameScope, new TextBlock(), "FeedbackText");
        BindPath(feedbackText, TextBlock.TextProperty, "Feedback");
        feedbackText.TextWrapping = TextWrapping.Wrap;
        feedback.Children.Add(feedbackText);

        // Footer
        var footer = new WrapPanel();
        footer.Classes.Add("template-actions");
        footer.HorizontalAlignment = HorizontalAlignment.Right;
        dialog.Footer = footer;

        var reloadButton = CreateButton("transcoderTemplateReload", "ReloadCommand");
        BindPath(reloadButton, IsVisibleProperty, "ShowReload");
        footer.Children.Add(reloadButton);

        var recoverButton = CreateButton("transcoderTemplateRecover", "RecoverCommand");
        BindPath(recoverButton, IsVisibleProperty, "CanRecover");
        footer.Children.Add(recoverButton);

        var backButton = CreateButton("transcoderTemplateBack", "BackCommand");
        BindPath(backButton, IsVisibleProperty, "ShowBack");
        footer.Children.Add(backButton);

        var cancelConfirmButton = Named(nameScope, CreateButton("transcoderTemplateCancel", "CancelConfirmationCommand"), "CancelConfirmButton");
        BindPath(cancelConfirmButton, IsVisibleProperty, "IsConfirm");
        footer.Children.Add(cancelConfirmButton);

        var confirmButton = Named(nameScope, CreateButton("transcoderTemplateConfirm", "ConfirmCommand"), "ConfirmButton");
        confirmButton.Classes.Add("template-primary");
        BindPath(confirmButton, IsVisibleProperty, "IsConfirm");
        footer.Children.Add(confirmButton);

        var importButton = Named(nameScope, CreateButton("transcoderTemplateImport", "ImportCommand"), "ImportButton");
        importButton.Classes.Add("template-primary");
        BindPath(importButton, IsVisibleProperty, "IsImport");
        footer.Children.Add(importButton);

        var exportButton = Named(nameScope, CreateButton("transcoderTemplateExport", "ExportCommand"), "ExportButton");
        exportButton.Classes.Add("template-primary");
        BindPath(exportButton, IsVisibleProperty, "IsExport");
        footer.Children.Add(exportButton);

        var saveButton = Named(nameScope, new Button(), "SaveButton");
        saveButton.Classes.Add("template-primary");
        BindPath(saveButton, ContentControl.ContentProperty, "SaveAction");
        BindPath(saveButton, Button.CommandProperty, "SaveCommand");
        BindPath(saveButton, IsVisibleProperty, "IsSave");
        BindPath(saveButton, IsEnabledProperty, "CanSave");
        footer.Children.Add(saveButton);

        var applyButton = Named(nameScope, CreateButton("transcoderTemplateApply", "ApplyCommand"), "ApplyButton");
        applyButton.Classes.Add("template-primary");
        BindPath(applyButton, IsVisibleProperty, "IsBrowse");
        BindPath(applyButton, IsEnabledProperty, "CanApply");
        footer.Children.Add(applyButton);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static T Named<T>(INameScope nameScope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
    {
        // The path resolves against the DataContext; a leading "!" negates a boolean, as in
        // "!HasEntries".
        target.Bind(property, new Binding(path));
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // The observable pushes a new value whenever the keyed resource changes, so text and
        // brushes follow resource updates.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static Button CreateButton(string contentKey, string commandPath)
    {
        var button = new Button();
        BindResource(button, ContentControl.ContentProperty, contentKey);
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    private static TextBlock CreateResourceText(string key, string className)
    {
        var text = new TextBlock();
        BindResource(text, TextBlock.TextProperty, key);
        text.Classes.Add(className);
        return text;
    }

    private static TextBlock CreateWrappedText(string key)
    {
        var text = new TextBlock();
        BindResource(text, TextBlock.TextProperty, key);
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }
}
