/*
 * Converts between age-rating enum values and their "N+" text labels, treating Unrated as the
 * absence of a stated rating.
 */
namespace LantaNix.Playout.Domain.Media;

public static class MediaAgeRatings
{
    /// <summary>
    /// Any value without a label, including Unrated, yields an empty string.
    /// </summary>
    public static string Label(this MediaAgeRating rating)
    =>
        rating switch
        {
            MediaAgeRating.Zero => "0+",
            MediaAgeRating.Six => "6+",
            MediaAgeRating.Twelve => "12+",
            MediaAgeRating.Sixteen => "16+",
            MediaAgeRating.Eighteen => "18+",
            _ => string.Empty
        };

    public static bool IsStated(this MediaAgeRating rating)
        => rating != MediaAgeRating.Unrated;

    public static MediaAgeRating Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return MediaAgeRating.Unrated;
        }
        // Strips every whitespace character and then all trailing plus signs, so " 12 +" becomes
        // "12" and maps to Twelve.
        var compact = new string(text.Where(character => !char.IsWhiteSpace(character)).ToArray());
        compact = compact.TrimEnd('+');
        // Other text matches only a defined member name, case-insensitively; a numeric string such
        // as "3" parses but fails the name check and gives Unrated.
        return compact switch
        {
            "0" => MediaAgeRating.Zero,
            "6" => MediaAgeRating.Six,
            "12" => MediaAgeRating.Twelve,
            "16" => MediaAgeRating.Sixteen,
            "18" => MediaAgeRating.Eighteen,
            _ when Enum.TryParse<MediaAgeRating>(compact, true, out var rating)
                && string.Equals(Enum.GetName(rating), compact, StringComparison.OrdinalIgnoreCase)
                => rating,
            _ => MediaAgeRating.Unrated
        };
    }
}
