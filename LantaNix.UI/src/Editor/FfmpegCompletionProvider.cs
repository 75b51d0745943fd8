/*
 * Connects an AvaloniaEdit TextEditor to a completion popup. The constructor subscribes to
 * TextEntered. A typed "-" offers every flag from FfmpegDatabase, and a typed space offers the
 * known values of the flag just before the caret. Only one popup is open at a time, and the field
 * that holds it is cleared when the window closes. Call Detach to unsubscribe from the editor's
 * event.
 */
using Avalonia.Input;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;

namespace LantaNix.UI.Editor;

/// <summary>
/// Auto-completion for the FFmpeg config textbox: populates the CompletionWindow with
/// matching flags (FfmpegDatabase) as the user types the first letters.
/// </summary>
public sealed class FfmpegCompletionProvider
{
    private readonly TextEditor _editor;
    /// <summary>
    /// This is non-null while a popup is open, and OnTextEntered checks it so that a keystroke
    /// inside an open popup does not stack a second window.
    /// </summary>
    private CompletionWindow? _completionWindow;

    public FfmpegCompletionProvider(TextEditor editor)
    {
        _editor = editor;
        _editor.TextArea.TextEntered += OnTextEntered;
    }

    /// <summary>Removes the event handler (called on detach/dispose).</summary>
    public void Detach()
    {
        _editor.TextArea.TextEntered -= OnTextEntered;
    }

    private void OnTextEntered(object? sender, TextInputEventArgs e)
    {
        if (_completionWindow != null) return;

        var text = e.Text ?? "";

        // Only the single characters "-" and space trigger anything. Multi-character input never
        // equals either and is ignored.
        if (text == "-")
        {
            ShowFlagCompletions();
            return;
        }

        if (text == " ")
        {
            ShowValueCompletions();
            return;
        }
    }

    private void ShowFlagCompletions()
    {
        var items = new List<FfmpegCompletionData>();

        // Nothing is filtered by prefix here; the list is rebuilt from the full database each
        // time.
        foreach (var flag in FfmpegDatabase.Flags)
        {
            var desc = FfmpegDatabase.GetLocalizedDescription(flag);
            items.Add(new FfmpegCompletionData(flag.Name, desc, flag.Category));
        }

        if (items.Count == 0) return;

        ShowWindow(items);
    }

    private void ShowValueCompletions()
    {
        // This takes all text from the document start to the caret, not just the current line, and
        // splits it on spaces. TextEntered fires after the space is inserted, so the last
        // non-empty part is the word before it. For example, "-c:v " gives "-c:v".
        var offset = _editor.CaretOffset;
        var lineText = _editor.Document.GetText(0, offset);
        var parts = lineText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 1) return;

        var lastFlag = parts[^1];
        // A preceding word that doesn't start with a dash, such as a value, opens nothing.
        if (!lastFlag.StartsWith('-')) return;

        var values = FfmpegDatabase.GetValuesFor(lastFlag);
        if (values.Count == 0) return;

        var items = values.Select(v =>
        {
            var flag = FfmpegDatabase.FindFlag(lastFlag);
            var desc = flag != null ? FfmpegDatabase.GetLocalizedDescription(flag) : "";
            return new FfmpegCompletionData(v, desc, flag?.Category ?? "");
        }).ToList();

        ShowWindow(items);
    }

    private void ShowWindow(List<FfmpegCompletionData> items)
    {
        _completionWindow = new CompletionWindow(_editor.TextArea);
        var data = _completionWindow.CompletionList.CompletionData;
        foreach (var item in items) data.Add(item);

        _completionWindow.Show();
        // Clearing the field on close lets the guard in OnTextEntered allow the next popup.
        _completionWindow.Closed += (_, _) => _completionWindow = null;
    }
}

/// <summary>ICompletionData implementation for FFmpeg flags/values.</summary>
public sealed class FfmpegCompletionData : ICompletionData
{
    private readonly string _description;
    private readonly string _category;

    public FfmpegCompletionData(string text, string description, string category)
    {
        Text = text;
        _description = description;
        _category = category;
    }

    public string Text { get; }

    public object? Content => Text;

    public object? Description
    {
        get
        {
            if (string.IsNullOrEmpty(_description)) return Text;
            return $"{Text} — {_description}";
        }
    }

    public Avalonia.Media.IImage? Image => null;

    /// <summary>
    /// Input flags rank highest (10), then video codecs, audio codecs, formats and general (6). Any
    /// other category gets 5, including the empty one given to values of a flag that FindFlag
    /// cannot resolve.
    /// </summary>
    public double Priority => _category switch
    {
        "input" => 10,
        "video_codec" => 9,
        "audio_codec" => 8,
        "format" => 7,
        "general" => 6,
        _ => 5,
    };

    public void Complete(TextArea textArea, ISegment completionSegment, System.EventArgs insertionRequestEventArgs)
    {
        // This replaces the segment tracked by the completion window with Text.
        textArea.Document.Replace(completionSegment, Text);
    }
}
