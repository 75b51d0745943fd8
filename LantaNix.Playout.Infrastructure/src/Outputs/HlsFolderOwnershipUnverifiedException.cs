namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Fail closed and preserve the folder for inspection.
/// </summary>
public sealed class HlsFolderOwnershipUnverifiedException(string folder, Exception inner)
    : IOException(null, inner)
{
    public string Folder { get; } = folder;
}
