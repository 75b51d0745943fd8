/*
 * Wraps a running process with its id, exit state and code, and redirected standard streams,
 * including the raw output stream. It also offers an Exited event, a kill that can take the whole
 * process tree, and an awaitable exit.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.Core.Abstractions.Platform;

public interface IProcessHandle : IDisposable
{
    int Pid { get; }
    bool HasExited { get; }
    int ExitCode { get; }
    StreamWriter StandardInput { get; }
    StreamReader StandardOutput { get; }
    StreamReader StandardError { get; }
    Stream StandardOutputBaseStream { get; }

    event EventHandler? Exited;

    void Kill(bool entireProcessTree = false);
    Task WaitForExitAsync(CancellationToken ct = default);
}
