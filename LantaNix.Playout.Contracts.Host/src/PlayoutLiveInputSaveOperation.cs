namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// A caller-owned idempotency key for an effectful save. The database generation prevents
/// an identical operation id from being treated as a replay after the host reset.
/// </summary>
public sealed record PlayoutLiveInputSaveOperation(string HostId, string DatabaseGeneration, string OperationId)
{
    /// <summary>
    /// Throws ArgumentException on the first bad field, so HostId is checked before the other two.
    /// </summary>
    public void Validate()
    {
        // Host identity is canonical lowercase-hyphenated; generation and operation are
        // generated as lowercase 32-hex. Uppercase or whitespace never silently aliases.
        if (!Guid.TryParseExact(HostId, "D", out var hostGuid) || hostGuid == Guid.Empty || HostId != hostGuid.ToString("D"))
        {
            throw new ArgumentException("Invalid save host identity.");
        }

        // Both fields share the "N" rule: 32 lowercase hex digits with no hyphens or braces.
        foreach (var value in new[] { DatabaseGeneration, OperationId })
        {
            // Round-tripping rejects uppercase input, since ToString("N") always yields lowercase.
            if (!Guid.TryParseExact(value, "N", out var guid) || guid == Guid.Empty || value != guid.ToString("N"))
            {
                throw new ArgumentException("Invalid save operation identity.");
            }
        }
    }
}

/// <summary>
/// Holds the host and generation without an operation id, so it takes no part in Validate.
/// </summary>
public sealed record PlayoutLiveInputSaveContext(string HostId, string DatabaseGeneration);
