namespace LantaNix.UI.ViewModels;

/// <summary>
/// Canvas positions as stored: an anchor plus margins. A canvas that stored pixel offsets could
/// not be opened on a leader of another size, which is why positions are expressed against an
/// edge.
/// </summary>
public static class BrandingCanvasGeometry
{
  /// <summary>The anchor corners an element is placed by.</summary>
  public static readonly string[] Anchors = ["TopLeft", "TopRight", "BottomLeft", "BottomRight", "TopCentre", "BottomCentre"];

  /// <summary>The margin, as on the output canvas.</summary>
  public const int DefaultMargin = 48;

  /// <summary>A margin this close to the default is the default, snapped to it on release so the
  /// usual case is exact rather than 47 or 50.</summary>
  public const int SnapRadius = 12;

  /// <summary>The top-left corner of a box by its anchor and margins.</summary>
  public static BrandingLayerBox Place(string anchor, double marginX, double marginY, double width, double height, double frameWidth, double frameHeight)
  {
    // The centre anchors ignore marginX; for a 1920 frame and a 400 wide box, x is 760 whatever
    // margin is stored.
    var x = anchor switch
    {
      "TopLeft" or "BottomLeft" => marginX,
      "TopRight" or "BottomRight" => frameWidth - marginX - width,
      _ => (frameWidth - width) / 2
    };
    var yFromTop = anchor is "TopLeft" or "TopRight" or "TopCentre";
    var y = yFromTop ? marginY : frameHeight - marginY - height;
    return new BrandingLayerBox(x, y, width, height);
  }

  /// <summary>The anchor an element falls in, and its margins against the nearer edges.</summary>
  public static BrandingPlacement Locate(BrandingLayerBox box, double frameWidth, double frameHeight)
  {
    // A box whose centre is exactly on the middle line counts as bottom.
    var top = box.CentreY < frameHeight / 2;
    // The frame is cut into thirds across; on 1920, centres below 640 go left, centres above 1280
    // go right, and the rest go centre.
    var third = frameWidth / 3;
    string anchor;
    double margin;
    if (box.CentreX < third)
    {
      anchor = top ? "TopLeft" : "BottomLeft";
      margin = box.X;
    }
    else if (box.CentreX > frameWidth - third)
    {
      anchor = top ? "TopRight" : "BottomRight";
      margin = frameWidth - box.X - box.Width;
    }
    else
    {
      anchor = top ? "TopCentre" : "BottomCentre";
      // A centred element has no horizontal margin of its own, so the default is stored and Place
      // ignores it.
      margin = DefaultMargin;
    }

    var fromEdge = top ? box.Y : frameHeight - box.Y - box.Height;
    // Each margin is clamped so the box stays inside the frame, and then snapped; a margin of 58
    // becomes 48, while 61 stays 61.
    return new BrandingPlacement(anchor, Snap(ClampMargin(margin, frameWidth - box.Width)), Snap(ClampMargin(fromEdge, frameHeight - box.Height)));
  }

  /// <summary>An element's height as a percentage of the canvas height.</summary>
  public static int ToHeightPercent(double height, double frameHeight) =>
    (int)Math.Clamp(Math.Round(height / frameHeight * 100), 1, 100);

  /// <summary>A height percentage as pixels on a canvas this tall.</summary>
  public static double FromHeightPercent(int percent, double frameHeight) =>
    Math.Clamp(percent, 1, 100) / 100.0 * frameHeight;

  /// <summary>
  /// When the box is larger than the frame, the maximum goes negative and is raised to zero, which
  /// keeps the clamp range valid.
  /// </summary>
  private static double ClampMargin(double margin, double maximum) => Math.Clamp(margin, 0, Math.Max(0, maximum));

  /// <summary>
  /// The snap test is inclusive: 36 and 60 both snap to 48.
  /// </summary>
  private static int Snap(double margin) => Math.Abs(margin - DefaultMargin) <= SnapRadius
    ? DefaultMargin
    : (int)Math.Round(margin);
}

/// <summary>Where an element sits, in the terms the renderer works in: a corner and its margins.</summary>
/// <param name="Anchor">The corner.</param>
/// <param name="MarginX">The horizontal margin.</param>
/// <param name="MarginY">The vertical margin.</param>
public sealed record BrandingPlacement(string Anchor, int MarginX, int MarginY);
