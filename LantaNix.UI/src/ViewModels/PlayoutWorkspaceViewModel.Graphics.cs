using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>The graphics layer list and what the layer editor shows for each kind.</summary>
public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// With no kind selected, the editor behaves as for Logo. All the kind flags below follow from
    /// that.
    /// </summary>
    private string GraphicsKindId => SelectedGraphicsKind?.Id ?? "Logo";
    private string GraphicsCrawlSourceId => SelectedGraphicsCrawlSource?.Id ?? "Static";

    public bool IsGraphicsLogo => GraphicsKindId == "Logo";
    public bool IsGraphicsClock => GraphicsKindId == "Clock";
    public bool IsGraphicsCrawl => GraphicsKindId == "Crawl";
    public bool IsGraphicsSqueeze => GraphicsKindId == "Squeeze";
    public bool IsGraphicsAgeRating => GraphicsKindId == "AgeRating";
    public bool IsGraphicsTextual => GraphicsKindId is "Text" or "Crawl";
    /// <summary>
    /// Every kind except Crawl is placed at an anchor.
    /// </summary>
    public bool IsGraphicsAnchored => GraphicsKindId != "Crawl";
    public bool IsGraphicsColoured => GraphicsKindId is "Text" or "Crawl" or "Clock" or "AgeRating";
    public bool IsGraphicsBackdropColoured => GraphicsKindId is "Text" or "Crawl" or "Clock" or "AgeRating" or "Squeeze";
    public bool IsGraphicsPlateOptional => GraphicsKindId is "Text" or "Crawl" or "Clock" or "AgeRating";
    /// <summary>
    /// A crawl is sourced as soon as its source is anything but Static. Only Rss counts as a feed.
    /// </summary>
    public bool IsGraphicsCrawlSourced => IsGraphicsCrawl && GraphicsCrawlSourceId != "Static";
    public bool IsGraphicsCrawlFeed => IsGraphicsCrawl && GraphicsCrawlSourceId == "Rss";

    /// <summary>Text and crawl layers read a field feed when their text names a field, as in "{temperature}".</summary>
    public bool IsGraphicsFieldFeedUsed => IsGraphicsTextual && (GraphicsText ?? string.Empty).Contains('{');

    public string GraphicsMediaDisplayName => string.IsNullOrWhiteSpace(GraphicsMediaRevisionId)
        ? Localization.Get("playoutGraphicsNoMedia", "No picture chosen")
        : FindMediaByRevision(GraphicsMediaRevisionId)?.Title ?? GraphicsMediaRevisionId;

    public bool HasGraphicsFontWarning => !string.IsNullOrEmpty(GraphicsFontCyrillicText);

    public string GraphicsCrawlSourceLocationHint => GraphicsCrawlSourceId switch
    {
        "File" => Localization.Get("playoutCrawlFileHint", "A UTF-8 text file; each line is one item."),
        "Rss" => Localization.Get("playoutCrawlRssHint", "The address of an RSS feed; its headlines run in the crawl."),
        _ => string.Empty,
    };

    /// <summary>
    /// Rebuilds the layer list and the branding canvas from the schedule version on screen, with
    /// the channel's on-air state of each layer. The selected layer is kept by id.
    /// </summary>
    private void ApplyGraphicsLayers(PlayoutRundownVersionDto? version, PlayoutChannelRuntimeDto? runtime)
    {
        _lastGraphicsVersion = version;
        _lastGraphicsRuntime = runtime;
        var selectedId = SelectedGraphicsLayer?.Id;
        // Event ids must be unique across all blocks, or ToDictionary throws.
        var events = (version?.Blocks ?? []).SelectMany(block => block.Events).ToDictionary(item => item.Id, item => item.Title, StringComparer.Ordinal);
        // The runtime may list a layer id more than once. Grouping keeps the first entry, where
        // ToDictionary alone would throw.
        var onAir = (runtime?.GraphicsLayers ?? []).GroupBy(item => item.LayerId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // The selected id is read before Clear because clearing the list can drop the selection.
        GraphicsLayers.Clear();
        foreach (var layer in (version?.SecondaryEvents ?? []).OrderBy(item => item.Layer).ThenBy(item => item.Id, StringComparer.Ordinal))
        {
            var target = layer.ParentEventId is null
                ? Localization.Get("playoutGraphicsWholeChannel", "Whole channel")
                : events.GetValueOrDefault(layer.ParentEventId) ?? layer.ParentEventId;
            GraphicsLayers.Add(PlayoutGraphicsLayerItemViewModel.From(layer, target, onAir.GetValueOrDefault(layer.Id)));
        }
        HasGraphicsLayers = GraphicsLayers.Count > 0;
        // If the selected layer is no longer in the version, the selection becomes null.
        SelectedGraphicsLayer = GraphicsLayers.FirstOrDefault(item => item.Id == selectedId);
        RebuildBrandingCanvasItems(version);
    }

    /// <summary>Opens the layer editor filled from the layer's stored settings.</summary>
    [RelayCommand]
    private void EditGraphicsLayer(PlayoutGraphicsLayerItemViewModel? item)
    {
        if (item is null || !CanEditSchedule) return;
        // The reset comes first, so every value the stored layer lacks falls back to an editor
        // default. The size, colour and font lines below read those defaults back.
        ResetGraphicsEditor();
        var layer = item.Source;
        SelectedGraphicsLayer = item;
        // An unknown kind takes the third option from the end of GraphicsKinds, so the order of
        // that list matters.
        SelectedGraphicsKind = GraphicsKinds.FirstOrDefault(option => option.Id == layer.Kind) ?? GraphicsKinds[^3];
        // A missing or unknown anchor takes the second option in GraphicsAnchors.
        SelectedGraphicsAnchor = GraphicsAnchors.FirstOrDefault(option => option.Id == PlayoutGraphicsEditing.ReadString(layer, "anchor")) ?? GraphicsAnchors[1];
        SelectedGraphicsTarget = GraphicsTargetOptions.FirstOrDefault(option => option.Id == layer.ParentEventId) ?? GraphicsTargetOptions.FirstOrDefault();
        GraphicsLayerNumber = layer.Layer;
        GraphicsEnabled = layer.Enabled;
        GraphicsFailParent = layer.FailurePolicy == "FailParentEvent";
        GraphicsFadeInFrames = layer.FadeInFrames;
        GraphicsFadeOutFrames = layer.FadeOutFrames;
        GraphicsText = PlayoutGraphicsEditing.ReadString(layer, "text") ?? string.Empty;
        GraphicsClockFormat = PlayoutGraphicsEditing.ReadString(layer, "format") ?? "HH:mm:ss";
        // Squeeze stores its picture as backgroundImageRevisionId and its size as sizePercent.
        // Every other kind uses mediaAssetRevisionId and heightPercent.
        GraphicsMediaRevisionId = PlayoutGraphicsEditing.ReadString(layer, layer.Kind == "Squeeze" ? "backgroundImageRevisionId" : "mediaAssetRevisionId") ?? string.Empty;
        GraphicsSizePercent = PlayoutGraphicsEditing.ReadNumber(layer, layer.Kind == "Squeeze" ? "sizePercent" : "heightPercent", (int)(GraphicsSizePercent ?? 10));
        GraphicsMarginX = PlayoutGraphicsEditing.ReadNumber(layer, "marginX", 48);
        GraphicsMarginY = PlayoutGraphicsEditing.ReadNumber(layer, "marginY", 48);
        GraphicsAtBottom = PlayoutGraphicsEditing.ReadFlag(layer, "atBottom", true);
        GraphicsForegroundColor = ParseLayerColor(PlayoutGraphicsEditing.ReadString(layer, "foregroundColour"), GraphicsForegroundColor);
        var background = PlayoutGraphicsEditing.ReadString(layer, "backgroundColour");
        // A background plate exists only when a colour is stored. An absent key means no plate.
        GraphicsHasBackground = background is not null;
        GraphicsBackgroundColor = ParseLayerColor(background, GraphicsBackgroundColor);
        SelectedGraphicsFontFamily = PlayoutGraphicsEditing.ReadString(layer, "fontFamily") ?? SelectedGraphicsFontFamily;
        if (layer.Kind == "Crawl")
        {
            SelectedGraphicsCrawlSource = GraphicsCrawlSources.FirstOrDefault(option => option.Id == PlayoutGraphicsEditing.ReadSourceString(layer, "kind")) ?? GraphicsCrawlSources[0];
            GraphicsCrawlSourceLocation = PlayoutGraphicsEditing.ReadSourceString(layer, "location") ?? string.Empty;
        }
        // Whole time means no duration and a zero offset. Otherwise the window runs from offset to
        // offset plus duration. For example, offset 250 and duration 500 at 25 fps show 10 s to 30
        // s.
        GraphicsWholeTime = layer.DurationFrames is null && layer.OffsetFrames == 0;
        if (!GraphicsWholeTime)
        {
            var framesPerSecond = ActiveFramesPerSecond();
            GraphicsWindowFrom = PlayoutScheduleTimecode.FormatDuration(layer.OffsetFrames, framesPerSecond);
            // A missing duration with a non-zero offset shows an end equal to the start.
            GraphicsWindowTo = PlayoutScheduleTimecode.FormatDuration(layer.OffsetFrames + (layer.DurationFrames ?? 0), framesPerSecond);
        }
        ClearSetupError();
        IsGraphicsEditorOpen = true;
    }

    /// <summary>Fills the font picker with the families the host can draw.</summary>
    private async Task LoadGraphicsFontsAsync()
    {
        var client = _client;
        // Without a connected client, the font list keeps its current contents.
        if (client is not { IsConnected: true }) return;
        var response = await client.ListSystemFontsAsync(new ListSystemFontsRequest());
        // The list is rebuilt on the UI thread because the picker is bound to it.
        SetOnUi(() =>
        {
            GraphicsFontFamilies.Clear();
            // Families that differ only by case become one entry, keeping the first spelling. The
            // list is then sorted for the current culture.
            foreach (var family in response.Fonts.Select(font => font.Family).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase))
                GraphicsFontFamilies.Add(family);
        });
    }
}
