// Stand-in: the partner advertising service is not rebuilt. This plain replacement never has a
// banner to show, so the main window's banner stays hidden; it only lets the program's code run.
using System;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.UI.Services;

public sealed class AdvertisingService
{
    private readonly ILoggerService _logger;

    public AdvertisingService(ILoggerService logger)
    {
        _logger = logger;
    }

    /// <summary>Always false: there is no banner.</summary>
    public bool IsVisible => false;

    public string? CurrentImageUrl => null;

    public string? CurrentHref => null;

    /// <summary>Raised when the banner changes; the stand-in never raises it.</summary>
    public event Action? BannerChanged
    {
        add { }
        remove { }
    }
}
