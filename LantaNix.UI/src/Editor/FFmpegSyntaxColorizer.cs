/*
 * Paints ffmpeg command text in an AvaloniaEdit editor by running six coloring passes over each
 * line: comments, quoted strings, URLs, known values from FfmpegDatabase, flags, then numbers.
 * Each pass finds spans in the line's text, shifts them to document offsets and sets their
 * foreground brush through ChangeLinePart. Where spans overlap, the pass that runs later leaves
 * its color, so the call order in ColorizeLine decides precedence. UpdateColors swaps the six
 * brushes between a light and a dark set, and ColorizeLine reads whichever set is current.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace LantaNix.UI.Editor;

public sealed class FFmpegSyntaxColorizer : DocumentColorizingTransformer
{
    // Match ffmpeg flags preceded by whitespace or start-of-string (avoids matching into URLs like srt://host:port)
    private static readonly Regex FlagRegex = new(@"(?<=\s|^)-[a-zA-Z:_][a-zA-Z0-9:_]*", RegexOptions.Compiled);
    private static readonly Regex UrlRegex = new(@"(rtmps?|rtmpt|rtmpe|srt|srtp|udp|rtp|http|https|tcp|tls|file|hls|rist|ftp|sftp|mms|mmsh|mmst)://[^\s""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Word boundaries keep "128k" and "3000k" whole. In "0:v:0" each 0 matches on its own. Only k,
    /// M and G are taken as suffixes.
    /// </summary>
    private static readonly Regex NumberRegex = new(@"\b\d+(\.\d+)?(k|M|G)?\b", RegexOptions.Compiled);
    /// <summary>
    /// Each line is colorized on its own, so a quote left open on one line never matches and is not
    /// carried to the next line.
    /// </summary>
    private static readonly Regex StringRegex = new(@"""[^""]*""|'[^']*'", RegexOptions.Compiled);
    private static readonly Regex CommentRegex = new(@"#.*$", RegexOptions.Multiline | RegexOptions.Compiled);

    private IBrush _flagBrush = Brushes.Blue;
    private IBrush _urlBrush = Brushes.Brown;
    private IBrush _numberBrush = Brushes.Green;
    private IBrush _stringBrush = Brushes.Brown;
    private IBrush _codecBrush = Brushes.Teal;
    private IBrush _commentBrush = Brushes.Green;

    public FFmpegSyntaxColorizer()
    {
        // Starts with the light set, replacing the brushes given by the field initializers.
        UpdateColors(false);
    }

    /// <summary>
    /// Only reassigns the brush fields, so lines keep the brushes they were painted with until
    /// ColorizeLine runs on them again.
    /// </summary>
    public void UpdateColors(bool isDark)
    {
        if (isDark)
        {
            _flagBrush = new SolidColorBrush(Color.Parse("#569CD6")); // Light Blue
            _urlBrush = new SolidColorBrush(Color.Parse("#CE9178"));  // Salmon
            _numberBrush = new SolidColorBrush(Color.Parse("#B5CEA8")); // Light Green
            _stringBrush = new SolidColorBrush(Color.Parse("#D69D85")); // Tan
            _codecBrush = new SolidColorBrush(Color.Parse("#4EC9B0"));   // Teal
            _commentBrush = new SolidColorBrush(Color.Parse("#6A9955"));  // Forest Green
        }
        else
        {
            _flagBrush = new SolidColorBrush(Color.Parse("#0000FF"));    // Blue
            _urlBrush = new SolidColorBrush(Color.Parse("#A31515"));     // Dark Red
            _numberBrush = new SolidColorBrush(Color.Parse("#098658"));   // Grayish Green
            _stringBrush = new SolidColorBrush(Color.Parse("#A31515"));   // Dark Red
            _codecBrush = new SolidColorBrush(Color.Parse("#267F99"));    // Dark Teal
            _commentBrush = new SolidColorBrush(Color.Parse("#008000"));  // Green
        }
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        // Regex indexes are relative to this line's text, while ChangeLinePart needs document
        // offsets, hence lineStart.
        var text = CurrentContext.Document.GetText(line);
        int lineStart = line.Offset;

        // Comment first (full-line match)
        ApplyPattern(text, lineStart, CommentRegex, _commentBrush);

        // String (quotes) - before URL since URLs can appear inside quoted strings
        ApplyPattern(text, lineStart, StringRegex, _stringBrush);

        // URL protocols
        ApplyPattern(text, lineStart, UrlRegex, _urlBrush);

        // Known codec names - word boundary match
        ApplyCodecHighlighting(text, lineStart);

        // Flags: -xxx
        ApplyPattern(text, lineStart, FlagRegex, _flagBrush);

        // Numbers: standalone numbers with optional SI suffix
        ApplyPattern(text, lineStart, NumberRegex, _numberBrush);
    }

    private void ApplyPattern(string text, int lineStart, Regex regex, IBrush brush)
    {
        foreach (Match match in regex.Matches(text))
        {
            // For a line at document offset 100 holding "-c:v copy", the flag match at index 0
            // with length 4 becomes the span 100 to 104.
            int absStart = lineStart + match.Index;
            int absEnd = absStart + match.Length;
            // If ChangeLinePart throws for one span, that span is skipped and the remaining
            // matches are still painted.
            try
            {
                ChangeLinePart(absStart, absEnd, element =>
                {
                    element.TextRunProperties.SetForegroundBrush(brush);
                });
            }
            catch { /* ignore edge cases */ }
        }
    }

    private void ApplyCodecHighlighting(string text, int lineStart)
    {
        var knownValues = FfmpegDatabase.KnownValues;
        int pos = 0;
        while (pos < text.Length)
        {
            // A word may not begin with ':', so separators are skipped one character at a time
            // until a letter, digit or underscore starts a word.
            if (!char.IsLetterOrDigit(text[pos]) && text[pos] != '_') { pos++; continue; }
            int start = pos;
            // Colons are kept inside a word, so "-c:v libx264" yields "c:v" and "libx264". The '-'
            // is not part of a word, so "-preset" yields "preset"; if that is a known value it
            // turns teal, and the later flag pass repaints "-preset" in the flag color.
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == ':'))
                pos++;
            var word = text[start..pos];
            // Only whole scanned words are checked, so a known value embedded in a longer word is
            // not colored.
            if (knownValues.Contains(word))
            {
                int absStart = lineStart + start;
                int absEnd = lineStart + pos;
                try
                {
                    ChangeLinePart(absStart, absEnd, element =>
                    {
                        element.TextRunProperties.SetForegroundBrush(_codecBrush);
                    });
                }
                catch { }
            }
        }
    }
}
