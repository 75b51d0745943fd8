using LantaNix.Core.Abstractions.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.Platform.Windows;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the platform services as singletons: process and job managers, autostart, system
    /// monitor and device enumerator. The process manager keeps its PID file in dataPath.
    /// </summary>
    public static IServiceCollection AddWindowsPlatform(this IServiceCollection services, string dataPath)
    {
        services.AddSingleton<IProcessManager>(_ => new WindowsProcessManager(dataPath));
        services.AddSingleton<IJobManager, WindowsJobManager>();
        services.AddSingleton<IAutostart, WindowsAutostart>();
        services.AddSingleton<ISystemMonitor, WindowsSystemMonitor>();
        services.AddSingleton<IDeviceEnumerator, WindowsDeviceEnumerator>();
        return services;
    }
}
