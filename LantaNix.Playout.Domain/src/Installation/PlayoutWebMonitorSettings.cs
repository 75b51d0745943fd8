/*
 * Holds the web monitor's enable flag, bind address and port as an immutable record whose
 * constructor normalises the address and range-checks the port. RequiresToken is computed from the
 * stored address on each read rather than stored, so it always agrees with BindAddress.
 */
namespace LantaNix.Playout.Domain.Installation;

public sealed record PlayoutWebMonitorSettings
{
    public const int DefaultPort = 8788;
    public const string Loopback = "127.0.0.1";
    public const string SecretReference = "monitor:default:token";
    public const int MinimumTokenLength = 16;

    public static PlayoutWebMonitorSettings Default { get; } = new(false, Loopback, DefaultPort);

    private readonly bool _enabled;
    private readonly string _bindAddress;
    private readonly int _port;
    public PlayoutWebMonitorSettings(bool Enabled, string BindAddress, int Port)
    {
        _enabled = Enabled;
        _bindAddress = ValidateAddress(BindAddress);
        _port = ValidatePort(Port);
    }


    public bool Enabled { get => _enabled; init => _enabled = value; }
    public string BindAddress => _bindAddress;
    public int Port => _port;

    public bool RequiresToken => !string.Equals(BindAddress, Loopback, StringComparison.Ordinal) &&
        !string.Equals(BindAddress, "localhost", StringComparison.OrdinalIgnoreCase);

    public void Deconstruct(out bool Enabled, out string BindAddress, out int Port)
    {
        Enabled = this.Enabled;
        BindAddress = this.BindAddress;
        Port = this.Port;
    }

    private static string ValidateAddress(string value)
    {
        string address = (value ?? string.Empty).Trim();
        // An empty or whitespace address falls back to loopback instead of throwing, so the record
        // never holds an empty bind address and RequiresToken is false in that case.
        if (address.Length == 0)
        {
            return Loopback;
        }

        if (address.Length > 255)
        {
            throw new ArgumentException("An address is limited to 255 characters.",
                nameof(BindAddress));
        }

        return address;
    }

    private static int ValidatePort(int port)
    {
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(Port), port,
                "A port must be between 1 and 65535.");
        }

        return port;
    }
}
