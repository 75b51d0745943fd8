namespace LantaNix.Update;

/// <summary>
/// What the desktop hands the update helper on its standard input (one JSON line): the
/// installation, the verified package and updater, and the identity of the process that must exit
/// before the update is applied.
/// </summary>
internal sealed record DetachedUpdateRequest(
    int ProtocolVersion,
    string InstallationRoot,
    string PackageFileName,
    long PackageSize,
    string PackageSha256,
    string UpdaterSha256,
    string ApplicationId,
    string Version,
    string Channel,
    int ParentProcessId,
    long ParentStartTimeUtcTicks,
    bool TerminateAlreadyValidatedOwner);
