/*
 * Nested private records describe a channel start: a request whose every field is optional, and
 * the resolved context built for it, carrying the execution plan, starting frame, fallback and
 * slate sources, output routes, per-input live credentials, event titles and advertising blocks.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Engine;
using Serilog;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    private sealed partial record ValidationOutcome;

    private sealed record ChannelStartContext(
        DateOnly BroadcastDate,
        ExecutionPlan Plan,
        long StartingPlanFrame,
        ResolvedScheduleSource Fallback,
        ResolvedScheduleSource Slate,
        IReadOnlyList<OutputVariantRoute> Routes,
        IReadOnlyDictionary<string, string> LiveInputSecrets,
        IReadOnlyDictionary<string, LiveInputAuthenticationCredentials> LiveInputAuthentication,
        IReadOnlyDictionary<string, LiveInputCertificateAuthorities> LiveInputCertificateAuthorities,
        IReadOnlyDictionary<string, string> EventTitles,
        IReadOnlyList<AdvertisingBlock> AdvertisingBlocks,
        int? MovingPreviewPort = null,
        bool WaitsForPublishedPlan = false)
    {
        /// <summary>
        /// Not a positional parameter, so it is set only through an object initializer or a with
        /// expression and is left out of the generated Deconstruct.
        /// </summary>
        public OwnershipTransferProgramme PublishedProgramme { get; init; }
    }

    /// <summary>
    /// Groups schedule events by their ids under one block.
    /// </summary>
    private sealed record AdvertisingBlock(
        string Id,
        string Name,
        IReadOnlyList<string> EventIds,
        bool IsArmed);

    /// <summary>
    /// Because every parameter has a default, new StartContextRequest() means no date or frame
    /// override, keeps clock synchronization, and does not ignore the published plan.
    /// </summary>
    private sealed record StartContextRequest(
        DateOnly? BroadcastDate = null,
        long? FrameOverride = null,
        bool IgnorePublishedPlan = false,
        IReadOnlyList<OutputVariantRoute>? ReuseRoutes = null,
        int? MovingPreviewPort = null,
        bool PreserveClockSynchronization = true,
        bool SlateWhenUnpublished = false);
}
