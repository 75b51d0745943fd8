using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace LantaNix.UI.Views.Pages
{
    public partial class StatisticsView : UserControl
    {
        // The item templates live in the markup's resources; the page built in code uses them.
        private Control BuildPeriodItem() => BuildFromTemplate("PeriodItemTemplate");

        private Control BuildModuleStatRow() => BuildFromTemplate("ModuleStatRowTemplate");

        private Control BuildFromTemplate(string key) =>
            ((IDataTemplate)Resources[key]!).Build(null)!;
    }
}
