namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// Library entry combining an <see cref="MediaAssetRecord"/> header
/// with its <see cref="MediaAssetRevisionRecord"/>, a
/// <see cref="MediaLocationRecord"/>, the current QC run (if any) and an
/// approval flag.
/// </summary>
public sealed record MediaLibraryEntry(
    MediaAssetRecord Asset,
    MediaAssetRevisionRecord Revision,
    MediaLocationRecord Location,
    MediaQcRunRecord? CurrentQcRun,
    bool IsApprovedForAir,
    string ThumbnailPath);
