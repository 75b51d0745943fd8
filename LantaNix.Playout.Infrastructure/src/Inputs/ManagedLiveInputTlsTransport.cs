/*
 * Runs a loopback HTTP CONNECT proxy so a native media process can reach one secure RTSP or RTMP
 * source while this code verifies the remote certificate. The constructor validates the
 * descriptor, creates a short-lived local authority, writes its public PEM to a temp directory and
 * starts accepting. ConfigureNative points the process's arguments and proxy environment at that
 * listener and file. Each connection checks its CONNECT target against known authorities, opens
 * verified TLS upstream, answers with a leaf signed by the local authority and relays both ways.
 * Failures fold into one sequence-ordered Observation, and DisposeAsync drains everything.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal sealed class ManagedLiveInputTlsTransport : IAsyncDisposable
{
    /// <summary>
    /// Failure codes for SafeFailure; each maps to a fixed message, and ConfirmProgrammeCompleted
    /// and ObserveUnlessCertificate compare against them by value.
    /// </summary>
    internal const string VerificationFailed = "engine.live.tls_verification_failed";
    internal const string TransportFailed = "engine.live.tls_transport_failed";
    internal const string ConnectTimeout = "engine.live.tls_connect_timeout";
    internal const string RedirectRefused = "engine.live.tls_redirect_refused";
    /// <summary>
    /// Concurrent relays admitted through _admission; further CONNECTs are closed without any
    /// reply.
    /// </summary>
    private const int MaximumActiveConnections = 8;
    /// <summary>
    /// Limit on upstream attempts over the whole transport lifetime, not per connection, so the
    /// 17th matched CONNECT fails with TransportFailed.
    /// </summary>
    private const int MaximumRemoteConnections = 16;
    /// <summary>
    /// Cap on distinct host|port keys in _targets including the configured source, so at most seven
    /// new redirect authorities can be added.
    /// </summary>
    private const int MaximumRedirectAuthorities = 8;
    /// <summary>
    /// Upper bound for both the CONNECT request and each RTSP message header, terminating blank
    /// line included.
    /// </summary>
    private const int MaximumHeaderBytes = 32 * 1024;
    private const int MaximumResponseBodyBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Bound to loopback on a port the OS chooses; the port is read back for ProxyUri after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Cancelled by disposal; _setup links to it, so disposal also ends every connection.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _source;
    private readonly bool _rtsp;
    private readonly TimeSpan _lossBudget;
    private readonly TimeSpan _connectBudget;
    private readonly LiveInputCertificateAuthorities? _authorities;
    private readonly SslProtocols _remoteProtocols;
    private readonly SemaphoreSlim _admission = new(MaximumActiveConnections, MaximumActiveConnections);
    /// <summary>
    /// Running ServeAsync tasks keyed by accept sequence; entries remove themselves on completion
    /// and disposal awaits whatever remains.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _clients = new();
    /// <summary>
    /// Fires after the connect budget unless ConfirmMediaReady or SetMediaPreparationBudget changes
    /// its timer; every connection token links to it, so expiry tears down all relays.
    /// </summary>
    private readonly CancellationTokenSource _setup;
    private readonly X509Certificate2 _root;
    private readonly DateTimeOffset _certificateStart;
    private readonly DateTimeOffset _certificateEnd;
    private readonly string _directory;
    private readonly Task _accepting;
    /// <summary>
    /// Guards _targets, which ServeAsync reads and RTSP relays extend with redirects from different
    /// threads.
    /// </summary>
    private readonly object _targetsGate = new();
    private readonly Dictionary<string, Uri> _targets = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _disposeGate = new();
    private Task? _disposal;
    /// <summary>
    /// First fault from any client task, rethrown as the last step of disposal.
    /// </summary>
    private Exception? _releaseFailure;
    /// <summary>
    /// Numbers accepted connections from 1, so every real connection sorts after the initial
    /// observation's 0.
    /// </summary>
    private long _sequence;
    private int _remoteAttempts;
    private int _verified;
    /// <summary>
    /// _ready and _programmeCompleted start at 0, are set once to 1 and are never reset.
    /// </summary>
    private int _ready;
    private int _programmeCompleted;
    /// <summary>
    /// Replaced as a whole by compare-exchange, so Sequence and Failure are always read as a
    /// consistent pair.
    /// </summary>
    private Observation _observation = new(0, null);

    internal Uri ProxyUri { get; }
    internal string PublicCertificatePath { get; }
    internal string LocalAuthorityFingerprint => _root.Thumbprint;
    internal int VerifiedRemoteConnections => Volatile.Read(ref _verified);
    internal int ActiveConnections => _clients.Count;
    /// <summary>
    /// Null until a connection fails; ConfirmProgrammeCompleted can clear it again for plain
    /// transport failures.
    /// </summary>
    internal PreparedMediaSourceException? Failure => Volatile.Read(ref _observation).Failure;

    internal ManagedLiveInputTlsTransport(
        LiveInputExecutionDescriptor descriptor,
        LiveInputCertificateAuthorities? authorities = null,
        SslProtocols remoteProtocols = SslProtocols.None)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (!RequiresTransport(descriptor))
        {
            throw new ArgumentException("A secure RTSP or RTMP source is required.", nameof(descriptor));
        }

        // Any authentication mode or secret reference is refused with a coded
        // PreparedMediaSourceException rather than an argument error.
        if (descriptor.AuthenticationMode != LiveInputAuthenticationMode.None
            || descriptor.AuthenticationSecretReference is not null)
        {
            throw new PreparedMediaSourceException(
                "engine.live.authentication_unavailable",
                "Protected authentication is not supported by this transport.");
        }

        // Both budgets must lie in 250..60,000 ms; the connect budget also sizes the certificate
        // validity window below.
        if (descriptor.ConnectTimeoutMilliseconds is < 250 or > 60_000
            || descriptor.LossTimeoutMilliseconds is < 250 or > 60_000)
        {
            throw new ArgumentOutOfRangeException(nameof(descriptor));
        }

        // None lets the platform choose; otherwise only TLS 1.2 or TLS 1.3 may be pinned.
        switch (remoteProtocols)
        {
            case SslProtocols.None or SslProtocols.Tls12 or SslProtocols.Tls13:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(remoteProtocols));
        }

        _source = descriptor.SourceUri;
        _rtsp = descriptor.Protocol == LiveInputProtocol.Rtsp;
        // The checked URI seeds _targets so the process's first CONNECT can match it.
        Uri destination = ValidSecureUri(_source, _rtsp ? "rtsps" : "rtmps");
        if (!_rtsp)
        {
            RtmpEndpointIdentity.Parse(_source);
        }

        _connectBudget = TimeSpan.FromMilliseconds(descriptor.ConnectTimeoutMilliseconds);
        _lossBudget = TimeSpan.FromMilliseconds(descriptor.LossTimeoutMilliseconds);
        _authorities = authorities;
        _remoteProtocols = remoteProtocols;
        _targets.Add(AuthorityKey(destination), destination);
        // Linked to _lifetime so disposal cancels it too; its timer starts only after the listener
        // is running.
        _setup = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        string? directory = null;
        X509Certificate2? root = null;
        try
        {
            // Created resources are tracked in locals so the catch can release exactly what
            // exists.
            directory = Directory.CreateTempSubdirectory("ect-live-tls-").FullName;
            _directory = directory;
            PublicCertificatePath = Path.Combine(directory, "input.pem");
            // Paths of 260 characters or more are refused before any file is written.
            if (PublicCertificatePath.Length >= 260) throw SafeFailure(TransportFailed);

            using RSA key = RSA.Create(2048);
            CertificateRequest request = new(
                "CN=LantaNix Live TLS " + Guid.NewGuid().ToString("N"),
                key,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            // A CA with path length zero: it can sign the per-connection leaves but not an
            // intermediate.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            // Validity covers the complete setup budget plus bounded local clock skew.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Created at time T with a 10,000 ms connect budget, the window runs from T minus 5
            // min to T plus 5 min 10 s, and every leaf reuses it.
            _certificateStart = now.AddMinutes(-5);
            _certificateEnd = now + _connectBudget + TimeSpan.FromMinutes(5);
            using X509Certificate2 generated = request.CreateSelfSigned(_certificateStart, _certificateEnd);
            // The PFX round trip gives _root its own instance carrying the private key,
            // independent of the disposed generated certificate.
            root = X509CertificateLoader.LoadPkcs12(
                generated.Export(X509ContentType.Pfx), null,
                X509KeyStorageFlags.DefaultKeySet);
            _root = root;
            // Only the public certificate goes to disk; the process receives its path through
            // -ca_file.
            File.WriteAllText(PublicCertificatePath, root.ExportCertificatePem());
            _listener.Start();
            ProxyUri = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
            // From here, unless extended or cleared, every connection token cancels once the
            // connect budget elapses.
            _setup.CancelAfter(_connectBudget);
            _accepting = AcceptAsync();
        }
        catch (Exception creationFailure)
        {
            // Each release step runs on its own; one that throws is recorded but does not stop the
            // rest.
            bool releaseFailed = false;
            void Release(Action action)
            {
                try { action(); }
                catch { releaseFailed = true; }
            }

            Release(_listener.Stop);
            Release(() => root?.Dispose());
            Release(_setup.Dispose);
            Release(_lifetime.Dispose);
            Release(_admission.Dispose);
            if (directory is not null)
            {
                Release(() => File.Delete(Path.Combine(directory, "input.pem")));
                Release(() => Directory.Delete(directory));
            }

            // The original error is replaced by the generic coded failure; if cleanup also failed
            // it is wrapped so the caller learns resources may remain.
            PreparedMediaSourceException failure = SafeFailure(TransportFailed);
            if (releaseFailed)
            {
                throw new RuntimeResourceReleaseException(
                    failure,
                    new IOException("Secure source cleanup could not be confirmed."));
            }

            // A cancellation propagates unchanged, but only when cleanup succeeded.
            if (creationFailure is OperationCanceledException)
            {
                throw;
            }

            throw failure;
        }
    }

    /// <summary>
    /// Protocol and scheme must agree, so an RTSP descriptor with an rtmps address returns false.
    /// </summary>
    internal static bool RequiresTransport(LiveInputExecutionDescriptor descriptor)
        => Uri.TryCreate(descriptor.SourceUri, UriKind.Absolute, out Uri? uri)
           && ((descriptor.Protocol == LiveInputProtocol.Rtsp && uri.Scheme == "rtsps")
               || (descriptor.Protocol == LiveInputProtocol.Rtmp && uri.Scheme == "rtmps"));

    /// <summary>
    /// The source must directly follow the first "-i"; the TLS options go before "-i", so [..,
    /// "-i", src] becomes [.., "-tls_verify", "1", "-ca_file", pem, "-i", src]. http_proxy routes
    /// the process through the loopback listener, and an empty no_proxy excludes no host.
    /// </summary>
    internal void ConfigureNative(List<string> arguments, ProcessStartInfo startInfo)
    {
        // Refused once disposal has started.
        ObjectDisposedException.ThrowIf(_disposal is not null, this);
        int input = arguments.IndexOf("-i");
        if (input < 0 || input + 1 >= arguments.Count || arguments[input + 1] != _source)
        {
            throw new ArgumentException("The secure transport belongs to a different input.", nameof(arguments));
        }

        arguments.InsertRange(input, ["-tls_verify", "1", "-ca_file", PublicCertificatePath]);
        startInfo.Environment["http_proxy"] = ProxyUri.AbsoluteUri;
        startInfo.Environment["no_proxy"] = "";
    }

    /// <summary>
    /// Only the first call has an effect: it removes the setup deadline, and from then on reads,
    /// header waits and decoder-bound writes use the loss budget. If the deadline already fired,
    /// the flag is still set but the connections stay cancelled.
    /// </summary>
    internal void ConfirmMediaReady()
    {
        if (Interlocked.Exchange(ref _ready, 1) == 0 && !_setup.IsCancellationRequested)
        {
            _setup.CancelAfter(Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Replaces the setup deadline with the remaining time; zero, negative or more than five
    /// minutes four seconds is reported as a connect timeout instead. A call after
    /// ConfirmMediaReady arms a deadline again.
    /// </summary>
    internal void SetMediaPreparationBudget(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero
            || remaining > TimeSpan.FromMinutes(5) + TimeSpan.FromSeconds(4))
        {
            throw SafeFailure(ConnectTimeout);
        }

        _setup.CancelAfter(remaining);
    }

    /// <summary>
    /// Clears a pending transport failure once the Programme has completed, so a source
    /// closing its connection at the end is not reported as an error.
    /// </summary>
    internal void ConfirmProgrammeCompleted()
    {
        // Set first so failures observed afterwards are dropped by ObserveUnlessCertificate even
        // when the loop below returns early.
        Volatile.Write(ref _programmeCompleted, 1);
        Observation observed;
        Observation replacement;
        do
        {
            observed = Volatile.Read(ref _observation);
            // Only TransportFailed is cleared; verification, timeout and redirect failures stay
            // reported.
            if (observed.Failure?.Code != TransportFailed)
            {
                return;
            }

            // The sequence is kept so older connections still cannot overwrite the entry in
            // Observe; the loop retries if another thread replaced it meanwhile.
            replacement = new Observation(observed.Sequence, null);
        }
        while (Interlocked.CompareExchange(ref _observation, replacement, observed) != observed);
    }

    private async Task AcceptAsync()
    {
        // Any accept error, including cancellation by disposal or a stopped listener, ends the
        // loop without a report.
        while (!_lifetime.IsCancellationRequested)
        {
            TcpClient? local;
            try
            {
                local = await _listener.AcceptTcpClientAsync(_lifetime.Token).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            long sequence = Interlocked.Increment(ref _sequence);
            Task client = ServeAsync(local, sequence);
            // The continuation is attached after the entry is added, so removal follows insertion
            // even when the client finished synchronously.
            _clients[sequence] = client;
            _ = client.ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    // Only the first fault is kept.
                    Interlocked.CompareExchange(ref _releaseFailure, task.Exception!.GetBaseException(), null);
                }

                _clients.TryRemove(sequence, out _);
            }, TaskScheduler.Default);
        }
    }

    private async Task ServeAsync(TcpClient local, long sequence)
    {
        // Non-blocking admission: a connection beyond the eighth closes its socket at once and
        // reports nothing.
        bool admitted = _admission.Wait(0);
        try
        {
            using (local)
            {
                if (!admitted)
                {
                    return;
                }

                using CancellationTokenSource connection = CancellationTokenSource.CreateLinkedTokenSource(_setup.Token);
                // Linked to _setup, so the setup deadline or disposal cancels this whole
                // connection, relay included.
                NetworkStream localStream = local.GetStream();
                byte[] request = await ReadHeaderAsync(localStream, null, connection.Token).ConfigureAwait(false);
                // Only the request line matters: "CONNECT host:322 HTTP/1.1" splits into three
                // parts and yields key host|322, the form _targets uses. Invalid UTF-8 throws and
                // ends up as TransportFailed.
                string[] start = StrictUtf8.GetString(request).Split("\r\n", 2)[0].Split(' ');
                Uri? target = null;
                if (start.Length == 3
                    && start[0] == "CONNECT"
                    && start[2].StartsWith("HTTP/1.", StringComparison.Ordinal)
                    && Uri.TryCreate("tls://" + start[1], UriKind.Absolute, out Uri? requested))
                {
                    lock (_targetsGate)
                    {
                        _targets.TryGetValue(AuthorityKey(requested), out target);
                    }
                }

                // Only the configured source and accepted redirects may be reached.
                if (target is null)
                {
                    throw SafeFailure(RedirectRefused);
                }

                // Counted only after a target matched, so refused CONNECTs do not use up attempts.
                if (Interlocked.Increment(ref _remoteAttempts) > MaximumRemoteConnections)
                {
                    throw SafeFailure(TransportFailed);
                }

                using TcpClient remote = new();
                // Connects to the stored target rather than the requested text, using IdnHost so
                // internationalised names are passed in ASCII form.
                await remote.ConnectAsync(target.IdnHost, Port(target), connection.Token).ConfigureAwait(false);
                await using SslStream trusted = new(remote.GetStream(), false);
                // The remote certificate is checked against the platform trust or, when the source
                // has stored custom authorities, against those; the host name is taken from the target.
                await trusted.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = target.IdnHost,
                    EnabledSslProtocols = _remoteProtocols,
                    RemoteCertificateValidationCallback = _authorities is null ? null : LiveInputTlsPolicy.CreateValidator(_authorities)
                }, connection.Token).ConfigureAwait(false);
                // Counts only sessions whose remote certificate passed validation.
                Interlocked.Increment(ref _verified);

                // The 200 reply is sent only after upstream verification, so a rejected source
                // never yields a tunnel.
                await WriteWithBudgetAsync(
                    localStream,
                    "HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray(),
                    connection.Token).ConfigureAwait(false);
                using X509Certificate2 clientCertificate = CreateLocalLeaf(target);
                // The process checks this leaf against the PEM from -ca_file; its subject
                // alternative name is the target host the process asked for.
                await using SslStream inbound = new(localStream, false);
                var serverOptions = new SslServerAuthenticationOptions
                { ServerCertificate = clientCertificate, ClientCertificateRequired = false };
                await inbound.AuthenticateAsServerAsync(serverOptions, connection.Token).ConfigureAwait(false);

                using CancellationTokenSource relay = CancellationTokenSource.CreateLinkedTokenSource(connection.Token);
                // Process-to-source bytes pass raw; source-to-process bytes are budgeted and, for
                // RTSP, parsed message by message to capture redirects.
                Task upstream = CopyRawAsync(inbound, trusted, false, relay.Token);
                Task downstream = _rtsp
                    ? CopyRtspMessagesAsync(trusted, inbound, relay.Token)
                    : CopyRawAsync(trusted, inbound, true, relay.Token);
                // When either direction ends, the other is cancelled and both are awaited quietly;
                // the first finisher's outcome, normal end or exception, decides how ServeAsync
                // exits.
                Task completed = await Task.WhenAny(upstream, downstream).ConfigureAwait(false);
                relay.Cancel();
                await Task.WhenAll(upstream, downstream).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                await completed.ConfigureAwait(false);
            }
        }
        catch (Exception failure)
        {
            // Coded failures pass through, handshake rejections become VerificationFailed,
            // cancellation is ConnectTimeout only when the setup deadline fired and disposal has
            // not begun, and everything else, end of stream included, is TransportFailed.
            ObserveUnlessCertificate(sequence, failure switch
            {
                PreparedMediaSourceException prepared => prepared,
                AuthenticationException => SafeFailure(VerificationFailed),
                OperationCanceledException when _setup.IsCancellationRequested && !_lifetime.IsCancellationRequested
                    => SafeFailure(ConnectTimeout),
                _ => SafeFailure(TransportFailed)
            });
        }
        finally
        {
            // Released only when acquired, so the count never rises above eight.
            if (admitted)
            {
                _admission.Release();
            }
        }
    }

    /// <summary>
    /// Issues a server certificate for the target host, signed by _root within the root's validity
    /// window and with a random serial number. IP literals go into the IP address SAN, other hosts
    /// into the DNS SAN. The PFX round trip returns an instance holding the private key,
    /// independent of the disposed intermediates.
    /// </summary>
    private X509Certificate2 CreateLocalLeaf(Uri target)
    {
        // The local client-facing leaf chains to the private local authority.
        // It never replaces remote trust.
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new(
            "CN=LantaNix Live Connection " + Guid.NewGuid().ToString("N"),
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1)
        {
            CertificateExtensions =
            {
                new X509BasicConstraintsExtension(false, false, 0, true),
                new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true)
            }
        };
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([
            new Oid("1.3.6.1.5.5.7.3.1")
        ], false));
        SubjectAlternativeNameBuilder sanBuilder = new();
        if (IPAddress.TryParse(target.IdnHost, out IPAddress? address))
        {
            sanBuilder.AddIpAddress(address);
        }
        else
        {
            sanBuilder.AddDnsName(target.IdnHost);
        }

        request.CertificateExtensions.Add(sanBuilder.Build(false));
        using X509Certificate2 signed = request.Create(
            _root,
            _certificateStart,
            _certificateEnd,
            RandomNumberGenerator.GetBytes(MaximumRemoteConnections));
        using X509Certificate2 withKey = signed.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.DefaultKeySet);
    }

    /// <summary>
    /// remoteRead marks the source-to-process direction, whose reads and writes carry budgets so a
    /// silent source ends the relay. The other direction waits on the process without a read limit,
    /// though its writes to the source use the connect budget. A zero-byte read ends the direction
    /// normally.
    /// </summary>
    private async Task CopyRawAsync(Stream input, Stream output, bool remoteRead, CancellationToken token)
    {
        byte[] buffer = new byte[64 * 1024];
        for (;;)
        {
            int read = remoteRead ? await ReadWithBudgetAsync(input, buffer, token).ConfigureAwait(false)
                : await input.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read == 0) return;
            await WriteWithBudgetAsync(output, buffer.AsMemory(0, read), token, remoteRead).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One byte classifies each unit: '$' starts interleaved data whose 4-byte prefix ends in a
    /// big-endian 16-bit length, so 24 01 05 DC forwards 1,500 payload bytes. Any other byte begins
    /// a text message that is read to its blank line, forwarded, then followed by exactly
    /// Content-Length body bytes.
    /// </summary>
    private async Task CopyRtspMessagesAsync(Stream input, Stream output, CancellationToken token)
    {
        byte[] first = new byte[1];
        byte[] prefix = new byte[4];
        byte[] body = new byte[64 * 1024];
        for (;;)
        {
            int read = await ReadWithBudgetAsync(input, first, token).ConfigureAwait(false);
            if (read == 0) return;
            byte[] header;
            Uri? redirect;
            if (first[0] == (byte)'$')
            {
                prefix[0] = first[0];
                await ReadExactlyWithBudgetAsync(input, prefix.AsMemory(1, 3), token).ConfigureAwait(false);
                int length = (prefix[2] << 8) | prefix[3];
                await WriteWithBudgetAsync(output, prefix, token, true).ConfigureAwait(false);
                await CopyExactAsync(input, output, length, body, token).ConfigureAwait(false);
                continue;
            }

            header = await ReadHeaderAsync(input, first[0], token).ConfigureAwait(false);
            (int bodyLength, redirect) = ParseRtspHeader(header);
            // Redirect authorities become reachable for later CONNECTs; a known key only has its
            // URI refreshed, while a new key past the cap fails this relay.
            if (redirect is not null)
            {
                lock (_targetsGate)
                {
                    string key = AuthorityKey(redirect);
                    if (!_targets.ContainsKey(key)
                        && _targets.Count >= MaximumRedirectAuthorities)
                    {
                        throw SafeFailure(RedirectRefused);
                    }
                    _targets[key] = redirect;
                }
            }

            // The header is forwarded unchanged after the authority is recorded, so the process's
            // follow-up CONNECT can match it.
            await WriteWithBudgetAsync(output, header, token, true).ConfigureAwait(false);
            await CopyExactAsync(input, output, bodyLength, body, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Accepts a status line "RTSP/1.0 &lt;code&gt; ..." with a code in 100..599, or a request line
    /// "&lt;method&gt; &lt;target&gt; RTSP/1.0" whose method uses only ASCII letters, digits or the
    /// listed symbols; for requests the status stays 0. Content-Length may appear at most once,
    /// within 0..16 MiB, and absent means no body. Only a 3xx response needs exactly one Location,
    /// and it must be a valid rtsps address.
    /// </summary>
    internal static (int BodyLength, Uri? Redirect) ParseRtspHeader(byte[] header)
    {
        if (header.Length > MaximumHeaderBytes
            || !header.AsSpan().EndsWith("\r\n\r\n"u8))
            throw SafeFailure(TransportFailed);
        string[] lines;
        // Empty lines are dropped, so the terminating blank line adds no entry.
        try { lines = StrictUtf8.GetString(header).Split("\r\n", StringSplitOptions.RemoveEmptyEntries); }
        catch (DecoderFallbackException) { throw SafeFailure(TransportFailed); }
        if (lines.Length == 0) throw SafeFailure(TransportFailed);
        string[] start = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        int statusCode = 0;
        if (start.Length >= 2 && start[0] == "RTSP/1.0")
        {
            // NumberStyles.None rejects signs and separators, so "+200" fails.
            if (!int.TryParse(start[1], NumberStyles.None, CultureInfo.InvariantCulture, out statusCode)
                || statusCode is < 100 or > 599)
                throw SafeFailure(TransportFailed);
        }
        else if (start.Length != 3 || start[2] != "RTSP/1.0" || start[1].Length == 0
                 || start[0].Length == 0 || start[0].Any(character =>
                     !char.IsAsciiLetterOrDigit(character) && !"!#$%&'*+-.^_`|~".Contains(character)))
            throw SafeFailure(TransportFailed);
        int bodyLength = 0;
        // "Content-Length: 42" gives 42; two such lines, "-1" or a value above 16 MiB fail.
        string[] lengths = HeaderValues(lines, "Content-Length");
        if (lengths.Length > 1 || lengths.Length == 1
                               && (!int.TryParse(lengths[0], NumberStyles.None,
                                       CultureInfo.InvariantCulture, out bodyLength)
                                   || bodyLength is < 0 or > MaximumResponseBodyBytes))
            throw SafeFailure(TransportFailed);
        Uri? redirect = null;
        if (statusCode is >= 300 and < 400)
        {
            string[] locations = HeaderValues(lines, "Location");
            if (locations.Length != 1) throw SafeFailure(RedirectRefused);
            try { redirect = ValidSecureUri(locations[0], "rtsps"); }
            catch (ArgumentException) { throw SafeFailure(RedirectRefused); }
        }
        return (bodyLength, redirect);
    }

    /// <summary>
    /// Skips the start line and matches "Name:" as a case-insensitive prefix; values are trimmed,
    /// so "content-length:  42 " yields "42".
    /// </summary>
    private static string[] HeaderValues(string[] lines, string name)
        => lines.Skip(1)
            .Where(line => line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
            .Select(line => line[(name.Length + 1)..].Trim())
            .ToArray();

    /// <summary>
    /// Relays exactly count bytes in chunks no larger than the buffer; an early end of stream
    /// throws EndOfStreamException, reported as TransportFailed, and a zero count copies nothing.
    /// </summary>
    private async Task CopyExactAsync(Stream input, Stream output, int count, byte[] buffer, CancellationToken token)
    {
        while (count > 0)
        {
            int read = await ReadWithBudgetAsync(input, buffer.AsMemory(0, Math.Min(count, buffer.Length)), token)
                .ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException();
            await WriteWithBudgetAsync(output, buffer.AsMemory(0, read), token, true).ConfigureAwait(false);
            count -= read;
        }
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the blank line is consumed, leaving the body or
    /// next message on the stream. One timer covers the whole header: connect budget before
    /// readiness, loss budget after. Reaching 32 KiB without a terminator fails.
    /// </summary>
    private async Task<byte[]> ReadHeaderAsync(Stream input, byte? first, CancellationToken token)
    {
        using CancellationTokenSource headerBudget = CancellationTokenSource.CreateLinkedTokenSource(token);
        headerBudget.CancelAfter(Volatile.Read(ref _ready) == 0 ? _connectBudget : _lossBudget);
        byte[] bytes = new byte[MaximumHeaderBytes];
        int used = 0;
        if (first is { } byteValue) bytes[used++] = byteValue;
        while (used < bytes.Length)
        {
            int read = await input.ReadAsync(bytes.AsMemory(used, 1), headerBudget.Token).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException();
            used += read;
            if (used >= 4 && bytes.AsSpan(used - 4, 4).SequenceEqual("\r\n\r\n"u8))
            {
                return bytes[..used];
            }
        }

        throw SafeFailure(TransportFailed);
    }

    /// <summary>
    /// Uses the connect budget until the media is confirmed ready and the loss budget afterwards.
    /// </summary>
    private async ValueTask<int> ReadWithBudgetAsync(Stream input, Memory<byte> buffer, CancellationToken token)
    {
        using CancellationTokenSource transferBudget = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A fresh timer per call means the budget bounds each wait for data, not the whole
        // transfer.
        transferBudget.CancelAfter(Volatile.Read(ref _ready) == 0 ? _connectBudget : _lossBudget);
        return await input.ReadAsync(buffer, transferBudget.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Loops because a read may return fewer bytes than requested; it fills the last three bytes of
    /// an interleaved prefix.
    /// </summary>
    private async Task ReadExactlyWithBudgetAsync(Stream input, Memory<byte> bytes, CancellationToken token)
    {
        int used = 0;
        while (used < bytes.Length)
        {
            int read = await ReadWithBudgetAsync(input, bytes[used..], token).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException();
            used += read;
        }
    }

    /// <summary>
    /// Decoder-bound writes switch to the loss budget once media is ready; writes toward the source
    /// and every write before readiness use the connect budget.
    /// </summary>
    private async Task WriteWithBudgetAsync(
        Stream output,
        ReadOnlyMemory<byte> bytes,
        CancellationToken token,
        bool towardsDecoder = false)
    {
        using CancellationTokenSource writeBudget = CancellationTokenSource.CreateLinkedTokenSource(token);
        writeBudget.CancelAfter(towardsDecoder && Volatile.Read(ref _ready) != 0
            ? _lossBudget
            : _connectBudget);
        await output.WriteAsync(bytes, writeBudget.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// An explicit port wins; otherwise rtsps falls back to 322 and any other scheme, including
    /// rtmps and the CONNECT placeholder, to 443.
    /// </summary>
    private static int Port(Uri uri) => uri.Port > 0 ? uri.Port : uri.Scheme == "rtsps" ? 322 : 443;
    /// <summary>
    /// _targets compares these keys case-insensitively, so an rtsps address without a port yields
    /// host|322 and a CONNECT to HOST:322 matches it.
    /// </summary>
    private static string AuthorityKey(Uri uri) => uri.IdnHost + "|" + Port(uri).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only an absolute address of the given scheme with a host, no user info, no fragment,
    /// no control characters and at most 4,096 characters; anything else throws ArgumentException.
    /// </summary>
    private static Uri ValidSecureUri(string value, string scheme)
    {
        if (value.Length > 4096 || value.Any(char.IsControl)
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != scheme || string.IsNullOrEmpty(uri.Host)
            || uri.UserInfo.Length != 0
            || uri.Fragment.Length != 0)
        {
            throw new ArgumentException("A valid secure source address is required.");
        }

        return uri;
    }

    /// <summary>
    /// Filters before Observe: transport failures after completion are dropped, and a connection's
    /// later error cannot mask its own VerificationFailed.
    /// </summary>
    private void ObserveUnlessCertificate(long sequence, PreparedMediaSourceException failure)
    {
        // A source may close its connection as the Programme reaches completion.
        if (Volatile.Read(ref _programmeCompleted) != 0
            && failure.Code == TransportFailed)
        {
            return;
        }

        // A verification failure on the same connection is not overwritten by a later failure.
        Observation observed = Volatile.Read(ref _observation);
        if (observed.Sequence == sequence && observed.Failure?.Code == VerificationFailed)
        {
            return;
        }

        Observe(sequence, failure);
    }

    /// <summary>
    /// Keeps the newest connection's failure: with sequence 3 recorded, a failure from 2 is
    /// discarded while one from 3 or 4 replaces it.
    /// </summary>
    private void Observe(long sequence, PreparedMediaSourceException failure)
    {
        Observation candidate = new(sequence, failure);
        Observation observed;
        do
        {
            observed = Volatile.Read(ref _observation);
            if (observed.Sequence > sequence) return;
        } while (Interlocked.CompareExchange(ref _observation, candidate, observed) != observed);
    }

    /// <summary>
    /// Messages are fixed per code and carry no address or exception text; unknown codes get the
    /// generic network message.
    /// </summary>
    internal static PreparedMediaSourceException SafeFailure(string code)
    {
        string message = code switch
        {
            VerificationFailed => "The source certificate could not be verified. Check its certificate and the PC clock.",
            ConnectTimeout => "The secure source did not connect within its connection budget.",
            RedirectRefused => "The secure source returned an unsafe or invalid redirect. Check the source server configuration.",
            _ => "The secure source connection failed. Check the network and source server."
        };
        return new PreparedMediaSourceException(code, message);
    }

    /// <summary>
    /// Passes _disposal, the same field ConfigureNative checks to refuse work once disposal has
    /// started.
    /// </summary>
    public ValueTask DisposeAsync()
        => AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeResourcesAsync);

    private async Task DisposeResourcesAsync()
    {
        try
        {
            // Order matters: cancel first so accepting and relays stop, stop the listener, drain
            // the accept loop and every client before disposing the root, tokens and semaphore
            // they use, and delete the PEM before its directory. The last step rethrows the first
            // client fault.
            await AsyncResourceRelease.RunAsync([
                () => OwnedProcessShutdown.DrainAsync(_lifetime.CancelAsync()),
                () => { _listener.Stop(); return ValueTask.CompletedTask; },
                () => OwnedProcessShutdown.DrainAsync(_accepting),
                () => OwnedProcessShutdown.DrainAsync(Task.WhenAll(_clients.Values)),
                () => { _root.Dispose(); return ValueTask.CompletedTask; },
                () => { _setup.Dispose(); return ValueTask.CompletedTask; },
                () => { _lifetime.Dispose(); return ValueTask.CompletedTask; },
                () => { _admission.Dispose(); return ValueTask.CompletedTask; },
                () => { File.Delete(PublicCertificatePath); return ValueTask.CompletedTask; },
                () => { Directory.Delete(_directory); return ValueTask.CompletedTask; },
                () => _releaseFailure is null
                    ? ValueTask.CompletedTask
                    : ValueTask.FromException(_releaseFailure),
            ]).ConfigureAwait(false);
        }
        catch
        {
            // Any release error is replaced by the coded transport failure with a generic cleanup
            // notice.
            throw new RuntimeResourceReleaseException(
                SafeFailure(TransportFailed), new IOException("Secure source cleanup could not be confirmed."));
        }
    }

    /// <summary>
    /// Throws on invalid bytes instead of substituting, so malformed requests and headers fail.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Sequence ties a failure to the connection that produced it; sequence 0 with no failure is
    /// the initial state.
    /// </summary>
    private sealed record Observation(long Sequence, PreparedMediaSourceException? Failure);
}
