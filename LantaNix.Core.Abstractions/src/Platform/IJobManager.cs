/*
 * Creates a job for a process handle and returns it as a disposable.
 */
using System;

namespace LantaNix.Core.Abstractions.Platform;

public interface IJobManager
{
    IDisposable CreateJob(IProcessHandle process);
}
