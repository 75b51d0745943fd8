/*
 * Builds an RTMP URL with the username and password inserted after the scheme. Instead of leaving
 * it on the command line, ConfigureNative rewrites the arguments so the process reads an ffconcat
 * script from stdin that names the URL and carries forwarded RTMP options. ConfigureNative must
 * run before SendAsync, which writes the script once, closes stdin and zeroes the bytes. Static
 * helpers map known authentication error lines to codes, and codes to user-facing exceptions.
 */
namespace LantaNix.Playout.Infrastructure.Inputs;

using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Engine;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

/// <summary>Sends a private RTMP URL once through stdin; diagnostics remain sanitized.</summary>
internal sealed class PrivateRtmpInput : IDisposable
{
    private readonly string _source;
    private readonly string _privateUri;
    private byte[]? _payload;

    internal PrivateRtmpInput(
        LiveInputExecutionDescriptor descriptor,
        LiveInputAuthenticationCredentials credentials)
    {
        LiveInputAuthenticationRuntime.Validate(descriptor, credentials);
        if (descriptor.Protocol != LiveInputProtocol.Rtmp)
            throw new ArgumentException("RTMP input required.");
        _source = descriptor.SourceUri;
        var authority = _source.IndexOf("://", StringComparison.Ordinal) + 3;
        _privateUri = _source.Insert(authority, credentials.Username + ":" + credentials.Value + "@");
    }

    internal void ConfigureNative(List<string> arguments, ProcessStartInfo startInfo)
    {
        var index = arguments.IndexOf("-i");
        // The argument after "-i" must be exactly this source URI.
        if (index < 0 || index + 1 >= arguments.Count || arguments[index + 1] != _source)
            throw new ArgumentException("The private input belongs to another source.");
        var config = new StringBuilder("ffconcat version 1.0\nfile ").Append(Quote(_privateUri)).Append('\n');
        string[] forwarded = ["-rtmp_live", "-rtmp_buffer", "-rw_timeout", "-tls_verify", "-ca_file"];
        // Only options before "-i" are scanned. Each match moves its flag and value into the
        // script, and the index shifts back by two. Example: [-rw_timeout, 5000000, -i, src]
        // becomes [-i, src] plus "option rw_timeout '5000000'".
        for (var pair = 0; pair < index; pair++)
            if (forwarded.Contains(arguments[pair], StringComparer.Ordinal))
            {
                // The option's value must also come before "-i".
                if (pair + 1 >= index) throw new ArgumentException("Incomplete RTMP input option.");
                config.Append("option ").Append(arguments[pair][1..]).Append(' ')
                    .Append(Quote(arguments[pair + 1])).Append('\n');
                arguments.RemoveRange(pair, 2);
                index -= 2;
                pair--;
            }
        config.Append("option probesize 1000000\noption analyzeduration 1000000\n");

        // The source is replaced by stdin, and the concat format options go in front of "-i".
        // "-safe 0" lets the script name a URL, and the whitelist limits which protocols that
        // input may open.
        arguments[index + 1] = "pipe:0";
        arguments.InsertRange(index, ["-f", "concat", "-safe", "0", "-protocol_whitelist", "pipe,rtmp,rtmps,tcp,tls,httpproxy"]);
        startInfo.RedirectStandardInput = true;
        // The script bytes contain the credentials and are held only until SendAsync or Dispose.
        _payload = Encoding.UTF8.GetBytes(config.ToString());
    }

    internal async Task SendAsync(Process process, CancellationToken token)
    {
        var payload = _payload ?? throw new InvalidOperationException("The private input was not configured.");
        // Stdin is closed and the payload zeroed even when the write fails or is cancelled.
        try { await process.StandardInput.BaseStream.WriteAsync(payload, token); await process.StandardInput.BaseStream.FlushAsync(token); }
        finally { process.StandardInput.Close(); Dispose(); }
    }

    /// <summary>
    /// Single-quote escaping, for example it's becomes 'it'\''s'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
    /// <summary>
    /// Matching ignores case and returns only a fixed code, never the raw line.
    /// </summary>
    internal static string? SafeDiagnosticCode(string line) =>
        line.Contains("Incorrect username", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("Authentication failed", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("No credentials set", StringComparison.OrdinalIgnoreCase)
            ? "engine.live.authentication_failed"
            : line.Contains(
                "Unknown connect error (unsupported authentication method?)",
                StringComparison.OrdinalIgnoreCase)
                ? "engine.live.authentication_unavailable"
                : null;
    internal static PreparedMediaSourceException? FailureFromDiagnostics(string detail) => detail switch
    {
        "engine.live.authentication_failed" => new(detail, "The source did not accept the login or password. Check the input access settings."),
        "engine.live.authentication_unavailable" => new(detail, "The RTMP server requires an unsupported authentication method."),
        _ => null,
    };
    public override string ToString() => "PrivateRtmpInput ([redacted])";
    /// <summary>
    /// Exchange makes the zeroing happen once even if Dispose runs concurrently with SendAsync's
    /// own call.
    /// </summary>
    public void Dispose() { var payload = Interlocked.Exchange(ref _payload, null); if (payload is not null) CryptographicOperations.ZeroMemory(payload); }
}
