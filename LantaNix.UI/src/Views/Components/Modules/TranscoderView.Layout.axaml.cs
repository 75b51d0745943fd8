/*
 * Builds the transcoder settings view in code rather than from markup. It stacks a template
 * toolbar, source and processing cards, an outputs header above a templated profile list, and an
 * advanced card. Each named control is assigned to its field and registered in a NameScope under
 * the same name. Localized text and theme brushes are bound through resource keys, and control
 * events are wired to the class's handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LantaNix.UI.Controls;
using AvaloniaComboBox = Avalonia.Controls.ComboBox;
using AvaloniaComboBoxItem = Avalonia.Controls.ComboBoxItem;
using AvaloniaUserControl = Avalonia.Controls.UserControl;

namespace LantaNix.UI.Views.Components.Modules;

public partial class TranscoderView : AvaloniaUserControl
{
    /// <summary>
    /// These are assigned only inside InitializeComponent, so they hold null until it runs.
    /// </summary>
    private Button TemplatesBtn = null!;
    private Button UndoTemplateBtn = null!;
    private TextBlock TemplateStatusLine = null!;
    private TextBox InputStreamBox = null!;
    private Button CheckInputBtn = null!;
    private TextBlock ProbeStatus = null!;
    private AvaloniaComboBox InputTypeCombo = null!;
    private TextBox LatencyBox = null!;
    private TextBox InputInterfaceBox = null!;
    private Button PickInterfaceBtn = null!;
    private AvaloniaComboBox HwAccelCombo = null!;
    private Button CheckHwAccelBtn = null!;
    private Grid HwAccelDevicePanel = null!;
    private AvaloniaComboBox HwAccelDeviceCombo = null!;
    private Grid EncoderDevicePanel = null!;
    private AvaloniaComboBox EncoderDeviceCombo = null!;
    private AvaloniaComboBox DeinterlaceCombo = null!;
    private TextBox AudioTrackBox = null!;
    private CheckBox DenoiseCheck = null!;
    private TextBlock HwAccelProbeStatus = null!;
    private TextBlock HwAccelWarning = null!;
    private Button AddPresetBtn = null!;
    private Button AddProfileBtn = null!;
    private ItemsControl ProfilesList = null!;
    private TextBlock NoProfilesHint = null!;
    private TextBox SoftwarePathBox = null!;
    private Button BrowseSoftwareBtn = null!;
    private TextBox CustomArgsBox = null!;

    /// <summary>
    /// The NameScope is attached to the view and completed only after every Named registration. For
    /// the text boxes, TextChanged and LostFocus share one handler, so it runs on each keystroke
    /// and again when focus leaves. The root's shared-size scope lines up the "lbl" label columns
    /// of the software and custom-argument rows.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        var root = new StackPanel { Spacing = 4 };
        Grid.SetIsSharedSizeScope(root, true);

        // Template toolbar
        var templateMenu = new MenuFlyout();
        templateMenu.Items.Add(MenuEntry("transcoderTemplateApply", OpenTemplateLibrary_Click));
        templateMenu.Items.Add(MenuEntry("transcoderTemplateSaveAs", SaveTemplate_Click));
        templateMenu.Items.Add(MenuEntry("transcoderTemplateManage", ManageTemplates_Click));

        TemplatesBtn = Named(names, "TemplatesBtn", new Button { Margin = new Thickness(0, 0, 8, 0), Flyout = templateMenu });
        WithResource(TemplatesBtn, ContentControl.ContentProperty, "transcoderTemplates");

        UndoTemplateBtn = Named(names, "UndoTemplateBtn", new Button { IsVisible = false });
        WithResource(UndoTemplateBtn, ContentControl.ContentProperty, "transcoderTemplateUndo");
        UndoTemplateBtn.Click += UndoTemplate_Click;

        var templateBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        templateBar.Children.Add(TemplatesBtn);
        templateBar.Children.Add(UndoTemplateBtn);
        root.Children.Add(templateBar);

        TemplateStatusLine = Named(names, "TemplateStatusLine", new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
            Margin = new Thickness(0, 0, 0, 6)
        });
        WithResource(TemplateStatusLine, TextBlock.ForegroundProperty, "TextSecondary");
        root.Children.Add(TemplateStatusLine);

        // Source
        var sourcePanel = new StackPanel { Spacing = 9 };
        sourcePanel.Children.Add(SectionHeader("transcoderTemplateSourceSection", 0xFF337DA6));

        InputStreamBox = Named(names, "InputStreamBox", new TextBox { FontSize = 11, Padding = new Thickness(6, 4) });
        WithResource(InputStreamBox, TextBox.WatermarkProperty, "watermarkInputStream");
        InputStreamBox.LostFocus += InputStreamBox_LostFocus;
        InputStreamBox.TextChanged += InputStreamBox_LostFocus;

        CheckInputBtn = Named(names, "CheckInputBtn", new Button { FontSize = 11, Padding = new Thickness(8, 3) });
        Grid.SetColumn(CheckInputBtn, 1);
        WithResource(CheckInputBtn, ContentControl.ContentProperty, "probeCheck");
        WithResource(CheckInputBtn, ToolTip.TipProperty, "probeCheckHint");

        var inputRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        inputRow.Children.Add(InputStreamBox);
        inputRow.Children.Add(CheckInputBtn);
        sourcePanel.Children.Add(Field("processInputStreamLink", inputRow));

        ProbeStatus = Named(names, "ProbeStatus", new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, IsVisible = false });
        sourcePanel.Children.Add(ProbeStatus);

        var sourceFields = new ResponsiveFieldsPanel { MinimumItemWidth = 210, MaximumColumns = 3 };

        InputTypeCombo = Named(names, "InputTypeCombo", new AvaloniaComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 11 });
        InputTypeCombo.SelectionChanged += InputTypeCombo_SelectionChanged;
        InputTypeCombo.Items.Add(Option("Auto", "optionAuto"));
        InputTypeCombo.Items.Add(new AvaloniaComboBoxItem { Content = "HLS" });
        InputTypeCombo.Items.Add(Option("RTSP over UDP", "optionRtspUdp"));
        InputTypeCombo.Items.Add(Option("RTSP over TCP", "optionRtspTcp"));
        InputTypeCombo.Items.Add(Option("mpegts udp", "optionMpegTsUdp"));
        InputTypeCombo.Items.Add(Option("mpegts srt", "optionMpegTsSrt"));
        sourceFields.Children.Add(Field("processInputStreamType", InputTypeCombo));

        LatencyBox = Named(names, "LatencyBox", new TextBox
        {
            Width = 110,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 11,
            Padding = new Thickness(6, 4)
        });
        WithResource(LatencyBox, TextBox.WatermarkProperty, "uiMilliseconds");
        LatencyBox.LostFocus += LatencyBox_LostFocus;
        LatencyBox.TextChanged += LatencyBox_LostFocus;
        sourceFields.Children.Add(Field("processStreamLatency", LatencyBox));

        InputInterfaceBox = Named(names, "InputInterfaceBox", new TextBox { Watermark = "0.0.0.0", FontSize = 11, Padding = new Thickness(6, 4) });
        InputInterfaceBox.LostFocus += InputInterfaceBox_LostFocus;
        InputInterfaceBox.TextChanged += InputInterfaceBox_LostFocus;

        PickInterfaceBtn = Named(names, "PickInterfaceBtn", new Button { FontSize = 11, Padding = new Thickness(8, 3) });
        Grid.SetColumn(PickInterfaceBtn, 1);
        WithResource(PickInterfaceBtn, ContentControl.ContentProperty, "interfacePick");
        WithResource(PickInterfaceBtn, ToolTip.TipProperty, "interfacePickHint");

        var interfaceRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 5 };
        interfaceRow.Children.Add(InputInterfaceBox);
        interfaceRow.Children.Add(PickInterfaceBtn);
        sourceFields.Children.Add(Field("processInputInterface", interfaceRow));

        sourcePanel.Children.Add(sourceFields);
        root.Children.Add(Card(sourcePanel, new Thickness(0, 0, 0, 8)));

        // Processing
        var processingPanel = new StackPanel { Spacing = 9 };
        processingPanel.Children.Add(SectionHeader("transcoderTemplateProcessingSection", 0xFF6856A5));

        var processingFields = new ResponsiveFieldsPanel { MinimumItemWidth = 210, MaximumColumns = 3 };

        HwAccelCombo = Named(names, "HwAccelCombo", new AvaloniaComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 11 });
        HwAccelCombo.SelectionChanged += HwAccelCombo_SelectionChanged;

        CheckHwAccelBtn = Named(names, "CheckHwAccelBtn", new Button { FontSize = 11, Padding = new Thickness(8, 3) });
        Grid.SetColumn(CheckHwAccelBtn, 1);
        WithResource(CheckHwAccelBtn, ContentControl.ContentProperty, "transcoderHwCheck");
        WithResource(CheckHwAccelBtn, ToolTip.TipProperty, "transcoderHwCheckHint");

        var hwAccelRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 5 };
        hwAccelRow.Children.Add(HwAccelCombo);
        hwAccelRow.Children.Add(CheckHwAccelBtn);
        processingFields.Children.Add(Field("transcoderHwAccel", hwAccelRow));

        HwAccelDeviceCombo = Named(names, "HwAccelDeviceCombo", new AvaloniaComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 11 });
        HwAccelDeviceCombo.SelectionChanged += HwAccelDeviceCombo_SelectionChanged;
        HwAccelDevicePanel = DevicePanel(names, "HwAccelDevicePanel", "transcoderHwDevice", HwAccelDeviceCombo);
        processingFields.Children.Add(HwAccelDevicePanel);

        EncoderDeviceCombo = Named(names, "EncoderDeviceCombo", new AvaloniaComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 11 });
        EncoderDeviceCombo.SelectionChanged += EncoderDeviceCombo_SelectionChanged;
        EncoderDevicePanel = DevicePanel(names, "EncoderDevicePanel", "hardwareEncodingDevice", EncoderDeviceCombo);
        processingFields.Children.Add(EncoderDevicePanel);

        DeinterlaceCombo = Named(names, "DeinterlaceCombo", new AvaloniaComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 11 });
        DeinterlaceCombo.SelectionChanged += DeinterlaceCombo_SelectionChanged;
        DeinterlaceCombo.Items.Add(Option("Disable", "optionDisable"));
        DeinterlaceCombo.Items.Add(new AvaloniaComboBoxItem { Content = "25/30p" });
        DeinterlaceCombo.Items.Add(new AvaloniaComboBoxItem { Content = "50/60p" });
        processingFields.Children.Add(Field("processDeinterlacing", DeinterlaceCombo));

        AudioTrackBox = Named(names, "AudioTrackBox", new TextBox
        {
            Width = 110,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 11,
            Padding = new Thickness(6, 4)
        });
        WithResource(AudioTrackBox, TextBox.WatermarkProperty, "optionAuto");
        AudioTrackBox.LostFocus += AudioTrackBox_LostFocus;
        AudioTrackBox.TextChanged += AudioTrackBox_LostFocus;
        processingFields.Children.Add(Field("transcoderAudioTrack", AudioTrackBox));

        DenoiseCheck = Named(names, "DenoiseCheck", new CheckBox { FontSize = 11, VerticalAlignment = VerticalAlignment.Bottom });
        WithResource(DenoiseCheck, ContentControl.ContentProperty, "transcoderDenoise");
        DenoiseCheck.IsCheckedChanged += DenoiseCheck_Changed;
        processingFields.Children.Add(DenoiseCheck);

        processingPanel.Children.Add(processingFields);

        HwAccelProbeStatus = Named(names, "HwAccelProbeStatus", new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, IsVisible = false });
        processingPanel.Children.Add(HwAccelProbeStatus);

        HwAccelWarning = Named(names, "HwAccelWarning", new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
            Foreground = new ImmutableSolidColorBrush(0xFF9A6D20)
        });
        processingPanel.Children.Add(HwAccelWarning);

        root.Children.Add(Card(processingPanel, new Thickness(0, 0, 0, 8)));

        // Outputs
        var outputsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 3, 0, 0) };

        var outputsTitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        WithResource(outputsTitle, TextBlock.TextProperty, "transcoderTemplateOutputsSection");
        WithResource(outputsTitle, TextBlock.ForegroundProperty, "TextSecondary");
        outputsHeader.Children.Add(outputsTitle);

        AddPresetBtn = Named(names, "AddPresetBtn", new Button
        {
            Padding = new Thickness(8, 1),
            CornerRadius = new CornerRadius(3),
            FontSize = 11,
            Margin = new Thickness(0, 0, 4, 0),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        });
        Grid.SetColumn(AddPresetBtn, 1);
        WithResource(AddPresetBtn, ContentControl.ContentProperty, "transcoderTemplateAddOutput");
        WithResource(AddPresetBtn, TemplatedControl.ForegroundProperty, "TextMuted");
        outputsHeader.Children.Add(AddPresetBtn);

        AddProfileBtn = Named(names, "AddProfileBtn", new Button
        {
            Content = "+",
            Padding = new Thickness(8, 1),
            CornerRadius = new CornerRadius(3),
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        });
        Grid.SetColumn(AddProfileBtn, 2);
        WithResource(AddProfileBtn, TemplatedControl.BackgroundProperty, "PrimaryBrush");
        WithResource(AddProfileBtn, ToolTip.TipProperty, "transcoderAddProfile");
        outputsHeader.Children.Add(AddProfileBtn);

        root.Children.Add(outputsHeader);

        ProfilesList = Named(names, "ProfilesList", new ItemsControl());
        ProfilesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildProfileTemplate());
        root.Children.Add(ProfilesList);

        NoProfilesHint = Named(names, "NoProfilesHint", new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, IsVisible = false });
        WithResource(NoProfilesHint, TextBlock.TextProperty, "transcoderNoProfiles");
        WithResource(NoProfilesHint, TextBlock.ForegroundProperty, "TextMuted");
        root.Children.Add(NoProfilesHint);

        // Advanced
        var advancedPanel = new StackPanel { Spacing = 8 };
        advancedPanel.Children.Add(SectionHeader("transcoderTemplateAdvancedSection", 0xFF64748B));

        var softwareRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "lbl" },
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        softwareRow.Children.Add(RowLabel("processSoftware"));

        SoftwarePathBox = Named(names, "SoftwarePathBox", new TextBox { FontSize = 11, Padding = new Thickness(4, 3) });
        Grid.SetColumn(SoftwarePathBox, 1);
        WithResource(SoftwarePathBox, TextBox.WatermarkProperty, "watermarkExecutablePath");
        SoftwarePathBox.LostFocus += SoftwarePathBox_LostFocus;
        SoftwarePathBox.TextChanged += SoftwarePathBox_LostFocus;
        softwareRow.Children.Add(SoftwarePathBox);

        BrowseSoftwareBtn = Named(names, "BrowseSoftwareBtn", new Button
        {
            Content = "...",
            Padding = new Thickness(5, 2),
            CornerRadius = new CornerRadius(3),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(BrowseSoftwareBtn, 2);
        WithResource(BrowseSoftwareBtn, TemplatedControl.BackgroundProperty, "PrimaryBrush");
        softwareRow.Children.Add(BrowseSoftwareBtn);

        advancedPanel.Children.Add(softwareRow);

        var customArgsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "lbl" },
                new ColumnDefinition(GridLength.Star)
            }
        };
        customArgsRow.Children.Add(RowLabel("moduleCustomArgs"));

        CustomArgsBox = Named(names, "CustomArgsBox", new TextBox { FontSize = 11, Padding = new Thickness(4, 3) });
        Grid.SetColumn(CustomArgsBox, 1);
        CustomArgsBox.Classes.Add("sentry-mask");
        WithResource(CustomArgsBox, TextBox.WatermarkProperty, "moduleCustomArgsWatermark");
        CustomArgsBox.LostFocus += CustomArgsBox_LostFocus;
        CustomArgsBox.TextChanged += CustomArgsBox_LostFocus;
        customArgsRow.Children.Add(CustomArgsBox);

        advancedPanel.Children.Add(customArgsRow);
        root.Children.Add(Card(advancedPanel, new Thickness(0, 8, 0, 0)));

        Content = root;
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Sets Name and registers the control under that same name, so lookups by name find the same
    /// instance as the field.
    /// </summary>
    private static T Named<T>(INameScope names, string name, T control) where T : Control
    {
        control.Name = name;
        names.Register(name, control);
        return control;
    }

    private static T WithResource<T>(T target, AvaloniaProperty property, string key) where T : Control
    {
        // The property follows the resource found up the control tree and updates whenever that
        // resource changes, so text and brushes change without rebuilding the view.
        target.Bind(property, target.GetResourceObservable(key));
        return target;
    }

    private static MenuItem MenuEntry(string headerKey, EventHandler<RoutedEventArgs> click)
    {
        var item = WithResource(new MenuItem(), HeaderedSelectingItemsControl.HeaderProperty, headerKey);
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Tag keeps a fixed identifier while only the shown text is localized; items built directly,
    /// such as "HLS", carry no Tag.
    /// </summary>
    private static AvaloniaComboBoxItem Option(string tag, string contentKey) =>
        WithResource(new AvaloniaComboBoxItem { Tag = tag }, ContentControl.ContentProperty, contentKey);

    private static TextBlock SectionHeader(string key, uint color) =>
        WithResource(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(color),
            Margin = new Thickness(0, 0, 0, 5)
        }, TextBlock.TextProperty, key);

    private static TextBlock FieldLabel(string key)
    {
        var label = WithResource(new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, key);
        return WithResource(label, TextBlock.ForegroundProperty, "TextLabel");
    }

    private static TextBlock RowLabel(string key)
    {
        // Same styling as a field label, but centred and spaced for placement beside its editor in
        // a grid row.
        var label = FieldLabel(key);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(0, 0, 6, 0);
        return label;
    }

    private static StackPanel Field(string labelKey, Control editor)
    {
        // Label sits above the editor in a vertical stack.
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(FieldLabel(labelKey));
        panel.Children.Add(editor);
        return panel;
    }

    private static Grid DevicePanel(INameScope names, string name, string labelKey, Control combo)
    {
        // Starts hidden; the label stays in row 0 and the combo is moved to row 1 beneath it.
        var panel = Named(names, name, new Grid { IsVisible = false, RowDefinitions = new RowDefinitions("Auto,Auto"), RowSpacing = 4 });
        panel.Children.Add(FieldLabel(labelKey));
        Grid.SetRow(combo, 1);
        panel.Children.Add(combo);
        return panel;
    }

    private static Border Card(Control child, Thickness margin)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Margin = margin,
            Child = child
        };
        WithResource(card, Border.BackgroundProperty, "CardBg");
        // Card background and border are both bound to resources, so they follow theme changes.
        return WithResource(card, Border.BorderBrushProperty, "CardBorder");
    }
}
