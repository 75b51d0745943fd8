// Stand-in for the partner advertising service (ads are not rebuilt): it never has a banner, so
// the main window's banner stays hidden and its image and link stay empty.
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

public sealed class AdvertisingService
{
    public AdvertisingService(ILoggerService logger) =>
        logger.Debug("Advertising", "No advertising in this build; the banner stays hidden.");

    public bool IsVisible => false;

    public string? CurrentImageUrl => null;

    public string? CurrentHref => null;

    /// <summary>Raised when the banner changes; with no banner, it never is.</summary>
    public event Action? BannerChanged { add { } remove { } }
}
