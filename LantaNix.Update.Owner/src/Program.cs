/*
 * Entry point for a Windows-only helper that runs only when launched with the single argument
 * "--stdio-v1" and with both standard input and output redirected. It passes those streams and its
 * own base directory to DetachedUpdateOwner.RunAsync. It exits with 2 on a wrong launch, 1 on any
 * exception, and 0 on success.
 */
using LantaNix.Update;

#pragma warning disable CA1303

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (!OperatingSystem.IsWindows() || args.Length != 1 || args[0] != "--stdio-v1"
            || !Console.IsInputRedirected || !Console.IsOutputRedirected)
        {
            Console.Error.WriteLine("This helper must be launched by LantaNix through its private update protocol.");
            return 2;
        }

        try
        {
            // Cancellation is requested two minutes after this source is created.
            using var preparation = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await DetachedUpdateOwner.RunAsync(
                Console.In,
                Console.Out,
                AppContext.BaseDirectory,
                preparation.Token);
            return 0;
        }
        catch (Exception ex)
        {
            // The error report is guarded so that an IOException while writing it still ends in
            // exit code 1.
            try
            {
                Console.Error.WriteLine($"Update owner failed: {ex.GetType().Name}: {ex.Message}");
            }
            catch (IOException)
            {
                // The pipe may already be gone during a forced shutdown; the exit code is sufficient.
            }

            return 1;
        }
    }
}
