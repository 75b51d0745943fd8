namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// Data needed to commit a successful ingest: a suggested title and kind,
/// the revision, its canonical path and storage root, the QC run, an
/// approval flag and the derived artifacts.
/// </summary>
public sealed record MediaIngestCommit(
    string SuggestedTitle,
    MediaAssetKind Kind,
    MediaAssetRevisionRecord Revision,
    string CanonicalPath,
    string StorageRoot,
    MediaQcRunRecord QcRun,
    bool ApproveForAir,
    IReadOnlyList<MediaDerivedArtifactRecord> DerivedArtifacts);
