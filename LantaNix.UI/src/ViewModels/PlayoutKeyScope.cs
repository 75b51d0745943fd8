/*
 * Defines five playout key scopes; Help is the default value.
 */
using Avalonia.Input;

namespace LantaNix.UI.ViewModels;

public enum PlayoutKeyScope
{
    Help,
    Air,
    Planning,
    PlanningTable,
    Graphics
}
