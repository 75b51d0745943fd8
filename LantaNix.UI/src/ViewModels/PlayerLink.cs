/*
 * Holds a display name and a URL, both empty by default.
 */
namespace LantaNix.UI.ViewModels;

public sealed class PlayerLink
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
