/*
 * Defines three text densities; Compact, not Normal, is the default value.
 */
namespace LantaNix.UI.ViewModels;

public enum PlayoutTextDensity
{
    Compact,
    Normal,
    Large
}
