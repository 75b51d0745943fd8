using Avalonia.Controls;
namespace LantaNix.UI.Views.Pages
{
    public partial class PlayoutWorkspaceView : UserControl
    {
    }
}
