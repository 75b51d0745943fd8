/*
 * Tests the QC application service and its queue worker over a faked repository and faked
 * decoders. A sampled run uses only the sample decoder and stores a run record with the verdict
 * and runtime hash, and it withdraws approval when the verdict blocks. The worker claims a job,
 * writes full-decode progress as revisioned job updates, then completes the job. A job naming a
 * revision that is no longer stored fails without decoding. Fakes throw on any call without a
 * handler, so each test wires only the calls its path needs.
 */
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Application.Media;
using LantaNix.Playout.Domain.Media;
using static LantaNix.Playout.Application.Tests.Fixtures;

namespace LantaNix.Playout.Application.Tests;

public sealed class MediaQualityControlTests
{
    private readonly Fake<IMediaLibraryRepository> _repository = Fake<IMediaLibraryRepository>.Create();
    private readonly Fake<IMediaSampleDecoder> _samples = Fake<IMediaSampleDecoder>.Create();
    private readonly Fake<IMediaFullDecoder> _full = Fake<IMediaFullDecoder>.Create();

    /// <summary>
    /// The runtime hash given here is what stored run records must carry.
    /// </summary>
    private MediaQualityControlApplicationService Service() => new(_repository.Object, _samples.Object, _full.Object, RuntimeSha256);

    /// <summary>
    /// Answers the lookup with the entry and accepts run saves and job updates, while the fake
    /// records their arguments for later checks.
    /// </summary>
    private void Stored(MediaLibraryEntry entry) => _repository
        .On(nameof(IMediaLibraryRepository.GetMediaAsync), _ => Task.FromResult<MediaLibraryEntry?>(entry))
        .On(nameof(IMediaLibraryRepository.SaveMediaQcRunAsync), _ => Task.CompletedTask)
        .On(nameof(IMediaLibraryRepository.UpdateMediaQcJobAsync), _ => Task.CompletedTask);

    /// <summary>
    /// A Full job already Running at progress 0; its trailing 1 is the revision that the first
    /// update compares against.
    /// </summary>
    private static MediaQcJob Job(string revisionId = "revision-1") => new(
        "media-qc-1", "asset-1", revisionId, "Full", MediaQcJobState.Running, 0, null, null, "operator",
        DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1);

    [Fact]
    public async Task A_sampled_run_stores_its_verdict_and_a_blocking_one_withdraws_approval()
    {
        Stored(Entry());
        // The middle sample fails, which makes the run blocking.
        _samples.On(nameof(IMediaSampleDecoder.DecodeAsync),
            _ => Task.FromResult(Decoded(null, Sample(25), Sample(50, "decode.corrupt_frame"), Sample(75))));

        await Service().RunAsync("asset-1", MediaQualityControlMode.Sampled, "operator", "command-1");

        var saved = Assert.Single(_repository.CallsTo(nameof(IMediaLibraryRepository.SaveMediaQcRunAsync)));
        // The save's arguments hold the run record, the approval flag and the audit write, in that
        // order.
        var run = (MediaQcRunRecord)saved[1]!;
        Assert.Equal(("revision-1", MediaQcVerdict.Blocking, RuntimeSha256), (run.RevisionId, run.Verdict, run.RuntimeSha256));
        Assert.Contains("\"coverage\":\"Sampled\"", run.DecodeCoverageJson);
        // Approval is false because the verdict is Blocking.
        Assert.False((bool)saved[2]!);
        Assert.Equal("media.qc.run", ((OperatorAuditWrite)saved[3]!).Action);
        // Sampled mode never touches the full decoder.
        Assert.Empty(_full.Calls);
    }

    [Fact]
    public async Task The_queue_publishes_progress_then_completes_the_job_and_approves_a_clean_file()
    {
        Stored(Entry());
        // The second claim yields null, so the second ProcessNextAsync finds no job and returns
        // false.
        var claims = new Queue<MediaQcJob?>([Job(), null]);
        _repository.On(nameof(IMediaLibraryRepository.ClaimNextMediaQcJobAsync), _ => Task.FromResult(claims.Dequeue()));
        _full.On(nameof(IMediaFullDecoder.DecodeFullAsync), args => DecodeWithProgress(args));
        // Checks that loudness measuring is requested, reports 40 twice and then 100, and returns
        // a decode with loudness on target.
        static async Task<MediaSampleDecodeResult> DecodeWithProgress(object?[] args)
        {
            Assert.True((bool)args[5]!, "A full check measures loudness.");
            var progress = (Func<int, CancellationToken, Task>)args[4]!;
            await progress(40, CancellationToken.None);
            await progress(40, CancellationToken.None);
            await progress(100, CancellationToken.None);
            return Decoded(new MediaLoudness(-23, -3, 6));
        }
        var worker = new MediaQualityControlQueueWorker(_repository.Object, Service());

        Assert.True(await worker.ProcessNextAsync());
        Assert.False(await worker.ProcessNextAsync());

        // Each tuple holds the expected revision, the state and the percent, taken from the second
        // to fourth arguments; the repeated 40 yields only one write.
        var updates = _repository.CallsTo(nameof(IMediaLibraryRepository.UpdateMediaQcJobAsync))
            .Select(args => ((long)args[1]!, (MediaQcJobState)args[2]!, (int)args[3]!)).ToArray();
        // Each write compare-and-swaps the job revision the previous one produced; 100 waits for the verdict.
        Assert.Equal([(1L, MediaQcJobState.Running, 40), (2L, MediaQcJobState.Running, 99), (3L, MediaQcJobState.Completed, 100)], updates);
        var saved = Assert.Single(_repository.CallsTo(nameof(IMediaLibraryRepository.SaveMediaQcRunAsync)));
        // The clean full check is saved with approval true and the measured loudness.
        Assert.True((bool)saved[2]!);
        Assert.Equal(-23, ((MediaQcRunRecord)saved[1]!).Loudness!.IntegratedLufs);
    }

    [Fact]
    public async Task A_job_for_a_replaced_revision_fails_without_decoding()
    {
        // The stored entry is now at revision-2, while the claimed job still names revision-1.
        Stored(Entry("revision-2"));
        _repository.On(nameof(IMediaLibraryRepository.ClaimNextMediaQcJobAsync), _ => Task.FromResult<MediaQcJob?>(Job("revision-1")));

        await new MediaQualityControlQueueWorker(_repository.Object, Service()).ProcessNextAsync();

        var failure = Assert.Single(_repository.CallsTo(nameof(IMediaLibraryRepository.UpdateMediaQcJobAsync)));
        // The failure code travels as the fifth argument of the single job update.
        Assert.Equal((MediaQcJobState.Failed, "media.qc.source_unavailable"), ((MediaQcJobState)failure[2]!, (string)failure[4]!));
        Assert.Empty(_full.Calls);
        Assert.Empty(_repository.CallsTo(nameof(IMediaLibraryRepository.SaveMediaQcRunAsync)));
    }
}
