using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Core.Abstractions.Models;

namespace LantaNix.Core.Abstractions.Services;

/// <summary>
/// Long-term store for per-module process output lines.
/// </summary>
public interface IProcessOutputLogger : System.IDisposable
{
    /// <summary>Prepares the store for use.</summary>
    void Initialize();

    /// <summary>
    /// Queries stored process output lines.
    /// </summary>
    Task<List<ProcessOutputEntry>> QueryAsync(ProcessOutputQuery query, CancellationToken ct = default);

    /// <summary>Distinct module IDs that have recorded output.</summary>
    IReadOnlyList<(string ModuleId, string ModuleName)> GetKnownModules();
}
