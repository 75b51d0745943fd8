namespace LantaNix.Update;

/// <summary>
/// The updater failed but left the installation untouched, so no recovery is needed and the
/// running version stays.
/// </summary>
public sealed class UpdateNotAppliedException(int exitCode)
    : Exception($"Updater exited with code {exitCode} without changing the installation.")
{
    public int ExitCode { get; } = exitCode;
}
