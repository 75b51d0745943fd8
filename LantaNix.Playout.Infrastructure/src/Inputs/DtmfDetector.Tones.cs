namespace LantaNix.Playout.Infrastructure.Inputs;

public sealed partial class DtmfDetector
{
    /// <summary>
    /// The digit sounding in the current block, or '\0': the block must rise above the noise floor,
    /// and the strongest row tone and the strongest column tone must each carry Selectivity times
    /// the power of the other tones of their group together.
    /// </summary>
    private char HearDigit()
    {
        double energy = 0;
        foreach (short sample in _block) energy += (double)sample * sample;
        if (System.Math.Sqrt(energy / _block.Length) / 32768d < NoiseFloorRms)
            return '\0';
        System.Span<double> low = stackalloc double[4];
        System.Span<double> high = stackalloc double[4];
        for (int index = 0; index < 4; index++)
        {
            low[index] = GoertzelPower(_coefficients[index]);
            high[index] = GoertzelPower(_coefficients[index + 4]);
        }
        int row = Strongest(low, out double rowPower);
        int column = Strongest(high, out double columnPower);
        if (rowPower < Selectivity * (Sum(low) - rowPower) || columnPower < Selectivity * (Sum(high) - columnPower))
            return '\0';
        return Digits[row, column];
    }
}
