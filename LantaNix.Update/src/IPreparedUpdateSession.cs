/*
 * Contract for a prepared update helper that is committed once and disposed.
 */
namespace LantaNix.Update;

internal interface IPreparedUpdateSession : IDisposable
{
    bool CommitAttempted { get; }
    void Commit();
}
