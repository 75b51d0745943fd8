namespace LantaNix.Core.Abstractions.Configuration;

/// <summary>
/// Expansion flags for a module card (detail/behavioral group, runtime settings, process output).
/// </summary>
public sealed record ModuleCardExpansionState(
    bool GroupExpanded = false,
    bool SettingsExpanded = false,
    bool OutputExpanded = false);
