namespace LantaNix.UI.ViewModels;

public partial class MainViewModel
{
    private MatrixStatusViewModel? _matrix;

    /// <summary>
    /// The matrix page (MatrixView's DataContext): the module list split into top-level modules
    /// and groups, rebuilt when the list changes and each time the page is shown.
    /// </summary>
    public MatrixStatusViewModel Matrix
    {
        get
        {
            if (_matrix is null)
            {
                _matrix = new MatrixStatusViewModel(_eventBus);
                _matrix.SyncModules(Items.Modules);
                Items.Modules.CollectionChanged += (_, _) => _matrix.Rebuild();
            }
            return _matrix;
        }
    }

    partial void OnIsMatrixModeChanged(bool value)
    {
        if (value)
            _matrix?.Rebuild();
    }
}
