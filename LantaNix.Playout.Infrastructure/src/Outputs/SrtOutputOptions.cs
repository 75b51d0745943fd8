/*
 * Turns an SRT URL, together with the settings of an output endpoint or a live input, into two
 * ordered lists of native socket options. Each option is an id with its value bytes. It also
 * exposes the timing budgets, message size and local bind values that callers read from the
 * properties. Create parses the query through ParseQuery and Decode, overwrites the keys the
 * endpoint decides, checks every remaining parameter and appends options in a fixed order.
 * CreateInput first checks the URL against the input's own settings with ValidateSelection, then
 * reuses Create and adjusts the result for receiving. Apply replays one of the two lists onto a
 * socket, and Dispose zeroes every stored value buffer, after which Apply refuses to run.
 */
using System.Globalization;
using System.Text;
using LantaNix.Playout.Domain.Outputs;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Owns the byte arrays of all its options, including passphrase bytes. Create disposes a
/// half-built instance before rethrowing, so a caller only receives one that passed every check.
/// </summary>
internal sealed class SrtOutputOptions : IDisposable
{
    /// <summary>
    /// Subtracted from the segment size in FitsPacketSize. With the default segment size of 1500
    /// this leaves 1456, which is also the largest payload_size Create accepts.
    /// </summary>
    internal const int PacketHeaderBytes = 44;
    /// <summary>
    /// Options are applied in insertion order. Where a value must be replaced, the code removes the
    /// old entry before adding the new one, because Current reads only the first entry with a given
    /// id.
    /// </summary>
    private readonly List<NativeOption> _pre = [];
    private readonly List<NativeOption> _post = [];
    /// <summary>
    /// No byte order mark, and throws on invalid input. A lone surrogate or a malformed
    /// percent-decoded byte sequence therefore surfaces as an exception that Text and Decode turn
    /// into InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// ParseQuery rejects any query name outside this set, compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    { "mode", "latency", "tsbpddelay", "rcvlatency", "peerlatency", "connect_timeout", "listen_timeout", "timeout", "pkt_size", "payload_size", "maxbw", "pbkeylen", "passphrase", "enforced_encryption", "kmrefreshrate", "kmpreannounce", "snddropdelay", "mss", "ffs", "ipttl", "iptos", "inputbw", "oheadbw", "tlpktdrop", "nakreport", "sndbuf", "rcvbuf", "send_buffer_size", "recv_buffer_size", "lossmaxttl", "minversion", "streamid", "srt_streamid", "smoother", "messageapi", "transtype", "linger", "tsbpd", "localaddr", "localport" };
    internal string Host { get; private init; } = string.Empty;
    internal int Port { get; private init; }
    internal SrtConnectionMode Mode { get; private init; }
    /// <summary>
    /// The endpoint's reconnect maximum in milliseconds, kept unchanged even when a timeout narrows
    /// ConnectionBudget.
    /// </summary>
    internal int ConnectBudgetMilliseconds { get; private init; }
    /// <summary>
    /// Starts at the reconnect maximum. A positive timeout (non-listener) or listen_timeout
    /// (listener), given in microseconds, can only shorten it.
    /// </summary>
    internal TimeSpan ConnectionBudget { get; private set; }
    /// <summary>
    /// Starts at the larger of 2000 ms and the reconnect maximum, so a 500 ms reconnect maximum
    /// still gives 2 s.
    /// </summary>
    internal TimeSpan SendBudget { get; private set; }
    /// <summary>
    /// payload_size rounded down to a multiple of 188. For example, 1400 gives 1316 (7 × 188).
    /// </summary>
    internal int MessageBytes { get; private set; }
    internal string? LocalAddress { get; private set; }
    internal int? LocalPort { get; private set; }
    /// <summary>
    /// True when a passphrase is present or the endpoint refers to a secret, even if that secret
    /// was left unresolved.
    /// </summary>
    internal bool EncryptionRequired { get; private set; }
    internal bool IsReceiver { get; private set; }
    internal IReadOnlyList<NativeOption> Pre => _pre;
    internal IReadOnlyList<NativeOption> Post => _post;

