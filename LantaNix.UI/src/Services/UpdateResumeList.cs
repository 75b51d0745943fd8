using System.Text.Json;

namespace LantaNix.UI.Services;

/// <summary>
/// Remembers which modules to resume after an update. The list is taken once and is ignored
/// when older than <see cref="MaxAge"/> or dated in the future.
/// </summary>
internal static class UpdateResumeList
{
    public const string FileName = "update-resume.json";

    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    public static void Save(string dataPath, IEnumerable<string> moduleIds, DateTimeOffset now)
    {
        Directory.CreateDirectory(dataPath);
        var path = Path.Combine(dataPath, FileName);
        var temp = path + ".tmp";
        // Writing to a side file and moving it over the target means a reader never sees a
        // half-written list; duplicates are dropped so each module is resumed once.
        File.WriteAllText(temp, JsonSerializer.Serialize(new Payload(now, moduleIds.Distinct().ToList())));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Returns the saved module ids and deletes the file, whatever its content.</summary>
    public static IReadOnlyList<string> Take(string dataPath, DateTimeOffset now)
    {
        var path = Path.Combine(dataPath, FileName);
        if (!File.Exists(path))
        {
            return Array.Empty<string>();
        }

        try
        {
            var payload = JsonSerializer.Deserialize<Payload>(File.ReadAllText(path));
            // Accepts up to five minutes of future timestamp to tolerate small clock adjustments;
            // anything further ahead, or older than 24 hours, yields an empty list.
            if (payload is null || now - payload.SavedUtc > MaxAge || payload.SavedUtc > now + TimeSpan.FromMinutes(5))
            {
                return Array.Empty<string>();
            }

            return payload.ModuleIds;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
        finally
        {
            // Runs on every path after the existence check, including stale or unreadable content,
            // so a list is acted on at most once.
            Discard(dataPath);
        }
    }

    public static void Discard(string dataPath)
    {
        try
        {
            File.Delete(Path.Combine(dataPath, FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record Payload(DateTimeOffset SavedUtc, List<string> ModuleIds);
}
