/*
 * Turns a live-input execution descriptor into authentication credentials inside the worker and
 * checks them against that input. ResolveAsync rebuilds a LiveInput from the descriptor and
 * returns null when authentication is off. Otherwise it confirms the secret reference belongs to
 * this input, reads and parses the secret from the store, then runs Validate on the result.
 * Failures surface as PreparedMediaSourceException with an invalid-profile or secret-unavailable
 * code, while cancellation propagates unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

/// <summary>Resolves an existing protected authentication secret privately inside the worker.</summary>
public static class LiveInputAuthenticationRuntime
{
    /// <summary>Copies only the dedicated ordinary live-input profile named by the descriptor.</summary>
    public static async Task<LiveInputAuthenticationCredentials?> ResolveAsync(
        LiveInputExecutionDescriptor descriptor,
        IPlayoutSecretStore store,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        cancellationToken.ThrowIfCancellationRequested();
        var input = ValidatedInput(descriptor);
        if (input.AuthenticationMode == LiveInputAuthenticationMode.None) return null;
        // The reference is checked before the store is consulted, so a secret whose reference is
        // not derived from this input's id is never read.
        if (!OwnsReference(input.Id, input.AuthenticationSecretReference)) throw InvalidProfile();
        string payload;
        try
        {
            var result = await store.ResolveAsync(input.AuthenticationSecretReference!, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (result.Failure != PlayoutSecretFailure.None || result.Value is null) throw Unavailable();
            payload = result.Value;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { throw Unavailable(); }

        LiveInputAuthenticationCredentials credentials;
        try
        {
            credentials = LiveInputAuthenticationCredentials.ParseProtectedPayload(payload);
        }
        catch (ArgumentException) { throw InvalidProfile(); }
        Validate(descriptor, credentials);
        return credentials;
    }

    /// <summary>
    /// Checks credentials against a rebuilt input. None mode requires null credentials. Otherwise
    /// the reference must be owned, credentials must be present (else secret_unavailable), their
    /// mode must equal the input's, and ValidateForSource must accept them. Returns the rebuilt
    /// input.
    /// </summary>
    internal static LiveInput Validate(
        LiveInputExecutionDescriptor descriptor,
        LiveInputAuthenticationCredentials? credentials)
    {
        var input = ValidatedInput(descriptor);
        if (input.AuthenticationMode == LiveInputAuthenticationMode.None)
        {
            if (credentials is not null) throw InvalidProfile();
            return input;
        }
        if (!OwnsReference(input.Id, input.AuthenticationSecretReference)) throw InvalidProfile();
        if (credentials is null) throw Unavailable();
        if (credentials.Mode != input.AuthenticationMode) throw InvalidProfile();
        try
        {
            credentials.ValidateForSource(input);
        }
        catch (ArgumentException) { throw InvalidProfile(); }
        return input;
    }

    /// <summary>
    /// Reuses the LiveInput constructor's argument checks; an ArgumentException from it becomes
    /// invalid_profile.
    /// </summary>
    private static LiveInput ValidatedInput(LiveInputExecutionDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        try
        {
            return new LiveInput(
                descriptor.InputId,
                descriptor.ChannelId,
                "Published live input",
                true,
                descriptor.Protocol,
                descriptor.SourceUri,
                descriptor.AudioMode,
                descriptor.ConnectTimeoutMilliseconds,
                descriptor.LossTimeoutMilliseconds,
                descriptor.PrerollMilliseconds,
                descriptor.ReturnPolicy,
                descriptor.SrtMode,
                descriptor.SrtLatencyMilliseconds,
                descriptor.SrtStreamId,
                descriptor.PassphraseSecretReference,
                descriptor.RtspTransport,
                descriptor.Revision,
                descriptor.NormaliseLoudness,
                descriptor.AuthenticationMode,
                descriptor.AuthenticationSecretReference,
                descriptor.CertificateAuthorityReference,
                descriptor.CertificateAuthorityFingerprint);
        }
        catch (ArgumentException) { throw InvalidProfile(); }
    }

    /// <summary>
    /// Uses the lowercase hex of the SHA-256 of the UTF-8 id, so the prefix is always 16 + 64 + 1 =
    /// 81 characters long.
    /// </summary>
    internal static string ReferencePrefix(string inputId) =>
        "live-input-auth:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inputId))).ToLowerInvariant() + ":";

    /// <summary>
    /// Accepts the exact form live-input:{id}:authentication, or the hashed prefix followed by
    /// exactly 32 lowercase hex characters, 113 characters in all. Uppercase hex or any other
    /// character is rejected.
    /// </summary>
    internal static bool OwnsReference(string inputId, string reference)
    {
        if (reference == "live-input:" + inputId + ":authentication") return true;
        var prefix = ReferencePrefix(inputId);
        return reference.Length == prefix.Length + 32 &&
            reference.StartsWith(prefix, StringComparison.Ordinal) &&
            reference.AsSpan(prefix.Length).IndexOfAnyExcept("0123456789abcdef") < 0;
    }

    private static PreparedMediaSourceException InvalidProfile() => new(
        "engine.live.authentication.invalid_profile",
        "The protected authentication profile is invalid.");

    private static PreparedMediaSourceException Unavailable() => new(
        "engine.live.authentication.secret_unavailable",
        "The protected authentication profile cannot be read on this machine.");
}
