/*
 * Validates and holds the settings of one output endpoint as an immutable record whose constructor
 * checks its arguments against the chosen protocol and throws on the first rule broken. Fields
 * that belong to one protocol (SRT connection, UDP packet size, MPEG-TS service fields, retention)
 * are refused when given to another. Strings pass through Required or Optional, which trim them
 * and cap their length, and the destination goes through ValidateDestination. RecordingFolder and
 * HlsPlaylistSegments read stored values back and throw when asked of an endpoint of the wrong
 * protocol.
 */
namespace LantaNix.Playout.Domain.Outputs;

public sealed record OutputEndpoint
{
    public OutputEndpoint(
        string id,
        string variantId,
        string name,
        bool enabled,
        bool required,
        OutputProtocol protocol,
        string destination,
        int reconnectInitialMilliseconds,
        int reconnectMaximumMilliseconds,
        OutputFailurePolicy failurePolicy,
        SrtConnectionMode? srtMode = null,
        int? srtLatencyMilliseconds = null,
        string? srtStreamId = null,
        string? passphraseSecretReference = null,
        int? udpPacketSize = null,
        string? mpegTsServiceName = null,
        string? mpegTsProviderName = null,
        int? mpegTsServiceId = null,
        int? mpegTsMuxRateKbps = null,
        int? retentionDays = null,
        long revision = 0,
        bool scte35Enabled = false)
    {
        Id = Required(id, 128, nameof(id));
        VariantId = Required(variantId, 128, nameof(variantId));
        // This runs before the protocol is checked as defined, so an undefined protocol with
        // SCTE-35 on is reported against scte35Enabled rather than as out of range.
        if (scte35Enabled && protocol != OutputProtocol.Udp)
        {
            throw new ArgumentException(
                "SCTE-35 marks can only be inserted into a UDP transport stream.", nameof(scte35Enabled));
        }

        Name = Required(name, 80, nameof(name));
        if (!Enum.IsDefined(protocol))
        {
            throw new ArgumentOutOfRangeException(nameof(protocol));
        }

        // The protocol must already be known to be defined here, because the allowed URI schemes
        // are picked by protocol.
        Destination = ValidateDestination(destination, protocol);

        // The initial delay must be 100 to 60,000 ms, and the maximum must be at least the initial
        // and at most 300,000: an initial of 2,000 allows a maximum from 2,000 to 300,000.
        if (reconnectInitialMilliseconds is < 100 or > 60_000)
        {
            throw new ArgumentOutOfRangeException(nameof(reconnectInitialMilliseconds));
        }

        if (reconnectMaximumMilliseconds < reconnectInitialMilliseconds ||
            reconnectMaximumMilliseconds > 300_000)
        {
            throw new ArgumentOutOfRangeException(nameof(reconnectMaximumMilliseconds));
        }

        if (!Enum.IsDefined(failurePolicy))
        {
            throw new ArgumentOutOfRangeException(nameof(failurePolicy));
        }

        if (protocol == OutputProtocol.Srt)
        {
            // SRT needs a defined connection mode. Latency may be left null, but a given value
            // must be 20 to 8,000 ms; the stream id and passphrase reference stay optional.
            if (srtMode is null || !Enum.IsDefined(srtMode.Value))
            {
                throw new ArgumentException("SRT connection mode is required.", nameof(srtMode));
            }

            if (srtLatencyMilliseconds is < 20 or > 8_000)
            {
                throw new ArgumentOutOfRangeException(nameof(srtLatencyMilliseconds));
            }
        }
        else if (srtMode is not null || srtLatencyMilliseconds is not null ||
            !string.IsNullOrWhiteSpace(srtStreamId) ||
            !string.IsNullOrWhiteSpace(passphraseSecretReference))
        {
            // Blank stream id and passphrase strings count as unset here, so only non-blank values
            // trip this.
            throw new ArgumentException(
                "SRT-only fields cannot be used by another protocol.", nameof(srtMode));
        }

        if (protocol == OutputProtocol.Udp)
        {
            // A null size is refused as well, since its lifted modulo is null, which differs from
            // zero; the store requires a size for every UDP endpoint. A given size must be a whole
            // number of 188-byte packets, e.g. 1316 = 7 x 188.
            if (udpPacketSize is < 188 or > 65_024 || udpPacketSize % 188 != 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(udpPacketSize), "UDP packet size must contain whole 188-byte MPEG-TS packets.");
            }
        }
        else if (udpPacketSize is not null)
        {
            throw new ArgumentException(
                "UDP packet size is only valid for UDP endpoints.", nameof(udpPacketSize));
        }

