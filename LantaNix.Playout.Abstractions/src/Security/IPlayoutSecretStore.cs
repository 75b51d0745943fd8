namespace LantaNix.Playout.Abstractions.Security;

/// <summary>
/// Non-secret persistence result for secret-store operations.
/// This distinguishes transient protection unavailability from caller input errors.
/// </summary>
public enum PlayoutSecretFailure
{
    /// <summary>
    /// Check Failure before using Value; Value is null for every case other than None.
    /// </summary>
    None,
    /// <summary>
    /// Transient: at-rest protection is unavailable, so the same call may succeed later without
    /// changing the input.
    /// </summary>
    ProtectionUnavailable,
    /// <summary>
    /// Returned by resolve or describe paths only; DeleteAsync treats a missing reference as
    /// success.
    /// </summary>
    NotFound,
    /// <summary>
    /// The record exists but cannot be decrypted, so resolving it again will not help until it is
    /// stored anew.
    /// </summary>
    Undecryptable,
}

/// <summary>
/// Encrypted persistence boundary for host/runtime secrets such as stream keys.
/// Implementations must never return plaintext secret material except transiently through
/// the explicit <see cref="ResolveAsync"/> runtime-only path.
/// </summary>
public interface IPlayoutSecretStore
{
    /// <summary>
    /// Returns whether encrypted at-rest protection is available.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Encrypts and stores a secret bound to an opaque reference.
    /// The stored reference must contain an unpredictable component.
    /// </summary>
    Task<PlayoutSecretFailure> SetAsync(string reference, string value, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a secret reference. Missing references are successful and idempotent.
    /// </summary>
    Task DeleteAsync(string reference, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns only non-secret metadata. Values must never be returned here.
    /// </summary>
    Task<PlayoutSecretDescriptor> DescribeAsync(string reference, CancellationToken cancellationToken = default);

    /// <summary>
    /// Decrypts a secret only for runtime use. Callers must keep the value transient and
    /// must not emit it through API responses, logs or exceptions.
    /// </summary>
    Task<(string? Value, PlayoutSecretFailure Failure)> ResolveAsync(string reference, CancellationToken cancellationToken = default);
}
