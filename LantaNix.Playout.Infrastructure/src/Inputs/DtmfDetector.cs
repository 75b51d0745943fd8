/*
 * Turns a stream of 16-bit PCM samples into DTMF key sequences. Feed cuts the samples into
 * fixed-size blocks and keeps any partial block across calls. Each full block goes to
 * ProcessBlock, which asks which key is heard, debounces the answer and appends confirmed keys to
 * a shared buffer. After enough idle blocks, Feed returns that buffer. Flush returns it at once,
 * and Reset discards all state.
 */
namespace LantaNix.Playout.Infrastructure.Inputs;

/// <summary>Stateful PCM16 DTMF decoder based on Goertzel filters.
/// A digit is confirmed over consecutive blocks; confirmed digits are collected into a sequence
/// that is emitted after a quiet gap.</summary>
public sealed partial class DtmfDetector
{
    public const int DefaultSampleRate = 8_000;
    /// <summary>
    /// Block length at 8 kHz. The constructor scales it with the sample rate, so a block always
    /// spans about 25.6 ms.
    /// </summary>
    private const int ReferenceBlockSamples = 205;
    private const int ConfirmBlocks = 2, ReleaseBlocks = 2;
    /// <summary>
    /// Idle blocks needed before a sequence is emitted. At 8 kHz, 20 blocks of 205 samples come to
    /// about 512 ms.
    /// </summary>
    private const int SequenceGapBlocks = 20;
    private static readonly double[] LowFrequencies = [697, 770, 852, 941];
    private static readonly double[] HighFrequencies = [1209, 1336, 1477, 1633];
    /// <summary>
    /// Rows follow LowFrequencies and columns follow HighFrequencies, giving the usual keypad
    /// layout.
    /// </summary>
    private static readonly char[,] Digits =
    {
        { '1', '2', '3', 'A' },
        { '4', '5', '6', 'B' },
        { '7', '8', '9', 'C' },
        { '*', '0', '#', 'D' }
    };
    private readonly short[] _block;
    private readonly double[] _coefficients;
    private const double Selectivity = 6;
    private const double NoiseFloorRms = 0.004;
    private int _blockFill, _candidateBlocks, _absentBlocks, _gapBlocks;
    private char _candidate, _held;
    private readonly System.Text.StringBuilder _sequence = new();
    /// <summary>
    /// Set when a key arrives while 64 are already buffered. The whole sequence is then dropped
    /// instead of being returned truncated.
    /// </summary>
    private bool _sequenceOverflow;

    public DtmfDetector(int sampleRate = DefaultSampleRate)
    {
        if (sampleRate is < DefaultSampleRate or > 384_000)
            throw new System.ArgumentOutOfRangeException(nameof(sampleRate));
        // Rounds half away from zero: 16 kHz gives 410 samples, and 44.1 kHz gives 1130.0625, so
        // 1130.
        int samples = checked((int)System.Math.Round(sampleRate * (double)ReferenceBlockSamples / DefaultSampleRate, System.MidpointRounding.AwayFromZero));
        _block = new short[samples];
        _coefficients = new double[8];
        for (int index = 0; index < 4; index++)
        {
            // Goertzel coefficient 2cos(2πf/fs) for each tone: indices 0–3 hold the row tones and
            // 4–7 the column tones.
            _coefficients[index] = 2 * System.Math.Cos(2 * System.Math.PI * LowFrequencies[index] / sampleRate);
            _coefficients[index + 4] = 2 * System.Math.Cos(2 * System.Math.PI * HighFrequencies[index] / sampleRate);
        }
    }

    public System.Collections.Generic.IReadOnlyList<string> Feed(System.ReadOnlySpan<short> samples)
    {
        System.Collections.Generic.List<string>? flushed = null;
        foreach (short sample in samples)
        {
            _block[_blockFill++] = sample;
            if (_blockFill < _block.Length)
                continue;
            // Restarting the fill index after each full block leaves any leftover samples in
            // _block for the next call.
            _blockFill = 0;
            if (ProcessBlock() is { } idle)
                (flushed ??= []).Add(idle);
        }
        return flushed is null ? System.Array.Empty<string>() : flushed;
    }

    public string? Flush()
    {
        if (_sequence.Length == 0)
            return null;
        // An overflowed sequence is cleared like any other, but the caller gets null.
        string? sequence = _sequenceOverflow ? null : _sequence.ToString();
        _sequence.Clear();
        _sequenceOverflow = false;
        _gapBlocks = 0;
        return sequence;
    }

    internal void Reset()
    {
        _blockFill = _candidateBlocks = _absentBlocks = _gapBlocks = 0;
        _candidate = _held = '\0';
        _sequence.Clear();
        _sequenceOverflow = false;
    }

    private string? ProcessBlock()
    {
        char digit = HearDigit();
        // The same non-silent key in consecutive blocks raises the count, capped at ConfirmBlocks.
        // Any other result, silence included, restarts the count.
        if (digit != '\0' && digit == _candidate)
            _candidateBlocks = System.Math.Min(ConfirmBlocks, _candidateBlocks + 1);
        else
        {
            _candidate = digit;
            _candidateBlocks = digit == '\0' ? 0 : 1;
        }
        // A key is appended once, when it is first confirmed. While it keeps sounding, _held
        // equals _candidate, so pressing the same key again is recorded only after the release
        // below clears _held.
        if (_candidateBlocks >= ConfirmBlocks && _held != _candidate)
        {
            _held = _candidate;
            _absentBlocks = 0;
            if (_sequence.Length < 64)
                _sequence.Append(_held);
            else
                _sequenceOverflow = true;
            _gapBlocks = 0;
        }
        else if (_held != '\0')
        {
            // The held key is released after two blocks in a row that do not match it.
            if (digit == _held)
                _absentBlocks = 0;
            else if (++_absentBlocks >= ReleaseBlocks)
                _held = '\0';
        }
        // Counts only silent blocks with no key held. The counter resets only when a key is
        // appended or the sequence is emitted, so these blocks add up since the last key.
        if (_sequence.Length > 0 && _held == '\0' && digit == '\0' && ++_gapBlocks >= SequenceGapBlocks)
        {
            string? flushed = _sequenceOverflow ? null : _sequence.ToString();
            _sequence.Clear();
            _sequenceOverflow = false;
            _gapBlocks = 0;
            return flushed;
        }
        return null;
    }

    private double GoertzelPower(double coefficient)
    {
        double s1 = 0, s2 = 0;
        foreach (short sample in _block)
        {
            double s0 = sample + coefficient * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        // Goertzel power at the coefficient's frequency: s1² + s2² − c·s1·s2.
        return s1 * s1 + s2 * s2 - coefficient * s1 * s2;
    }

    private static int Strongest(System.ReadOnlySpan<double> powers, out double power)
    {
        // Ties keep the earlier index, because only a strictly larger power replaces it.
        int strongest = 0;
        for (int index = 1; index < powers.Length; index++)
            if (powers[index] > powers[strongest])
                strongest = index;
        power = powers[strongest];
        return strongest;
    }
    private static double Sum(System.ReadOnlySpan<double> powers)
    {
        double total = 0;
        foreach (double power in powers) total += power;
        return total;
    }
}