        // Service fields are allowed for these four protocols and must all be unset for any other.
        // A null id or rate passes, since the relational patterns do not match null.
        if (protocol is OutputProtocol.Srt or OutputProtocol.Udp
            or OutputProtocol.File or OutputProtocol.Hls)
        {
            if (mpegTsServiceId is < 1 or > 65_535)
            {
                throw new ArgumentOutOfRangeException(nameof(mpegTsServiceId));
            }

            // The range is checked before the recording rule below, so an out-of-range rate on a
            // File or HLS endpoint is reported as out of range.
            if (mpegTsMuxRateKbps is < 100 or > 1_000_000)
            {
                throw new ArgumentOutOfRangeException(nameof(mpegTsMuxRateKbps));
            }

            if (protocol is OutputProtocol.File or OutputProtocol.Hls && mpegTsMuxRateKbps is not null)
            {
                throw new ArgumentException(
                    "A recording is not rate-padded.", nameof(mpegTsMuxRateKbps));
            }
        }
        else if (!string.IsNullOrWhiteSpace(mpegTsServiceName) ||
            !string.IsNullOrWhiteSpace(mpegTsProviderName) ||
            mpegTsServiceId is not null ||
            mpegTsMuxRateKbps is not null)
        {
            // The branch covers every protocol outside the four above, not only RTMP.
            throw new ArgumentException(
                "MPEG-TS fields are not valid for RTMP.", nameof(mpegTsServiceName));
        }

