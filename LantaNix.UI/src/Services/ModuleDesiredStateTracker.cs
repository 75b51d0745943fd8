using System.Collections.Concurrent;

namespace LantaNix.UI.Services;

/// <summary>
/// A command the UI has sent but the module has not confirmed. It is remembered with its
/// deadline solely so the UI can stop presenting an unresolved command as current.
/// </summary>
/// <param name="Kind">Whether the pending command is a start or a stop.</param>
/// <param name="CommandId">The command id the UI generated.</param>
/// <param name="Deadline">When the UI stops waiting for a module-side confirmation.</param>
public sealed record ModulePendingCommand(
    ModuleCommandKind Kind,
    string CommandId,
    DateTimeOffset Deadline);

/// <summary>
/// The module's current desired state plus the command, if any, the UI has sent that the
/// module has not yet confirmed it reached that state.
/// </summary>
/// <param name="DesiredState">What the UI last asked the module to be.</param>
/// <param name="Pending">
/// Non-null only while a start or stop has been accepted but the UI has not seen it settled yet.
/// </param>
public sealed record ModuleIntent(
    ModuleDesiredState DesiredState,
    ModulePendingCommand? Pending)
{
    /// <summary>
    /// The intent for a module with nothing pending and a <see cref="ModuleDesiredState.Stopped"/>
    /// intent — what any module the tracker has never heard about is assumed to be.
    /// </summary>
    public static readonly ModuleIntent Stopped = new(ModuleDesiredState.Stopped, Pending: null);

    /// <summary>
    /// Whether a command is still pending at <paramref name="now"/>, i.e. its deadline has not passed.
    /// </summary>
    public bool HasLivePendingCommand(DateTimeOffset now) => Pending is not null && Pending.Deadline > now;

    /// <summary>
    /// Whether a pending command has reached or passed its deadline at <paramref name="now"/>.
    /// </summary>
    public bool HasExpiredPendingCommand(DateTimeOffset now) => Pending is not null && Pending.Deadline <= now;
}

/// <summary>
/// The UI's own record of what the operator last asked each catalog module to be, and
/// whether that ask is still pending confirmation. It lets a click on a Start/Stop button
/// be answered at once rather than after a round trip to the module.
/// </summary>
public sealed class ModuleDesiredStateTracker
{
    /// <summary>
    /// How long a pending command may stay unconfirmed before the UI stops presenting it as
    /// pending. This is a UI choice and does not mean the module is ready.
    /// </summary>
    public static readonly TimeSpan DefaultCommandDeadline = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Ordinal comparison means module ids differ by case, so "A" and "a" are tracked as separate
    /// modules.
    /// </summary>
    private readonly ConcurrentDictionary<string, ModuleIntent> _intents = new(StringComparer.Ordinal);

    /// <summary>
    /// A module that was never seen, or was forgotten, reads as stopped with nothing pending; the
    /// method never returns null.
    /// </summary>
    public ModuleIntent Get(string moduleId) =>
        _intents.TryGetValue(moduleId, out var intent) ? intent : ModuleIntent.Stopped;

    /// <summary>
    /// Replaces all tracked intents with ones seeded from a freshly planned module list.
    /// Groups are skipped; a module is desired running only when its autostart is planned
    /// and it is not license-blocked. No seeded intent has a pending command.
    /// </summary>
    public void Restore(IEnumerable<ModuleIntentSeed> modules)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // Clearing first means a module missing from the new list falls back to the default
        // stopped intent.
        _intents.Clear();
        foreach (var module in modules)
        {
            // Groups get no entry of their own, so reading one by id returns the default stopped
            // intent.
            if (module.IsGroup) continue;

            // If an id appears twice, the later seed overwrites the earlier one.
            _intents[module.ModuleId] = new ModuleIntent(
                module.IsLicenseBlocked || !module.AutostartPlanned
                    ? ModuleDesiredState.Stopped
                    : ModuleDesiredState.Running,
                Pending: null);
        }
    }

    /// <summary>
    /// Records that the module accepted a start or stop command — <b>not</b> that it has
    /// reached the corresponding state. The pending command expires after
    /// <paramref name="deadline"/>, or <see cref="DefaultCommandDeadline"/> when none is given.
    /// </summary>
    public void CommandAccepted(
        string moduleId,
        ModuleCommandKind kind,
        string commandId,
        DateTimeOffset now,
        TimeSpan? deadline = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        // Any kind other than Stop is taken as a request to run.
        var desired = kind == ModuleCommandKind.Stop
            ? ModuleDesiredState.Stopped
            : ModuleDesiredState.Running;
        // A newer accepted command replaces the earlier pending one and its deadline. For example,
        // now 12:00:00 with no deadline gives a deadline of 12:00:30.
        _intents[moduleId] = new ModuleIntent(
            desired,
            new ModulePendingCommand(kind, commandId, now + (deadline ?? DefaultCommandDeadline)));
    }

    /// <summary>
    /// Notification that a module rejected a command. It currently changes no state.
    /// </summary>
    public void CommandRejected(string moduleId)
    {
    }

    /// <summary>
    /// Clears the pending flag once the module has reached what the UI asked for.
    /// Desired state is left exactly as it was.
    /// </summary>
    public void Settle(string moduleId, ModuleDesiredState reached)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        var current = Get(moduleId);
        // A state report that differs from the current ask, such as a late "running" after a stop
        // was accepted, leaves the pending command in place.
        if (current.DesiredState != reached) return;
        // Only the pending command is dropped, so the desired state stays as the operator last set
        // it.
        _intents[moduleId] = current with { Pending = null };
    }

    /// <summary>
    /// Notification that a module's autostart setting changed. It currently changes no state.
    /// </summary>
    public void AutostartChanged(string moduleId, bool autostart)
    {
    }

    /// <summary>
    /// Drops a module's tracked intent outright.
    /// </summary>
    public void Forget(string moduleId) => _intents.TryRemove(moduleId, out _);
}

/// <summary>
/// One module's seed for <see cref="ModuleDesiredStateTracker.Restore"/>.
/// </summary>
public sealed record ModuleIntentSeed(
    string ModuleId,
    bool IsGroup,
    bool IsLicenseBlocked,
    bool AutostartPlanned);
