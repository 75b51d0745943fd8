using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

/// <summary>One element shown and editable on the output canvas.</summary>
public sealed partial class BrandingCanvasItemViewModel : ObservableObject
{
  /// <summary>Initializes an element shown on the leader's canvas.</summary>
  /// <param name="id">The layer id.</param>
  /// <param name="kind">The layer kind.</param>
  public BrandingCanvasItemViewModel(string id, string kind)
  {
    // Id and Kind are fixed at construction, so an item cannot be moved to another layer or change
    // how it is drawn; a different layer needs a new item.
    Id = id;
    Kind = kind;
  }

  /// <summary>The layer id, so an edit goes back to this element and not another of the same kind.</summary>
  public string Id { get; }

  /// <summary>The layer kind, which decides how the element is drawn and what can be done with it.</summary>
  public string Kind { get; }

  /// <summary>Whether the element spans the full width.</summary>
  public bool IsFullWidth => Kind == "Crawl";

  /// <summary>Whether the element has text and a colour.</summary>
  public bool IsTextual => Kind is "Text" or "Crawl" or "Clock";

  /// <summary>Whether the element is a camera send-back.</summary>
  public bool IsSqueeze => Kind == "Squeeze";

  /// <summary>The anchor corner.</summary>
  [ObservableProperty]
  public partial string Anchor { get; set; } = "TopRight";

  /// <summary>The horizontal distance from the anchored side.</summary>
  [ObservableProperty]
  public partial int MarginX { get; set; } = BrandingCanvasGeometry.DefaultMargin;

  /// <summary>The distance from the anchored edge.</summary>
  [ObservableProperty]
  public partial int MarginY { get; set; } = BrandingCanvasGeometry.DefaultMargin;

  /// <summary>The height as a percentage of the canvas height.</summary>
  [ObservableProperty]
  public partial int HeightPercent { get; set; } = 10;

  /// <summary>The font height, as a percentage of the leader's height.</summary>
  [ObservableProperty]
  public partial int FontSizePercent { get; set; } = 5;

  /// <summary>The text.</summary>
  [ObservableProperty]
  public partial string Text { get; set; } = string.Empty;

  /// <summary>The time zone id of a clock.</summary>
  [ObservableProperty]
  public partial string? TimeZoneId { get; set; }

  /// <summary>The foreground colour.</summary>
  [ObservableProperty]
  public partial string Foreground { get; set; } = "#FFFFFF";

  /// <summary>The background band colour.</summary>
  [ObservableProperty]
  public partial string? Background { get; set; } = "#80000000";

  /// <summary>Whether the layer is shown at all.</summary>
  [ObservableProperty]
  public partial bool Enabled { get; set; } = true;

  /// <summary>The layer number.</summary>
  [ObservableProperty]
  public partial int LayerNumber { get; set; } = 1;

  /// <summary>The thumbnail image's path.</summary>
  [ObservableProperty]
  public partial string? ThumbnailPath { get; set; }
}
