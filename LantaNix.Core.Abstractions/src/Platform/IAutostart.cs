/*
 * Contract to enable, disable and query automatic start of the application.
 */
namespace LantaNix.Core.Abstractions.Platform;

public interface IAutostart
{
    bool IsEnabled();
    void Enable(string appPath, string appName);
    void Disable(string appName);
}
