namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Prevents startup from displacing an active writer.
/// </summary>
public sealed class HlsFolderInUseException(string folder, Exception inner)
    : IOException(null, inner)
{
    public string Folder { get; } = folder;
}

/// <summary>
/// Raised when the folder could not be created or locked for a reason other than another writer.
/// </summary>
public sealed class HlsFolderUnavailableException(string folder, Exception inner)
    : IOException(null, inner)
{
    public string Folder { get; } = folder;
}
