/*
 * Holds one log record and derives a three-letter level label and a hex display colour from its
 * numeric Level on every read, so setting Level updates both.
 */
using System;

namespace LantaNix.Core.Abstractions.Models;

/// <summary>
/// Bir log girdisini temsil eder.
/// </summary>
public sealed class LogEntry
{
    public DateTime Timestamp { get; set; }
    public int Level { get; set; }
    public string LevelName
    {
        get => Level switch
        {
            0 => "TRC",
            1 => "DBG",
            2 => "INF",
            3 => "WRN",
            4 => "ERR",
            5 => "FTL",
            _ => "???"
        };
    }

    public string LevelColor
    {
        // Out-of-range levels fall back to the same grey as level 0.
        get => Level switch
        {
            0 => "#999999",
            1 => "#FFD300",
            2 => "#0096FF",
            3 => "#FF9300",
            4 => "#FF0000",
            5 => "#AB00FF",
            _ => "#999999"
        };
    }
    public string Source { get; set; } = "";
    public string Message { get; set; } = "";
}
