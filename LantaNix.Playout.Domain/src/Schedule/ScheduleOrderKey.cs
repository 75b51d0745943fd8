/*
 * Represents a position as a fraction, so a new key can always be made after the last key, before
 * the first, or between two neighbours without renumbering the others. The constructor stores each
 * key with a positive denominator in lowest terms, which lets the generated equality treat 2/4 and
 * 1/2 as the same key and lets CompareTo cross-multiply without flipping the sign. Only
 * default(ScheduleOrderKey), whose denominator is zero, is invalid, and the public operations
 * reject it through EnsureValid. Valid keys round-trip through the invariant-culture "n/d" text
 * written by ToString and read by TryParse.
 */
using System.Globalization;
using System.Numerics;

namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// Immutable rational sort key that can always be placed between two existing keys.
/// </summary>
public readonly record struct ScheduleOrderKey : IComparable<ScheduleOrderKey>, IEquatable<ScheduleOrderKey>
{
    public ScheduleOrderKey(BigInteger numerator, BigInteger denominator)
    {
        if (denominator.IsZero)
        {
            throw new ArgumentOutOfRangeException(nameof(denominator));
        }
        // Example: (2, -4) becomes (-2, 4), then the GCD of 2 reduces it to -1/2.
        if (denominator.Sign < 0)
        {
            numerator = -numerator;
            denominator = -denominator;
        }
        // GreatestCommonDivisor(0, d) is d, so any zero numerator reduces to 0/1.
        var divisor = BigInteger.GreatestCommonDivisor(BigInteger.Abs(numerator), denominator);
        Numerator = numerator / divisor;
        Denominator = denominator / divisor;
    }

    public BigInteger Numerator { get; }
    public BigInteger Denominator { get; }
    public bool IsValid => Denominator.Sign > 0;
    public static ScheduleOrderKey First => new(0, 1);

    /// <summary>
    /// Adds exactly one, so After(3/2) is 5/2.
    /// </summary>
    public static ScheduleOrderKey After(ScheduleOrderKey value) => Add(EnsureValid(value), One);
    public static ScheduleOrderKey Before(ScheduleOrderKey value) => Subtract(EnsureValid(value), One);

    public static ScheduleOrderKey Between(ScheduleOrderKey? before, ScheduleOrderKey? after)
    {
        // Each missing neighbour falls back to First, Before or After, so only two supplied keys
        // need ordering.
        if (before is null && after is null) return First;
        if (before is null) return Before(after!.Value);
        if (after is null) return After(before.Value);
        var left = EnsureValid(before.Value);
        var right = EnsureValid(after.Value);
        if (left.CompareTo(right) >= 0)
        {
            throw new ArgumentException("The lower order key must precede the upper order key.");
        }
        // Averaging the two keys guarantees a strict midpoint
        // without requiring global resequencing after every edit.
        return new ScheduleOrderKey(left.Numerator * right.Denominator + right.Numerator * left.Denominator, 2 * left.Denominator * right.Denominator);
    }

    public int CompareTo(ScheduleOrderKey other)
    {
        EnsureValid(this);
        EnsureValid(other);
        // Denominators are invariantly positive, so this preserves ordering.
        return (Numerator * other.Denominator).CompareTo(other.Numerator * Denominator);
    }

    public static ScheduleOrderKey Parse(string value)
    {
        if (!TryParse(value, out var key))
        {
            throw new FormatException($"'{value}' is not a valid schedule order key.");
        }
        return key;
    }

    public static bool TryParse(string? value, out ScheduleOrderKey result)
    {
        result = default;
        // The 1024-character cap bounds the BigInteger parsing work.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024) return false;
        var parts = value.Split('/', StringSplitOptions.TrimEntries);
        // NumberStyles.Integer allows a sign on either part, so "3/-6" parses and is stored as
        // -1/2.
        if (parts.Length != 2
            || !BigInteger.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var numerator)
            || !BigInteger.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var denominator)
            || denominator.IsZero)
        {
            return false;
        }
        result = new ScheduleOrderKey(numerator, denominator);
        return true;
    }

    /// <summary>
    /// "invalid" appears only for the default key, and TryParse rejects it.
    /// </summary>
    public override string ToString() =>
        IsValid ? $"{Numerator.ToString(CultureInfo.InvariantCulture)}/{Denominator.ToString(CultureInfo.InvariantCulture)}" : "invalid";

    private static ScheduleOrderKey One => new(1, 1);

    private static ScheduleOrderKey EnsureValid(ScheduleOrderKey value)
    {
        if (!value.IsValid)
        {
            throw new ArgumentException("A valid schedule order key is required.");
        }
        return value;
    }

    private static ScheduleOrderKey Add(ScheduleOrderKey left, ScheduleOrderKey right) =>
        new(left.Numerator * right.Denominator + right.Numerator * left.Denominator, left.Denominator * right.Denominator);

    private static ScheduleOrderKey Subtract(ScheduleOrderKey left, ScheduleOrderKey right) =>
        new(left.Numerator * right.Denominator - right.Numerator * left.Denominator, left.Denominator * right.Denominator);
}
