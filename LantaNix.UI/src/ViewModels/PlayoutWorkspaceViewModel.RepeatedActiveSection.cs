/*
 * Declares an observable channel section property; the MVVM Toolkit generator supplies its change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    [ObservableProperty]
    public partial PlayoutChannelSection ActiveChannelSection { get; set; }
}
