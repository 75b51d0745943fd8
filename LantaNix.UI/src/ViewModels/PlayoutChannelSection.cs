/*
 * Defines seven playout channel sections; Operations is the default value.
 */
namespace LantaNix.UI.ViewModels;

public enum PlayoutChannelSection
{
    Operations,
    Schedule,
    Media,
    LiveInputs,
    Graphics,
    Outputs,
    Reports
}
