/*
 * Holds a group's id, name, description, color string and list of module ids, and can pick a
 * random color from a fixed palette of hex strings.
 */
namespace LantaNix.Modules.BuiltIn.Group;

public sealed class GroupModel
{
    public static readonly string[] ColorPalette =
    [
        "#F44336", "#E91E63", "#9C27B0", "#673AB7", "#3F51B5",
        "#2196F3", "#03A9F4", "#00BCD4", "#009688", "#4CAF50",
        "#8BC34A", "#CDDC39", "#FFEB3B", "#FFC107", "#FF9800",
        "#FF5722", "#795548", "#9E9E9E", "#607D8B", "#D32F2F",
        "#C2185B", "#7B1FA2", "#512DA8", "#303F9F", "#1976D2",
        "#0288D1", "#0097A7", "#00796B", "#8D02C4", "#F15027",
        "#8D02C4"
    ];

    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Color { get; set; } = "";
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add module ids at once.
    /// </summary>
    public List<string> ModuleIds { get; set; } = new();

    public static string GetRandomColor()
    {
        // Random.Shared.Next(n) returns an index from 0 to n-1, so any palette entry can be
        // returned.
        return ColorPalette[Random.Shared.Next(ColorPalette.Length)];
    }
}
