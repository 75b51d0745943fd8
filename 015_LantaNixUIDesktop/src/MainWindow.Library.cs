using LantaNix.Core.Data;
using LantaNix.Core.IO;
using LantaNix.UI.Localization;

namespace LantaNix.UI.Desktop;

public partial class MainWindow
{

}
