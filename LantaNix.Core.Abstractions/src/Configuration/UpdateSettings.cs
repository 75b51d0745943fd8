using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaNix.Core.Abstractions.Configuration;

/// <summary>
/// Sub-section of AppSettings that owns persisted update-related preferences.
/// </summary>
public sealed class UpdateSettings
{
    /// <summary>
    /// Whether anonymous usage statistics may be sent. Defaults to <c>true</c>.
    /// </summary>
    public bool SendAnonymousStatistics { get; set; } = true;

    /// <summary>
    /// Preserves unrecognised JSON keys across load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownSettings { get; set; }
}
