/*
 * Builds the ModuleSummary records and status text that a hub client reports. A module summary
 * either serializes an optional payload object to camelCase JSON or takes JSON that is already
 * built. A group summary packs child summaries into one JSON document under a synthetic "group"
 * entry.
 */
namespace LantaNix.Hub.Client;

using System.Text.Json;

public static class HubHeartbeatBuilder
{
    public static ModuleSummary BuildSummary(string id, string name, string type, string status, int fps, string bitrate, string uptime, int drop, object? jsonData = null)
    {
        var summary = new ModuleSummary
        {
            Id = id,
            Name = name,
            Type = type,
            Status = status,
            Fps = fps,
            Bitrate = bitrate ?? "0k",
            Uptime = uptime ?? "00:00:00",
            Drop = drop
        };

        // Json is assigned only when a payload is given; otherwise it keeps the ModuleSummary
        // default.
        if (jsonData != null)
        {
            summary.Json = JsonSerializer.Serialize(jsonData, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }

        return summary;
    }

    /// <summary>
    /// Stores the JSON string as given with no serializing or validation; a null string becomes
    /// "{}".
    /// </summary>
    public static ModuleSummary BuildSummaryWithJson(string id, string name, string type, string status, int fps, string bitrate, string uptime, int drop, string json)
    {
        return new ModuleSummary
        {
            Id = id,
            Name = name,
            Type = type,
            Status = status,
            Fps = fps,
            Bitrate = bitrate ?? "0k",
            Uptime = uptime ?? "00:00:00",
            Drop = drop,
            Json = json ?? "{}"
        };
    }

    /// <summary>
    /// 构建一种“分组”摘要并将其序列化为一种 ModuleSummary（Type 为 \"group\"）。
    /// 生成的 ModuleSummary.Json 结构：{ groupName, description, groupId, type: \"group\", color, children: [ childSummary... ] }
    /// </summary>
    public static ModuleSummary BuildGroupSummary(string groupId, string groupName, string description, string color, string groupStatus, IEnumerable<ModuleSummary> childSummaries)
    {
        var children = new List<object>();
        foreach (var s in childSummaries)
        {
            // Each child is copied into an anonymous object so its keys serialize in lowercase, in
            // the same order as the group's parent fields.
            children.Add(new
            {
                id = s.Id,
                name = s.Name,
                type = s.Type,
                status = s.Status,
                fps = s.Fps,
                bitrate = s.Bitrate,
                uptime = s.Uptime,
                drop = s.Drop,
                json = s.Json
            });
        }

        var groupObj = new
        {
            groupName = groupName,
            description = description ?? "",
            groupId = groupId,
            type = "group",
            color = string.IsNullOrEmpty(color) ? "#FFCCCCCC" : color,
            children = children
        };

        var summary = new ModuleSummary
        {
            Id = "group-" + groupId,
            Name = groupName,
            Type = "group",
            Status = groupStatus ?? "",
            Fps = 0,
            Bitrate = "",
            Uptime = "",
            Drop = 0,
            Json = System.Text.Json.JsonSerializer.Serialize(groupObj)
        };

        return summary;
    }

    /// <summary>
    /// 将 RTMP 活跃状态与可选展示名编码为 Status 字符串。
    /// </summary>
    public static string BuildStatusString(bool rtmpActive, string? displayName)
    {
        // For example, (true, " Cam 1 ") yields "rtmp:active;name=Cam 1".
        var parts = new List<string>
        {
            rtmpActive ? "rtmp:active" : "rtmp:stopped"
        };
        // A null or whitespace-only name leaves only the RTMP part.
        if (!string.IsNullOrWhiteSpace(displayName))
            parts.Add("name=" + displayName.Trim());
        return string.Join(";", parts);
    }
}
