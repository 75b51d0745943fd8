/*
 * Holds the playout workspace's editor state for graphics crawls, field feeds, branding layers and
 * presets, and live inputs as plain fields. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property, such as _graphicsCrawlRefreshSeconds into
 * GraphicsCrawlRefreshSeconds, which raises change notifications when its value changes.
 */
using System;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Services;
using LantaNix.Playout.Domain;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private bool _isGraphicsDeleteConfirmationOpen;

    /// <summary>
    /// Defaults to the first entry of ScheduleOptions.CrawlSources. That collection must hold at
    /// least one item when the view model is created, or this initializer throws.
    /// </summary>
    [ObservableProperty]
    private ScheduleOption _selectedGraphicsCrawlSource = ScheduleOptions.CrawlSources[0];

    [ObservableProperty]
    private string _graphicsCrawlSourceLocation = "";

    /// <summary>
    /// Starts at 600 seconds, which is ten minutes. Because the type is int?, it can also hold
    /// null.
    /// </summary>
    [ObservableProperty]
    private int? _graphicsCrawlRefreshSeconds = 600;

    [ObservableProperty]
    private int? _graphicsCrawlHeadlineCount = 10;

    /// <summary>
    /// The default separator is a bullet with two spaces on each side.
    /// </summary>
    [ObservableProperty]
    private string _graphicsCrawlSeparator = "  •  ";

    [ObservableProperty]
    private string _graphicsFieldFeedLocation = "";

    /// <summary>
    /// Starts at 60 seconds, a tenth of the crawl refresh default above.
    /// </summary>
    [ObservableProperty]
    private int? _graphicsFieldFeedRefreshSeconds = 60;

    [ObservableProperty]
    private string _graphicsFieldFeedPaths = "";

    [ObservableProperty]
    private string? _selectedBrandingLayerId;

    [ObservableProperty]
    private string? _soloGraphicsLayerId;

    [ObservableProperty]
    private string? _brandingPrecisePreviewPath;

    [ObservableProperty]
    private string? _brandingPrecisePreviewToken;

    [ObservableProperty]
    private PlayoutBrandingPresetViewModel? _selectedBrandingPreset;

    [ObservableProperty]
    private string _newBrandingPresetName = "";

    [ObservableProperty]
    private bool _isBrandingPresetDeleteConfirmationOpen;

    /// <summary>
    /// Has no initializer, so it keeps its type's default value until it is assigned.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedLiveInputAuthentication;

    [ObservableProperty]
    private string _liveInputAuthenticationUsername = "";

    [ObservableProperty]
    private string _liveInputAuthenticationValue = "";

    [ObservableProperty]
    private string _liveInputAuthenticationParameterName = "";

    [ObservableProperty]
    private string _liveInputAuthenticationCookiePath = "";

    [ObservableProperty]
    private bool _liveInputAuthenticationEmptyValue;

    [ObservableProperty]
    private bool _liveInputRemoveAuthentication;

    [ObservableProperty]
    private bool _supportsLiveInputCertificateAuthorities;

    [ObservableProperty]
    private bool _isReadingLiveInputCertificateAuthorities;

    [ObservableProperty]
    private bool _hasLiveInputs;

    [ObservableProperty]
    private bool _isLiveInputEditorOpen;

    [ObservableProperty]
    private bool _isLiveInputDeleteConfirmationOpen;

    [ObservableProperty]
    private bool _liveInputSaveOutcomeUnknown;

    [ObservableProperty]
    private PlayoutLiveInputViewModel? _selectedLiveInput;

    [ObservableProperty]
    private PlayoutLiveInputViewModel? _selectedScheduleLiveInput;
}
