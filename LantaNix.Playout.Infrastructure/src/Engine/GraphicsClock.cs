/*
 * Formats an instant as wall-clock time in the clock layer's zone, else the channel zone, else
 * host local time, using the layer's format under invariant culture.
 */
using System.Globalization;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Formats the effective channel-local time for a graphics clock.</summary>
internal static class GraphicsClock
{
    public static string Render(ClockLayerData clock, DateTimeOffset now, string channelTimeZoneId)
    {
        TimeZoneInfo zone;
        try
        {
            var zoneId = clock.TimeZoneId ?? channelTimeZoneId;
            zone = string.IsNullOrWhiteSpace(zoneId)
                ? TimeZoneInfo.Local
                : TimeZoneInfo.FindSystemTimeZoneById(zoneId);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Unknown or invalid zone ids fall back to host local time instead of failing the
            // render.
            zone = TimeZoneInfo.Local;
        }

        return TimeZoneInfo.ConvertTime(now, zone).ToString(clock.Format, CultureInfo.InvariantCulture);
    }
}
