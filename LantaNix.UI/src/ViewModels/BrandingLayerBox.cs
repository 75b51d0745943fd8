namespace LantaNix.UI.ViewModels;

/// <summary>A graphics layer's box on the frame, top-left corner and size in frame pixels.</summary>
public sealed record BrandingLayerBox(double X, double Y, double Width, double Height)
{
    public double CentreX => X + Width / 2;
    public double CentreY => Y + Height / 2;
}
