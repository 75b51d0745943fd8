using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>L'output variant a envoyer vers ses endpoints de diffusion.</summary>
public sealed record OutputVariantRoute(
    OutputVariant Variant,
    IReadOnlyList<OutputEndpoint> Endpoints,
    IReadOnlyDictionary<string, string>? EndpointSecrets = null,
    FfmpegBurnIn? BurnIn = null);
