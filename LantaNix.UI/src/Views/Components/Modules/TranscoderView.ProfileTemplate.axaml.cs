/*
 * Builds, in code, the visual tree for one transcoder profile: a bordered card with an enable
 * checkbox, name and destination fields and a remove button, followed by video and audio settings
 * laid out in responsive panels. Every editor binds to a property path on its DataContext, so the
 * card only fills in when its DataContext is a profile object that exposes those values and option
 * lists such as Resolutions or Codecs. Text, colours and tooltips come through BindResource, which
 * follows resource lookups rather than copying them once. Most text inputs also get a
 * FormFieldValidation rule attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LantaNix.UI.Controls;

namespace LantaNix.UI.Views.Components.Modules;

public partial class TranscoderView : UserControl
{
    /// <summary>
    /// Returns a new card on every call, so each profile gets its own controls; an Avalonia control
    /// can have only one visual parent, so these trees cannot be shared between profiles.
    /// </summary>
    private Control BuildProfileTemplate()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 4),
        };
        // Background and border brushes are tracked through resources, so a theme change recolours
        // existing cards without rebuilding them.
        BindResource(card, Border.BackgroundProperty, "CardBg");
        BindResource(card, Border.BorderBrushProperty, "CardBorder");

        var content = new StackPanel { Spacing = 3 };
        card.Child = content;
        // The header row goes above the settings because the StackPanel shows children in
        // insertion order.
        content.Children.Add(BuildProfileHeader());
        content.Children.Add(BuildProfileSettings());
        return card;
    }

    private Grid BuildProfileHeader()
    {
        // The columns are: checkbox (Auto), name (fixed 110), a 6-pixel gap, destination taking
        // the remaining width (*), another gap, and the remove button (Auto).
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,110,6,*,6,Auto") };

        var enabled = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // TwoWay writes checkbox toggles back into the profile's Enabled property, not just reads
        // it.
        enabled.Bind(CheckBox.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.TwoWay });
        BindResource(enabled, ToolTip.TipProperty, "relayOutputEnabled");
        header.Children.Add(enabled);

        var namePanel = new StackPanel { Spacing = 1 };
        // The checkbox is left in the default column 0, so only the other header parts need
        // explicit columns.
        Grid.SetColumn(namePanel, 1);
        namePanel.Children.Add(Label("transcoderProfileName", 9));
        namePanel.Children.Add(Input("Name"));
        header.Children.Add(namePanel);

        var destinationPanel = new StackPanel { Spacing = 1 };
        Grid.SetColumn(destinationPanel, 3);
        destinationPanel.Children.Add(Label("transcoderProfileDestination", 9));
        var url = Input("Url");
        url.Classes.Add("sentry-mask");
        url.Watermark = "rtmp://... | srt://... | udp://...";
        // The destination rule is attached per control; the watermark above only shows accepted
        // schemes and does not enforce them.
        FormFieldValidation.SetRule(url, FormFieldRule.StreamDestination);
        destinationPanel.Children.Add(url);
        header.Children.Add(destinationPanel);

        var remove = new Button
        {
            Padding = new Thickness(6, 1),
            CornerRadius = new CornerRadius(3),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Bottom,
            Content = new PathIcon
            {
                Data = this.FindResource("IconClose") as Geometry,
                Width = 12,
                Height = 12,
            },
        };
        Grid.SetColumn(remove, 5);
        BindResource(remove, Button.ForegroundProperty, "TextMuted");
        remove.Click += RemoveProfile_Click;
        // An empty Binding targets the DataContext itself, so the button's Tag holds the profile
        // this card shows and the click sender carries which profile it belongs to.
        remove.Bind(Control.TagProperty, new Binding());
        BindResource(remove, ToolTip.TipProperty, "relayRemoveOutput");
        header.Children.Add(remove);

        return header;
    }

    private StackPanel BuildProfileSettings()
    {
        var settings = new StackPanel { Spacing = 9 };

        var videoTitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF337DA6),
            Margin = new Thickness(0, 5, 0, 0),
        };
        BindResource(videoTitle, TextBlock.TextProperty, "transcoderTemplateVideoLabel");
        settings.Children.Add(videoTitle);

        var video = new ResponsiveFieldsPanel { MinimumItemWidth = 130, MaximumColumns = 6 };

        video.Children.Add(Field(Label("transcoderResolution", 10), Options("Resolutions", "Resolution", true)));
        video.Children.Add(Field(Label("processVideoCodec", 10), Options("Codecs", "VideoCodec", true)));

        var rateModeLabel = Label("transcoderTemplateRateModeLabel", 10);
        BindResource(rateModeLabel, ToolTip.TipProperty, "transcoderRateMode");
        // The tooltip sits on the label rather than the combo box, so hovering the caption shows
        // the rate-mode explanation.
        video.Children.Add(Field(rateModeLabel, Options("RateModes", "RateMode", true)));

        var videoBitrate = Input("VideoBitrate");
        FormFieldValidation.SetRule(videoBitrate, FormFieldRule.Bitrate);
        video.Children.Add(Field(Label("captureVideoBitrate", 10), videoBitrate));

        var qualityLabel = Label("transcoderProfileQuality", 10);
        BindResource(qualityLabel, ToolTip.TipProperty, "transcoderQualityLevel");
        var quality = Input("QualityLevelText");
        FormFieldValidation.SetRule(quality, FormFieldRule.Quality);
        video.Children.Add(Field(qualityLabel, quality));

        var gop = Input("GopText");
        FormFieldValidation.SetRule(gop, FormFieldRule.Gop);
        video.Children.Add(Field(Label("transcoderProfileGop", 10), gop));

        var fps = Input("Fps");
        BindResource(fps, TextBox.WatermarkProperty, "optionSource");
        FormFieldValidation.SetRule(fps, FormFieldRule.FrameRate);
        video.Children.Add(Field(Label("transcoderProfileFps", 10), fps));

        var width = Input("CustomWidthText");
        // The width watermark binds to WidthHint on the profile instead of a resource, so each
        // profile can show its own placeholder; height follows the same pattern below.
        width.Bind(TextBox.WatermarkProperty, new Binding("WidthHint"));
        FormFieldValidation.SetRule(width, FormFieldRule.Dimension);
        video.Children.Add(Field(Label("transcoderProfileWidth", 10), width));

        var height = Input("CustomHeightText");
        height.Bind(TextBox.WatermarkProperty, new Binding("HeightHint"));
        FormFieldValidation.SetRule(height, FormFieldRule.Dimension);
        video.Children.Add(Field(Label("transcoderProfileHeight", 10), height));

        // Passing false leaves the container combo at its default horizontal alignment instead of
        // stretching it across the column like the video combos.
        video.Children.Add(Field(Label("transcoderProfileContainer", 10), Options("Containers", "Container", false)));

        var encoderDevice = Input("EncoderDevice");
        BindResource(encoderDevice, TextBox.WatermarkProperty, "optionAuto");
        BindResource(encoderDevice, ToolTip.TipProperty, "transcoderProfileEncoderDeviceHint");
        // An empty field shows the "auto" watermark, while anything typed is checked against the
        // GPU index rule.
        FormFieldValidation.SetRule(encoderDevice, FormFieldRule.GpuIndex);
        video.Children.Add(Field(Label("transcoderProfileEncoderDevice", 10), encoderDevice));

        settings.Children.Add(video);
        settings.Children.Add(BuildAudioSection());
        return settings;
    }

    private Border BuildAudioSection()
    {
        // Only the top edge has thickness, drawing a single divider line between the video fields
        // and the audio block.
        var section = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 8, 0, 0),
        };
        BindResource(section, Border.BorderBrushProperty, "CardBorder");

        var content = new StackPanel { Spacing = 5 };
        section.Child = content;

        var audioTitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF25866B),
        };
        BindResource(audioTitle, TextBlock.TextProperty, "transcoderTemplateAudioLabel");
        content.Children.Add(audioTitle);

        var audio = new ResponsiveFieldsPanel { MinimumItemWidth = 130, MaximumColumns = 4 };

        audio.Children.Add(Field(Label("processAudioCodec", 10), Options("AudioCodecs", "AudioCodec", false)));

        var audioBitrate = Input("AudioBitrate");
        FormFieldValidation.SetRule(audioBitrate, FormFieldRule.Bitrate);
        audio.Children.Add(Field(Label("captureAudioBitrate", 10), audioBitrate));

        var channels = Input("AudioChannelsText");
        BindResource(channels, ToolTip.TipProperty, "transcoderProfileAudioChannelsHint");
        FormFieldValidation.SetRule(channels, FormFieldRule.AudioChannels);
        audio.Children.Add(Field(Label("transcoderProfileAudioChannels", 10), channels));

        var sampleRate = Input("AudioSampleRateText");
        BindResource(sampleRate, ToolTip.TipProperty, "transcoderProfileSampleRateHint");
        FormFieldValidation.SetRule(sampleRate, FormFieldRule.SampleRate);
        audio.Children.Add(Field(Label("transcoderProfileSampleRate", 10), sampleRate));

        content.Children.Add(audio);
        return section;
    }

    /// <summary>
    /// Stacks a caption directly above its editor; the settings panels place these pairs as single
    /// items.
    /// </summary>
    private static StackPanel Field(TextBlock label, Control editor)
    {
        var field = new StackPanel { Spacing = 1 };
        field.Children.Add(label);
        field.Children.Add(editor);
        return field;
    }

    /// <summary>
    /// Both the text and the muted foreground follow resources, so switching language or theme
    /// relabels the existing controls.
    /// </summary>
    private static TextBlock Label(string textKey, double fontSize)
    {
        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = fontSize,
        };
        BindResource(label, TextBlock.TextProperty, textKey);
        BindResource(label, TextBlock.ForegroundProperty, "TextMuted");
        return label;
    }

    /// <summary>
    /// The TwoWay binding pushes typed text back to the named path on the DataContext; validation
    /// is attached separately by callers.
    /// </summary>
    private static TextBox Input(string path)
    {
        var input = new TextBox
        {
            FontSize = 11,
            Padding = new Thickness(4, 3),
        };
        input.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return input;
    }

    /// <summary>
    /// An instance method because the item template is looked up from this view's resources once at
    /// build time. The item list and the selected item come from two separate paths, and only the
    /// selection is written back.
    /// </summary>
    private ComboBox Options(string itemsPath, string selectedPath, bool stretch)
    {
        var options = new ComboBox
        {
            ItemTemplate = this.FindResource("LocalizedOptionTemplate") as IDataTemplate,
            FontSize = 11,
        };
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        options.Bind(ComboBox.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        if (stretch)
        {
            options.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        return options;
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // GetResourceObservable emits the current resource value and emits again whenever that
        // resource changes, so the bound property stays in step with theme and language switches.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
