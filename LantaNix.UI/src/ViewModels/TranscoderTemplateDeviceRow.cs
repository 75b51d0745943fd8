/*
 * Holds a device row's role, name and fixed list of codec/selector options, and reports each
 * change of the chosen option through the plain Changed event.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

public sealed record TranscoderTemplateDeviceOption(string Codec, string Selector, string Caption, bool Available = true);

public sealed partial class TranscoderTemplateDeviceRow : ObservableObject
{
    [ObservableProperty] private TranscoderTemplateDeviceOption? _selected;

    public event Action? Changed;

    public string Role { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<TranscoderTemplateDeviceOption> Choices { get; init; } = [];

    /// <summary>
    /// The generated Selected setter calls this only when the new value differs, and records
    /// compare by value, so assigning an equal option raises no Changed.
    /// </summary>
    partial void OnSelectedChanged(TranscoderTemplateDeviceOption? value) => Changed?.Invoke();
}
