using System.Collections.Concurrent;
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Host;

/// <summary>Per-channel command serialisation for the Host IPC surface.</summary>
internal sealed class IpcCommandGates
{
    public enum Scope
    {
        None,
        Channel,
        Global,
    }

    private sealed class Release : IDisposable
    {
        private SemaphoreSlim _gate;
        private IDisposable _admission;
        private int _released;

        public Release(SemaphoreSlim gate, IDisposable admission)
        {
            _gate = gate;
            _admission = admission;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _gate.Release();
                _admission.Dispose();
            }
        }
    }

    private readonly SemaphoreSlim _global = new(1, 1);
    private readonly AsyncMutationBarrier _mutations = new();
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _channels =
        new(StringComparer.Ordinal);

    public static Scope ScopeOf(IpcRequestKind kind) => kind switch
    {
        IpcRequestKind.Export or IpcRequestKind.Import => Scope.Global,

        IpcRequestKind.Arm or IpcRequestKind.Cue or
        IpcRequestKind.Take or IpcRequestKind.Reconcile or IpcRequestKind.StagedPlan or
        IpcRequestKind.ReplacePlan or IpcRequestKind.LoadMedia or IpcRequestKind.ClearNext or
        IpcRequestKind.Pause or IpcRequestKind.Resume or IpcRequestKind.Halt or
        IpcRequestKind.Recover or IpcRequestKind.TriggerFailover or
        IpcRequestKind.ResetFailover or
        IpcRequestKind.WebPageCue or IpcRequestKind.SlateCue or
        IpcRequestKind.SlateCut or IpcRequestKind.CrawlCue or
        IpcRequestKind.AdCueClip or IpcRequestKind.AdRejectClip or
        IpcRequestKind.DigitalMediaScan or IpcRequestKind.DigitalMediaProbe or
        IpcRequestKind.DigitalMediaImport or IpcRequestKind.DigitalMediaLoad or
        IpcRequestKind.DigitalMediaRefresh or
        IpcRequestKind.LiveInputStart or IpcRequestKind.LiveInputStop or
        IpcRequestKind.LiveInputOverride or IpcRequestKind.LiveInputReturn => Scope.Channel,

        IpcRequestKind.Snapshot or IpcRequestKind.Reachability or
        IpcRequestKind.Register or IpcRequestKind.Replace or IpcRequestKind.Remove or
        IpcRequestKind.ValidateSchedule or IpcRequestKind.SlateConfigure or
        IpcRequestKind.CrawlConfigure or
        IpcRequestKind.CreditCatalogue or IpcRequestKind.CreditImport or
        IpcRequestKind.CreditPreview or IpcRequestKind.CreditConfigure or
        IpcRequestKind.CreditCue or IpcRequestKind.CreditConfirm or IpcRequestKind.CreditCancel or
        IpcRequestKind.CreditCommit or IpcRequestKind.CreditLearn or IpcRequestKind.CreditRemove or
        IpcRequestKind.CreditReplace or IpcRequestKind.CreditSchedule or
        IpcRequestKind.WebPageConfigure or IpcRequestKind.AdConfigure or
        IpcRequestKind.DigitalMediaConfigure or IpcRequestKind.FailoverConfigure or
        IpcRequestKind.OutputConfigure or IpcRequestKind.PresentationConfigure or
        IpcRequestKind.HostSettings or IpcRequestKind.ChannelSettings or
        IpcRequestKind.ScheduleConfigure or IpcRequestKind.RetentionConfigure => Scope.Global,

        IpcRequestKind.AudioMeterSubscribe => Scope.Global,

        IpcRequestKind.SpeakerConfigure => Scope.Channel,

        IpcRequestKind.SpeakerCue => Scope.Channel,

        IpcRequestKind.ScteMarkerIngress => Scope.Channel,

        IpcRequestKind.SpeakerMeterSubscribe => Scope.Global,

        IpcRequestKind.ScteConfigure => Scope.Global,

        IpcRequestKind.ScteMarkerQueue => Scope.Global,

        IpcRequestKind.AudioConfigure => Scope.Global,

        IpcRequestKind.MulticastDestinationAdd or
        IpcRequestKind.MulticastDestinationUpdate or IpcRequestKind.MulticastDestinationRemove or
        IpcRequestKind.MulticastDestinationConfiguration or
        IpcRequestKind.LiveInputConfigure or IpcRequestKind.LiveInputClear or
        IpcRequestKind.LiveInputCatalogue or IpcRequestKind.LiveInputProbe => Scope.Global,

        IpcRequestKind.BrandingConfigure => Scope.Global,

        IpcRequestKind.StorageConfigure => Scope.Global,

        IpcRequestKind.PowerDown => Scope.Channel,

        IpcRequestKind.DiagnosticsExport => Scope.Global,

        IpcRequestKind.Diagnostics => Scope.None,

        _ => Scope.None,
    };

    public static string? ChannelIdOf(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var property in payload.EnumerateObject())
        {
            if (property.Name.Equals("channelId", StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind == JsonValueKind.String &&
                    property.Value.GetString() is { Length: > 0 } value
                    ? value
                    : null;
            }
        }

        return null;
    }

    public async Task<IDisposable?> AcquireAsync(
        IpcRequestKind kind,
        JsonElement payload,
        CancellationToken cancellationToken,
        string? resolvedChannelId = null)
    {
        var scope = ScopeOf(kind);
        if (scope == Scope.None)
        {
            return null;
        }

        SemaphoreSlim gate;
        if (scope == Scope.Channel && (resolvedChannelId ?? ChannelIdOf(payload)) is { } channelId)
        {
            gate = _channels.GetOrAdd(
                channelId,
                static _ => new SemaphoreSlim(1, 1));
        }
        else
        {
            gate = _global;
        }

        IDisposable admission = kind is IpcRequestKind.SlateConfigure or
            IpcRequestKind.LiveInputConfigure or IpcRequestKind.LiveInputClear
            ? await _mutations.EnterExclusiveAsync(cancellationToken)
            : await _mutations.EnterSharedAsync(cancellationToken);
        try
        {
            await gate.WaitAsync(cancellationToken);
            return new Release(gate, admission);
        }
        catch
        {
            admission.Dispose();
            throw;
        }
    }
}