        // For File, RetentionDays is a day count of 1 to 3,650. For HLS, the same field is a
        // playlist segment count of 3 to 60. Null passes in both cases.
        if (protocol == OutputProtocol.File)
        {
            if (retentionDays is < 1 or > 3_650)
            {
                throw new ArgumentOutOfRangeException(nameof(retentionDays));
            }
        }
        else if (protocol == OutputProtocol.Hls)
        {
            if (retentionDays is < 3 or > 60)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(retentionDays),
                    "An HLS playlist keeps between 3 and 60 segments.");
            }
        }
        else if (retentionDays is not null)
        {
            throw new ArgumentException(
                "Retention only applies to a recording.", nameof(retentionDays));
        }

        if (revision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }

        Enabled = enabled;
        IsRequired = required;
        Protocol = protocol;
        ReconnectInitialMilliseconds = reconnectInitialMilliseconds;
        ReconnectMaximumMilliseconds = reconnectMaximumMilliseconds;
        FailurePolicy = failurePolicy;
        SrtMode = srtMode;
        SrtLatencyMilliseconds = srtLatencyMilliseconds;
        // Optional turns a blank value into null. Whitespace given for a non-SRT endpoint passed
        // the SRT check above and is stored as null.
        SrtStreamId = Optional(srtStreamId, 512, nameof(srtStreamId));
        PassphraseSecretReference = Optional(passphraseSecretReference, 128, nameof(passphraseSecretReference));
        UdpPacketSize = udpPacketSize;
        MpegTsServiceName = Optional(mpegTsServiceName, 128, nameof(mpegTsServiceName));
        MpegTsProviderName = Optional(mpegTsProviderName, 128, nameof(mpegTsProviderName));
        MpegTsServiceId = mpegTsServiceId;
        MpegTsMuxRateKbps = mpegTsMuxRateKbps;
        RetentionDays = retentionDays;
        Scte35Enabled = scte35Enabled;
        Revision = revision;
    }

    public string Id { get; }

    public string VariantId { get; }

    public string Name { get; }

    public bool Enabled { get; }

    public bool IsRequired { get; }

    public OutputProtocol Protocol { get; }

    public bool Scte35Enabled { get; }

    public string Destination { get; }

    public int ReconnectInitialMilliseconds { get; }

    public int ReconnectMaximumMilliseconds { get; }

    public OutputFailurePolicy FailurePolicy { get; }

    public SrtConnectionMode? SrtMode { get; }

    public int? SrtLatencyMilliseconds { get; }

    public string? SrtStreamId { get; }

    public string? PassphraseSecretReference { get; }

    public int? UdpPacketSize { get; }

    public string? MpegTsServiceName { get; }

    public string? MpegTsProviderName { get; }

    public int? MpegTsServiceId { get; }

    public int? MpegTsMuxRateKbps { get; }

    public int? RetentionDays { get; }

    public long Revision { get; }

    /// <summary>The local folder of a recording endpoint.</summary>
    public string RecordingFolder
    {
        get
        {
            if (Protocol is not (OutputProtocol.File or OutputProtocol.Hls))
            {
                throw new InvalidOperationException("Only a recording endpoint has a folder.");
            }

            return new Uri(Destination).LocalPath;
        }
    }

    /// <summary>
    /// How many segments the playlist keeps; ten unless the endpoint sets it.
    /// </summary>
    public int HlsPlaylistSegments
    {
        get
        {
            if (Protocol != OutputProtocol.Hls)
            {
                throw new InvalidOperationException("Only an HLS endpoint has a playlist window.");
            }

            // HLS reuses RetentionDays as the segment count, so null falls back to ten segments.
            return RetentionDays ?? 10;
        }
    }

    private static string ValidateDestination(string? value, OutputProtocol protocol)
    {
        // Errors from here name the parameter "value", not "destination".
        string destination = Required(value, 2_048, nameof(value));
        if (!Uri.TryCreate(destination, UriKind.Absolute, out Uri? uri))
        {
            throw new ArgumentException("Output destination must be an absolute URI.", nameof(value));
        }

        // A protocol with no entry gets an empty list, so every scheme is refused for it.
        string[] allowed = protocol switch
        {
            OutputProtocol.Srt => ["srt"],
            OutputProtocol.Udp => ["udp"],
            OutputProtocol.Rtmp => ["rtmp", "rtmps"],
            OutputProtocol.File or OutputProtocol.Hls => ["file"],
            _ => []
        };
        // The scheme comparison ignores case.
        if (!allowed.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"Destination scheme does not match {protocol}.", nameof(value));
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new ArgumentException(
                "Credentials must use a secret reference, not URI user info.", nameof(value));
        }

        if (protocol is OutputProtocol.File or OutputProtocol.Hls)
        {
            // Recording destinations are file URIs, and only the path part is kept meaningful.
            if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new ArgumentException(
                    "A recording folder takes no query or fragment.", nameof(value));
            }

            string path = uri.LocalPath;
            // A relative path would depend on the working directory, so it is refused.
            if (!Path.IsPathRooted(path))
            {
                throw new ArgumentException(
                    "A recording folder must be an absolute path.", nameof(value));
            }

            if (path.AsSpan().IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new ArgumentException("The recording folder contains invalid characters.", nameof(value));
            }

            return destination;
        }

        bool portlessRtmp = protocol == OutputProtocol.Rtmp && uri.Port == -1;
        if (string.IsNullOrWhiteSpace(uri.Host) ||
            (!portlessRtmp && uri.Port is < 1 or > 65_535))
        {
            throw new ArgumentException(
                "Output destination must include a host and port.", nameof(value));
        }

        return destination;
    }

    private static string Required(string? value, int maximumLength, string parameterName)
    {
        // Null, empty and whitespace-only values throw. The length is measured after trimming, so
        // padding does not count against the cap.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        string trimmed = value.Trim();
        if (trimmed.Length > maximumLength)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return trimmed;
    }

    /// <summary>
    /// Blank input maps to null instead of throwing; anything else gets the same trim and length
    /// rule as a required value.
    /// </summary>
    private static string? Optional(string? value, int maximumLength, string parameterName) =>
        string.IsNullOrWhiteSpace(value) ? null : Required(value, maximumLength, parameterName);
}
