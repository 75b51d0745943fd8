/*
 * Turns each block of interleaved 16-bit little-endian PCM into stereo level, peak-hold and
 * clipping telemetry. Consume finds the largest sample magnitude per channel in the block. Under
 * one lock it then merges that into decaying level state and held peak state. GetSnapshot reads
 * the same fields under the same lock and converts them to dBFS clamped to [-60, 0]. Mono input
 * feeds both channels, and with more than two channels only the first two are read.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Immutable stereo meter telemetry for the exact decoded audio entering the master cut limiter.</summary>
public sealed record ProgramAudioMeterSnapshot(
    double LeftLevelDbfs,
    double RightLevelDbfs,
    double LeftPeakDbfs,
    double RightPeakDbfs,
    bool IsClipping,
    DateTimeOffset? CapturedAt);

/// <summary>Finalizes raw PCM exactly once and serializes realtime-writer/telemetry-reader access with a lock instead of reporting potentially torn data.</summary>
public sealed class ProgramAudioMeter
{
    /// <summary>
    /// Floor for reported dBFS; silence and anything quieter than -60 dB both map to this value.
    /// </summary>
    private const double MinimumDbfs = -60.0;
    private const double LevelReleaseDbPerSecond = 24.0;
    private const double PeakReleaseDbPerSecond = 12.0;
    private static readonly TimeSpan PeakHold = TimeSpan.FromSeconds(1.5);

    private readonly object _gate = new();
    private double _leftLevel;
    private double _rightLevel;
    private double _leftPeak;
    private double _rightPeak;
    private DateTimeOffset _leftPeakHoldUntil;
    private DateTimeOffset _rightPeakHoldUntil;
    private bool _isClipping;
    private DateTimeOffset? _capturedAt;

    /// <summary>Publishes one complete final PCM frame; a mono source is duplicated and a full-scale residual sample marks clipping.</summary>
    public void Consume(
        ReadOnlySpan<byte> interleavedS16Le,
        int channelCount,
        TimeSpan frameDuration,
        DateTimeOffset capturedAt)
    {
        if (channelCount is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(channelCount));
        if (frameDuration <= TimeSpan.Zero || frameDuration > TimeSpan.FromSeconds(1))
            throw new ArgumentOutOfRangeException(nameof(frameDuration));
        // With channelCount capped at 32, one sample frame spans at most 64 bytes, so the length
        // check below rejects partial frames.
        var bytesPerFrame = checked(channelCount * 2);
        if (interleavedS16Le.Length == 0 || interleavedS16Le.Length % bytesPerFrame != 0)
            throw new ArgumentException("PCM data must contain complete interleaved sample frames.", nameof(interleavedS16Le));

        // Magnitudes start at zero, so an all-silent block yields level 0, which ToDbfs reports as
        // -60.
        var framePeakLeft = 0;
        var framePeakRight = 0;
        for (var offset = 0; offset < interleavedS16Le.Length; offset += bytesPerFrame)
        {
            var left = Magnitude(BinaryPrimitives.ReadInt16LittleEndian(interleavedS16Le[offset..]));
            var right = channelCount == 1
                ? left
                : Magnitude(BinaryPrimitives.ReadInt16LittleEndian(interleavedS16Le[(offset + 2)..]));
            framePeakLeft = Math.Max(framePeakLeft, left);
            framePeakRight = Math.Max(framePeakRight, right);
        }

        // Per-block release factor, for example a 20 ms block gives -0.48 dB, about 0.946, so
        // level falls at 24 dB per second of audio rather than per call.
        var decay = DbToLinear(-LevelReleaseDbPerSecond * frameDuration.TotalSeconds);
        var peakRelease = DbToLinear(-PeakReleaseDbPerSecond * frameDuration.TotalSeconds);
        // Dividing by 32768 makes a short.MinValue sample exactly 1.0, which is 0 dBFS.
        var frameLeftLevel = framePeakLeft / 32768.0;
        var frameRightLevel = framePeakRight / 32768.0;

        lock (_gate)
        {
            // One sample cannot describe time; preserve an existing level while surfacing an immediately higher output.
            _leftLevel = Math.Max(frameLeftLevel, _leftLevel * decay);
            _rightLevel = Math.Max(frameRightLevel, _rightLevel * decay);
            UpdatePeak(frameLeftLevel, capturedAt, peakRelease, ref _leftPeak, ref _leftPeakHoldUntil);
            UpdatePeak(frameRightLevel, capturedAt, peakRelease, ref _rightPeak, ref _rightPeakHoldUntil);
            // Clipping is not held: it reflects only this block, and a magnitude of 32767 or 32768
            // counts.
            _isClipping = framePeakLeft >= short.MaxValue || framePeakRight >= short.MaxValue;
            _capturedAt = capturedAt;
        }
    }

    /// <summary>Copies the current stereo telemetry without blocking realtime audio longer than the normal meter store.</summary>
    public ProgramAudioMeterSnapshot GetSnapshot()
    {
        lock (_gate)
            return new ProgramAudioMeterSnapshot(
                ToDbfs(_leftLevel),
                ToDbfs(_rightLevel),
                ToDbfs(_leftPeak),
                ToDbfs(_rightPeak),
                _isClipping,
                _capturedAt);
    }

    private static void UpdatePeak(
        double value,
        DateTimeOffset capturedAt,
        double release,
        ref double peak,
        ref DateTimeOffset holdUntil)
    {
        // An equal value also restarts the 1.5 s hold, so a sustained level never starts
        // releasing.
        if (value >= peak)
        {
            peak = value;
            holdUntil = capturedAt + PeakHold;
            return;
        }

        // Until the hold expires, lower values leave the peak untouched; afterwards it falls by
        // the release factor but never below the current block.
        if (capturedAt > holdUntil)
            peak = Math.Max(value, peak * release);
    }

    /// <summary>
    /// Math.Abs throws on short.MinValue, so that case maps directly to 32768.
    /// </summary>
    private static int Magnitude(short value) => value == short.MinValue ? short.MaxValue + 1 : Math.Abs(value);
    private static double DbToLinear(double db) => Math.Pow(10.0, db / 20.0);
    /// <summary>
    /// For example, 0.5 gives about -6.02 dBFS, and zero is handled before Log10 so it never yields
    /// negative infinity.
    /// </summary>
    private static double ToDbfs(double value) => value <= 0.0 ? MinimumDbfs : Math.Clamp(20.0 * Math.Log10(value), MinimumDbfs, 0.0);
}
