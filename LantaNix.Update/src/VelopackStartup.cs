using Velopack;

namespace LantaNix.Update;

public static class VelopackStartup
{
    /// <summary>
    /// Runs the Velopack process hooks with automatic apply on startup disabled;
    /// a failure is passed to onError.
    /// </summary>
    public static void Run(Action<Exception>? onError = null)
    {
        try
        {
            VelopackApp.Build()
                .SetAutoApplyOnStartup(false)
                .Run();
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
        }
    }
}
