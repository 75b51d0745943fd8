namespace LantaNix.Core.Abstractions.Models;

/// <summary>
/// Lifecycle status tokens of a module.
/// </summary>
public static class ModuleStatus
{
    public const string Stopped = "stopped";
    public const string Starting = "starting";
    public const string Restarting = "restarting";
    public const string Active = "active";
    /// <summary>
    /// Status tokens are compared as strings, so this exact spelling must match wherever the value
    /// is produced or persisted.
    /// </summary>
    public const string Stoping = "stoping";
}
