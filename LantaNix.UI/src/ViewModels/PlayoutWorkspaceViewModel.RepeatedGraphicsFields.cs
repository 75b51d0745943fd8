/*
 * Holds the editable state of a graphics layer and of its editor as observable fields. The
 * CommunityToolkit generator turns each [ObservableProperty] field into a public property whose
 * setter raises change notification, so bound controls and the rest of the partial class see every
 * edit.
 */
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Each generated property name drops the leading underscore and capitalises, so this field is
    /// read and written as HasGraphicsLayers. Writing the field directly skips notification.
    /// </summary>
    [ObservableProperty]
    private bool _hasGraphicsLayers;

    [ObservableProperty]
    private bool _isGraphicsEditorOpen;

    [ObservableProperty]
    private PlayoutGraphicsLayerItemViewModel? _selectedGraphicsLayer;

    [ObservableProperty]
    private ScheduleOption? _selectedGraphicsKind;

    [ObservableProperty]
    private ScheduleOption? _selectedGraphicsAnchor;

    [ObservableProperty]
    private string? _graphicsParentEventId;

    [ObservableProperty]
    private decimal? _graphicsLayerNumber;

    [ObservableProperty]
    private string _graphicsText = string.Empty;

    /// <summary>
    /// This is a standard .NET time pattern of 24-hour hours, minutes and seconds, so 14:05:09
    /// renders as "14:05:09".
    /// </summary>
    [ObservableProperty]
    private string _graphicsClockFormat = "HH:mm:ss";

    /// <summary>
    /// The revision id is kept as a string, not a number, and starts at "0".
    /// </summary>
    [ObservableProperty]
    private string _graphicsMediaRevisionId = "0";

    [ObservableProperty]
    private decimal? _graphicsSizePercent;

    [ObservableProperty]
    private decimal? _graphicsOpacityPercent;

    [ObservableProperty]
    private decimal? _graphicsSpeed;

    [ObservableProperty]
    private bool _graphicsAtBottom;

    [ObservableProperty]
    private decimal? _graphicsAgeRatingSeconds;

    [ObservableProperty]
    private ScheduleOption? _selectedGraphicsAgeRating;

    [ObservableProperty]
    private bool _graphicsEnabled;

    [ObservableProperty]
    private bool _graphicsWholeTime;

    /// <summary>
    /// Until assigned, this holds default(Color), whose four channels are all zero, which is fully
    /// transparent black.
    /// </summary>
    [ObservableProperty]
    private Color _graphicsForegroundColor;

    [ObservableProperty]
    private Color _graphicsBackgroundColor;

    [ObservableProperty]
    private bool _graphicsHasBackground;

    /// <summary>
    /// This is nullable, so null stays distinct from every count, zero included.
    /// </summary>
    [ObservableProperty]
    private int? _graphicsRepeats;

    [ObservableProperty]
    private int? _graphicsCrawlFontSizePercent;

    [ObservableProperty]
    private int? _graphicsMarginX;

    [ObservableProperty]
    private int? _graphicsMarginY;

    [ObservableProperty]
    private bool _graphicsFailParent;

    [ObservableProperty]
    private int? _graphicsFadeInFrames;

    [ObservableProperty]
    private int? _graphicsFadeOutFrames;

    [ObservableProperty]
    private string? _selectedGraphicsFontFamily;

    [ObservableProperty]
    private string _graphicsFontCyrillicText;

    [ObservableProperty]
    private PlayoutGraphicsTargetOptionViewModel? _selectedGraphicsTarget;

    [ObservableProperty]
    private string _graphicsWindowFrom;

    [ObservableProperty]
    private string _graphicsWindowTo;
}
