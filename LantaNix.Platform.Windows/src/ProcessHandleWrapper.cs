using LantaNix.Core.Abstractions.Platform;
using System.Diagnostics;

namespace LantaNix.Platform.Windows;

/// <summary>
/// The <see cref="IProcessHandle"/> that <see cref="WindowsProcessManager.Start"/> hands out: a
/// thin view over the started <see cref="Process"/>. Exited is raised on a thread-pool thread.
/// </summary>
public sealed class ProcessHandleWrapper : IProcessHandle
{
    private readonly Process _process;

    public ProcessHandleWrapper(Process process)
    {
        _process = process;
        _process.Exited += (_, _) => Exited?.Invoke(this, EventArgs.Empty);
        _process.EnableRaisingEvents = true;
    }

    public int Pid => _process.Id;
    public bool HasExited => _process.HasExited;
    public int ExitCode => _process.ExitCode;
    public StreamWriter StandardInput => _process.StandardInput;
    public StreamReader StandardOutput => _process.StandardOutput;
    public StreamReader StandardError => _process.StandardError;
    public Stream StandardOutputBaseStream => _process.StandardOutput.BaseStream;

    public event EventHandler? Exited;

    public void Kill(bool entireProcessTree = false) => _process.Kill(entireProcessTree);

    public Task WaitForExitAsync(CancellationToken ct = default) => _process.WaitForExitAsync(ct);

    public void Dispose() => _process.Dispose();
}
