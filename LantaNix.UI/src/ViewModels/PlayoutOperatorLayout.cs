/*
 * Defines three operator layouts; Plan is the default value.
 */
namespace LantaNix.UI.ViewModels;

public enum PlayoutOperatorLayout
{
    Plan,
    OnAir,
    Engineering
}