    /// <summary>
    /// Constructs a LiveInput and, when a passphrase is given, a LiveInputProtectedEdits, and
    /// discards both; any exception their constructors raise aborts creation. SrtMode is mapped to
    /// SrtConnectionMode by name, and a null SrtMode throws from Nullable.Value.
    /// </summary>
    internal static SrtOutputOptions CreateInput(LantaNix.Playout.Infrastructure.Engine.LiveInputExecutionDescriptor descriptor, string? passphrase, bool requireResolvedSecret = true)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (descriptor.Protocol != LantaNix.Playout.Domain.Inputs.LiveInputProtocol.Srt) throw new ArgumentException("An SRT input is required.");
        _ = new LantaNix.Playout.Domain.Inputs.LiveInput(descriptor.InputId, descriptor.ChannelId, "Published SRT input", true, descriptor.Protocol, descriptor.SourceUri, descriptor.AudioMode, descriptor.ConnectTimeoutMilliseconds, descriptor.LossTimeoutMilliseconds, descriptor.PrerollMilliseconds, descriptor.ReturnPolicy, descriptor.SrtMode, descriptor.SrtLatencyMilliseconds, descriptor.SrtStreamId, descriptor.PassphraseSecretReference);
        if (!string.IsNullOrEmpty(passphrase)) _ = new LantaNix.Playout.Domain.Inputs.LiveInputProtectedEdits(null, false, passphrase, false, null, false);
        // Run before Create, which overwrites mode, connect_timeout and latency in its own query
        // copy; without this check, a conflicting URL value would be silently replaced. The
        // returned query still holds the URL's own timeout and listen_timeout.
        var query = ValidateSelection(descriptor.SourceUri, Enum.Parse<SrtConnectionMode>(descriptor.SrtMode!.Value.ToString()), descriptor.SrtLatencyMilliseconds, descriptor.ConnectTimeoutMilliseconds, descriptor.SrtStreamId);
        var endpoint = new LantaNix.Playout.Domain.Outputs.OutputEndpoint("live-input", "live-input", "SRT input", true, true, LantaNix.Playout.Domain.Outputs.OutputProtocol.Srt, descriptor.SourceUri, 100, descriptor.ConnectTimeoutMilliseconds, LantaNix.Playout.Domain.Outputs.OutputFailurePolicy.Fallback, Enum.Parse<SrtConnectionMode>(descriptor.SrtMode!.Value.ToString()), descriptor.SrtLatencyMilliseconds, descriptor.SrtStreamId, descriptor.PassphraseSecretReference);
        var result = Create(endpoint, passphrase, requireResolvedSecret);
        result.IsReceiver = true;
        // Replaces the value 1 that Create wrote for option 21 with 0. The entry moves to the end
        // of the pre list, so it is applied after the others.
        result._pre.RemoveAll(option => option.Id == 21); result.Int(21, 0);
        result.SendBudget = TimeSpan.FromMilliseconds(descriptor.LossTimeoutMilliseconds);
        // timeout is in microseconds and is capped at the loss timeout. For example,
        // timeout=3000000 with a 5000 ms loss timeout gives min(3000000, 5000000) × 10 ticks,
        // which is 3 s.
        if (query.TryGetValue("timeout", out var timeoutText) && Number(timeoutText, "timeout") is > 0 and var timeoutMicroseconds) result.SendBudget = TimeSpan.FromTicks(Math.Min(timeoutMicroseconds, descriptor.LossTimeoutMilliseconds*1000L)*10L);
        if (query.TryGetValue("listen_timeout", out var listenText) && result.Mode==SrtConnectionMode.Listener && Number(listenText, "listen_timeout") is > 0 and var listenTimeoutMicroseconds) result.ConnectionBudget = TimeSpan.FromTicks(Math.Min(listenTimeoutMicroseconds, descriptor.ConnectTimeoutMilliseconds * 1000L) * 10L);
        return result;
    }

    /// <summary>
    /// Throws if the URL's query disagrees with the values selected elsewhere. latency and
    /// tsbpddelay are compared in microseconds (120 ms requires 120000), while connect_timeout is
    /// compared in milliseconds. Absent keys always pass.
    /// </summary>
    internal static Dictionary<string,string> ValidateSelection(string address, SrtConnectionMode selectedMode, int? latencyMilliseconds, int connectMilliseconds, string? streamId = null)
    {
        var uri = new Uri(address); var query = ParseQuery(uri);
        void RequireSame(string name, long expected) { if (query.TryGetValue(name, out var value) && Number(value, name) != expected) throw Invalid($"{name} conflict"); }
        var mode = selectedMode.ToString().ToLowerInvariant(); if (query.TryGetValue("mode", out var selected) && !string.Equals(selected, mode, StringComparison.OrdinalIgnoreCase)) throw Invalid("mode conflict");
        if (latencyMilliseconds is { } latency) { RequireSame("latency", latency*1000L); RequireSame("tsbpddelay", latency*1000L); }
        RequireSame("connect_timeout", connectMilliseconds);
        if (query.TryGetValue("listen_timeout", out var listen) && Number(listen, "listen_timeout") < -1) throw Invalid("listen_timeout");
        // Case-sensitive, unlike the mode comparison above.
        if (query.TryGetValue("transtype", out var transmission) && transmission != "live") throw Invalid("transmission type");
        // When a stream id is selected, both spellings present in the URL must match it exactly.
        if (streamId is not null) foreach (var name in new[] { "streamid", "srt_streamid" }) if (query.TryGetValue(name, out var value) && value != streamId) throw Invalid("stream identifier conflict");
        return query;
    }

    private static Dictionary<string,string> ParseQuery(Uri uri)
    {
        var result = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Reads OriginalString rather than Uri.Query, so the raw percent-encoded text reaches
        // Decode unchanged. The query ends at the first '#' after '?'.
        var query = uri.OriginalString.IndexOf('?'); var fragment = query < 0 ? -1 : uri.OriginalString.IndexOf('#', query + 1);
        var text = query >= 0 ? uri.OriginalString[(query + 1)..(fragment < 0 ? uri.OriginalString.Length : fragment)] : "";
        // Empty segments such as those from "a=1&&b=2" are skipped. "name=" is kept with an empty
        // value.
        foreach (var part in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2); if (pair.Length != 2 || pair[0].Length == 0) throw Invalid("URL option");
            // Names are decoded before lookup. "Latency" and "latency" therefore count as
            // duplicates, as do an encoded and a plain spelling of the same name.
            var name = Decode(pair[0]); if (!Known.Contains(name) || !result.TryAdd(name, Decode(pair[1]))) throw Invalid("unknown or duplicate URL option");
        }
        return result;
    }

    /// <summary>
    /// Validates the destination, then builds the options from the URL query with the endpoint's
    /// own settings taking precedence. Every range or format failure throws InvalidDataException,
    /// and an unresolved required secret throws InvalidOperationException.
    /// </summary>
    internal static SrtOutputOptions Create(LantaNix.Playout.Domain.Outputs.OutputEndpoint endpoint, string? resolvedPassphrase = null, bool requireResolvedSecret = true, bool validateOutboundLocalAddress = false)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (endpoint.Protocol != LantaNix.Playout.Domain.Outputs.OutputProtocol.Srt) throw new ArgumentException("This transport only accepts SRT endpoints.");
        var uri = new Uri(endpoint.Destination);
        if (uri.AbsolutePath is not ("" or "/") || uri.Fragment.Length > 0) throw Invalid("destination path or fragment");
        var query = ParseQuery(uri);
        // These keys are overwritten rather than checked, so URL values for mode, transtype,
        // pkt_size and connect_timeout never reach the options. Because pkt_size is always 1316,
        // payload_size defaults to it.
        query["mode"] = endpoint.SrtMode!.Value.ToString().ToLowerInvariant();
        query["transtype"] = "live"; query["pkt_size"] = "1316"; query["connect_timeout"] = endpoint.ReconnectMaximumMilliseconds.ToString(CultureInfo.InvariantCulture);
        // Milliseconds times 1000, since listen_timeout, latency and timeout are handled in
        // microseconds.
        if (endpoint.SrtMode == SrtConnectionMode.Listener) query["listen_timeout"] = (endpoint.ReconnectMaximumMilliseconds*1000L).ToString(CultureInfo.InvariantCulture);
        if (endpoint.SrtLatencyMilliseconds is { } latency) query["latency"] = (latency*1000L).ToString(CultureInfo.InvariantCulture);
        if (endpoint.SrtStreamId is not null) query["streamid"] = endpoint.SrtStreamId;
        // A resolved passphrase replaces any URL passphrase. A secret reference that may stay
        // unresolved removes the URL passphrase instead of using it.
        if (!string.IsNullOrEmpty(resolvedPassphrase)) query["passphrase"] = resolvedPassphrase;
        else if (endpoint.PassphraseSecretReference is not null && requireResolvedSecret) throw new InvalidOperationException("The endpoint passphrase was not resolved for this run.");
        else if (endpoint.PassphraseSecretReference is not null) query.Remove("passphrase");
        // DnsSafeHost drops the brackets of an IPv6 literal. For a scheme without a default port,
        // Uri.Port is -1 when the URL omits the port.
        var result = new SrtOutputOptions { Host = uri.DnsSafeHost, Port = uri.Port, Mode = endpoint.SrtMode!.Value, ConnectBudgetMilliseconds = endpoint.ReconnectMaximumMilliseconds, ConnectionBudget = TimeSpan.FromMilliseconds(endpoint.ReconnectMaximumMilliseconds), SendBudget = TimeSpan.FromMilliseconds(Math.Max(2000, endpoint.ReconnectMaximumMilliseconds)) };
        try
        {
            // Fixed options are written first, so they precede everything derived from the URL in
            // the pre list.
            result.Int(50,0); if (result.Mode==SrtConnectionMode.Rendezvous) result.Int(12,1); result.Int(21,1);
            // maxbw is stored as an 8-byte long. pbkeylen must be 0, 16, 24 or 32, or -1 to leave
            // it unset.
            NonLive("maxbw", 16); OneOf("pbkeylen", 27, 0, 16, 24, 32);
            // Checked as 10 to 79 UTF-8 bytes by Text.
            if (query.TryGetValue("passphrase", out var passphrase) && passphrase.Length > 0) result.Text(26, passphrase, 10, 79);
            var encryption = query.GetValueOrDefault("passphrase")?.Length > 0 || endpoint.PassphraseSecretReference is not null;
            if (encryption && query.TryGetValue("enforced_encryption", out var enforced) && Number(enforced, "enforced_encryption") == 0) throw Invalid("enforced_encryption");
            Optional("enforced_encryption", 53, maximum: 1);
            Optional("kmrefreshrate", 51); Optional("kmpreannounce", 52);
            var preAnnounce = Current(52, -1);
            // Applies only when kmpreannounce is at least 0. A refresh of 0 counts as 16777216 and
            // a pre-announce of 0 as 4096, and the pre-announce must not exceed (refresh − 1) / 2.
            // For example, refresh 8000 with pre-announce 4000 fails, because 4000 > 3999.
            if (preAnnounce >= 0) { var refresh = Current(51,0); var acceptedRefresh = refresh==0 ? 16777216L : refresh; if ((preAnnounce==0 ? 4096 : preAnnounce) > (acceptedRefresh-1L)/2L) throw Invalid("kmrefreshrate and kmpreannounce combination"); }
            result.EncryptionRequired = encryption;
            if (encryption) { result._pre.RemoveAll(option => option.Id == 53); result.Int(53, 1); }
            // snddropdelay alone accepts -2, which writes nothing, and passes -1 through
            // unchanged.
            Duration("snddropdelay", 32, -2);
            // mss, written as option 0, is read back later by FitsPacketSize through Current(0,
            // 1500).
            Optional("mss", 0, maximum: 1500, valid: value => value >= 76); Optional("ffs", 4, valid: value => value >= 32); Optional("ipttl", 29, maximum: 255, valid: value => value >= 1); Optional("iptos", 30, -1, 255);
            // tsbpddelay, when present, replaces latency, including a value set from the endpoint.
            if (query.TryGetValue("tsbpddelay", out var delay)) query["latency"] = delay;
            Duration("latency", 23); Duration("rcvlatency", 43); Duration("peerlatency", 44);
            // Option 36 always receives the reconnect maximum in milliseconds.
            Optional("tlpktdrop", 31, -1, 1); Optional("nakreport", 33, -1, 1); result.Int(36, endpoint.ReconnectMaximumMilliseconds);
            Optional("sndbuf", 5, -1, int.MaxValue, value => value >= 1); Optional("rcvbuf", 6, -1, int.MaxValue, value => value >= 1);
            Optional("send_buffer_size", 8); Optional("recv_buffer_size", 9); Optional("lossmaxttl", 42);
            if (query.TryGetValue("minversion", out var version))
            {
                const string hexPrefix = "0x";
                bool hex = version.StartsWith(hexPrefix, StringComparison.OrdinalIgnoreCase);
                // Accepts decimal or 0x-prefixed hex. For example, "0x010300" parses to 66304.
                // With AllowHexSpecifier, "0xFFFFFFFF" parses as -1 and writes nothing, while
                // values from 0x80000000 up are negative and rejected.
                if (!int.TryParse(hex ? version[hexPrefix.Length..] : version, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) || value < -1) throw Invalid("minversion");
                if (value is >= 0) result.Int(45, value);
            }
            // The alias is used only when streamid is absent, which includes when the endpoint
            // supplies none.
            if (query.TryGetValue("srt_streamid", out var alias) && !query.ContainsKey("streamid")) query["streamid"] = alias;
            if (query.TryGetValue("streamid", out var streamId)) result.Text(46, streamId, 0, 512);
            if (query.TryGetValue("smoother", out var smoother) && smoother != "live") throw Invalid("smoother"); else if (query.TryGetValue("smoother", out smoother)) result.Text(47, smoother, 1, 16);
            // messageapi is only checked here; option 48 is written as 1 on the next line in every
            // case.
            if (query.TryGetValue("messageapi", out var messageApi) && messageApi is not ("1" or "-1")) throw Invalid("messageapi");
            result.Int(48,1);
            // -1 means the 1316 default. For example, payload 1400 writes 1400 to option 49 but
            // sets MessageBytes to 1316.
            long payload = Number(query.GetValueOrDefault("payload_size", query["pkt_size"]), "payload_size"); if (payload==-1) payload=1316; if (payload is < 188 or > 1456) throw Invalid("payload_size"); result.Int(49, (int)payload); result.MessageBytes=(int)payload/188*188;
            // For example, mss 1000 leaves 956 bytes, so the default 1316-byte message is
            // rejected, while mss 1360 fits exactly.
            if (!result.FitsPacketSize(Current(0,1500))) throw Invalid("MSS and payload_size combination");
            Optional("tsbpd", 22, -1, 1); result._pre.Add(new NativeOption(7, new byte[4]));
            // inputbw and oheadbw go to the post list, so they are applied only when Apply is
            // called with post set.
            result.Int(1, 0); result.Int(2, 0); NonLive("inputbw", 24, post: true); Optional("oheadbw", 25, -1, 100, value => value >= 5, true);
            if (query.TryGetValue("timeout", out var timeout) && Number(timeout, "timeout") is < -1) throw Invalid("timeout");
            else if (query.TryGetValue("timeout", out timeout) && Number(timeout, "timeout") is > 0 and var seconds) { result.SendBudget = TimeSpan.FromTicks(Math.Min(seconds,300000000L)*10L); if (result.Mode != SrtConnectionMode.Listener) result.ConnectionBudget = TimeSpan.FromTicks(Math.Min(seconds, endpoint.ReconnectMaximumMilliseconds * 1000L) * 10L); }
            if (query.TryGetValue("listen_timeout", out var listenTimeout) && Number(listenTimeout, "listen_timeout") is < -1) throw Invalid("listen_timeout");
            else if (query.TryGetValue("listen_timeout", out listenTimeout) && result.Mode == SrtConnectionMode.Listener && Number(listenTimeout, "listen_timeout") is > 0 and var seconds) result.ConnectionBudget = TimeSpan.FromTicks(Math.Min(seconds, endpoint.ReconnectMaximumMilliseconds * 1000L) * 10L);
            if (query.TryGetValue("localaddr", out var local))
            {
                // Rejects blank values and control characters.
                if (string.IsNullOrWhiteSpace(local) || local.Any(char.IsControl)) throw Invalid("localaddr");
                // A socket can only bind an address this machine holds.
                if (validateOutboundLocalAddress && (!System.Net.IPAddress.TryParse(local, out var bind) || !System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(item => item.GetIPProperties().UnicastAddresses).Any(item => item.Address.Equals(bind)))) throw Invalid("localaddr");
                result.LocalAddress = local;
            }
            if (query.TryGetValue("localport", out var localPort))
            {
                // Port 0 is accepted.
                var value = Number(localPort, "localport"); if (value is < 0 or > 65535) throw Invalid("localport"); result.LocalPort = (int)value;
            }
            // Checked after both values are parsed, so either one alone is enough to reject a
            // listener.
            if (result.Mode == SrtConnectionMode.Listener && (result.LocalAddress is not null || result.LocalPort is not null)) throw Invalid("local bind overrides on a listener");
            return result;
        }
        catch { result.Dispose(); throw; }

        // A missing id yields the default NativeOption, whose null Value selects the fallback.
        // Otherwise the stored 4 bytes are read back as an int.
        int Current(int id, int fallback) { var found = result._pre.FirstOrDefault(option => option.Id == id).Value; return found is null ? fallback : BitConverter.ToInt32(found); }
        // -1 acts as "unset": it passes the range check but writes nothing. valid is consulted
        // only for non-negative values, and the maximum keeps the int cast in range.
        void Optional(string name, int option, int minimum=-1, int maximum=int.MaxValue, Func<int,bool>? valid=null, bool post=false)
        { if (!query.TryGetValue(name, out var text)) return; var value = Number(text,name); if (value < minimum || value > maximum || value >= 0 && valid is not null && !valid((int)value)) throw Invalid(name); if (value >= 0) result.Int(option, (int)value, post); }
        // Unlike Optional, this stores the full 8-byte long and has no upper bound.
        void NonLive(string name, int option, int minimum = -1, bool post=false)
        { if (!query.TryGetValue(name, out var text)) return; var value = Number(text,name); if (value < minimum) throw Invalid(name); if (value >= 0) (post ? result._post : result._pre).Add(new NativeOption(option, BitConverter.GetBytes(value))); }
        // Converts microseconds to milliseconds with truncation, so 1500 gives 1 and 999 gives 0.
        // The quotient check keeps the checked cast from overflowing, and 0 and -1 pass through
        // unchanged.
        void Duration(string name, int option, int minimum = -1)
        { if (!query.TryGetValue(name, out var text)) return; var value = Number(text,name); if (value < minimum || value/1000 > int.MaxValue) throw Invalid(name); if (value >= 0 || name == "snddropdelay" && value == -1) result.Int(option, checked(value > 0 ? (int)(value / 1000) : (int)value)); }
        void OneOf(string name, int option, params int[] values) => Optional(name, option, valid: value => values.Contains(value));
    }

    /// <summary>
    /// Stores 4 bytes in machine byte order.
    /// </summary>
    private void Int(int option, int value, bool post = false) => (post ? _post : _pre).Add(new NativeOption(option, BitConverter.GetBytes(value)));

    internal bool FitsPacketSize(int maximumSegmentSize)
    {
        return MessageBytes <= maximumSegmentSize - PacketHeaderBytes;
    }

    /// <summary>
    /// Cancellation is checked around each Set. A cancelled token or a failing Set stops midway,
    /// and options earlier in the list will already have been passed to the socket.
    /// </summary>
    internal void Apply(SrtNativeSocket socket, bool post, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (var option in post ? _post : _pre)
        {
            token.ThrowIfCancellationRequested();
            socket.Set(option.Id, option.Value);
            token.ThrowIfCancellationRequested();
        }
    }

    private void Text(int option, string value, int minimumBytes, int maximumBytes)
    {
        // Strict encoding turns a lone surrogate into InvalidDataException.
        byte[] bytes; try { bytes = Utf8.GetBytes(value); } catch (EncoderFallbackException) { throw Invalid("text encoding"); }
        // The limits count UTF-8 bytes, not characters. A rejected value's bytes are zeroed before
        // throwing, since they may hold a passphrase.
        if (bytes.Length < minimumBytes || bytes.Length > maximumBytes || value.Contains('\0')) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); throw Invalid("text length or NUL"); }
        _pre.Add(new NativeOption(option, bytes));
    }

    /// <summary>
    /// Accepts only digits with an optional leading sign; whitespace, separators and hex fail and
    /// throw for the named option.
    /// </summary>
    private static long Number(string value, string option) => long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) ? number : throw Invalid(option);
    private static InvalidDataException Invalid(string option) => new($"Invalid or unsupported SRT {option}; check the output settings.");

    /// <summary>
    /// Percent-decodes byte by byte and then decodes the whole sequence as strict UTF-8. For
    /// example, "%C3%A9" becomes "é", while "%FF" alone fails. '+' stays literal.
    /// </summary>
    private static string Decode(string value)
    {
        var bytes = new List<byte>(value.Length);
        try
        {
        for (int i = 0; i < value.Length; )
        {
            if (value[i] == '%')
            {
                // Needs two characters after '%'. In "a%4" the index 1 plus 2 reaches the length
                // 3, so it throws.
                if (i + 2 >= value.Length || !byte.TryParse(value.AsSpan(i + 1,2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var decoded)) throw Invalid("URL encoding");
                bytes.Add(decoded); i += 3;
            }
            else
            {
                var next = value.IndexOf('%', i); if (next < 0) next = value.Length;
                bytes.AddRange(Utf8.GetBytes(value[i..next])); i = next;
            }
        }
            return Utf8.GetString(bytes.ToArray());
        }
        catch (Exception error) when (error is EncoderFallbackException or DecoderFallbackException) { throw Invalid("URL encoding"); }
    }

    public void Dispose()
    {
        if (_disposed) return; _disposed = true;
        // Runs once. The lists keep their entries, but every value buffer is now zeros.
        foreach (var option in _pre.Concat(_post)) System.Security.Cryptography.CryptographicOperations.ZeroMemory(option.Value);
    }
    private bool _disposed;
    /// <summary>
    /// Value holds the exact bytes passed to the socket: 4 or 8 bytes for numbers, UTF-8 for text.
    /// </summary>
    internal readonly record struct NativeOption(int Id, byte[] Value);
}
