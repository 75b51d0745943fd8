/*
 * Shows text in an Avalonia badge whose style class follows the Tone property; each Tone change
 * goes through OnPropertyChanged to ApplyTone, which swaps the class on the Badge element.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace LantaNix.UI.Controls;

public partial class StatusBadge : UserControl
{
  public static readonly StyledProperty<string?> TextProperty =
    AvaloniaProperty.Register<StatusBadge, string?>(nameof(Text));

  public static readonly StyledProperty<string?> ToneProperty =
    AvaloniaProperty.Register<StatusBadge, string?>(nameof(Tone), defaultValue: "Muted");

  private static readonly string[] ToneClasses =
  [
    "healthy", "warning", "critical", "info", "muted", "onair"
  ];

  public StatusBadge()
  {
    InitializeComponent();
    // Needed because setting Tone in the constructor is not how the default "Muted" gets applied.
    ApplyTone(Tone);
  }

  public string? Text
  {
    get => GetValue(TextProperty);
    set => SetValue(TextProperty, value);
  }

  public string? Tone
  {
    get => GetValue(ToneProperty);
    set => SetValue(ToneProperty, value);
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);
    if (change.Property == ToneProperty)
      ApplyTone(change.GetNewValue<string?>());
  }

  private void ApplyTone(string? value)
  {
    if (Badge is null)
      return;

    // Clearing every known tone first leaves exactly one tone class after the add.
    foreach (var toneClass in ToneClasses)
      Badge.Classes.Remove(toneClass);

    // Example: " Warning " becomes "warning"; null becomes "muted"; an unlisted value such as
    // "error" falls back to "muted".
    var normalized = value?.Trim().ToLowerInvariant() ?? "muted";
    Badge.Classes.Add(Array.Exists(ToneClasses, x => StringComparer.Ordinal.Equals(x, normalized)) ? normalized : "muted");
  }
}
