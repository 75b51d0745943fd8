using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace LantaNix.Playout.Host;

/// <summary>
/// A name-addressable shutdown event.
///
/// It lets an administrator stop a host that cannot be reached over IPC,
/// including one running as a service. The DACL grants full control to the
/// host's own account and to the built-in Administrators group.
/// </summary>
internal sealed class HostShutdownSignal : IDisposable
{
    private readonly EventWaitHandle _handle;
    private readonly RegisteredWaitHandle _registration;
    /// <summary>
    /// 0 while live, 1 once disposed; Interlocked makes Dispose run once even when called
    /// concurrently.
    /// </summary>
    private int _disposed;

    private HostShutdownSignal(EventWaitHandle handle, RegisteredWaitHandle registration, string name)
    {
        _handle = handle;
        _registration = registration;
        Name = name;
    }

    /// <summary>The event's name, in the object namespace it lives in.</summary>
    public string Name { get; }

    /// <summary>The machine-wide name of the event.</summary>
    public static string GlobalName(string identity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        return @"Global\" + BareName(identity);
    }

    /// <summary>The session-local name, used when the machine-wide one may not be created.</summary>
    public static string LocalName(string identity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        return @"Local\" + BareName(identity);
    }

    private static string BareName(string identity) =>
        "lantanix-playout-shutdown-" + identity;

    /// <summary>Null off Windows, or when the event could not be created.</summary>
    public static HostShutdownSignal? Create(
        string identity, Action onSignalled, Serilog.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(onSignalled);
        ArgumentNullException.ThrowIfNull(logger);
        // Named events with ACLs exist only on Windows; other platforms rely on IPC or signals.
        if (!OperatingSystem.IsWindows()) { return null; }

        try { return CreateOnWindows(identity, onSignalled, logger); }
        catch (Exception exception)
            when (exception is UnauthorizedAccessException or IOException
                or WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
        {
            // Costs only the ability to stop the host by name; it still stops
            // over IPC or by signal.
            logger.Warning(exception,
                "The Playout host could not create its shutdown event; stop it over IPC or with a signal instead");
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static HostShutdownSignal CreateOnWindows(
        string identity, Action onSignalled, Serilog.ILogger logger)
    {
        // The ACL is applied only when this call creates the event; an existing event keeps its
        // own.
        var acl = new EventWaitHandleSecurity();

        // The host's own account; the world SID only when the process has no user SID.
        acl.AddAccessRule(new EventWaitHandleAccessRule(
            WindowsIdentity.GetCurrent().User
                ?? new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            EventWaitHandleRights.FullControl, AccessControlType.Allow));

        // Administrators may stop the host too, for instance one stuck mid-start.
        acl.AddAccessRule(new EventWaitHandleAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            EventWaitHandleRights.FullControl, AccessControlType.Allow));

        // Global reaches across sessions, which is what a service needs; when
        // that is refused, the session-local name is used instead.
        var name = GlobalName(identity);
        EventWaitHandle handle;
        // Auto-reset, so each signal releases one callback and rearms itself.
        try { handle = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, name, out _, acl); }
        catch (UnauthorizedAccessException exception)
        {
            name = LocalName(identity);
            logger.Warning(exception,
                "The Playout host may not create a machine-wide shutdown event; using {Name} instead", name);
            // A failure here is not caught locally and reaches the handler in Create, which
            // returns null.
            handle = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, name, out _, acl);
        }
        // Clears a signal left on an event that already existed, so a stale request does not stop
        // a fresh host.
        handle.Reset();

        // No timeout and not one-shot, so the callback runs on every signal until Dispose
        // unregisters it.
        var registration = ThreadPool.RegisterWaitForSingleObject(handle,
            (_, timedOut) =>
            {
                if (timedOut) { return; }
                try
                {
                    logger.Information("The Playout host was asked to stop through {Name}", name);
                    // Exceptions are logged here because one escaping a thread-pool callback would
                    // end the process.
                    onSignalled();
                }
                catch (Exception exception)
                {
                    logger.Error(exception,
                        "The Playout host could not begin the shutdown its event asked for");
                }
            }, null, Timeout.InfiniteTimeSpan, executeOnlyOnce: false);

        logger.Information("The Playout host listens for a stop request on {Name}", name);
        return new HostShutdownSignal(handle, registration, name);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }

        // Unregistered before the handle goes, so a signal already scheduled
        // cannot race the dispose and run its callback against a dead event.
        try { _registration.Unregister(waitObject: null!); } catch { }
        try { _handle.Dispose(); } catch { }
    }
}
