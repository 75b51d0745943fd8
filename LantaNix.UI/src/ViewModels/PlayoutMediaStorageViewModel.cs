using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutMediaStorageViewModel(string Id, string Kind, string Root, bool Enabled, string StateText, string Tone, string SpaceText)
{
    public static PlayoutMediaStorageViewModel FromDto(PlayoutMediaStorageDto storage) => new(
        storage.Id,
        storage.Kind,
        storage.CanonicalRoot,
        storage.Enabled,
        storage.ErrorCode is null ? storage.State : PlayoutHostCodes.Describe(storage.ErrorCode, storage.State),
        !storage.Enabled ? "Muted" : storage.ErrorCode is null ? "Healthy" : "Critical",
        storage is { AvailableBytes: long free, TotalBytes: long total and > 0 }
            ? $"{free / 1_073_741_824d:0.#} / {total / 1_073_741_824d:0.#} GB"
            : string.Empty);
}
