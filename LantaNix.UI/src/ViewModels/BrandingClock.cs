using System.Globalization;

namespace LantaNix.UI.ViewModels;

/// <summary>Renders a clock layer's timestamp: a format string (seconds by default) and a time zone
/// (empty = the machine's local one).</summary>
public static class BrandingClock
{
  public const string DefaultFormat = "HH:mm:ss";

  /// <summary>The current time formatted for display; a bad format string falls back to the default.</summary>
  public static string Text(string format, string timeZoneId, DateTimeOffset now)
  {
    // ConvertTime keeps the same instant and only changes the offset, so the zone decides the
    // displayed hour and not the moment shown.
    var zoned = TimeZoneInfo.ConvertTime(now, Zone(timeZoneId));
    try
    {
      return zoned.ToString(string.IsNullOrWhiteSpace(format) ? DefaultFormat : format, CultureInfo.InvariantCulture);
    }
    catch (FormatException)
    {
      // A format string with an unknown or malformed specifier still shows a clock, in the default
      // form, instead of throwing into the render loop.
      return zoned.ToString(DefaultFormat, CultureInfo.InvariantCulture);
    }
  }

  private static TimeZoneInfo Zone(string timeZoneId)
  {
    if (string.IsNullOrWhiteSpace(timeZoneId))
    {
      return TimeZoneInfo.Local;
    }

    // An id that this machine does not know, for example one from a canvas made on another
    // platform, falls back to local time rather than failing.
    try
    {
      return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
    }
    catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
    {
      return TimeZoneInfo.Local;
    }
  }
}
