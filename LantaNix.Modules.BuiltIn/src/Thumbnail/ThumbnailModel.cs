namespace LantaNix.Modules.BuiltIn.Thumbnail;

/// <summary>
/// Saved thumbnail settings: one input stream, a snapshot every IntervalSeconds scaled to Width,
/// written as one file ("single") or time-stamped files kept RetentionDays ("rolling").
/// </summary>
public sealed class ThumbnailModel
{
    public string ProcessingAppPath { get; set; } = "";

    public string InputStreamLink { get; set; } = "";

    public string InputStreamType { get; set; } = "Auto";

    public string InputInterfaceAddress { get; set; } = "";

    public double StreamLatency { get; set; } = 1000;

    public int IntervalSeconds { get; set; } = 10;

    public int Width { get; set; } = 320;

    public string Mode { get; set; } = ThumbnailModule.ModeSingle;

    public string OutputFolder { get; set; } = "";

    public int RetentionDays { get; set; } = 3;

    public string CustomArgs { get; set; } = "";
}
