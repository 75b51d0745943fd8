namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>Severity of one output preflight finding.</summary>
public enum OutputPreflightSeverity
{
    Warning,
    Blocking
}
