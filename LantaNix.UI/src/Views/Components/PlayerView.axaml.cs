/*
 * Avalonia control that, when a combo box selection changes, plays the chosen link through the
 * PlayerViewModel in its data context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Views.Components;

public partial class PlayerView : UserControl
{
    public PlayerView()
    {
        InitializeComponent();
    }

    private void StreamCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection or selecting a non-PlayerLink item starts nothing.
        if (sender is not ComboBox { SelectedItem: PlayerLink link }) return;
        if (DataContext is not PlayerViewModel vm) return;

        vm.PlayUrl(link.Url, link.Name);
    }
}
