/*
 * Defines five health severities; Normal is default, Unknown is last.
 */
namespace LantaNix.UI.ViewModels;

public enum WorkspaceHealthSeverity
{
    Normal,
    Info,
    Warning,
    Critical,
    Unknown
}
