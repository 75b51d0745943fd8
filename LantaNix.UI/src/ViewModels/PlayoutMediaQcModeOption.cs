namespace LantaNix.UI.ViewModels;

/// <summary>The quality-control modes a media item can be checked with.</summary>
public static class PlayoutMediaQcMode
{
    public const string Technical = "Technical";
    public const string On = "On";
    public const string Off = "Off";
}

/// <summary>The age ratings the media editor offers, as the host stores them.</summary>
public static class PlayoutMediaAgeRating
{
    public const string Unspecified = "Unrated";
    public const string General = "Zero";
    public const string Teen = "Twelve";
    public const string Mature = "Sixteen";
    public const string Restricted = "Eighteen";
}

public sealed record PlayoutMediaQcModeOption(string Id, string ResourceKey, string FallbackName) : PlayoutLocalizedChoice
{
    public override string Name => Localization.Get(ResourceKey, FallbackName);
}
