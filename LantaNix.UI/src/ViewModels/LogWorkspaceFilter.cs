/*
 * Defines three log filters; All is zero, the enum's default value.
 */
namespace LantaNix.UI.ViewModels;

public enum LogWorkspaceFilter
{
    All,
    Transcoder,
    Playout
}
