/*
 * Turns a blocked output preflight into a code and a message. The first blocking issue is used, or
 * else the first issue of any severity. Its message is the catalogue sentence for its code, or
 * else its detail.
 */
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Host;

/// <summary>How a blocked output preflight is reported: the first blocking issue names it.</summary>
internal static class OutputPreflightFailure
{
    public static (string Code, string Message) Describe(OutputProgramPreflightException exception)
    {
        var issue = exception.Issues.FirstOrDefault(item => item.Severity == OutputPreflightSeverity.Blocking)
            ?? exception.Issues.FirstOrDefault();
        // With no issues at all, a generic blocked code carries the exception's own message.
        if (issue is null) return ("output.preflight.blocked", exception.Message);
        return (issue.Code, PlayoutCodeText.Catalog.TryGetValue(issue.Code, out var sentence) ? sentence.Text : issue.Detail);
    }
}
