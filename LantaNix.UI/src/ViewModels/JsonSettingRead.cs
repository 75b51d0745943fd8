/*
 * Extension readers that pull a setting out of a JsonElement and fall back to the caller's current
 * value when the element has an unusable kind, cannot be parsed, is not finite or is out of range.
 * The integer readers share TryReadInt, which relies on TryReadDouble for fractional numbers and
 * numeric strings, so both "3.6" and 3.6 yield 4.
 */
namespace LantaNix.UI.ViewModels;

using System.Globalization;
using System.Text.Json;

internal static class JsonSettingRead
{
    public static int ReadInt(this JsonElement value, int current)
    {
        return TryReadInt(value, out var number) ? number : current;
    }

    public static uint ReadUInt(this JsonElement value, uint current)
    {
        // A negative result keeps the current value; a non-negative int always fits in uint, so
        // the unchecked cast cannot wrap.
        return TryReadInt(value, out var number) && number >= 0
            ? unchecked((uint)number)
            : current;
    }

    public static double ReadDouble(this JsonElement value, double current)
    {
        return TryReadDouble(value, out var number) ? number : current;
    }

    public static bool ReadBool(this JsonElement value, bool current)
    {
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var text) => text,
            JsonValueKind.Number when value.TryGetInt32(out var number) && number is 0 or 1 => number == 1,
            _ => current,
        };
    }

    internal static bool TryReadInt(JsonElement value, out int number)
    {
        number = 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out number))
        {
            return true;
        }

        if (!TryReadDouble(value, out var floating))
        {
            return false;
        }

        // Rounding away from zero turns 2.5 into 3 and -2.5 into -3; the range check then rejects
        // values such as 3e9 rather than letting the cast overflow.
        var rounded = Math.Round(floating, MidpointRounding.AwayFromZero);
        if (rounded < int.MinValue || rounded > int.MaxValue)
        {
            return false;
        }

        number = (int)rounded;
        return true;
    }

    private static bool TryReadDouble(JsonElement value, out double number)
    {
        number = 0;
        var parsed = value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetDouble(out number),
            JsonValueKind.String => double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number),
            _ => false,
        };

        return parsed && double.IsFinite(number);
    }
}
