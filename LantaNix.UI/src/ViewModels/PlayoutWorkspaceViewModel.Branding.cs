/*
 * Backs the channel graphics (branding) workspace: it prepares the layer editor, mirrors the
 * draft's secondary events onto a canvas, writes canvas drags back into the draft, renders a
 * host-side preview of the layers, and keeps named layer presets in step with the host. Canvas
 * items are rebuilt from a rundown version, while drags and logo toggles edit the current draft
 * and save it through SaveDraftMutationAsync. Each such save bumps the revision of both the draft
 * and the layers it changes. Preview renders and setup errors carry generation counters, so a
 * result that arrives after a reset or a newer error is dropped. Presets are read from the host,
 * and any presets still in local settings are uploaded first.
 */
using System.Collections.ObjectModel;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    // New layers start well inside the frame rather than against its edge.
    private void ResetGraphicsEditor()
    {
        // Some of these defaults also seed fields that are not sizes or opacities: the age-rating
        // seconds take the layer size of 10, and the speed takes the value 120.
        const int defaultLayerSize = 10;
        const int defaultOpacity = 100;
        const int defaultLayerOpacity = 120;

        SelectedGraphicsKind = GraphicsKinds[0];
        SelectedGraphicsAnchor = GraphicsAnchors[1];
        GraphicsParentEventId = null;
        // Picks the lowest channel-wide layer number not yet in use, so a new layer does not land
        // on an occupied slot.
        GraphicsLayerNumber = NextFreeGraphicsLayer();
        GraphicsText = string.Empty;
        GraphicsClockFormat = "HH:mm:ss";
        GraphicsMediaRevisionId = string.Empty;
        GraphicsSizePercent = defaultLayerSize;
        GraphicsAgeRatingSeconds = defaultLayerSize;
        SelectedGraphicsAgeRating = GraphicsAgeRatings[0];
        GraphicsOpacityPercent = defaultOpacity;
        GraphicsSpeed = defaultLayerOpacity;
        GraphicsAtBottom = true;
        GraphicsEnabled = true;
        GraphicsWholeTime = true;
        GraphicsWindowFrom = string.Empty;
        GraphicsWindowTo = string.Empty;
        GraphicsForegroundColor = Colors.White;
        // Black at alpha 128, so the background is half transparent.
        GraphicsBackgroundColor = Color.FromArgb(128, 0, 0, 0);
        GraphicsHasBackground = true;
        GraphicsRepeats = 0;
        GraphicsCrawlFontSizePercent = 4;
        SelectedGraphicsCrawlSource = GraphicsCrawlSources[0];
        GraphicsCrawlSourceLocation = string.Empty;
        GraphicsCrawlRefreshSeconds = 300;
        GraphicsCrawlHeadlineCount = 10;
        GraphicsCrawlSeparator = "   •   ";
        GraphicsFieldFeedLocation = string.Empty;
        GraphicsFieldFeedRefreshSeconds = 600;
        GraphicsFieldFeedPaths = string.Empty;
        SelectedGraphicsFontFamily = string.Empty;
        GraphicsMarginX = 48;
        GraphicsMarginY = 48;
        GraphicsFailParent = false;
        GraphicsFadeInFrames = 0;
        GraphicsFadeOutFrames = 0;
        // The target list is rebuilt before a target is chosen, so the first entry (the whole
        // channel) is what gets selected here.
        RefreshGraphicsTargetOptions();
        SelectedGraphicsTarget = GraphicsTargetOptions.FirstOrDefault();
    }

    /// <summary>
    /// Builds the target picker: a null-id entry for the whole channel first, then one entry per
    /// scheduled event in block order, labelled "start · title" or just the title when there is no
    /// start text.
    /// </summary>
    private void RefreshGraphicsTargetOptions()
    {
        GraphicsTargetOptions.Clear();
        GraphicsTargetOptions.Add(new PlayoutGraphicsTargetOptionViewModel(
            null,
            "Whole channel",
            "playoutGraphicsWholeChannel"));
        foreach (var block in ScheduleBlocks)
        {
            foreach (var item in block.Events)
            {
                GraphicsTargetOptions.Add(new PlayoutGraphicsTargetOptionViewModel(
                    item.Source.Id,
                    string.IsNullOrWhiteSpace(item.StartText) ? item.Title : $"{item.StartText} · {item.Title}",
                    null));
            }
        }
    }

    /// <summary>
    /// Opens a blank editor aimed at one event; the guard ignores the call when there is no item or
    /// the schedule cannot be edited.
    /// </summary>
    [RelayCommand]
    private void AddGraphicsForEvent(PlayoutScheduleEventItemViewModel? item)
    {
        if (item is null || !CanEditSchedule)
        {
            return;
        }

        ActiveChannelSection = PlayoutChannelSection.Graphics;
        SelectedGraphicsLayer = null;
        // The reset has to run first because it selects the whole-channel target; the lines below
        // then override that choice with the event.
        ResetGraphicsEditor();
        // If the event is no longer among the options, the whole-channel entry is kept instead.
        SelectedGraphicsTarget = GraphicsTargetOptions
            .FirstOrDefault(option => option.Id == item.Source.Id)
            ?? GraphicsTargetOptions.FirstOrDefault();
        ClearSetupError();
        IsGraphicsEditorOpen = true;
    }

    // An unset or non-positive fade counts as off; any other is clamped into the 10-25 frame window.
    internal static int NormaliseFade(int? frames) =>
        frames is > 0 ? Math.Clamp(frames.Value, 10, 25) : 0;

    /// <summary>
    /// Blank input or a string that Color.Parse rejects with FormatException yields the fallback
    /// instead of throwing.
    /// </summary>
    private static Color ParseLayerColor(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        try
        {
            return Color.Parse(hex);
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Opaque colours drop the alpha byte: white gives "#FFFFFF", and black at alpha 128 gives
    /// "#80000000".
    /// </summary>
    private static string ToLayerHex(Color color) => color.A == byte.MaxValue
        ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
        : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    private int NextFreeGraphicsLayer()
    {
        // Only channel-owned layers occupy the 1-16 range.
        var used = GraphicsLayers.Where(item => item.Source.ParentEventId is null).Select(item => item.Layer).ToHashSet();
        // Returns the first gap in 1-16; if all sixteen are taken it returns 16, which is already
        // in use.
        for (var layer = 1; layer <= 16; layer++)
        {
            if (!used.Contains(layer))
            {
                return layer;
            }
        }

        return 16;
    }

    /// <summary>
    /// Canvas view of the layers, filled only by RebuildBrandingCanvasItems and patched in place by
    /// ArrangeBrandingLayerAsync.
    /// </summary>
    public ObservableCollection<BrandingCanvasItemViewModel> BrandingCanvasItems { get; } = [];

    // One layer at a time, so a busy stack can be read.
    public bool IsGraphicsSoloActive => SoloGraphicsLayerId is not null;

    [RelayCommand]
    private void ToggleSoloGraphicsLayer(PlayoutGraphicsLayerItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // Pressing solo on the layer already soloed turns solo off; pressing it on any other layer
        // moves solo there.
        SoloGraphicsLayerId = string.Equals(SoloGraphicsLayerId, item.Id, StringComparison.Ordinal) ? null : item.Id;
    }

    [RelayCommand]
    private void ClearSoloGraphicsLayer() => SoloGraphicsLayerId = null;

    public double ChannelFrameWidth => ChannelFrameSize().Width;

    public double ChannelFrameHeight => ChannelFrameSize().Height;

    /// <summary>
    /// Chosen by the prefix of the format preset: "2160…" gives 3840×2160 and "720…" gives
    /// 1280×720. Anything else, including no channel or no preset, gives 1920×1080.
    /// </summary>
    private (double Width, double Height) ChannelFrameSize() => ActiveChannel?.FormatPreset switch
    {
        var preset when preset?.StartsWith("2160", StringComparison.Ordinal) is true => (3840, 2160),
        var preset when preset?.StartsWith("720", StringComparison.Ordinal) is true => (1280, 720),
        _ => (1920, 1080),
    };

    private void RebuildBrandingCanvasItems(PlayoutRundownVersionDto? version)
    {
        BrandingCanvasItems.Clear();
        // Sorting by layer number and then by id (ordinal) gives layers that share a number a
        // stable drawing order.
        var layers = (version?.SecondaryEvents ?? [])
            .OrderBy(item => item.Layer)
            .ThenBy(item => item.Id, StringComparer.Ordinal);
        foreach (var layer in layers)
        {
            // An isolated layer is shown on its own on the canvas.
            if (SoloGraphicsLayerId is not null && !string.Equals(layer.Id, SoloGraphicsLayerId, StringComparison.Ordinal))
            {
                continue;
            }

            // Only logos and squeezes point at media, through different keys; the revision found
            // here feeds the thumbnail lookup further down.
            var mediaRevision = layer.Kind switch
            {
                "Logo" => PlayoutGraphicsEditing.ReadString(layer, "mediaAssetRevisionId"),
                "Squeeze" => PlayoutGraphicsEditing.ReadString(layer, "backgroundImageRevisionId"),
                _ => null,
            };
            var anchor = PlayoutGraphicsEditing.ReadString(layer, "anchor") ?? "TopRight";
            var atBottom = PlayoutGraphicsEditing.ReadFlag(layer, "atBottom", true);
            var item = new BrandingCanvasItemViewModel(layer.Id, layer.Kind)
            {
                Anchor = layer.Kind == "Crawl" ? atBottom ? "BottomLeft" : "TopLeft" : anchor,
                MarginX = PlayoutGraphicsEditing.ReadNumber(layer, "marginX", 48),
                MarginY = layer.Kind == "Crawl" ? 0 : PlayoutGraphicsEditing.ReadNumber(layer, "marginY", 48),
                HeightPercent = layer.Kind == "Squeeze"
                    ? PlayoutGraphicsEditing.ReadNumber(layer, "sizePercent", 75)
                    : PlayoutGraphicsEditing.ReadNumber(layer, "heightPercent", layer.Kind == "Crawl" ? 8 : layer.Kind == "AgeRating" ? 6 : 10),
                FontSizePercent = PlayoutGraphicsEditing.ReadNumber(layer, "fontSizePercent", 5),
                Text = layer.Kind switch
                {
                    "Clock" => PlayoutGraphicsEditing.ReadString(layer, "format") ?? "HH:mm:ss",
                    "Squeeze" or "AgeRating" => PlayoutGraphicsEditing.Describe(layer),
                    _ => PlayoutGraphicsEditing.ReadString(layer, "text") ?? string.Empty,
                },
                TimeZoneId = layer.Kind == "Clock"
                    ? PlayoutGraphicsEditing.ReadString(layer, "timeZoneId") ?? ActiveChannel?.TimeZoneId
                    : null,
                Foreground = PlayoutGraphicsEditing.ReadString(layer, "foregroundColour") ?? "#FFFFFF",
                Background = PlayoutGraphicsEditing.ReadString(layer, "backgroundColour"),
                Enabled = layer.Enabled,
                LayerNumber = layer.Layer,
                ThumbnailPath = mediaRevision is null ? null : FindMediaByRevision(mediaRevision)?.ThumbnailPath,
            };
            BrandingCanvasItems.Add(item);
        }

        // The frame size is computed from the active channel, so its bindings are refreshed here
        // with each rebuild.
        OnPropertyChanged(nameof(ChannelFrameWidth));
        OnPropertyChanged(nameof(ChannelFrameHeight));
    }

    /// <summary>
    /// Applies a canvas drag or resize: it rewrites the layer's placement data in the draft,
    /// patches the matching canvas item so the change shows at once, and then saves the draft. The
    /// call is ignored when there is no draft, the schedule is locked or the id is unknown.
    /// </summary>
    internal async Task ArrangeBrandingLayerAsync(string layerId, BrandingPlacement placement, int? sizePercent)
    {
        if (CurrentScheduleDraft is null || !CanEditSchedule)
        {
            return;
        }

        var layer = (CurrentScheduleDraft.SecondaryEvents ?? []).FirstOrDefault(item => item.Id == layerId);
        if (layer is null)
        {
            return;
        }

        // Dragging a layer is an arrangement gesture, not a render, so any canvas picture built for the previous
        // movement is dropped rather than left pointing at a position the layer is no longer in.
        BrandingPrecisePreviewPath = null;
        // The layer gets a new record with a bumped revision; the draft array is rebuilt with that
        // record in place of the old one.
        var edited = layer with
        {
            DataJson = PlayoutGraphicsEditing.WithPlacement(
                layer, placement.Anchor, placement.MarginX, placement.MarginY, sizePercent),
            Revision = layer.Revision + 1L,
        };
        var layers = (CurrentScheduleDraft.SecondaryEvents ?? [])
            .Select(item => item.Id == edited.Id ? edited : item).ToArray();
        var canvasItem = BrandingCanvasItems.FirstOrDefault(item => item.Id == layerId);
        if (canvasItem is not null)
        {
            canvasItem.Anchor = placement.Anchor;
            canvasItem.MarginX = placement.MarginX;
            canvasItem.MarginY = placement.MarginY;
            // A size change goes to height for logos, crawls, squeezes and age ratings and to font
            // size for every other kind. With no size given, only the position changes.
            if (sizePercent is { } size)
            {
                switch (canvasItem.Kind)
                {
                    case "Logo" or "Crawl" or "Squeeze" or "AgeRating":
                        canvasItem.HeightPercent = size;
                        break;
                    default:
                        canvasItem.FontSizePercent = size;
                        break;
                }
            }
        }

        // The draft's own revision is bumped as well, so both the layer and the draft record the
        // change.
        await SaveDraftMutationAsync(CurrentScheduleDraft with { Revision = CurrentScheduleDraft.Revision + 1L, SecondaryEvents = layers }, true, null, null, null);
    }

    /// <summary>
    /// Bumping the generation makes any render still in flight fail its currency check, so a late
    /// response cannot reopen the preview after it has been closed.
    /// </summary>
    private void InvalidateBrandingPreview()
    {
        _brandingPreviewGeneration++;
        BrandingPrecisePreviewPath = null;
        BrandingPrecisePreviewToken = null;
    }

    public bool IsBrandingPrecisePreview => BrandingPrecisePreviewPath is not null;

    /// <summary>
    /// The precise render wins while one exists; otherwise the canvas shows the live operations
    /// preview.
    /// </summary>
    public string? BrandingCanvasBackgroundPath => BrandingPrecisePreviewPath ?? OperationsPreviewImagePath;

    /// <summary>
    /// The token matches whichever image is shown: the render's capture time, or the operations
    /// preview's capture time.
    /// </summary>
    public string? BrandingCanvasBackgroundToken => BrandingPrecisePreviewPath is not null
        ? BrandingPrecisePreviewToken
        : OperationsPreviewCapturedAt;

    [RelayCommand]
    private async Task RenderBrandingPreview()
    {
        var client = _client;
        if (client is not { IsConnected: true } || CurrentScheduleDraft is null || ActiveChannel is null)
        {
            return;
        }

        var channel = ActiveChannel;
        var draft = CurrentScheduleDraft;
        // Each render claims a new generation and notes the current setup-error generation; both
        // are checked when the response comes back.
        var generation = ++_brandingPreviewGeneration;
        var errorGeneration = _setupErrorGeneration;
        // Hands the captured generation, client, channel and draft to IsBrandingPreviewCurrent,
        // which decides whether this render's result still applies.
        bool IsCurrent(long current)
        {
            var state = new BrandingPreviewState(current, client, channel, draft);
            return IsBrandingPreviewCurrent(ref state);
        }
        // IsBusy is cleared in finally, including when the result is discarded or an error is
        // raised.
        IsBusy = true;
        try
        {
            var response = await client.RenderBrandingPreviewAsync(
                new RenderBrandingPreviewRequest(channel.Id, draft.SecondaryEvents ?? []));
            // A preview overtaken by a later reset or render is dropped.
            if (!IsCurrent(generation))
            {
                return;
            }

            BrandingPrecisePreviewToken = response.CapturedAtUtc;
            BrandingPrecisePreviewPath = response.PreviewPath;
            // An error raised by some other action while this render was running is left in place,
            // not cleared.
            if (errorGeneration == _setupErrorGeneration)
            {
                ClearSetupError();
            }
        }
        catch (PlayoutHostCommandException hostException)
        {
            // Errors are shown only if the render is still current and no newer error has been
            // recorded in the meantime.
            if (IsCurrent(generation) && errorGeneration == _setupErrorGeneration)
            {
                SetHostError(hostException);
            }
        }
        catch (Exception exception)
        {
            if (IsCurrent(generation) && errorGeneration == _setupErrorGeneration)
            {
                SetSetupError(exception.Message);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CloseBrandingPreview() => InvalidateBrandingPreview();

    /// <summary>
    /// Logs the failure under the given source name and shows its message as the setup error.
    /// </summary>
    internal void ReportUnexpectedError(string source, Exception exception)
    {
        _logger?.Error("Playout", $"{source} failed", exception);
        SetSetupError(exception.Message);
    }

    // Opens the existing editor for a layer.
    internal void RequestBrandingTextEdit(string layerId)
    {
        var item = GraphicsLayers.FirstOrDefault(layer => layer.Id == layerId);
        if (item is not null)
        {
            // Goes through the same edit command as the layer list, so the editor opens exactly as
            // it would from there.
            EditGraphicsLayerCommand.Execute(item);
        }
    }

    /// <summary>
    /// Presets as last reported by the host; only ApplyBrandingPresets replaces their contents.
    /// </summary>
    public ObservableCollection<PlayoutBrandingPresetViewModel> BrandingPresets { get; } = [];

    public bool HasBrandingPresets => BrandingPresets.Count > 0;

    // Presets once kept in the local settings are carried across to the host once.
    private static PlayoutBrandingPresetViewModel[] ReadLegacyBrandingPresets(string json)
    {
        try
        {
            // A null result or JSON that fails to parse is treated as having no legacy presets.
            return System.Text.Json.JsonSerializer.Deserialize<PlayoutBrandingPresetViewModel[]>(json)
                ?? Array.Empty<PlayoutBrandingPresetViewModel>();
        }
        catch (System.Text.Json.JsonException)
        {
            return Array.Empty<PlayoutBrandingPresetViewModel>();
        }
    }

    internal async Task LoadBrandingPresetsFromHostAsync()
    {
        var client = _client;
        if (client is not { IsConnected: true })
        {
            return;
        }

        try
        {
            var response = await _client.ListGraphicsPresetsAsync();
            // When no loader is set, "[]" is used, which reads as no legacy presets.
            var legacy = ReadLegacyBrandingPresets(_loadBrandingPresets?.Invoke() ?? "[]");
            if (legacy.Length > 0)
            {
                // Uploads only presets that have at least one layer and whose name the host does
                // not already hold (compared case-insensitively). Each save returns the host's
                // updated list, which replaces the response.
                foreach (var preset in legacy.Where(item =>
                             item.Layers.Length > 0
                             && !response.Presets.Any(stored => string.Equals(stored.Name, item.Name, StringComparison.CurrentCultureIgnoreCase))))
                {
                    response = await _client.SaveGraphicsPresetAsync(new SaveGraphicsPresetRequest(preset.Name, preset.Layers));
                }

                // The local store is emptied once any legacy presets have been read, including any
                // that were skipped, so the migration does not repeat.
                _saveBrandingPresets?.Invoke("[]");
            }

            ApplyBrandingPresets(response);
        }
        catch (Exception exception)
        {
            _logger?.Error("Playout", "Loading the branding presets failed", exception);
        }
    }

    internal void ApplyBrandingPresetsForTest(ListGraphicsPresetsResponse response) => ApplyBrandingPresets(response);

    private void ApplyBrandingPresets(ListGraphicsPresetsResponse response)
    {
        // The selection is remembered by name and restored after the list is rebuilt; if that name
        // is gone, the first preset is selected, or none when the list is empty.
        var selected = SelectedBrandingPreset?.Name;
        BrandingPresets.Clear();
        foreach (var stored in response.Presets)
        {
            BrandingPresets.Add(new PlayoutBrandingPresetViewModel(stored.Name, stored.Layers));
        }

        SelectedBrandingPreset = BrandingPresets.FirstOrDefault(item => string.Equals(item.Name, selected, StringComparison.Ordinal))
            ?? BrandingPresets.FirstOrDefault();
        // HasBrandingPresets is computed from the collection, so its change is raised by hand.
        OnPropertyChanged(nameof(HasBrandingPresets));
    }

    [RelayCommand]
    private async Task SaveBrandingPreset()
    {
        var name = NewBrandingPresetName.Trim();
        // Nothing is sent when the trimmed name is blank, the draft has no layers or the client is
        // disconnected; the layer array is captured here for the request.
        if (name.Length == 0 || CurrentScheduleDraft?.SecondaryEvents is not { Length: > 0 } layers
            || _client is not { IsConnected: true } client)
        {
            return;
        }

        try
        {
            var response = await client.SaveGraphicsPresetAsync(new SaveGraphicsPresetRequest(name, layers));
            ApplyBrandingPresets(response);
            // Selects the preset just saved, matching its name case-insensitively, in place of the
            // previous selection that ApplyBrandingPresets restored.
            SelectedBrandingPreset = BrandingPresets.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
            NewBrandingPresetName = string.Empty;
            ClearSetupError();
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
    }

    [RelayCommand]
    private void BeginDeleteBrandingPreset() => IsBrandingPresetDeleteConfirmationOpen = SelectedBrandingPreset is not null;

    [RelayCommand]
    private async Task ConfirmDeleteBrandingPreset()
    {
        if (SelectedBrandingPreset is not { } preset || _client is not { IsConnected: true } client)
        {
            return;
        }

        try
        {
            // The host answers with the list as it stands after the delete.
            ApplyBrandingPresets(await client.DeleteGraphicsPresetAsync(new DeleteGraphicsPresetRequest(preset.Name)));
            IsBrandingPresetDeleteConfirmationOpen = false;
            ClearSetupError();
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
    }

    // Names the event a layer is pinned to and its block, or the channel for a channel-wide layer.
    private (string Target, string MountPoint) DescribePresetTarget(string? eventId)
    {
        if (eventId is null)
        {
            return (ActiveChannel?.Name ?? string.Empty, string.Empty);
        }

        // Linear search through every block's events; an id not found in the schedule gives two
        // empty strings.
        foreach (var block in ScheduleBlocks)
        {
            foreach (var item in block.Events)
            {
                if (item.Source.Id == eventId)
                {
                    return (item.Title, block.Name);
                }
            }
        }

        return (string.Empty, string.Empty);
    }

    /// <summary>
    /// Works only on channel-wide logos; logos pinned to an event are left alone.
    /// </summary>
    [RelayCommand]
    private async Task ToggleLogoLayers()
    {
        if (CurrentScheduleDraft is null || !CanEditSchedule)
        {
            return;
        }

        var logos = (CurrentScheduleDraft.SecondaryEvents ?? [])
            .Where(layer => layer.Kind == "Logo" && layer.ParentEventId is null)
            .ToArray();
        if (logos.Length == 0)
        {
            SetSetupError(Localization.Get("playoutGraphicsNoLogoLayer", "This day has no logo layer to switch."));
            return;
        }

        // If any of these logos is on, all are switched off; only when every one is off are they
        // all switched on. With two logos and one on, both end up off.
        var enable = !logos.Any(layer => layer.Enabled);
        var ids = logos.Select(layer => layer.Id).ToHashSet(StringComparer.Ordinal);
        // Only layers whose state actually changes get a new record and a bumped revision; the
        // rest are passed through unchanged.
        var layers = (CurrentScheduleDraft.SecondaryEvents ?? [])
            .Select(layer => ids.Contains(layer.Id) && layer.Enabled != enable
                ? layer with { Enabled = enable, Revision = layer.Revision + 1L }
                : layer)
            .ToArray();
        await SaveDraftMutationAsync(CurrentScheduleDraft with { Revision = CurrentScheduleDraft.Revision + 1L, SecondaryEvents = layers }, true, null, null, null);
    }
}
