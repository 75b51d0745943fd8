/*
 * Advances schedule rule cursors together with an audit record in one transaction, and merges a
 * requested live input with its stored state inside a transaction the caller owns. The merge
 * rejects any protected value on the request, then starts from the stored authentication,
 * passphrase and certificate authority references only while the protocol is unchanged. It revokes
 * or deletes stored protected values when the edits ask to clear them or the protocol changes, and
 * then stores any new values from the edits. Nothing is committed by the merge, so its writes land
 * or roll back with the caller's transaction.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using System.Collections.Immutable;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase : IPlayoutDatabaseInitializer, IOutputProfileRepository, ILiveInputRepository, IPlayoutInstallationRepository, IPlayoutChannelRepository, IChannelGroupRepository, IRundownScheduleRepository, IScheduleSourceCatalog, IMediaLibraryRepository, IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository, ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore, IOperatorAuditRepository, IJournalRetentionRepository, IPlayoutSecretStore
{
    private sealed partial record MediaRevisionRow;

    public async Task AdvanceRuleCursorsAsync(
        IReadOnlyDictionary<string, int> cursors,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(cursors);
        ArgumentNullException.ThrowIfNull(audit);
        // An empty dictionary returns before initialisation and writes no audit row.
        if (cursors.Count == 0) return;
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        // Each row gets its cursor set and its revision bumped by one; an id with no matching row
        // updates nothing and is not reported.
        foreach (var (id, cursor) in cursors)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
UPDATE schedule_rule
SET cursor_position=$cursor, revision=revision+1, updated_at_utc=$now
WHERE id=$id;
""";
            command.Parameters.AddWithValue("$cursor", cursor);
            command.Parameters.AddWithValue("$id", id);
            // The timestamp is taken per row, so rows in one call can carry slightly different
            // instants.
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The audit is written in the same transaction, so it and the cursor updates commit
        // together; a throw before the commit disposes the transaction uncommitted, which rolls it
        // back.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private async Task<LiveInput?> UpsertAsync(
        LiveInput requested,
        LiveInputProtectedEdits edits,
        LiveInput? current,
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken token)
    {
        // Protected fields may only come from the stored input or from the edits, so any value on
        // the request is refused before anything is written.
        if (requested.AuthenticationMode is not LiveInputAuthenticationMode.None ||
            requested.AuthenticationSecretReference is not null ||
            requested.PassphraseSecretReference is not null ||
            requested.CertificateAuthorityReference is not null ||
            requested.CertificateAuthorityFingerprint is not null)
        {
            throw new ArgumentException("Protected references are owned by the host.");
        }
        edits.ValidateForSource(requested);

        // With no stored input, current?.Protocol is null and the comparison is false, so a new
        // input starts with no references and mode None.
        var protocolUnchanged = current?.Protocol == requested.Protocol;
        // A kept CMCD token-query secret is checked against the new source URI when the URI
        // changes and the edits neither replace nor clear authentication.
        if (protocolUnchanged &&
            current!.AuthenticationMode is LiveInputAuthenticationMode.CmcdTokenQuery && current.SourceUri != requested.SourceUri &&
            edits.Authentication == null && !edits.ClearAuthentication)
        {
            await ValidateStoredQueryForSourceAsync(connection, transaction, current!, requested, token);
        }
        var authenticationReference = protocolUnchanged ? current?.AuthenticationSecretReference : null;
        var authenticationMode = protocolUnchanged ? current!.AuthenticationMode : LiveInputAuthenticationMode.None;
        // The passphrase reference is fixed per input id, so a new passphrase overwrites the same
        // secret, unlike authentication, which gets a fresh reference each time.
        var srtPassphraseReference = $"live-input:{requested.Id}:passphrase";
        // A stored passphrase is carried forward only while the input stays an SRT listener.
        var passphraseReference = protocolUnchanged && requested.Protocol == LiveInputProtocol.SrtListener
            ? current?.PassphraseSecretReference
            : null;
        var certificateReference = protocolUnchanged ? current?.CertificateAuthorityReference : null;
        var certificateFingerprint = protocolUnchanged ? current?.CertificateAuthorityFingerprint : null;

        // Clearing runs before storing, so edits that both clear and supply certificate
        // authorities end with the new set.
        if (edits.ClearCertificateAuthorities || current is not null && !protocolUnchanged)
        {
            await RevokeLiveInputCertificateAuthoritiesAsync(connection, transaction, requested.Id, token);
            certificateReference = null;
            certificateFingerprint = null;
        }
        if (edits.CertificateAuthorities is not null)
        {
            certificateReference = await StoreLiveInputCertificateAuthoritiesAsync(connection, transaction, requested.Id, edits.CertificateAuthorities, token);
            certificateFingerprint = edits.CertificateAuthorities.Fingerprint;
        }

        if (edits.ClearAuthentication || current is not null && !protocolUnchanged)
        {
            await RevokeLiveInputAuthenticationAsync(connection, transaction, requested.Id, token);
            authenticationReference = null;
            authenticationMode = LiveInputAuthenticationMode.None;
        }
        if (edits.Authentication is { } authentication)
        {
            // Each new authentication value gets its own reference, made of the input's prefix and
            // a GUID.
            authenticationReference = AuthenticationReferencePrefix(requested.Id) + Guid.NewGuid().ToString("N");
            authenticationMode = authentication.Mode;
            await StoreLiveInputProtectedValueAsync(
                connection,
                transaction,
                authenticationReference,
                authentication.ToProtectedPayload(),
                false,
                token);
        }
        // The passphrase secret is deleted when asked, or when the stored input was an SRT
        // listener and the protocol changed.
        if (edits.ClearSrtPassphrase || current?.Protocol == LiveInputProtocol.SrtListener && !protocolUnchanged)
        {
            await using var deleteCommand = connection.CreateCommand();
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = "DELETE FROM playout_secret WHERE reference=$ref;";
            deleteCommand.Parameters.AddWithValue("$ref", srtPassphraseReference);
            await deleteCommand.ExecuteNonQueryAsync(token);
            passphraseReference = null;
        }
        if (edits.SrtPassphrase is { } passphrase)
        {
            passphraseReference = srtPassphraseReference;
            await StoreLiveInputProtectedValueAsync(
                connection,
                transaction,
                passphraseReference,
                passphrase,
                true,
                token);
        }

        // The result takes every plain field, including the revision, from the request, and takes
        // the protected references and mode from the steps above.
        return new LiveInput(
            requested.Id,
            requested.ChannelId,
            requested.Name,
            requested.Enabled,
            requested.Protocol,
            requested.SourceUri,
            requested.AudioMode,
            requested.ConnectTimeoutMilliseconds,
            requested.LossTimeoutMilliseconds,
            requested.PrerollMilliseconds,
            requested.ReturnPolicy,
            requested.SrtMode,
            requested.SrtLatencyMilliseconds,
            requested.SrtStreamId,
            passphraseReference,
            requested.RtspTransport,
            requested.Revision,
            requested.NormaliseLoudness,
            authenticationMode,
            authenticationReference,
            certificateReference,
            certificateFingerprint);
    }
}
