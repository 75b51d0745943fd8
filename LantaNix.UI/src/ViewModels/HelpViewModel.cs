using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Core.Abstractions;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// The Help tab: orientation for the person who has just installed it, and the running version.
/// </summary>
public partial class HelpViewModel : ObservableObject
{
  /// <summary>The version on screen, which is what someone quotes when asking for help.</summary>
  [ObservableProperty]
  public partial string Version { get; set; } = Constants.AppVersion;
}
