namespace LantaNix.Core.Abstractions.Services;

/// <summary>
/// Manages periodic automatic restarts of modules that have ScheduledRestartConfig enabled.
/// </summary>
public interface IScheduledRestartService
{
    void Start();
    void Stop();

    /// <summary>Registers or updates the restart schedule for a module.</summary>
    void TrackModule(ScheduledRestartConfig config);

    /// <summary>Removes a module from the tracker (e.g. when the module is deleted).</summary>
    void UntrackModule(string moduleId);

    /// <summary>Returns true if the module's restart interval has elapsed and it is currently running.</summary>
    bool ShouldRestart(string moduleId);

    /// <summary>Updates the last-restart timestamp in-memory after the controller performs the restart.</summary>
    void RecordRestart(string moduleId);
}
