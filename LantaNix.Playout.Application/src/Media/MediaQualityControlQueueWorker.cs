using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Application.Media;

/// <summary>
/// Background queue for durable QC jobs: claims the next queued job, decodes its revision while
/// publishing progress, stores the verdict through <see cref="MediaQualityControlApplicationService"/>
/// and closes the job. Jobs left running by a previous host are queued again at start.
/// </summary>
public sealed class MediaQualityControlQueueWorker : IAsyncDisposable
{
    private static readonly TimeSpan DefaultIdleDelay = TimeSpan.FromSeconds(2);

    private readonly IMediaLibraryRepository _repository;
    private readonly MediaQualityControlApplicationService _service;
    private readonly TimeSpan _idleDelay;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _gate = new();
    private string? _runningJobId;
    private CancellationTokenSource? _runningCancellation;
    private Task _loop = Task.CompletedTask;

    public MediaQualityControlQueueWorker(
        IMediaLibraryRepository repository,
        MediaQualityControlApplicationService service,
        TimeSpan? idleDelay = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _idleDelay = idleDelay ?? DefaultIdleDelay;
    }

    /// <summary>Requeues interrupted jobs, then keeps working the queue until disposed.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _repository.RecoverInterruptedMediaQcJobsAsync(cancellationToken).ConfigureAwait(false);
        _loop = Task.Run(() => RunLoopAsync(_lifetime.Token), CancellationToken.None);
    }

    /// <summary>
    /// Cancels a queued or running job durably. A job this worker is decoding right now is also
    /// stopped, and its late progress or verdict is then refused by the changed job revision.
    /// </summary>
    public async Task<MediaQcJob> CancelAsync(
        string jobId,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        var job = await _repository.CancelMediaQcJobAsync(jobId, expectedRevision, actor, commandId, cancellationToken)
            .ConfigureAwait(false);
        lock (_gate)
        {
            if (string.Equals(_runningJobId, job.Id, StringComparison.Ordinal))
                _runningCancellation?.Cancel();
        }
        return job;
    }

    /// <summary>Works one job; false when the queue was empty.</summary>
    public async Task<bool> ProcessNextAsync(CancellationToken cancellationToken = default)
    {
        var job = await _repository.ClaimNextMediaQcJobAsync(cancellationToken).ConfigureAwait(false);
        if (job is null) return false;
        using var jobCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate)
        {
            _runningJobId = job.Id;
            _runningCancellation = jobCancellation;
        }
        // Every job update compare-and-swaps on the revision and bumps it by one.
        var revision = job.Revision;
        var percent = 0;
        try
        {
            var mode = Enum.Parse<MediaQualityControlMode>(job.Mode, ignoreCase: false);
            var entry = await _service.RequireCheckableAsync(job.AssetId, job.RevisionId, jobCancellation.Token)
                .ConfigureAwait(false);
            var decode = await _service.DecodeAsync(entry, mode, async (reported, token) =>
            {
                // 100 is kept for the stored verdict; repeated or falling figures are not written.
                var next = Math.Clamp(reported, 0, 99);
                if (next <= percent) return;
                await _repository.UpdateMediaQcJobAsync(job.Id, revision, MediaQcJobState.Running, next,
                    cancellationToken: token).ConfigureAwait(false);
                revision++;
                percent = next;
            }, jobCancellation.Token).ConfigureAwait(false);
            await _service.RecordAsync(entry, mode, decode, job.RequestedBy ?? "media-qc-queue", job.Id,
                jobCancellation.Token).ConfigureAwait(false);
            await _repository.UpdateMediaQcJobAsync(job.Id, revision, MediaQcJobState.Completed, 100,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (jobCancellation.IsCancellationRequested
            && !cancellationToken.IsCancellationRequested)
        {
            // Cancelled by the operator; the repository already holds the Cancelled state.
        }
        catch (PlayoutPersistenceConflictException)
        {
            // The job was cancelled or requeued while it ran; its newer state stands.
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            var code = exception is KeyNotFoundException or FileNotFoundException or DirectoryNotFoundException
                ? "media.qc.source_unavailable"
                : "media.qc.failed";
            try
            {
                await _repository.UpdateMediaQcJobAsync(job.Id, revision, MediaQcJobState.Failed, percent, code,
                    exception.Message, cancellationToken).ConfigureAwait(false);
            }
            catch (PlayoutPersistenceConflictException)
            {
            }
        }
        finally
        {
            lock (_gate)
            {
                _runningJobId = null;
                _runningCancellation = null;
            }
        }
        return true;
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            bool processed;
            try
            {
                processed = await ProcessNextAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                // A failed claim (a busy database) is retried after the idle delay rather than
                // ending the queue for the life of the host.
                processed = false;
            }
            if (processed) continue;
            try
            {
                await Task.Delay(_idleDelay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Stops the queue; a job cut off here stays Running and is requeued at next start.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_lifetime.IsCancellationRequested) return;
        _lifetime.Cancel();
        try
        {
            await _loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        _lifetime.Dispose();
    }
}
