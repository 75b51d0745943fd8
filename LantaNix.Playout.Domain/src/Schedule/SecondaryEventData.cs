/*
 * Base record for secondary-event payloads, each reporting its kind; the logo layer carries an
 * asset revision id with top-right, margin-48, 10-percent-height, full-opacity defaults.
 */
namespace LantaNix.Playout.Domain.Schedule;

public abstract record SecondaryEventData { public abstract SecondaryEventKind Kind { get; } }
public sealed record LogoLayerData(string MediaAssetRevisionId, SecondaryAnchor Anchor = SecondaryAnchor.TopRight,
    int MarginX = 48, int MarginY = 48, int HeightPercent = 10, int OpacityPercent = 100) : SecondaryEventData
{ public override SecondaryEventKind Kind => SecondaryEventKind.Logo; }
