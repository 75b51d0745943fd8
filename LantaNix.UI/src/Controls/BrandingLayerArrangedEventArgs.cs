using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Controls;

/// <summary>A graphics layer dragged or resized on the branding canvas: where it now sits.</summary>
public sealed class BrandingLayerArrangedEventArgs(string layerId, BrandingPlacement placement, int? heightPercent) : EventArgs
{
    public string LayerId { get; } = layerId;
    public BrandingPlacement Placement { get; } = placement;
    public int? HeightPercent { get; } = heightPercent;
}
