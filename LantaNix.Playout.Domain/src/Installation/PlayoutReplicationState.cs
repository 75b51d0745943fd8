/*
 * Records the outcome of replication as an immutable snapshot of two timestamps, a result code and
 * detail, and byte and file counters. Unlike the settings records, nothing is validated: the
 * constructor stores each value as given, so negative counts or a detail without a code pass
 * through unchanged. Every property has an init accessor, so a with expression can replace any
 * subset of values while the rest are copied from the source instance.
 */
namespace LantaNix.Playout.Domain.Installation;

public sealed record PlayoutReplicationState
{
    /// <summary>
    /// Empty uses null for both timestamps and both result strings and zero for every counter,
    /// giving a starting value that later states can be built from with with expressions.
    /// </summary>
    public static PlayoutReplicationState Empty { get; } = new(
        null, null, null, null, 0, 0, 0);

    private readonly DateTimeOffset? _lastDatabaseAt;
    private readonly DateTimeOffset? _lastMediaAt;
    private readonly string? _lastResultCode;
    private readonly string? _lastResultDetail;
    private readonly long _pendingWalBytes;
    private readonly int _mediaFilesCopied;
    private readonly long _mediaBytesCopied;
    public PlayoutReplicationState(
        DateTimeOffset? LastDatabaseAt,
        DateTimeOffset? LastMediaAt,
        string? LastResultCode,
        string? LastResultDetail,
        long PendingWalBytes,
        int MediaFilesCopied,
        long MediaBytesCopied)
    {
        _lastDatabaseAt = LastDatabaseAt;
        _lastMediaAt = LastMediaAt;
        _lastResultCode = LastResultCode;
        _lastResultDetail = LastResultDetail;
        _pendingWalBytes = PendingWalBytes;
        _mediaFilesCopied = MediaFilesCopied;
        _mediaBytesCopied = MediaBytesCopied;
    }


    public DateTimeOffset? LastDatabaseAt { get => _lastDatabaseAt; init => _lastDatabaseAt = value; }
    public DateTimeOffset? LastMediaAt { get => _lastMediaAt; init => _lastMediaAt = value; }
    public string? LastResultCode { get => _lastResultCode; init => _lastResultCode = value; }
    public string? LastResultDetail { get => _lastResultDetail; init => _lastResultDetail = value; }
    public long PendingWalBytes { get => _pendingWalBytes; init => _pendingWalBytes = value; }
    public int MediaFilesCopied { get => _mediaFilesCopied; init => _mediaFilesCopied = value; }
    public long MediaBytesCopied { get => _mediaBytesCopied; init => _mediaBytesCopied = value; }

    /// <summary>
    /// Outputs follow constructor parameter order, so a positional deconstruction yields the seven
    /// values in the same order they are passed in.
    /// </summary>
    public void Deconstruct(
        out DateTimeOffset? LastDatabaseAt,
        out DateTimeOffset? LastMediaAt,
        out string? LastResultCode,
        out string? LastResultDetail,
        out long PendingWalBytes,
        out int MediaFilesCopied,
        out long MediaBytesCopied)
    {
        LastDatabaseAt = this.LastDatabaseAt;
        LastMediaAt = this.LastMediaAt;
        LastResultCode = this.LastResultCode;
        LastResultDetail = this.LastResultDetail;
        PendingWalBytes = this.PendingWalBytes;
        MediaFilesCopied = this.MediaFilesCopied;
        MediaBytesCopied = this.MediaBytesCopied;
    }
}
