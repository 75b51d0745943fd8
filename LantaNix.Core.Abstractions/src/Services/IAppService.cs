/*
 * Exposes the app's root, config, state and log paths, the ffmpeg location and the version. It
 * also offers asynchronous startup and shutdown and an autostart toggle.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.Core.Abstractions.Services;

public interface IAppService
{
    string RootPath { get; }
    string ConfigFilePath { get; }
    string StateFilePath { get; }
    string LogsDirectory { get; }
    string FfmpegPath { get; }
    string Version { get; }

    Task InitializeAsync(CancellationToken ct = default);
    Task ShutdownAsync(CancellationToken ct = default);
    void ToggleAutostart(bool enable);
}
