using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Host;

/// <summary>
/// Bounded suppression for repeated IPC authentication/quota denials.  The
/// normal per-channel command retention adapter audits accepted/completed
/// outcomes; malformed or hostile clients can generate far more refusals.
/// </summary>
internal sealed class IpcRefusalAuditWindow
{
    internal static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(1);

    private readonly TimeSpan _window;
    private readonly Dictionary<(string Actor, IpcRequestKind Kind, string Code), DateTimeOffset> _seen;
    private readonly object _sync;

    public IpcRefusalAuditWindow(TimeSpan? window = null)
    {
        _window = window ?? DefaultWindow;
        _seen = new Dictionary<(string Actor, IpcRequestKind Kind, string Code), DateTimeOffset>();
        _sync = new object();
    }

    public bool ShouldRecord(
        string actor,
        IpcRequestKind kind,
        string code,
        DateTimeOffset now)
    {
        var key = (actor ?? string.Empty, kind, code ?? string.Empty);
        lock (_sync)
        {
            if (_seen.TryGetValue(key, out var last) && now - last < _window)
            {
                return false;
            }

            _seen[key] = now;
            if (_seen.Count > 4096)
            {
                Prune(now);
            }

            return true;
        }
    }

    private void Prune(DateTimeOffset now)
    {
        foreach (var key in _seen
            .Where(item => now - item.Value >= _window)
            .Select(item => item.Key)
            .ToArray())
        {
            _seen.Remove(key);
        }
    }
}
