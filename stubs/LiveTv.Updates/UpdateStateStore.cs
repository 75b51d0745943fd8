// Stand-in for the outside LiveTv.Updates library: the update state file (skip, remind, last check,
// pending install, heartbeat), kept as JSON. Written from its callers in LantaNix.Update.
using System.Text.Json;

namespace LiveTv.Updates;

public sealed class UpdateState
{
    public DateTimeOffset? LastSuccessfulCheckUtc { get; set; }
    public DateTimeOffset? FirstFailureUtc { get; set; }
    public DateTimeOffset? RemindAfterUtc { get; set; }
    public DateTimeOffset? LastHeartbeatUtc { get; set; }
    public string? SkippedVersion { get; set; }
    public string? PendingInstall { get; set; }

    internal UpdateState Copy() => (UpdateState)MemberwiseClone();
}

public sealed class UpdateStateStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private UpdateState? _current;

    public UpdateStateStore(string path) => _path = path;

    /// <summary>A copy of the stored state; a missing or unreadable file gives a fresh state.</summary>
    public UpdateState Load()
    {
        lock (_gate)
            return (_current ??= Read()).Copy();
    }

    /// <summary>Changes the state and writes it through a temporary file, so a crash keeps the old file whole.</summary>
    public void Update(Action<UpdateState> change)
    {
        lock (_gate)
        {
            var next = (_current ??= Read()).Copy();
            change(next);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(next));
            File.Move(temp, _path, overwrite: true);
            _current = next;
        }
    }

    private UpdateState Read()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(_path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return new UpdateState();
        }
    }
}
