/*
 * Builds an ffmpeg-style argument string from the form controls and a list of filter rows, and
 * parses such a string back into those controls. Adding, editing or removing a filter changes
 * _filters, rebuilds the row controls and raises ConfigGenerated with the output of GenerateArgs.
 * The field handlers raise the same event. SyncFromText sets _syncing while it writes to the
 * controls, so the change handlers those writes trigger return without raising the event.
 * ExtractValue and SetComboByContent are the parsing helpers.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace LantaNix.UI.Editor;

public partial class VisualBlockBuilder : UserControl
{
    /// <summary>
    /// Ordered filters, with Type "vf" or "af". A row's position in FilterBlocks equals its index
    /// here, and list order is the order of each generated filter chain.
    /// </summary>
    private readonly List<(string Type, string Value)> _filters = new();
    /// <summary>
    /// True only while SyncFromText runs. It blocks re-entry and stops change handlers from
    /// regenerating text from half-updated controls.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// Carries the full argument string built by GenerateArgs.
    /// </summary>
    public event Action<string>? ConfigGenerated;

    public VisualBlockBuilder()
    {
        InitializeComponent();
    }

    // ===== Filter block UI =====

    private void AddFilter_Click(object? sender, RoutedEventArgs e)
    {
        var filterCombo = new ComboBox { FontSize = 11, Width = 200 };
        // The Video and Audio headers are disabled and have no Tag, so they cannot be picked as
        // filters.
        filterCombo.Items.Add(new ComboBoxItem { Content = Localization.Get("uiVideo", "Video"), IsEnabled = false });
        foreach (var v in new[] { "scale=1280:720", "scale=854:480", "drawtext=text='%{localtime}':fontsize=20:fontcolor=white", "fps=30", "yadif", "overlay", "pad=1920:1080:(ow-iw)/2:(oh-ih)/2" })
            filterCombo.Items.Add(new ComboBoxItem { Content = v, Tag = "vf" });
        filterCombo.Items.Add(new ComboBoxItem { Content = Localization.Get("uiAudio", "Audio"), IsEnabled = false });
        foreach (var v in new[] { "volume=1.5", "loudnorm", "aresample=44100" })
            filterCombo.Items.Add(new ComboBoxItem { Content = v, Tag = "af" });
        // Index 0 is the disabled Video header, so index 1 is the first video preset.
        filterCombo.SelectedIndex = 1;
        filterCombo.SelectionChanged += (_, _) =>
        {
            // Only preset items pass this test, because they carry a "vf" or "af" Tag.
            if (filterCombo.SelectedItem is ComboBoxItem sel && sel.Tag is string tag && sel.Content is string content)
            {
                _filters.Add((tag, content));
                RebuildFilterList();
                ConfigGenerated?.Invoke(GenerateArgs());
            }
        };

        // Each click appends a scale=1280:720 video filter right away, before any selection is
        // made.
        _filters.Add(("vf", "scale=1280:720"));
        RebuildFilterList();
        ConfigGenerated?.Invoke(GenerateArgs());
    }

    private void RebuildFilterList()
    {
        // All rows are recreated from _filters, so the indices captured by earlier rows' handlers
        // can go stale.
        FilterBlocks.Items.Clear();
        for (var idx = 0; idx < _filters.Count; idx++)
        {
            var (type, value) = _filters[idx];
            // Each handler captures its own copy of the loop index, which is the row's position at
            // build time.
            var tag = idx;

            // Use TextBox so empty values don't shift layout
            var valueBox = new TextBox { Text = value, FontSize = 11, Padding = new Thickness(4, 2), Margin = new Thickness(0, 0, 4, 0) };
            var t = type;
            // The value is stored on focus loss rather than on every keystroke, and the entry
            // keeps its original type.
            valueBox.LostFocus += (_, _) =>
            {
                // This guard skips a stale handler whose index is beyond a list that has since
                // shrunk.
                if (tag < _filters.Count)
                {
                    _filters[tag] = (t, valueBox.Text ?? "");
                    ConfigGenerated?.Invoke(GenerateArgs());
                }
            };

            var removeBtn = new Button
            {
                Content = "✕", FontSize = 10, Padding = new Thickness(4, 1),
                Background = Avalonia.Media.Brushes.Transparent,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E05555")),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            };
            removeBtn.Click += (_, _) =>
            {
                // Removing an entry shifts later entries down one place. Rebuilding makes every
                // row's captured index match its entry again.
                if (tag < _filters.Count) { _filters.RemoveAt(tag); RebuildFilterList(); ConfigGenerated?.Invoke(GenerateArgs()); }
            };

            // Any type other than "vf" is labelled -af.
            var typeLabel = new TextBlock
            {
                Text = type == "vf" ? "-vf" : "-af", FontSize = 10, FontWeight = FontWeight.SemiBold,
                Foreground = new Avalonia.Media.SolidColorBrush(type == "vf" ? Avalonia.Media.Color.Parse("#B5CEA8") : Avalonia.Media.Color.Parse("#CE9178")),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            };

            // Grid layout: fixed columns, stable for all rows
            var row = new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"),
                Margin = new Thickness(0, 2),
            };
            Grid.SetColumn(typeLabel, 0);
            Grid.SetColumn(valueBox, 1);
            Grid.SetColumn(removeBtn, 2);
            row.Children.Add(typeLabel);
            row.Children.Add(valueBox);
            row.Children.Add(removeBtn);

            var border = new Border
            {
                Background = Avalonia.Media.Brushes.Transparent,
                Padding = new Thickness(10, 2),
                Child = row,
            };

            FilterBlocks.Items.Add(border);
        }
    }

    // ===== Public API =====

    public string GenerateArgs()
    {
        // Pieces are appended in a fixed order: -re, input, codecs, filters, format, output. Each
        // piece ends with a space.
        var sb = new StringBuilder();

        if (InputReRead.IsChecked == true) sb.Append("-re ");
        var input = InputUrl.Text?.Trim() ?? "";
        if (!string.IsNullOrEmpty(input))
        {
            // Bare lavfi source names and source specs stay unquoted. For example,
            // sine=frequency=1000 gives -f lavfi -i sine=frequency=1000, while input.mp4 gives -i
            // "input.mp4".
            if (input is "testsrc" or "testsrc2" or "anullsrc" or "color" or "sine" or "smptebars" or "rgbtestsrc" ||
                input.StartsWith("testsrc=") || input.StartsWith("color=") || input.StartsWith("sine="))
                sb.Append($"-f lavfi -i {input} ");
            else
                sb.Append($"-i \"{input}\" ");
        }

        if (CopyMode.IsChecked == true)
        {
            // Copy mode leaves out every codec, preset and bitrate option.
            sb.Append("-c copy ");
        }
        else
        {
            // When no value comes back for the selected item, the literal default is used.
            var vc = OptionLabels.Value(VideoCodec.SelectedItem) ?? "libx264";
            var vp = OptionLabels.Value(VideoPreset.SelectedItem) ?? "fast";
            // The default applies when the box is null, empty or only whitespace.
            var vb = string.IsNullOrWhiteSpace(VideoBitrate.Text) ? "2500k" : VideoBitrate.Text.Trim();
            var ac = OptionLabels.Value(AudioCodec.SelectedItem) ?? "aac";
            var ab = string.IsNullOrWhiteSpace(AudioBitrate.Text) ? "128k" : AudioBitrate.Text.Trim();
            sb.Append($"-c:v {vc} -preset {vp} -b:v {vb} ");
            sb.Append($"-c:a {ac} -b:a {ab} ");
        }

        // Values of one type join with commas into a single chain in list order. For example,
        // scale=1280:720 and fps=30 give -vf "scale=1280:720,fps=30".
        var vfList = _filters.Where(f => f.Type == "vf").Select(f => f.Value).ToList();
        var afList = _filters.Where(f => f.Type == "af").Select(f => f.Value).ToList();
        if (vfList.Count > 0) sb.Append($"-vf \"{string.Join(",", vfList)}\" ");
        if (afList.Count > 0) sb.Append($"-af \"{string.Join(",", afList)}\" ");

        var fmt = OptionLabels.Value(OutputFormat.SelectedItem) ?? "flv";
        sb.Append($"-f {fmt} ");
        var output = OutputUrl.Text?.Trim() ?? "";
        if (!string.IsNullOrEmpty(output))
            sb.Append($"\"{output}\"");

        // Trim removes the trailing space left when there is no output URL.
        return sb.ToString().Trim();
    }

    public void SyncFromText(string args)
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            // The check uses "-re " with its trailing space, the same way GenerateArgs writes it.
            InputReRead.IsChecked = args.Contains("-re ");

            // Extract -i value (quoted or unquoted)
            var iIdx = args.IndexOf("-i ", StringComparison.Ordinal);
            if (iIdx >= 0)
            {
                // Adding 3 skips "-i ". A quoted value runs to the next quote, or has its quotes
                // trimmed if none follows. An unquoted value runs to the first space.
                var after = args[(iIdx + 3)..].TrimStart();
                string inputUrl;
                if (after.StartsWith('"'))
                {
                    var endQuote = after.IndexOf('"', 1);
                    inputUrl = endQuote > 0 ? after[1..endQuote] : after.Trim('"');
                }
                else
                {
                    var spaceIdx = after.IndexOf(' ');
                    inputUrl = spaceIdx > 0 ? after[..spaceIdx] : after;
                }
                InputUrl.Text = inputUrl;
            }

            CopyMode.IsChecked = args.Contains("-c copy");
            // In copy mode the codec fields are left as they are. A missing bitrate resets to its
            // default. A missing codec keeps the current selection, because SetComboByContent
            // ignores null.
            if (!args.Contains("-c copy"))
            {
                SetComboByContent(VideoCodec, ExtractValue(args, "-c:v"));
                SetComboByContent(VideoPreset, ExtractValue(args, "-preset"));
                VideoBitrate.Text = ExtractValue(args, "-b:v") ?? "2500k";
                SetComboByContent(AudioCodec, ExtractValue(args, "-c:a"));
                AudioBitrate.Text = ExtractValue(args, "-b:a") ?? "128k";
            }
            // ExtractValue returns the first "-f " in the string, so the search starts after a
            // lavfi input's "-f lavfi". If no item matches, the current selection stays.
            var lavfiIdx = args.IndexOf("-f lavfi ", StringComparison.Ordinal);
            // 9 is the length of "-f lavfi ".
            SetComboByContent(OutputFormat, ExtractValue(lavfiIdx >= 0 ? args[(lavfiIdx + 9)..] : args, "-f"));

            // Output URL is the last arg that differs from input
            var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The scan runs from the last token backwards. The first token that contains "://" or
            // ends in .m3u8, .flv or .mp4, and is not the input, becomes the output. If no token
            // matches, OutputUrl keeps its text.
            for (var i = parts.Length - 1; i >= 0; i--)
            {
                var p = parts[i].Trim('"');
                if (!p.Contains("://") && !p.EndsWith(".m3u8") && !p.EndsWith(".flv") && !p.EndsWith(".mp4"))
                    continue;
                if (p == InputUrl.Text) continue; // this is the input, skip
                OutputUrl.Text = p;
                break;
            }
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// This overload and the next one let both routed events and selection changes regenerate the
    /// text, unless a sync is running.
    /// </summary>
    private void OnFieldChanged(object? sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        ConfigGenerated?.Invoke(GenerateArgs());
    }

    private void OnFieldChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        ConfigGenerated?.Invoke(GenerateArgs());
    }

    // ===== Helpers =====

    private static string? ExtractValue(string args, string flag)
    {
        // Finds the first occurrence of the flag followed by a space and returns the next token.
        // For example, "-c:v libx264 -preset fast" with flag "-c:v" gives "libx264". A value at
        // the end of the string is returned whole.
        var idx = args.IndexOf(flag + " ", StringComparison.Ordinal);
        if (idx < 0) return null;
        var after = args[(idx + flag.Length + 1)..].TrimStart();
        var spaceIdx = after.IndexOf(' ');
        if (spaceIdx <= 0) return after;
        return after[..spaceIdx];
    }

    private static void SetComboByContent(ComboBox combo, string? value)
    {
        // A null or empty value leaves the selection as it is. Matching ignores case, and the
        // first matching item wins.
        if (string.IsNullOrEmpty(value)) return;
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && OptionLabels.Value(item)?.Equals(value, StringComparison.OrdinalIgnoreCase) == true)
            {
                combo.SelectedIndex = i;
                break;
            }
        }
    }
}
