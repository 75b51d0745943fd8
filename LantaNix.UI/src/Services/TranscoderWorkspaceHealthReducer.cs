/*
 * Counts every non-group module into buckets by its reported status, its licence block and the
 * operator's desired state, then picks one workspace state from those counts by a fixed priority
 * and maps that state to a severity. Status matching ignores case, and a null status is handled
 * like any unrecognised one. The snapshot carries the counts, the time passed in and a
 * localisation key built from the state's name.
 */
using System;
using System.Collections.Generic;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Services;

/// <summary>What the health reducer needs to know about one catalog entry.</summary>
public sealed record ModuleHealthInput(
    string Id,
    bool IsGroup,
    bool IsLicenseBlocked,
    string Status,
    ModuleIntent Intent);

/// <summary>
/// Folds the module list into one transcoder workspace status: what runs against what the
/// operator wants running, what is on its way, and what is down although it should run.
/// </summary>
public static class TranscoderWorkspaceHealthReducer
{
    public static WorkspaceHealthSnapshot Reduce(IEnumerable<ModuleHealthInput> modules, DateTimeOffset now, string? navigateTarget)
    {
        // expected counts modules that should be running: every running one, plus those the
        // operator wants running that are starting, stopped or in an unknown status.
        int configured = 0, active = 0, expected = 0, stopped = 0, blocked = 0, transition = 0, unknown = 0, errors = 0;
        foreach (var module in modules)
        {
            // Groups hold no process of their own.
            if (module.IsGroup) continue;
            configured++;
            // A licence-blocked module counts as configured but enters no other bucket, so it
            // never causes Error or Transition; it can only raise the severity of an otherwise
            // calm result to Warning.
            if (module.IsLicenseBlocked) { blocked++; continue; }

            var wantsRunning = module.Intent.DesiredState == ModuleDesiredState.Running;
            // Whether a command is still pending is judged at the time passed in, so the same
            // module list can reduce differently at a later time.
            var pending = module.Intent.HasLivePendingCommand(now);
            switch ((module.Status ?? "").ToLowerInvariant())
            {
                case "active":
                case "running":
                    active++;
                    expected++;
                    // A running module the operator wants stopped, with a command still pending,
                    // counts as both active and in transition.
                    if (pending && !wantsRunning) transition++;
                    break;
                case "starting":
                case "restarting":
                case "stopping":
                case "stoping":
                    transition++;
                    if (wantsRunning) expected++;
                    break;
                case "stopped":
                    // A stopped module that should run is a transition while a command is pending
                    // and an error once none is; a stopped module nobody wants running only adds
                    // to stopped.
                    if (!wantsRunning) stopped++;
                    else if (pending) { transition++; expected++; }
                    else { errors++; expected++; }
                    break;
                default:
                    // Any other status, including null or empty, is an error when the module
                    // should run, and unknown otherwise.
                    if (wantsRunning) { errors++; expected++; }
                    else unknown++;
                    break;
            }
        }

        // The first matching case wins: no configured modules gives Empty, then any error, any
        // transition, any unknown, then no active module gives Stopped. For example, three modules
        // that are all licence-blocked give configured 3, active 0 and so Stopped.
        var state = configured == 0 ? WorkspaceOperationalState.Empty
            : errors > 0 ? WorkspaceOperationalState.Error
            : transition > 0 ? WorkspaceOperationalState.Transition
            : unknown > 0 ? WorkspaceOperationalState.Unknown
            : active == 0 ? WorkspaceOperationalState.Stopped
            : active < expected ? WorkspaceOperationalState.Degraded
            : WorkspaceOperationalState.Running;
        // Empty, Stopped and Running fall to the default arm, where any licence-blocked module
        // lifts Normal to Warning; the all-blocked example above ends Stopped with Warning.
        var severity = state switch
        {
            WorkspaceOperationalState.Error => WorkspaceHealthSeverity.Critical,
            WorkspaceOperationalState.Degraded => WorkspaceHealthSeverity.Warning,
            WorkspaceOperationalState.Transition => WorkspaceHealthSeverity.Info,
            WorkspaceOperationalState.Unknown => WorkspaceHealthSeverity.Unknown,
            _ => blocked > 0 ? WorkspaceHealthSeverity.Warning : WorkspaceHealthSeverity.Normal
        };
        // For an Error state this gives "workspaceStatusError", and the second key becomes
        // "workspaceStatusErrorDetail".
        var key = "workspaceStatus" + state;
        return new WorkspaceHealthSnapshot(
            WorkspaceKind.Transcoder, severity, state, key, key + "Detail",
            active, expected, configured, stopped, blocked, transition, unknown,
            blocked, errors, now, navigateTarget);
    }
}
