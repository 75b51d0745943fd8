/*
 * An exception that carries the output preflight issues that blocked channel preparation, so
 * callers can inspect each issue.
 */
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Engine;

public sealed class OutputProgramPreflightException : InvalidOperationException
{
    public OutputProgramPreflightException(IReadOnlyList<OutputPreflightIssue> issues)
        : base("Output preflight blocked channel preparation.")
    {
        Issues = issues;
    }

    public IReadOnlyList<OutputPreflightIssue> Issues { get; }
}
