/*
 * Builds and reads the JSON payloads kept in a graphics layer's DataJson for logo, text, crawl,
 * clock, squeeze and age-rating layers. The builder methods serialize anonymous objects with one
 * shared set of options, and that setting writes every member, including nulls. The reader methods
 * parse layer.DataJson again on each call. They return null or the caller's fallback when the JSON
 * is malformed or a property is missing or has the wrong type, and every number goes through
 * TryReadInt. FillTemplate and WithPlacement load the stored JSON into a dictionary of elements,
 * replace selected keys and serialize it again, leaving the other keys as they were stored.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// Template-specific payload helpers for the independent playout graphics layer
/// editors. Side-effect free and no Avalonia types (rule 9.2).
/// </summary>
static class PlayoutGraphicsEditing
{
    /// <summary>
    /// Never-ignore writes null members as explicit nulls, so keys such as feed, fontFamily and
    /// textSource are always present. The camelCase policy does not rename the keys of the
    /// dictionaries serialized in FillTemplate and WithPlacement, so stored key spellings survive.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The mediaRevisionId argument is stored under the key mediaAssetRevisionId, and Describe
    /// reads that key for Logo layers.
    /// </summary>
    public static string LogoJson(
        string mediaRevisionId, string anchor, int heightPercent, int opacityPercent, int marginX, int marginY) =>
        JsonSerializer.Serialize(new
        {
            mediaAssetRevisionId = mediaRevisionId,
            anchor,
            marginX,
            marginY,
            heightPercent,
            opacityPercent
        }, Options);

    /// <summary>
    /// The feed key holds null unless feedLocation has non-whitespace text. A feed's refresh period
    /// defaults to 600 seconds.
    /// </summary>
    public static string TextJson(
        string text, string anchor, int fontSizePercent, int marginX, int marginY,
        string foreground, string background, string? feedLocation = null, int feedRefreshSeconds = 600,
        string feedPaths = "", string? fontFamily = null)
        => JsonSerializer.Serialize(new
        {
            text,
            anchor,
            marginX,
            marginY,
            fontSizePercent,
            foreground,
            background,
            feed = Feed(feedLocation, feedRefreshSeconds, feedPaths),
            fontFamily
        }, Options);

    /// <summary>
    /// A null, empty or whitespace location yields null, so the payload stores "feed": null.
    /// Otherwise the location is trimmed (" a " becomes "a"), while refreshSeconds and paths pass
    /// through unchanged.
    /// </summary>
    private static object? Feed(string? location, int refreshSeconds, string paths) =>
        string.IsNullOrWhiteSpace(location)
            ? null
            : new { location = location.Trim(), refreshSeconds, paths };

    /// <summary>
    /// The textSource block is null only when sourceKind equals "Static" exactly, an ordinal
    /// case-sensitive test, so "static" still writes a block. The block carries sourceLocation
    /// without any check. The text feed is a separate key and does not depend on sourceKind.
    /// </summary>
    public static string CrawlJson(
        string text, int speedPixelsPerSecond, int heightPercent, int fontSizePercent, string foreground,
        string background, bool atBottom, int repeats, string sourceKind = "Static",
        string? sourceLocation = null, int refreshSeconds = 300, int headlineCount = 10, string separator = "   •   ",
        string? feedLocation = null, int feedRefreshSeconds = 600, string feedPaths = "",
        string? fontFamily = null) =>
        JsonSerializer.Serialize(new
        {
            text,
            speedPixelsPerSecond,
            heightPercent,
            fontSizePercent,
            foreground,
            background,
            atBottom,
            repeats,
            feed = Feed(feedLocation, feedRefreshSeconds, feedPaths),
            fontFamily,
            textSource = sourceKind == "Static" ? null : new
            {
                kind = sourceKind,
                location = sourceLocation,
                refreshSeconds,
                headlineCount,
                separator
            }
        }, Options);

    /// <summary>Reads a string from the crawl's live source block, if any.</summary>
    public static string? ReadSourceString(PlayoutSecondaryEventDto layer, string property)
        => ReadNestedString(layer, "textSource", property);

    /// <summary>Reads a number from the crawl's live source block.</summary>
    public static int ReadSourceNumber(PlayoutSecondaryEventDto layer, string property, int fallback)
        => ReadNestedNumber(layer, "textSource", property, fallback);

    /// <summary>Reads a string from the text layer's live feed block, if any.</summary>
    public static string? ReadFeedString(PlayoutSecondaryEventDto layer, string property)
        => ReadNestedString(layer, "feed", property);

    /// <summary>Reads a number from the text layer's live feed block.</summary>
    public static int ReadFeedNumber(PlayoutSecondaryEventDto layer, string property, int fallback)
        => ReadNestedNumber(layer, "feed", property, fallback);

    /// <summary>
    /// Returns null when the container is missing or is not an object, such as the null textSource
    /// of a static crawl. It also returns null when the property is absent or is not a string.
    /// </summary>
    private static string? ReadNestedString(PlayoutSecondaryEventDto layer, string container, string property)
    {
        try
        {
            // The returned string is a new .NET string, so it stays valid after the document is
            // disposed.
            using var document = JsonDocument.Parse(layer.DataJson);
            return document.RootElement.TryGetProperty(container, out var source)
                   && source.ValueKind == JsonValueKind.Object
                ? Read(source, property)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The value must pass TryReadInt, so a stored headlineCount of 7.6 reads as 8. Values like "7"
    /// or 1e12 return the fallback.
    /// </summary>
    private static int ReadNestedNumber(PlayoutSecondaryEventDto layer, string container, string property, int fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(layer.DataJson);
            return document.RootElement.TryGetProperty(container, out var source)
                   && source.ValueKind == JsonValueKind.Object
                   && source.TryGetProperty(property, out var value)
                   && TryReadInt(value, out var number)
                ? number
                : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// When format is missing, Describe shows "HH:mm:ss" for a clock.
    /// </summary>
    public static string ClockJson(
        string format, string anchor, int fontSizePercent, int marginX, int marginY, string foreground,
        string background, string timeZoneId, string? fontFamily = null) =>
        JsonSerializer.Serialize(new
        {
            format,
            anchor,
            marginX,
            marginY,
            fontSizePercent,
            foreground,
            background,
            timeZoneId,
            fontFamily
        }, Options);

    /// <summary>
    /// A missing background colour or image is written as an explicit null rather than omitted.
    /// </summary>
    public static string SqueezeJson(
        int sizePercent, string anchor, int marginX, int marginY,
        string? backgroundColour, string? backgroundImageRevisionId) =>
        JsonSerializer.Serialize(new
        {
            sizePercent,
            anchor,
            marginX,
            marginY,
            backgroundColour,
            backgroundImageRevisionId
        }, Options);

    public static string AgeRatingJson(
        string anchor, int marginX, int marginY, int heightPercent, string foreground,
        string background, int visibleSeconds, string? fontFamily, string? overrideRating) =>
        JsonSerializer.Serialize(new
        {
            anchor,
            marginX,
            marginY,
            heightPercent,
            foreground,
            background,
            visibleSeconds,
            fontFamily,
            @override = overrideRating,
            rating = "Unrated"
        }, Options);

    /// <summary>Short human description shown in the layer list.</summary>
    public static string Describe(PlayoutSecondaryEventDto layer)
    {
        try
        {
            using var document = JsonDocument.Parse(layer.DataJson);
            var root = document.RootElement;
            // Kind is matched ordinally. An unrecognised kind, or a matched key that is absent or
            // not a string, gives an empty description.
            return layer.Kind switch
            {
                "Logo" => Read(root, "mediaAssetRevisionId") ?? string.Empty,
                "Text" => Read(root, "text") ?? string.Empty,
                "Crawl" => Read(root, "text") ?? string.Empty,
                "Clock" => Read(root, "format") ?? "HH:mm:ss",
                "Squeeze" => root.TryGetProperty("sizePercent", out var size) && TryReadInt(size, out var pct)
                    ? pct.ToString(System.Globalization.CultureInfo.CurrentCulture) + " %"
                    : string.Empty,
                "AgeRating" => AgeRatingLabel(Read(root, "override")),
                _ => string.Empty
            };
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Maps the stored rating names to labels. Any other value, null included, gets the text that
    /// Localization.Get returns for the key playoutGraphicsAgeRatingFromItem.
    /// </summary>
    internal static string AgeRatingLabel(string? stored) => stored switch
    {
        "Zero" => "0+",
        "Six" => "6+",
        "Twelve" => "12+",
        "Sixteen" => "16+",
        "Eighteen" => "18+",
        _ => Localization.Get("playoutGraphicsAgeRatingFromItem", "From the item")
    };

    /// <summary>Reads one property of the stored JSON (tolerant of missing).</summary>
    public static string? ReadString(PlayoutSecondaryEventDto layer, string property)
    {
        try
        {
            using var document = JsonDocument.Parse(layer.DataJson);
            // Reads only top-level string values. A number stored under the property returns null.
            return Read(document.RootElement, property);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads one numeric property of the stored JSON (tolerant of missing).</summary>
    public static int ReadNumber(PlayoutSecondaryEventDto layer, string property, int fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(layer.DataJson);
            // A stored 40.4 reads as 40. A string "40", null or an out-of-range number gives the
            // fallback.
            return document.RootElement.TryGetProperty(property, out var v)
                   && TryReadInt(v, out var number)
                ? number
                : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    /// <summary>Reads a Boolean property (tolerant of missing).</summary>
    public static bool ReadFlag(PlayoutSecondaryEventDto layer, string property, bool fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(layer.DataJson);
            // Only JSON true or false counts. The string "true" or the number 1 gives the
            // fallback.
            return document.RootElement.TryGetProperty(property, out var value)
                   && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    /// <summary>Fills the permitted template fields of one available variant.</summary>
    public static string FillTemplate(string dataJson, string title, string subtitle)
    {
        Dictionary<string, JsonElement> values;
        try
        {
            // A literal JSON null gives an empty dictionary, so nothing changes and the input
            // comes back.
            values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(dataJson) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON is returned untouched instead of being replaced.
            return dataJson;
        }

        var changed = false;
        // Only the text and format keys are templated. Placeholders in any other key stay literal.
        foreach (var field in new[] { "text", "format" })
        {
            if (values.TryGetValue(field, out var value) && value.ValueKind == JsonValueKind.String
                && value.GetString() is { } text)
            {
                // An ordinal replacement turns "Now: {title}" with title "News" into "Now: News".
                var replaced = text
                    .Replace("{title}", title, StringComparison.Ordinal)
                    .Replace("{subtitle}", subtitle, StringComparison.Ordinal);
                // The element is rewritten only when the replacement changed the text, so
                // `changed` records whether any key actually differs.
                if (!string.Equals(replaced, text, StringComparison.Ordinal))
                {
                    values[field] = JsonSerializer.SerializeToElement(replaced, Options);
                    changed = true;
                }
            }
        }

        // Unchanged input is returned as the original string, keeping its formatting. Any change
        // re-serializes the whole dictionary.
        return changed ? JsonSerializer.Serialize(values, Options) : dataJson;
    }

    /// <summary>Re-serializes the stored JSON with an updated placement.</summary>
    public static string WithPlacement(
        PlayoutSecondaryEventDto layer, string anchor, int marginX, int marginY, int? sizePercent)
    {
        Dictionary<string, JsonElement> values;
        try
        {
            values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(layer.DataJson) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON falls back to an empty dictionary, so the result then holds only the
            // placement keys written below.
            values = [];
        }

        void Set<T>(string property, T value) =>
            values[property] = JsonSerializer.SerializeToElement(value, Options);

        // A lower-third crawl is anchored by edge alone (its Anchor field is
        // ignored), so the picker must drive `atBottom` for it.
        if (layer.Kind == "Crawl")
        {
            // For example "BottomLeft" sets atBottom true and "TopRight" sets it false. marginX
            // and marginY are not written for a crawl.
            Set("atBottom", anchor.StartsWith("Bottom", StringComparison.Ordinal));
            if (sizePercent is { } crawlSize)
            {
                // A crawl's size always goes to heightPercent.
                Set("heightPercent", crawlSize);
            }
        }
        else
        {
            Set("anchor", anchor);
            Set("marginX", marginX);
            Set("marginY", marginY);
            if (sizePercent is { } size)
            {
                // A Logo's or AgeRating's size is stored as heightPercent and a Squeeze's as
                // sizePercent. Every other non-crawl kind receives the size as fontSizePercent.
                Set(layer.Kind switch
                {
                    "Logo" or "AgeRating" => "heightPercent",
                    "Squeeze" => "sizePercent",
                    _ => "fontSizePercent"
                }, size);
            }
        }

        // The result is always re-serialized, even when a written value equals the one stored.
        return JsonSerializer.Serialize(values, Options);
    }

    // JsonElement.GetInt32 throws for numbers outside int range and for a
    // non-integer JSON number -- a single bad, reachable raw editor value.
    // A missing, non-number, non-integer, or out-of-range value falls back.
    internal static bool TryReadInt(JsonElement value, out int number)
    {
        number = 0;

        // Strings, booleans and nulls are rejected before any number parsing.
        if (value.ValueKind != JsonValueKind.Number)
        {
            return false;
        }
        // This succeeds for integral values in range. 12.5 or 3e9 fall through to the double path.
        if (value.TryGetInt32(out number))
        {
            return true;
        }

        // TryGetDouble succeeds for any finite JSON number, so the IsFinite test only adds
        // protection on top.
        if (!value.TryGetDouble(out var fraction) || !double.IsFinite(fraction))
        {
            return false;
        }

        // Midpoints round away from zero, so 12.5 becomes 13 and -12.5 becomes -13.
        var rounded = Math.Round(fraction, MidpointRounding.AwayFromZero);
        // A value such as 3e9 exceeds int.MaxValue, so the method returns false and leaves number
        // at 0.
        if (rounded < int.MinValue || rounded > int.MaxValue)
        {
            return false;
        }

        number = (int)rounded;
        return true;
    }

    /// <summary>
    /// Any non-string value, such as a number or null, is treated the same as a missing property.
    /// </summary>
    private static string? Read(JsonElement root, string property) =>
        root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
