using Avalonia.Controls;

namespace LantaNix.UI.Views.Components.Modules;

public partial class InputDeviceCaptureView : UserControl
{
}
