/*
 * Converts layer decoration data to and from JSON text, keyed by its event kind. Both directions
 * share one options instance, so property names are camel case and enums are written as their
 * names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Persistence;

internal static class SecondaryEventJson
{
    /// <summary>
    /// Never-ignore keeps null and default properties in the output, so every property is written
    /// even when unset.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Each arm serialises through the concrete type, so that type's own properties are written;
    /// any subtype not listed throws NotSupportedException.
    /// </summary>
    public static string Serialise(SecondaryEventData data) => data switch
    {
        LogoLayerData value => JsonSerializer.Serialize(value, Options),
        TextLayerData value => JsonSerializer.Serialize(value, Options),
        CrawlLayerData value => JsonSerializer.Serialize(value, Options),
        ClockLayerData value => JsonSerializer.Serialize(value, Options),
        SqueezeLayerData value => JsonSerializer.Serialize(value, Options),
        AgeRatingLayerData value => JsonSerializer.Serialize(value, Options),
        _ => throw new NotSupportedException($"Unsupported decoration kind {data.Kind}."),
    };

    /// <summary>
    /// The caller must pass the stored kind because the JSON holds no type marker to pick the
    /// target type; the cast gives the arms a common type, and a literal null document throws
    /// InvalidDataException.
    /// </summary>
    public static SecondaryEventData Deserialise(SecondaryEventKind kind, string json) => kind switch
    {
        SecondaryEventKind.Logo => (SecondaryEventData?)JsonSerializer.Deserialize<LogoLayerData>(json, Options),
        SecondaryEventKind.TextCard => JsonSerializer.Deserialize<TextLayerData>(json, Options),
        SecondaryEventKind.Crawl => JsonSerializer.Deserialize<CrawlLayerData>(json, Options),
        SecondaryEventKind.Clock => JsonSerializer.Deserialize<ClockLayerData>(json, Options),
        SecondaryEventKind.Squeeze => JsonSerializer.Deserialize<SqueezeLayerData>(json, Options),
        SecondaryEventKind.AgeRating => JsonSerializer.Deserialize<AgeRatingLayerData>(json, Options),
        _ => throw new NotSupportedException($"Unsupported decoration kind {kind}."),
    } ?? throw new InvalidDataException($"Decoration data for {kind} was empty.");
}
