/*
 * Shows a hover tooltip over an AvaloniaEdit editor for ffmpeg flags and known values. Each
 * pointer move is turned into a document offset, and the word around that offset is cut out. A
 * word starting with '-' is looked up as a flag in FfmpegDatabase; otherwise it is checked as a
 * known value. The result fills three shared TextBlocks before the tooltip opens. _lastHoveredWord
 * skips repeat work while the pointer stays on one word, and HideTooltip clears it so the next
 * hover is evaluated again.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AvaloniaEdit;

namespace LantaNix.UI.Editor;

public sealed class FfmpegTooltipProvider
{
    private readonly TextEditor _editor;
    private readonly ToolTip _tooltip;
    private readonly TextBlock _tooltipTitle;
    private readonly TextBlock _tooltipDesc;
    private readonly TextBlock _tooltipValues;
    /// <summary>
    /// Null after every hide, so the next move always re-evaluates. An empty string is stored when
    /// the pointer was last off any word.
    /// </summary>
    private string? _lastHoveredWord;

    public FfmpegTooltipProvider(TextEditor editor)
    {
        _editor = editor;
        _tooltipTitle = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 12 };
        _tooltipDesc = new TextBlock { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 300 };
        _tooltipValues = new TextBlock
        {
            FontSize = 10,
            FontStyle = Avalonia.Media.FontStyle.Italic,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 300,
        };

        var stackPanel = new StackPanel { Spacing = 4 };
        stackPanel.Children.Add(_tooltipTitle);
        stackPanel.Children.Add(_tooltipDesc);
        stackPanel.Children.Add(_tooltipValues);

        _tooltip = new ToolTip { Content = stackPanel };
        // These subscriptions tie the provider to the editor's lifetime until Detach removes them.
        _editor.TextArea.PointerMoved += OnPointerMoved;
        _editor.TextArea.PointerExited += OnPointerExited;
    }

    public void Detach()
    {
        _editor.TextArea.PointerMoved -= OnPointerMoved;
        _editor.TextArea.PointerExited -= OnPointerExited;
    }

    private void OnPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        try
        {
            var point = e.GetPosition(_editor);
            // Null when the pointer is not over a text position, for example below the last line.
            var pos = _editor.GetPositionFromPoint(point);
            if (pos == null) { HideTooltip(); return; }

            var offset = _editor.Document.GetOffset(pos.Value.Location);
            var word = GetWordAt(offset);
            // Moving within the same word, or from one non-word spot to another, returns here
            // without touching the tooltip.
            if (word == _lastHoveredWord) return;
            _lastHoveredWord = word;

            if (string.IsNullOrEmpty(word))
            {
                HideTooltip();
                return;
            }

            // IsWordChar counts '-', so hovering the "v" in "-c:v" produces "-c:v". Only such
            // dash-led words are passed to FindFlag.
            var flag = word.StartsWith('-') ? FfmpegDatabase.FindFlag(word) : null;
            if (flag != null)
            {
                var desc = FfmpegDatabase.GetLocalizedDescription(flag);
                _tooltipTitle.Text = flag.Name;
                _tooltipTitle.Foreground = new SolidColorBrush(Color.Parse("#569CD6"));
                _tooltipDesc.Text = desc;
                // At most the first ten allowed values are listed, and the values line is hidden
                // when the flag has none.
                _tooltipValues.Text = flag.Values.Length > 0 ? string.Join(", ", flag.Values.Take(10)) : "";
                _tooltipValues.IsVisible = flag.Values.Length > 0;
            }
            else if (FfmpegDatabase.KnownValues.Contains(word))
            {
                // Matches values case-insensitively. If "aac" belongs to flags A, B and C in that
                // order, A supplies the description and B and C fill the "also used" line.
                var candidates = FfmpegDatabase.Flags.Where(f => f.Values.Contains(word, StringComparer.OrdinalIgnoreCase)).ToList();
                if (candidates.Count == 0)
                {
                    HideTooltip();
                    return;
                }
                var first = candidates[0];
                _tooltipTitle.Text = word;
                _tooltipTitle.Foreground = new SolidColorBrush(Color.Parse("#4EC9B0"));
                // {0} takes the first flag's name and {1} that flag's localized description.
                _tooltipDesc.Text = string.Format(
                    LantaNix.UI.Localization.Get("uiParameterValueFormat", "Value for {0}: {1}"),
                    first.Name,
                    FfmpegDatabase.GetLocalizedDescription(first));
                _tooltipValues.Text = candidates.Count > 1
                    ? string.Format(
                        LantaNix.UI.Localization.Get("uiAlsoUsedFormat", "Also used by: {0}"),
                        string.Join(", ", candidates.Skip(1).Select(f => f.Name)))
                    : "";
                _tooltipValues.IsVisible = candidates.Count > 1;
            }
            else
            {
                HideTooltip();
                return;
            }

            // Attaches the panel whose text blocks were just filled to the editor and opens it.
            ToolTip.SetTip(_editor, _tooltip.Content);
            ToolTip.SetIsOpen(_editor, true);
        }
        catch
        {
            // Any failure during lookup or layout just closes the tooltip instead of escaping the
            // event handler.
            HideTooltip();
        }
    }

    private void OnPointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        HideTooltip();
    }

    private void HideTooltip()
    {
        _lastHoveredWord = null;
        ToolTip.SetIsOpen(_editor, false);
    }

    private string GetWordAt(int offset)
    {
        var doc = _editor.Document;
        // An offset at or past the end of the text, such as the pointer after the last character,
        // yields no word.
        if (offset < 0 || offset >= doc.TextLength) return "";
        // Scans left from the offset and right from it. In "copy -f" with the pointer on the space
        // at offset 4, start walks back to 0 and end stays at 4, so the word just left of the
        // pointer, "copy", is returned.
        int start = offset;
        while (start > 0 && IsWordChar(doc.GetCharAt(start - 1))) start--;
        int end = offset;
        while (end < doc.TextLength && IsWordChar(doc.GetCharAt(end))) end++;
        // The result is empty only when neither the character at the offset nor the one before it
        // is a word character.
        if (start >= end) return "";
        return doc.GetText(start, end - start);
    }

    /// <summary>
    /// Unlike the colorizer's scan, '-' is a word character here, so flags are picked up with their
    /// leading dash.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '-' || c == ':' || c == '_';
}
