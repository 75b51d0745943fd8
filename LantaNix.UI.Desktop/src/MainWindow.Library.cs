
namespace LantaNix.UI.Desktop;

public partial class MainWindow
{

}
