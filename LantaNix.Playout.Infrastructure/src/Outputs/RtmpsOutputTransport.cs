/*
 * Relays an RTMPS publication through a loopback TLS endpoint to the real upstream server. The
 * constructor makes a throwaway self-signed certificate naming the upstream host, writes its
 * public PEM to a temporary directory, opens a loopback listener and starts ServeOnceAsync at
 * once. BuildCommand points ffmpeg at the local URI and has it verify against that PEM.
 * ServeOnceAsync accepts one connection, waits for ConfirmPublicationReady, then opens and
 * verifies the upstream TLS session and pumps bytes both ways. Results surface through Failure,
 * VerifiedRemoteConnections and TransmissionCompleted, which ConfirmTransmissionAsync checks once
 * Completion ends, and DisposeAsync tears everything down in dependency order.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>Terminates RTMPS locally and re-transmits it to a verified upstream.</summary>
internal sealed class RtmpsOutputTransport : IAsyncDisposable
{
    private readonly string _destination;
    private readonly Uri _target;
    private readonly RtmpEndpointIdentity _identity;
    private readonly LiveInputCertificateAuthorities? _authorities;
    private readonly SslProtocols _remoteProtocols;
    /// <summary>
    /// Bounds each setup stage on its own: the local handshake, the wait for publication, the
    /// upstream connect and the upstream handshake.
    /// </summary>
    private readonly TimeSpan _budget;
    /// <summary>
    /// Per-write limit used by both copy directions, never below 2000 ms.
    /// </summary>
    private readonly TimeSpan _writeBudget;
    private readonly CancellationTokenSource _lifetime;
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, which is read back after Start to build
    /// LocalUri.
    /// </summary>
    private readonly TcpListener _listener = new(System.Net.IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly SslStreamCertificateContext _context;
    /// <summary>
    /// Continuations run asynchronously so a caller of ConfirmPublicationReady does not end up
    /// running the upstream connect inline on its own thread.
    /// </summary>
    private readonly TaskCompletionSource _publicationReady = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string _directory;
    private readonly Task _serving;
    private readonly object _disposeGate = new();
    private Task? _disposal;
    private RtmpsOutputException? _failure;
    /// <summary>
    /// Kept as ints so they can be set with Interlocked and read with Volatile across the serving
    /// task and callers; each only ever moves from 0 to 1.
    /// </summary>
    private int _verified;
    private int _uploadCompleted;

    internal Uri LocalUri { get; }
    internal string PublicCertificatePath { get; }
    internal string LocalCertificateFingerprint => _certificate.Thumbprint;
    internal RtmpsOutputException? Failure
        => Volatile.Read(ref _failure);
    internal int VerifiedRemoteConnections => Volatile.Read(ref _verified);
    internal bool TransmissionCompleted
        => Volatile.Read(ref _uploadCompleted) != 0;
    internal Task Completion => _serving;

    internal RtmpsOutputTransport(
        OutputEndpoint endpoint,
        CancellationToken owner,
        LiveInputCertificateAuthorities? authorities = null,
        SslProtocols remoteProtocols = SslProtocols.None)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        _identity = RtmpEndpointIdentity.Parse(endpoint.Destination);
        _target = new Uri(endpoint.Destination);
        if (endpoint.Protocol != OutputProtocol.Rtmp
            || !string.Equals(_target.Scheme, "rtmps", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The secure output requires an RTMPS destination.",
                nameof(endpoint));
        }

        // The pattern matches single values only, so a combined Tls12 | Tls13 value is rejected
        // just like any older protocol; None leaves the choice to the OS.
        switch (remoteProtocols)
        {
            case SslProtocols.None or SslProtocols.Tls12 or SslProtocols.Tls13:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(remoteProtocols));
        }

        // Checked before any directory, key or listener exists, so an already-cancelled owner
        // leaves nothing to clean up.
        owner.ThrowIfCancellationRequested();
        _destination = endpoint.Destination;
        _authorities = authorities;
        _remoteProtocols = remoteProtocols;
        _budget = TimeSpan.FromMilliseconds(
            endpoint.ReconnectMaximumMilliseconds);
        // Example: 500 ms of reconnect allowance gives a 2000 ms write budget, while 8000 ms gives
        // 8000 ms.
        _writeBudget = TimeSpan.FromMilliseconds(Math.Max(
            2000,
            endpoint.ReconnectMaximumMilliseconds));
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(owner);
        string? transportDirectory = null;
        X509Certificate2? transportCertificate = null;
        SslStreamCertificateContext? transportContext = null;
        try
        {
            transportDirectory = Directory.CreateTempSubdirectory("ect-rtmps-").FullName;
            _directory = transportDirectory;
            PublicCertificatePath = Path.Combine(transportDirectory, "local.pem");
            // A path of 260 characters or more is refused; the throw lands in the catch below,
            // which deletes the fresh directory.
            if (PublicCertificatePath.Length >= 260)
                throw new RtmpsOutputException(
                    "output.endpoint.tls_transport_failed");
            using var privateKey = RSA.Create(2048);
            var request = new CertificateRequest(
                "CN=LantaNix RTMPS " + Guid.NewGuid().ToString("N"),
                privateKey,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            // Marks the certificate as a critical CA with path length zero and KeyCertSign, so the
            // same PEM can serve as its own trust anchor in the ffmpeg ca_file.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
                true, true, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature
                    | X509KeyUsageFlags.KeyEncipherment
                    | X509KeyUsageFlags.KeyCertSign, true));
            request.CertificateExtensions.Add(
                new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
            var names = new SubjectAlternativeNameBuilder();
            // The subject alternative name carries the upstream host, as an IP or DNS entry, so
            // that hostname verification against _target.IdnHost succeeds on this local
            // certificate.
            if (System.Net.IPAddress.TryParse(_target.IdnHost, out var address))
                names.AddIpAddress(address);
            else
                names.AddDnsName(_target.IdnHost);
            request.CertificateExtensions.Add(names.Build(false));
            var now = DateTimeOffset.UtcNow;
            // Valid from five minutes back to five minutes past the budget; with a 10 s budget the
            // certificate expires about 5 min 10 s from now.
            using var ephemeral = request.CreateSelfSigned(
                now.AddMinutes(-5), now + _budget + TimeSpan.FromMinutes(5));
            // Reloading the PFX export gives a separate certificate object with its private key,
            // independent of the ephemeral instance disposed when the try block ends.
            transportCertificate = X509CertificateLoader.LoadPkcs12(
                ephemeral.Export(X509ContentType.Pfx),
                password: null,
                X509KeyStorageFlags.DefaultKeySet);
            // Offline chain building keeps context creation from trying any network fetch for this
            // self-signed certificate.
            transportContext = SslStreamCertificateContext.Create(
                transportCertificate, additionalCertificates: null,
                offline: true);
            File.WriteAllText(
                PublicCertificatePath, transportCertificate.ExportCertificatePem());
            _listener.Start();
            LocalUri = new Uri(
                $"rtmps://127.0.0.1:{((System.Net.IPEndPoint)_listener.LocalEndpoint).Port}/");
            _certificate = transportCertificate;
            _context = transportContext;
            // Serving starts here and immediately waits for the one local connection; Completion
            // exposes this task.
            _serving = ServeOnceAsync();
        }
        catch (Exception exception)
        {
            // A cleanup failure takes precedence; otherwise cancellation is rethrown as is and any
            // other error is replaced by the generic code, hiding its details.
            var releaseFailed = false;
            Release(() => _listener.Stop());
            Release(() => transportContext?.TargetCertificate.Dispose());
            Release(() => transportCertificate?.Dispose());
            Release(() => _lifetime.Dispose());
            if (transportDirectory is not null)
            {
                Release(() => File.Delete(Path.Combine(
                    transportDirectory, "local.pem")));
                Release(() => Directory.Delete(transportDirectory));
            }

            var cause = new RtmpsOutputException(
                "output.endpoint.tls_transport_failed");
            if (releaseFailed)
                throw new RuntimeResourceReleaseException(
                    cause, new IOException(
                        "Secure output preparation cleanup could not be confirmed."));
            if (exception is OperationCanceledException)
                throw;
            throw cause;

            void Release(Action release)
            {
                try
                {
                    release();
                }
                catch
                {
                    releaseFailed = true;
                }
            }
        }
    }

    internal FfmpegOutputCommand BuildCommand(OutputEndpoint endpoint)
    {
        // _disposal becomes non-null once DisposeAsync has begun, so no new command is issued for
        // a transport being torn down.
        ObjectDisposedException.ThrowIf(_disposal is not null, this);
        if (!string.Equals(endpoint.Destination, _destination, StringComparison.Ordinal)
            || endpoint.Protocol != OutputProtocol.Rtmp)
        {
            throw new ArgumentException(
                "The TLS transport belongs to a different output.",
                nameof(endpoint));
        }
        var arguments = FfmpegOutputArguments.BuildEndpointRelay(endpoint)
            .Arguments.ToList();
        // The last relay argument is the output URL; it is swapped for the loopback URI and the
        // TLS and RTMP options are inserted just before it.
        arguments[^1] = LocalUri.AbsoluteUri;
        arguments.InsertRange(arguments.Count - 1, [
            "-tls_verify", "1",
            "-ca_file", PublicCertificatePath,
            "-verifyhost", _target.IdnHost,
            "-rtmp_app", _identity.Application,
            "-rtmp_playpath", _identity.Playpath,
            "-rtmp_tcurl", _identity.TcUrl]);
        return new FfmpegOutputCommand(arguments,
            "RTMPS output with certificate verification");
    }

    internal static void ApplyEnvironment(ProcessStartInfo startInfo)
    {
        startInfo.Environment["http_proxy"] = "";
        startInfo.Environment["no_proxy"] = "";
    }

    /// <summary>
    /// TrySetResult makes repeated calls harmless; until the first call, ServeOnceAsync holds the
    /// accepted local session without contacting the upstream.
    /// </summary>
    internal void ConfirmPublicationReady()
        => _publicationReady.TrySetResult();

    internal async Task ConfirmTransmissionAsync(CancellationToken cancellationToken)
    {
        // The token only abandons this wait; the serving task keeps running.
        await _serving.WaitAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // ServeOnceAsync catches its own errors, so a failure shows up here through Failure rather
        // than as a faulted task.
        if (Failure is { } failed) throw failed;
        if (!TransmissionCompleted)
            throw new RtmpsOutputException(
                "output.endpoint.tls_transport_failed");
    }

    private async Task ServeOnceAsync()
    {
        try
        {
            using var accepted = await _listener.AcceptTcpClientAsync(_lifetime.Token);
            accepted.NoDelay = true;
            using var local = new SslStream(accepted.GetStream(), false);
            await local.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificateContext = _context,
                ClientCertificateRequired = false,
                EncryptionPolicy = EncryptionPolicy.RequireEncryption,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, _lifetime.Token).WaitAsync(_budget, _lifetime.Token);

            // The upstream connection is not opened until publication is confirmed, bounded by the
            // same budget. A destination without a port uses the rtmps default, 443.
            await _publicationReady.Task.WaitAsync(_budget, _lifetime.Token);
            using var remote = new TcpClient();
            await remote.ConnectAsync(
                _target.IdnHost, _target.Port > 0 ? _target.Port : 443,
                _lifetime.Token).AsTask().WaitAsync(
                _budget, _lifetime.Token);
            remote.NoDelay = true;
            using var upstream = new SslStream(remote.GetStream(), false);
            // With no authorities the platform default certificate validation applies; otherwise
            // the supplied validator decides.
            await upstream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = _target.IdnHost,
                EnabledSslProtocols = _remoteProtocols,
                CertificateRevocationCheckMode =
                    X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = _authorities is null ? null : Inputs.LiveInputTlsPolicy.CreateValidator(_authorities)
            }, _lifetime.Token).WaitAsync(
                _budget, _lifetime.Token);
            Interlocked.Exchange(ref _verified, 1);

            // The outbound direction owns completion: after the local side ends and the upstream
            // flush succeeds it marks the upload done and cancels the lifetime, which ends the
            // otherwise blocked inbound read.
            var outbound = Task.Run(async () =>
            {
                await CopyWithWriteBudgetAsync(
                    local, upstream, _writeBudget, _lifetime.Token);
                await upstream.FlushAsync(_lifetime.Token);
                Interlocked.Exchange(ref _uploadCompleted, 1);
                _lifetime.Cancel();
            });
            var inbound = CopyWithWriteBudgetAsync(
                upstream, local, _writeBudget, _lifetime.Token);
            try
            {
                // A cancellation is tolerated when the inbound copy had already finished;
                // TransmissionCompleted then stays false and ConfirmTransmissionAsync reports a
                // transport failure.
                await outbound;
            }
            catch (OperationCanceledException)
                when (inbound.IsCompleted)
            {
            }
            finally
            {
                // The inbound copy is awaited here, before the using declarations dispose the
                // streams it is still reading and writing.
                await LantaNix.Playout.Infrastructure.Engine.
                    OwnedProcessShutdown.DrainAsync(inbound);
            }
        }
        catch (OperationCanceledException)
            when (_lifetime.IsCancellationRequested && TransmissionCompleted)
        {
        }
        catch (Exception exception)
        {
            // Any other error, including a timeout, is stored as an RtmpsOutputException, with
            // foreign exceptions reduced to the generic transport code.
            Volatile.Write(ref _failure, exception as RtmpsOutputException
                ?? new RtmpsOutputException(
                    "output.endpoint.tls_transport_failed"));
        }
    }

    internal static async Task CopyWithWriteBudgetAsync(
        Stream source, Stream destination, TimeSpan budget,
        CancellationToken lifetime)
    {
        // Budgets outside (0, 5 min] are rejected, including zero and negative spans.
        if (budget <= TimeSpan.Zero || budget > TimeSpan.FromMinutes(5))
            throw new ArgumentOutOfRangeException(nameof(budget));
        var buffer = new byte[65536];
        while (true)
        {
            // Reads are bounded only by the lifetime, so a quiet source does not fail; a read of 0
            // means the source ended.
            var read = await source.ReadAsync(buffer, lifetime);
            if (read == 0) return;
            using var writing = CancellationTokenSource
                .CreateLinkedTokenSource(lifetime);
            // Every chunk gets a fresh deadline; for example, with 2000 ms, one write stalling
            // past two seconds raises the transport error while the lifetime is still live.
            writing.CancelAfter(budget);
            try
            {
                await destination.WriteAsync(
                    buffer.AsMemory(0, read), writing.Token);
            }
            catch (OperationCanceledException)
                when (!lifetime.IsCancellationRequested
                    && writing.IsCancellationRequested)
            {
                throw new RtmpsOutputException(
                    "output.endpoint.tls_transport_failed");
            }
        }
    }

    public ValueTask DisposeAsync()
        => AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal,
            DisposeResourcesAsync);

    private async Task DisposeResourcesAsync()
    {
        try
        {
            // Order matters: cancelling first unblocks the serving task, stopping the listener
            // ends a pending accept, and the task is drained before the certificate, context and
            // token source it uses are disposed; the PEM is deleted before its directory.
            await AsyncResourceRelease.RunAsync(
            [
                () => OwnedProcessShutdown.DrainAsync(_lifetime.CancelAsync()),
                () => { _listener.Stop(); return ValueTask.CompletedTask; },
                () => OwnedProcessShutdown.DrainAsync(_serving),
                () => { _context.TargetCertificate.Dispose();
                    return ValueTask.CompletedTask; },
                () => { _certificate.Dispose(); return ValueTask.CompletedTask; },
                () => { _lifetime.Dispose(); return ValueTask.CompletedTask; },
                () => { File.Delete(PublicCertificatePath);
                    return ValueTask.CompletedTask; },
                () => { Directory.Delete(_directory); return ValueTask.CompletedTask; }
            ]);
        }
        catch
        {
            // Any release failure is reported as one RuntimeResourceReleaseException without the
            // underlying details.
            throw new RuntimeResourceReleaseException(
                new IOException("Secure output release failed."),
                new IOException(
                    "Secure output resource cleanup could not be confirmed."));
        }
    }
}

/// <summary>A sanitized TLS transport failure traceable to one connector.</summary>
internal sealed class RtmpsOutputException(string message) : IOException(message)
{
    internal const string VerificationFailed =
        "output.endpoint.tls_verification_failed";
    internal const string TransportFailed =
        "output.endpoint.tls_transport_failed";
    internal const string ConnectTimeout =
        "output.endpoint.tls_connect_timeout";

    /// <summary>
    /// Code mirrors the message, so the sanitized code can be read apart from the exception text.
    /// </summary>
    internal string Code { get; } = message;
}
