/*
 * Bridges a local decoder to an authenticated RTSP or RTSPS origin, so the decoder only ever talks
 * to an unauthenticated loopback address and never sees the origin address, credentials or
 * certificate settings. The relay listens on a random loopback port and admits one decoder
 * connection whose first request targets the random local URI. The nested Connection opens the
 * upstream socket and starts two pumps that feed bounded request and response queues. It then
 * forwards decoder requests one at a time, adding authentication, rewriting SDP and RTP-Info URLs
 * into local track routes, and relaying media as interleaved TCP frames or through per-track UDP
 * socket pairs. The first failure anywhere is kept in a shared slot read through Failure.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

/// <summary>Loopback RTSP transfer handling credentials in isolation from decoders.</summary>
internal sealed class AuthenticatedRtspRelay : IAsyncDisposable
{
	/// <summary>
	/// Generic failure code; SafeFailure maps it, and any other code it does not list, to the same
	/// invalid-exchange message.
	/// </summary>
	internal const string InvalidExchange = "engine.live.rtsp.exchange_invalid";
	internal const string AuthenticationFailed = "engine.live.authentication_failed";
	/// <summary>
	/// Cancelled only by DisposeAsync; a cancellation observed while this is set is treated as
	/// shutdown, not as a failure.
	/// </summary>
	private readonly CancellationTokenSource _lifetime = new();
	/// <summary>
	/// Preparation deadline: armed in the constructor with the connect timeout, moved by
	/// SetMediaPreparationBudget and disarmed by ConfirmMediaReady, so a decoder that never becomes
	/// ready tears the whole session down.
	/// </summary>
	private readonly CancellationTokenSource _preparing = new();
	private readonly LiveInputExecutionDescriptor _descriptor;
	private readonly LiveInputAuthenticationCredentials _credentials;
	private readonly LiveInputCertificateAuthorities? _authorities;
	private readonly Uri _origin;
	private readonly Task _accept;
	private Task? _disposal;
	private PreparedMediaSourceException? _failure;
	private readonly object _disposeGate = new();
	/// <summary>
	/// Holds the first failure only: writers use CompareExchange against null, so later errors
	/// never overwrite the one that ended the session.
	/// </summary>
	internal PreparedMediaSourceException? Failure => Volatile.Read(ref _failure);
	internal AuthenticatedRtspRelay(LiveInputExecutionDescriptor descriptor, LiveInputAuthenticationCredentials credentials,
		LiveInputCertificateAuthorities? authorities = null)
	{
		// Argument checks run before the listener starts, so a rejected descriptor leaves no open
		// socket behind.
		LiveInputAuthenticationRuntime.Validate(descriptor, credentials);
		LiveInputCertificateTrustRuntime.Validate(descriptor, authorities);
		if (descriptor.Protocol != LiveInputProtocol.Rtsp)
		{
			throw new ArgumentException("RTSP input required.");
		}
		_descriptor = descriptor;
		_credentials = credentials;
		_authorities = authorities;
		_origin = new Uri(descriptor.SourceUri);
		// _listener is a field initializer further down; initializers run before this body, so it
		// already exists here. Port 0 lets the OS pick a free port, read back on the next line.
		_listener.Start(2);
		var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
		// The random path segment means a local process must know the exact URI; AcceptAsync drops
		// connections whose first request targets anything else.
		LocalUri = new Uri(FormattableString.Invariant($"rtsp://127.0.0.1:{port}/{Guid.NewGuid():N}/"));
		_preparing.CancelAfter(descriptor.ConnectTimeoutMilliseconds);
		_accept = AcceptAsync();
	}

	/// <summary>
	/// Copy of the descriptor that a decoder may receive: it points at the loopback URI, forces
	/// interleaved TCP and clears every authentication and certificate reference.
	/// </summary>
	internal LiveInputExecutionDescriptor DecoderDescriptor => _descriptor with
	{
		SourceUri = LocalUri.AbsoluteUri,
		RtspTransport = LiveInputRtspTransport.Tcp,
		AuthenticationMode = LiveInputAuthenticationMode.None,
		AuthenticationSecretReference = null,
		CertificateAuthorityReference = null,
		CertificateAuthorityFingerprint = null
	};

	internal Uri LocalUri { get; }

	private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
	/// <summary>
	/// Resets the remaining preparation time; a zero or negative budget fails immediately instead
	/// of cancelling the session at once.
	/// </summary>
	internal void SetMediaPreparationBudget(TimeSpan remaining)
	{ if (remaining <= TimeSpan.Zero) { throw SafeFailure("engine.live.connect_timeout"); } _preparing.CancelAfter(remaining); }

	/// <summary>
	/// Disarms the preparation deadline once media flows, so the session then lasts until disposal
	/// or TEARDOWN.
	/// </summary>
	internal void ConfirmMediaReady() => _preparing.CancelAfter(Timeout.InfiniteTimeSpan);
	public override string ToString() => "AuthenticatedRtspRelay ([redacted])";

	private async Task AcceptAsync()
	{
		// Cancelling either the lifetime or the preparation deadline stops both accepting and the
		// running session.
		using var session = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, _preparing.Token);
		try
		{
			while (!session.IsCancellationRequested)
			{
				RtspWire.Message first;
				string parsedTarget;
				using (var local = await _listener.AcceptTcpClientAsync(session.Token))
				{
					local.NoDelay = true;
					var localReader = new RtspWire.Reader(local.GetStream());
					using var admission = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
					// A connection gets two seconds to send its first message; slow, malformed or
					// closed connections are dropped and the loop waits for the next one.
					admission.CancelAfter(TimeSpan.FromSeconds(2));
					try
					{
						first = await localReader.ReadAsync(admission.Token).ConfigureAwait(false);
					}
					catch (Exception error) when (error is IOException or SocketException or OperationCanceledException or ArgumentException)
					{
						continue;
					}
					// Admission rule: the first message must be a request, not an interleaved
					// frame, and its target must equal LocalUri exactly (ordinal comparison,
					// trailing slash included).
					if (first.Channel is not null || !first.TryRequest(out _, out parsedTarget!)
						|| !parsedTarget.Equals(LocalUri.AbsoluteUri, StringComparison.Ordinal))
					{
						continue;
					}
					try
					{
						// At most one session runs: after it ends, normally or not, the method
						// returns and the finally block stops the listener.
						await new Connection(this, local.GetStream(), localReader).RunAsync(first, session.Token).ConfigureAwait(false);
						return;
					}
					catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
					{
						return;
					}
					catch (Exception error)
					{
						// Maps the error to a code: relay failures keep their own code, TLS errors
						// become tls_verification_failed, a cancellation not caused by disposal is
						// the preparation or connect deadline, and anything else is an invalid
						// exchange.
						var code = error is PreparedMediaSourceException prepared ? prepared.Code
							: error is AuthenticationException ? "engine.live.tls_verification_failed"
							: error is OperationCanceledException ? "engine.live.connect_timeout" : InvalidExchange;
						Interlocked.CompareExchange(ref _failure, SafeFailure(code), null);
						return;
					}
				}
			}
		}
		catch (OperationCanceledException) when (session.IsCancellationRequested)
		{
		}
		catch (SocketException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (ObjectDisposedException) when (_lifetime.IsCancellationRequested)
		{
		}
		finally
		{
			// Stopping the listener on every exit path means no decoder can connect after the
			// single session or after a timeout.
			_listener.Stop();
		}
	}

	/// <summary>
	/// Messages are fixed per code and contain no origin data; a null code is treated as empty and
	/// gets the generic message.
	/// </summary>
	internal static PreparedMediaSourceException SafeFailure(string code) => new(code, (code ?? "") switch
	{
		AuthenticationFailed => "The RTSP server did not accept the input credentials.",
		"engine.live.tls_verification_failed" => "The RTSP server certificate could not be verified.",
		"engine.live.rtsp.transport_refused" => "The RTSP server refused the selected TCP/UDP transport.",
		"engine.live.connect_timeout" => "The RTSP source did not become ready within its connection budget.",
		_ => "The RTSP source returned an invalid or unsupported exchange.",
	});

	/// <summary>
	/// AsyncResourceRelease.OnceAsync is given the gate and the _disposal slot so that repeated or
	/// concurrent DisposeAsync calls share one release.
	/// </summary>
	public async ValueTask DisposeAsync() => await AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, async () =>
	{
		_lifetime.Cancel();
		_listener.Stop();
		// Stopping the listener unblocks a pending accept; the wait is bounded by
		// OwnedProcessShutdown.Timeout before the token sources are disposed.
		await _accept.WaitAsync(OwnedProcessShutdown.Timeout).ConfigureAwait(false);
		_preparing.Dispose();
		_lifetime.Dispose();
	});

	/// <summary>
	/// Parses the parameters of a single Transport specification into a case-insensitive map; the
	/// first segment (the profile) is skipped. Example: "RTP/AVP/TCP;unicast;interleaved=0-1" gives
	/// unicast="" and interleaved="0-1".
	/// </summary>
	private static Dictionary<string, string> TransportFields(string transport)
	{
		// A comma would mean several alternative transports; only one is accepted.
		if (transport.Contains(','))
		{
			throw Invalid();
		}
		var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var part in transport.Split(';')[1..])
		{
			var pair = part.Trim().Split('=', 2);
			// Empty names and repeated parameters are rejected instead of letting one value win.
			if (pair[0].Length == 0 || !result.TryAdd(pair[0], pair.Length == 2 ? pair[1] : ""))
			{
				throw Invalid();
			}
		}
		// Multicast delivery is refused; the relay handles unicast only.
		if (!result.ContainsKey("unicast") || result.ContainsKey("multicast"))
		{
			throw Invalid();
		}
		return result;
	}

	/// <summary>
	/// Checks the transport profile and returns the two numbers of a "first-second" field. With tcp
	/// the profile must be RTP/AVP/TCP; otherwise RTP/AVP or RTP/AVP/UDP are accepted.
	/// </summary>
	private static (int, int) TransportPair(string? transport, string field, bool tcp)
	{
		if (transport is null || (!transport.Split(';')[0].Trim().Equals(tcp ? "RTP/AVP/TCP" : "RTP/AVP", StringComparison.OrdinalIgnoreCase)
			&& (tcp || !transport.Split(';')[0].Trim().Equals("RTP/AVP/UDP", StringComparison.OrdinalIgnoreCase))))
		{
			throw Invalid();
		}
		if (!TransportFields(transport).TryGetValue(field, out var value))
		{
			throw Invalid();
		}
		var pair = value.Split('-');
		// NumberStyles.None rejects signs, spaces and values that overflow int, so "0-1" parses
		// but " 0-1" or "-1-0" do not.
		if (pair.Length != 2 || !int.TryParse(pair[0], NumberStyles.None, CultureInfo.InvariantCulture, out var first)
			|| !int.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out var second))
		{
			throw Invalid();
		}
		return (first, second);
	}

	/// <summary>
	/// Falls back to the default port of the scheme (322 for rtsps, 554 otherwise) when the URI has
	/// none, so explicit and implicit default ports compare equal.
	/// </summary>
	private static int Port(Uri uri) => uri.Port >= 0 ? uri.Port : uri.Scheme == "rtsps" ? 322 : 554;

	private static PreparedMediaSourceException Invalid() => SafeFailure(InvalidExchange);

	/// <summary>
	/// One decoder session: owns the upstream socket, the route table, channel maps and tracks, and
	/// is torn down entirely when RunAsync returns.
	/// </summary>
	private sealed class Connection(AuthenticatedRtspRelay owner, Stream local, RtspWire.Reader localReader)
	{
		private readonly RtspAuthenticationSession _authentication = new(owner._origin, owner._credentials);
		/// <summary>
		/// Maps local URIs the decoder may use to origin URIs; seeded with the base route, later
		/// extended by Map with track routes.
		/// </summary>
		private readonly Dictionary<string, Uri> _routes = new(StringComparer.Ordinal) { [owner.LocalUri.AbsoluteUri] = owner._origin };
		/// <summary>
		/// Keyed by the decoder's interleaved channel numbers; both RTP and RTCP of a track point
		/// to the same Track.
		/// </summary>
		private readonly ConcurrentDictionary<byte, Track> _localChannels = [];
		/// <summary>
		/// Maps the origin's interleaved channels to the decoder's channels, since the origin may
		/// answer SETUP with different numbers.
		/// </summary>
		private readonly ConcurrentDictionary<byte, byte> _remoteChannels = [];
		private readonly List<Track> _tracks = [];
		private readonly SemaphoreSlim _localWrite = new(1, 1), _remoteWrite = new(1, 1);
		/// <summary>
		/// Capacity 8 makes a pump wait when the request loop falls behind, instead of buffering
		/// without bound.
		/// </summary>
		private readonly Channel<RtspWire.Message> _requests = Channel.CreateBounded<RtspWire.Message>(8);
		private readonly Channel<RtspWire.Message> _responses = Channel.CreateBounded<RtspWire.Message>(8);
		private Stream _remote = Stream.Null;
		/// <summary>
		/// Replaced by the connected origin endpoint; ConfigureTrack compares SDP source addresses
		/// and connects UDP sockets against it.
		/// </summary>
		private IPEndPoint _peer = new(IPAddress.Loopback, 0);
		/// <summary>
		/// Upstream CSeq counter, separate from the decoder's numbering; each request sent, retries
		/// included, gets the next value.
		/// </summary>
		private int _sequence;
		private bool _challenged;
		/// <summary>
		/// Strength of the last accepted challenge; later challenges weaker than this are not
		/// accepted.
		/// </summary>
		private int _authenticationStrength;
		private CancellationToken _token;

		/// <summary>
		/// Connects upstream, starts both pumps and forwards requests in order, beginning with the
		/// admission request, until a TEARDOWN has been forwarded or an error ends the session.
		/// </summary>
		internal async Task RunAsync(RtspWire.Message first, CancellationToken token)
		{
			using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
			_token = lifetime.Token;
			using var remoteClient = new TcpClient { NoDelay = true };
			Task? upload = null;
			Task? download = null;
			try
			{
				using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(_token))
				{
					connecting.CancelAfter(owner._descriptor.ConnectTimeoutMilliseconds);
					await remoteClient.ConnectAsync(owner._origin.IdnHost, Port(owner._origin), connecting.Token).ConfigureAwait(false);
					_peer = (IPEndPoint)remoteClient.Client.RemoteEndPoint!;
					// Normalizes IPv4-mapped addresses so the comparisons with Transport source
					// values and the UDP connect targets use plain IPv4.
					if (_peer.Address.IsIPv4MappedToIPv6)
					{
						_peer = new IPEndPoint(_peer.Address.MapToIPv4(), _peer.Port);
					}
					_remote = remoteClient.GetStream();
					if (owner._origin.Scheme == "rtsps")
					{
						var tls = new SslStream(_remote);
						_remote = tls;
						var client = new SslClientAuthenticationOptions { TargetHost = owner._origin.IdnHost, AllowRenegotiation = false };
						if (owner._authorities is not null)
						{
							// Without a custom validator SslStream uses the platform's default
							// certificate validation.
							client.RemoteCertificateValidationCallback = LiveInputTlsPolicy.CreateValidator(owner._authorities);
						}
						try
						{
							await tls.AuthenticateAsClientAsync(
								client,
								connecting.Token).ConfigureAwait(false);
						}
						catch (Exception error) when (error is AuthenticationException or IOException)
						{
							// Handshake failures surface only as a safe code, with no certificate
							// details.
							throw SafeFailure("engine.live.tls_verification_failed");
						}
					}
				}
				upload = PumpLocalAsync();
				download = PumpRemoteAsync();
				// Requests are handled strictly one at a time, so at most one upstream transaction
				// is waiting for a response.
				for (var request = first; ; request = await _requests.Reader.ReadAsync(_token).ConfigureAwait(false))
				{
					await ForwardRequestAsync(request).ConfigureAwait(false);
					if (request.TryRequest(out var method, out _) && method == "TEARDOWN")
					{
						break;
					}
				}
			}
			finally
			{
				// Cancelling first and then disposing both sockets and all track sockets unblocks
				// every pump before they are awaited.
				lifetime.Cancel();
				remoteClient.Dispose();
				local.Dispose();
				foreach (var track in _tracks)
				{
					track.Close();
				}
				// Collects the two control pumps plus every UDP pump; a pump that ended with an
				// error is ignored because its cause is already recorded or is the one being
				// thrown.
				var tasks = new[] { upload, download }.OfType<Task>().Concat(_tracks.SelectMany(x => x.Pumps)).ToArray();
				foreach (var task in tasks)
				{
					try
					{
						await task.WaitAsync(OwnedProcessShutdown.Timeout).ConfigureAwait(false);
					}
					catch (Exception) when (task.IsCompleted)
					{
					}
				}
				await _remote.DisposeAsync().ConfigureAwait(false);
				_localWrite.Dispose();
				_remoteWrite.Dispose();
			}
		}

		/// <summary>
		/// Reads everything the decoder sends: control messages go to the request queue, and
		/// interleaved frames are accepted only on a configured track's RTCP channel, since a
		/// decoder is not expected to send RTP back.
		/// </summary>
		private async Task PumpLocalAsync()
		{
			Exception? failure = null;
			try
			{
				while (true)
				{
					var message = await localReader.ReadAsync(_token).ConfigureAwait(false);
					if (message.Channel is not { } channel)
					{
						await _requests.Writer.WriteAsync(message, _token).ConfigureAwait(false);
						continue;
					}
					if (!_localChannels.TryGetValue(channel, out var track) || channel != track.LocalRtcp)
					{
						throw Invalid();
					}
					// UDP tracks send RTCP through their connected socket; TCP tracks re-frame it
					// onto the origin's RTCP channel.
					if (track.Rtcp is not null)
					{
						await track.Rtcp.SendAsync(message.Body, SocketFlags.None, _token).ConfigureAwait(false);
					}
					else
					{
						await RtspWire.WriteFrameAsync(_remote, _remoteWrite, track.RemoteRtcp, message.Body, _token).ConfigureAwait(false);
					}
				}
			}
			catch (Exception error)
			{
				failure = error;
			}
			finally
			{
				// Completing the queue with the error makes the request loop in RunAsync fail when
				// it next reads, which ends the session.
				_requests.Writer.TryComplete(failure);
			}
		}

		/// <summary>
		/// Demultiplexes the origin connection: media frames go to the decoder, server-initiated
		/// requests are answered locally, and responses go to the response queue for TransactAsync.
		/// </summary>
		private async Task PumpRemoteAsync()
		{
			Exception? failure = null;
			try
			{
				var reader = new RtspWire.Reader(_remote);
				while (true)
				{
					var message = await reader.ReadAsync(_token).ConfigureAwait(false);
					if (message.Channel is { } remoteChannel)
					{
						// A frame on a channel that no SETUP negotiated ends the session.
						if (!_remoteChannels.TryGetValue(remoteChannel, out var localChannel))
						{
							throw Invalid();
						}
						await RtspWire.WriteFrameAsync(local, _localWrite, localChannel, message.Body, _token).ConfigureAwait(false);
					}
					else if (message.TryRequest(out var method, out var target))
					{
						// Only origin informs have a legitimate relay counterpart. A decoder must not be
						// able to turn the long-lived upstream control connection into a request tunnel.
						if (target != "*")
						{
							RequireOrigin(new Uri(target));
						}
						// The reply reuses the origin's CSeq: 200 for an OPTIONS or GET_PARAMETER
						// keepalive without a body, 501 for everything else.
						await RtspWire.WriteAsync(_remote, _remoteWrite, RtspWire.Response(
							(method == "OPTIONS" || method == "GET_PARAMETER") && message.Body.Length == 0 ? 200 : 501,
							message.Sequence), _token).ConfigureAwait(false);
					}
					else
					{
						await _responses.Writer.WriteAsync(message, _token).ConfigureAwait(false);
					}
				}
			}
			catch (Exception error)
			{
				failure = error;
			}
			finally
			{
				// Both queues are completed so that a waiting TransactAsync and the request loop
				// both stop when the origin connection ends.
				_responses.Writer.TryComplete(failure);
				_requests.Writer.TryComplete(failure);
			}
		}

		/// <summary>
		/// Translates one decoder request into an upstream transaction and writes the answer back
		/// under the decoder's own CSeq.
		/// </summary>
		private async Task ForwardRequestAsync(RtspWire.Message request)
		{
			// Only the listed methods are relayed, and none may carry a body.
			if (!request.TryRequest(out var method, out var target)
				|| method is not ("OPTIONS" or "DESCRIBE" or "TEARDOWN" or "SETUP" or "PAUSE" or "PLAY" or "GET_PARAMETER")
				|| request.Body.Length != 0)
			{
				throw Invalid();
			}
			if (target == "*")
			{
				target = owner.LocalUri.AbsoluteUri;
			}
			// The target must be a route this session has issued; any other URI is rejected
			// instead of being forwarded.
			if (!_routes.TryGetValue(target, out var remoteTarget))
			{
				throw Invalid();
			}
			var decoderSequence = request.Sequence;
			Track? pendingTrack = null;
			const int recoverableCreation = 1;
			int failureState = 0;
			object? failure = null;
			try
			{
				var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				// Only these headers are copied from the decoder; everything else, including any
				// Authorization or Transport the decoder sent, is rebuilt here.
				foreach (var name in new[] { "Accept", "Range", "Session", "Scale", "Speed" })
				{
					if (request.One(name) is { } value)
					{
						headers[name] = value;
					}
				}
				headers["User-Agent"] = "LantaNix";
				if (method == "SETUP")
				{
					// Each session allows at most eight SETUP attempts, failed attempts included,
					// since a track is added before the transaction.
					if (_tracks.Count >= 8)
					{
						throw Invalid();
					}
					var channels = TransportPair(request.One("Transport"), "interleaved", true);
					var rtp = channels.Item1;
					var rtcp = channels.Item2;
					// The decoder must use an even-spaced pair where RTCP is RTP plus one; rtp is
					// capped at 254 so rtcp fits in a byte, e.g. 4-5 passes but 254-256 fails.
					if (rtp > 254 || rtcp != rtp + 1 || _localChannels.ContainsKey((byte)rtp) || _localChannels.ContainsKey((byte)rtcp))
					{
						throw Invalid();
					}
					pendingTrack = new Track((byte)rtp, (byte)rtcp);
					// The track is listed before the transaction so RunAsync closes its sockets
					// even if SETUP fails.
					_tracks.Add(pendingTrack);
					if (owner._descriptor.RtspTransport == LiveInputRtspTransport.Udp)
					{
						pendingTrack.BindUdp(_peer.AddressFamily);
						headers["Transport"] = $"RTP/AVP;unicast;client_port={pendingTrack.RtpPort}-{pendingTrack.RtcpPort}";
					}
					else
					{
						// Keep the media on the already open TCP control connection.
						headers["Transport"] = $"RTP/AVP/TCP;unicast;interleaved={rtp}-{rtcp}";
					}
				}
				// The returned target differs from the requested one only after a DESCRIBE
				// redirect, and is used below as the base for resolving URLs.
				var (response, returnedTarget) = await TransactAsync(method, remoteTarget, headers).ConfigureAwait(false);
				remoteTarget = returnedTarget;
				// Session, Public and Range are the only origin headers passed through unchanged;
				// others are dropped or rewritten below.
				var message = RtspWire.Response(response.Status, decoderSequence);
				if (response.One("Session") is { } session)
				{
					message.Headers.Add("Session", new List<string>(1) { session });
				}
				if (response.One("Public") is { } publicMethods)
				{
					message.Headers.Add("Public", new List<string>(1) { publicMethods });
				}
				if (response.One("Range") is { } range)
				{
					message.Headers.Add("Range", new List<string>(1) { range });
				}
				// Non-2xx statuses other than 401 and 461, such as 404, are passed to the decoder
				// without ending the session.
				if ((response.Status is >= 200 and < 300))
				{
					if (method == "DESCRIBE")
					{
						var responseType = response.One("Content-Type")?.Split(';')[0].Trim();
						if (!string.Equals(responseType, "application/sdp", StringComparison.OrdinalIgnoreCase))
						{
							throw Invalid();
						}
						// Relative SDP controls resolve against Content-Base, then
						// Content-Location, then the request URL, in that order.
						var basis = response.One("Content-Base") is { } b ? Resolve(remoteTarget, b)
							: response.One("Content-Location") is { } l ? Resolve(remoteTarget, l) : remoteTarget;
						message.Body = RewriteSdp(response.Body, basis);
						// The decoder receives the canonical loopback base, never the origin.
						message.Headers.Add("Content-Type", new List<string>(1) { "application/sdp" });
						message.Headers.Add("Content-Base", new List<string>(1) { owner.LocalUri.AbsoluteUri });
					}
					if (pendingTrack is not null)
					{
						// Validates the origin's Transport and registers the track; the decoder is
						// always told interleaved TCP on its own channel numbers, whatever the
						// upstream transport.
						ConfigureTrack(pendingTrack, response.One("Transport"));
						message.Headers.Add("Transport", new List<string>(1) {
							$"RTP/AVP/TCP;unicast;interleaved={pendingTrack.LocalRtp}-{pendingTrack.LocalRtcp}" });
					}
					if (response.One("RTP-Info") is { } rtpInfo)
					{
						// Every url= in RTP-Info is mapped to a local route so the decoder can
						// match it to its SETUP URLs.
						message.Headers.Add("RTP-Info", new List<string>(1) { RewriteRtpInfo(rtpInfo, remoteTarget) });
					}
				}
				else if (response.Status == 401)
				{
					throw SafeFailure(AuthenticationFailed);
				}
				else if (response.Status == 461)
				{
					throw SafeFailure("engine.live.rtsp.transport_refused");
				}
				await RtspWire.WriteAsync(local, _localWrite, message, _token).ConfigureAwait(false);
			}
			catch (Exception error)
			{
				failure = error;
				failureState = recoverableCreation;
			}
			// Any failure is recorded as the session failure and answered to the decoder (401 for
			// rejected credentials, 502 otherwise) before rethrowing with the original stack,
			// which ends the session.
			if (failureState == recoverableCreation)
			{
				var code = (failure as PreparedMediaSourceException)?.Code ?? InvalidExchange;
				Interlocked.CompareExchange(ref owner._failure, SafeFailure(code), null);
				try
				{
					// Writing the error reply may fail once the session is cancelled; that is
					// ignored so the original failure is the one thrown.
					await RtspWire.WriteAsync(local, _localWrite, RtspWire.Response(
						code == AuthenticationFailed ? 401 : 502, decoderSequence), _token).ConfigureAwait(false);
				}
				catch (Exception) when (_token.IsCancellationRequested)
				{
				}
				if (failure is Exception exception)
				{
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
				}
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Runs one upstream exchange under its own deadline of ConnectTimeoutMilliseconds,
		/// handling digest or basic challenges and DESCRIBE redirects, and returns the final
		/// response together with the URL that produced it.
		/// </summary>
		private async Task<(RtspWire.Message Response, Uri Target)> TransactAsync(
			string method, Uri target, Dictionary<string, string> headers)
		{
			int challenges = 0, redirects = 0;
			using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_token);
			deadline.CancelAfter(owner._descriptor.ConnectTimeoutMilliseconds);
			while (true)
			{
				RequireOrigin(target);
				var request = new RtspWire.Message($"{method} {target.AbsoluteUri} RTSP/1.0",
					new Dictionary<string, List<string>>(), Array.Empty<byte>());
				foreach (var (name, value) in headers)
				{
					request.Headers.Add(name, new List<string>(1) { value });
				}
				// Pre-increment: the response check below compares against this same value.
				request.Headers.Add("CSeq", new List<string>(1) { (++_sequence).ToString(CultureInfo.InvariantCulture) });
				// Once challenged, every later request from this session carries Authorization,
				// computed for its own method and URL.
				if (_challenged)
				{
					request.Headers.Add("Authorization", new List<string>(1) { _authentication.CreateAuthorization(method, target.AbsoluteUri) });
				}
				await RtspWire.WriteAsync(_remote, _remoteWrite, request, deadline.Token).ConfigureAwait(false);
				RtspWire.Message response;
				do
				{
					response = await _responses.Reader.ReadAsync(deadline.Token).ConfigureAwait(false);
					// Interim 1xx responses are skipped; a response with another CSeq or a status
					// outside 100-599 ends the session.
					if (response.Sequence != _sequence || response.Status is < 100 or > 599)
					{
						throw Invalid();
					}
				} while (response.Status < 200);
				if (response.Status == 401)
				{
					// Two challenges are allowed: the third 401 for the same request fails with
					// authentication_failed.
					if (++challenges > 2)
					{
						throw SafeFailure(AuthenticationFailed);
					}
					var values = response.Headers.GetValueOrDefault("WWW-Authenticate");
					if (values is not { Count: > 0 })
					{
						throw SafeFailure(AuthenticationFailed);
					}
					var accepted = false;
					// Tries the strongest offered scheme first; strength 0 is never accepted and
					// no step down from a stronger scheme used earlier is allowed.
					foreach (var challenge in values.OrderByDescending(RtspAuthenticationSession.ChallengeStrength))
					{
						var strength = RtspAuthenticationSession.ChallengeStrength(challenge);
						if (strength >= 1 && strength >= _authenticationStrength)
						{
							try
							{
								// A challenge that AcceptChallenge rejects with ArgumentException
								// is skipped in favour of the next one.
								_authentication.AcceptChallenge(target, challenge);
								_authenticationStrength = strength;
								accepted = true;
								break;
							}
							catch (ArgumentException)
							{
							}
						}
					}
					if (!accepted)
					{
						throw SafeFailure(AuthenticationFailed);
					}
					_challenged = true;
					continue;
				}
				// Non-401 responses are passed to the authentication session with their
				// Authentication-Info and body before use.
				_authentication.ValidateResponse(response.One("Authentication-Info"), response.Body);
				if (response.Status is < 300 or >= 400)
				{
					return (response, target);
				}
				// Redirects are followed only for DESCRIBE, at most three times, and only to a
				// Location on the same origin.
				if (++redirects > 3 || method != "DESCRIBE" || response.One("Location") is not { } location)
				{
					throw Invalid();
				}
				target = Resolve(target, location);
				// Only the base route follows the redirect; track routes stay fixed.
				_routes[owner.LocalUri.AbsoluteUri] = target;
			}
		}

		/// <summary>
		/// Produces the SDP the decoder sees: controls mapped to local routes, the session name
		/// replaced, and e=, i=, p= and u= lines removed; output lines end with CRLF.
		/// </summary>
		private byte[] RewriteSdp(byte[] body, Uri basis)
		{
			var text = RtspWire.StrictUtf8.GetString(body);
			// An empty body or one containing NUL is rejected before line parsing.
			if (text.Length == 0 || text.Contains('\0'))
			{
				throw Invalid();
			}
			var output = new StringBuilder();
			var controlCount = 0;
			foreach (var raw in text.Split('\n'))
			{
				var line = raw.TrimEnd('\r');
				if (line.Length == 0)
				{
					continue;
				}
				// Each line must be "x=..." with at most 8192 characters and no control characters
				// other than tab.
				if (line.Length > 8192 || line.Any(c => char.IsControl(c) && c != '\t') || line.Length < 2 || line[1] != '=')
				{
					throw Invalid();
				}
				if (line.StartsWith("a=control:", StringComparison.OrdinalIgnoreCase))
				{
					// At most 16 control attributes, which together with the route cap limits how
					// many routes one SDP can create.
					if (++controlCount > 16)
					{
						throw Invalid();
					}
					var value = line[10..];
					line = "a=control:" + Map(value == "*" ? basis : Resolve(basis, value));
				}
				if (line.StartsWith("s=", StringComparison.Ordinal))
				{
					line = "s=LantaNix";
				}
				// Lines starting with e, i, p or u are removed from the output.
				if (line[0] is not ('e' or 'i' or 'p' or 'u'))
				{
					output.Append(line).Append("\r\n");
				}
			}
			return Encoding.UTF8.GetBytes(output.ToString());
		}

		/// <summary>
		/// RTP-Info entries are separated by commas and fields by semicolons; only url= fields are
		/// rewritten, the rest are just trimmed.
		/// </summary>
		private string RewriteRtpInfo(string value, Uri basis) => string.Join(',', value.Split(',').Select(entry =>
			string.Join(';', entry.Split(';').Select(field => field.Trim().StartsWith("url=", StringComparison.OrdinalIgnoreCase)
				? "url=" + Map(Resolve(basis, field.Trim()[4..])) : field.Trim()))));

		/// <summary>
		/// Returns the local route for an origin URI, reusing an existing one when the URI matches,
		/// so the same origin URL always maps to the same local URL.
		/// </summary>
		private string Map(Uri remote)
		{
			RequireOrigin(remote);
			foreach (var entry in _routes)
			{
				if (entry.Value == remote)
				{
					return entry.Key;
				}
			}
			// Caps the table at 24 routes, base route included.
			if (_routes.Count >= 24)
			{
				throw Invalid();
			}
			// The suffix is the current route count; routes are never removed, so each new one is
			// unique, e.g. count 2 gives ".../track-2".
			var routeId = new Uri(owner.LocalUri, "track-" + _routes.Count).AbsoluteUri;
			_routes.Add(routeId, remote);
			return routeId;
		}

		/// <summary>
		/// Resolves a URL taken from a response against a base, rejecting empty, overlong,
		/// non-ASCII, whitespace-containing or backslash-containing values, and then requires the
		/// result to stay on the origin.
		/// </summary>
		private Uri Resolve(Uri basis, string value)
		{
			if (string.IsNullOrEmpty(value) || value.Length > 4096 || value.Any(c => c <= ' ' || c >= 127 || c == '\\'))
			{
				throw Invalid();
			}
			var result = new Uri(basis, value);
			RequireOrigin(result);
			return result;
		}

		private void RequireOrigin(Uri uri)
		{
			if (!uri.IsAbsoluteUri || uri.Scheme != owner._origin.Scheme
				|| !uri.IdnHost.Equals(owner._origin.IdnHost, StringComparison.OrdinalIgnoreCase)
				|| Port(uri) != Port(owner._origin) || uri.UserInfo.Length != 0
				|| uri.Fragment.Length != 0)
			{
				throw Invalid();
			}
		}

		/// <summary>
		/// Checks the origin's SETUP Transport against what was requested, then wires the track for
		/// UDP or interleaved TCP.
		/// </summary>
		private void ConfigureTrack(Track track, string? transport)
		{
			// A track without a bound UDP socket is an interleaved TCP track.
			var tcp = track.Rtp is null;
			var channels = TransportPair(transport, tcp ? "interleaved" : "server_port", tcp);
			var first = channels.Item1;
			var second = channels.Item2;
			var maximum = tcp ? 255 : 65535;
			// The pair must be consecutive and in range (channels 0-255, ports 1-65535), e.g.
			// server_port=6970-6971 passes, 6970-6972 fails.
			if (second != first + 1 || first < 0 || second > maximum || (!tcp && first == 0))
			{
				throw Invalid();
			}
			if (!tcp)
			{
				var fields = TransportFields(transport!);
				// A stated source must be the peer address itself; a missing source is accepted.
				if (fields.TryGetValue("source", out var source) && (!IPAddress.TryParse(source, out var sourceAddress) || !sourceAddress.Equals(_peer.Address)))
				{
					throw Invalid();
				}
				if (fields.TryGetValue("client_port", out var clientPort) && clientPort != $"{track.RtpPort}-{track.RtcpPort}")
				{
					throw Invalid();
				}
				// Connecting each socket to the origin's server port means it only receives
				// datagrams from that address.
				track.Rtp!.Connect(new IPEndPoint(_peer.Address, first));
				track.Rtcp!.Connect(new IPEndPoint(_peer.Address, second));
			}
			else
			{
				track.RemoteRtp = (byte)first;
				track.RemoteRtcp = (byte)second;
				// Fails if the origin reuses a channel already assigned to another track.
				if (!_remoteChannels.TryAdd((byte)first, track.LocalRtp) || !_remoteChannels.TryAdd((byte)second, track.LocalRtcp))
				{
					throw Invalid();
				}
			}
			// The decoder channels become live only after the upstream transport is accepted, so
			// PumpLocalAsync rejects RTCP on them until then.
			if (!_localChannels.TryAdd(track.LocalRtp, track) || !_localChannels.TryAdd(track.LocalRtcp, track))
			{
				throw Invalid();
			}
			if (!tcp)
			{
				// Both sockets are connected to the exact remote pair and bound to a local even/odd
				// pair before SETUP, making the same local ports valid in RTSP client_port.
				track.Pumps.Add(PumpUdpAsync(track.Rtp!, track.LocalRtp));
				track.Pumps.Add(PumpUdpAsync(track.Rtcp!, track.LocalRtcp));
			}
		}

		/// <summary>
		/// Wraps each datagram from one connected UDP socket as an interleaved frame on the
		/// decoder's channel.
		/// </summary>
		private async Task PumpUdpAsync(Socket socket, byte channel)
		{
			var buffer = new byte[65535];
			try
			{
				while (true)
				{
					var length = await socket.ReceiveAsync(buffer.AsMemory(), SocketFlags.None, _token).ConfigureAwait(false);
					// Datagrams shorter than two bytes or whose top two bits are not RTP version 2
					// end the session.
					if (length < 2 || buffer[0] >> 6 != 2)
					{
						throw Invalid();
					}
					await RtspWire.WriteFrameAsync(local, _localWrite, channel, buffer.AsMemory(0, length), _token).ConfigureAwait(false);
				}
			}
			catch (Exception) when (_token.IsCancellationRequested)
			{
			}
			catch (Exception)
			{
				// Disposing the decoder stream makes the other pumps fail, which tears down the
				// whole session after the failure is recorded.
				Interlocked.CompareExchange(ref owner._failure, SafeFailure(InvalidExchange), null);
				local.Dispose();
				throw;
			}
		}
	}

	/// <summary>
	/// Per-track state: the decoder's channel pair, the origin's channel pair for TCP, or a bound
	/// UDP socket pair for UDP, plus its pump tasks.
	/// </summary>
	private sealed class Track(byte rtp, byte rtcp)
	{
		internal byte LocalRtp { get; } = rtp;
		internal byte LocalRtcp { get; } = rtcp;
		internal byte RemoteRtp, RemoteRtcp;
		internal Socket? Rtp, Rtcp;
		internal int RtpPort => ((IPEndPoint)Rtp!.LocalEndPoint!).Port;
		internal int RtcpPort => ((IPEndPoint)Rtcp!.LocalEndPoint!).Port;
		internal List<Task> Pumps { get; } = [];

		/// <summary>
		/// Binds an RTP socket on an even port and an RTCP socket on the next port, retrying up to
		/// 32 times before failing with an invalid exchange.
		/// </summary>
		internal void BindUdp(AddressFamily family)
		{
			var address = family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
			for (var attempt = 0; attempt < 32; attempt++)
			{
				var rtp = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
				Socket? rtcp = null;
				try
				{
					rtp.Bind(new IPEndPoint(address, 0));
					var port = ((IPEndPoint)rtp.LocalEndPoint!).Port;
					// Odd ports and 65535 are retried because the RTCP socket needs port + 1.
					if ((port & 1) != 0 || port == 65535)
					{
						continue;
					}
					rtcp = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
					rtcp.Bind(new IPEndPoint(address, port + 1));
					// Large receive buffers are set on both sockets to hold bursts of media.
					rtp.ReceiveBufferSize = rtcp.ReceiveBufferSize = 4 * 1024 * 1024;
					Rtp = rtp;
					Rtcp = rtcp;
					return;
				}
				catch (SocketException)
				{
					continue;
				}
				finally
				{
					// Sockets from a failed or retried attempt are disposed here; only a
					// successful pair is assigned to the track and kept.
					if (Rtp is null)
					{
						rtp.Dispose();
						rtcp?.Dispose();
					}
				}
			}
			throw Invalid();
		}

		/// <summary>
		/// Disposing the sockets ends any PumpUdpAsync waiting on them.
		/// </summary>
		internal void Close()
		{
			Rtp?.Dispose();
			Rtcp?.Dispose();
		}
	}
}
