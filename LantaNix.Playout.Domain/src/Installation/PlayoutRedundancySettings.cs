/*
 * Holds a host's redundancy configuration as an immutable record whose constructor trims and
 * checks every address, port and interval, throwing ArgumentException or
 * ArgumentOutOfRangeException on bad input. Only Role, ListenerEnabled and ReplicationEnabled have
 * init accessors, so a with expression can change those three while the validated addresses, ports
 * and interval are carried over unchanged from the source instance. Deconstruct returns the values
 * in constructor order, so positional patterns line up with the constructor.
 */
namespace LantaNix.Playout.Domain.Installation;

public sealed record PlayoutRedundancySettings
{
    public const int DefaultPort = 8787;
    public const int MinimumIntervalSeconds = 10;
    public const int MaximumIntervalSeconds = 3600;
    public const string SecretReference = "redundancy:default:preshared-key";
    public const int MinimumKeyLength = 16;
    /// <summary>
    /// 900 seconds lies inside the 10 to 3600 range enforced by ValidateInterval, so Default passes
    /// its own construction.
    /// </summary>
    public const int DefaultIntervalSeconds = 900;

    /// <summary>
    /// The listener address must be non-empty, so loopback is used here. The peer address may be
    /// empty, which leaves IsStandbyConfigured false.
    /// </summary>
    public static PlayoutRedundancySettings Default { get; } = new(
        PlayoutHostRole.Primary,
        false,
        "127.0.0.1",
        DefaultPort,
        "",
        DefaultPort,
        false,
        DefaultIntervalSeconds);

    /// <summary>
    /// Backing fields are set once by the constructor after validation; the three flag fields can
    /// also be written through init, which needs no check.
    /// </summary>
    private readonly PlayoutHostRole _role;
    private readonly bool _listenerEnabled;
    private readonly bool _replicationEnabled;
    private readonly string _listenerAddress;
    private readonly int _listenerPort;
    private readonly string _peerAddress;
    private readonly int _peerPort;
    private readonly int _replicationIntervalSeconds;
    public PlayoutRedundancySettings(
        PlayoutHostRole Role,
        bool ListenerEnabled,
        string ListenerAddress,
        int ListenerPort,
        string PeerAddress,
        int PeerPort,
        bool ReplicationEnabled,
        int ReplicationIntervalSeconds)
    {
        _role = Role;
        _listenerEnabled = ListenerEnabled;
        _replicationEnabled = ReplicationEnabled;
        // The listener address is validated with allowEmpty false, so an empty or whitespace value
        // throws here, while the peer address below may be empty.
        _listenerAddress = ValidateAddress(ListenerAddress, nameof(ListenerAddress), false);
        _listenerPort = ValidatePort(ListenerPort, nameof(ListenerPort));
        _peerAddress = ValidateAddress(PeerAddress, nameof(PeerAddress), true);
        _peerPort = ValidatePort(PeerPort, nameof(PeerPort));
        _replicationIntervalSeconds = ValidateInterval(ReplicationIntervalSeconds);
    }


    public PlayoutHostRole Role { get => _role; init => _role = value; }
    public bool ListenerEnabled { get => _listenerEnabled; init => _listenerEnabled = value; }
    public bool ReplicationEnabled { get => _replicationEnabled; init => _replicationEnabled = value; }
    public string ListenerAddress => _listenerAddress;
    public int ListenerPort => _listenerPort;
    public string PeerAddress => _peerAddress;
    public int PeerPort => _peerPort;
    public int ReplicationIntervalSeconds => _replicationIntervalSeconds;

    /// <summary>
    /// Both conditions must hold: Default with only Role changed to Standby still reports false,
    /// because its peer address is empty.
    /// </summary>
    public bool IsStandbyConfigured => Role == PlayoutHostRole.Standby &&
        !string.IsNullOrWhiteSpace(PeerAddress);

    public void Deconstruct(
        out PlayoutHostRole Role,
        out bool ListenerEnabled,
        out string ListenerAddress,
        out int ListenerPort,
        out string PeerAddress,
        out int PeerPort,
        out bool ReplicationEnabled,
        out int ReplicationIntervalSeconds)
    {
        Role = this.Role;
        ListenerEnabled = this.ListenerEnabled;
        ListenerAddress = this.ListenerAddress;
        ListenerPort = this.ListenerPort;
        PeerAddress = this.PeerAddress;
        PeerPort = this.PeerPort;
        ReplicationEnabled = this.ReplicationEnabled;
        ReplicationIntervalSeconds = this.ReplicationIntervalSeconds;
    }

    private static string ValidateAddress(string value, string name, bool allowEmpty)
    {
        string text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            if (!allowEmpty)
            {
                throw new ArgumentException("An address is required.", name);
            }

            return string.Empty;
        }

        // The 255 limit applies to the trimmed text, so surrounding padding does not count toward
        // it.
        if (text.Length > 255)
        {
            throw new ArgumentException("An address is limited to 255 characters.", name);
        }

        return text;
    }

    private static int ValidatePort(int port, string name)
    {
        // Both ends are inclusive: 1 and 65535 pass, while 0 or 65536 throws with the failing
        // parameter's name.
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(name, port, "A port must be between 1 and 65535.");
        }

        return port;
    }

    private static int ValidateInterval(int seconds)
    {
        // Bounds are inclusive: 10 and 3600 pass, 9 or 3601 throws.
        if (seconds is < MinimumIntervalSeconds or > MaximumIntervalSeconds)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ReplicationIntervalSeconds),
                seconds,
                $"The replication interval must be between {MinimumIntervalSeconds} and {MaximumIntervalSeconds} seconds.");
        }

        return seconds;
    }
}
