/*
 * Avalonia user control that loads its markup and binds a fresh color-list view model.
 */
using Avalonia.Controls;
using RalmeRex.ViewModels;

namespace RalmeRex.Views;

public partial class SystemColorList : UserControl
{
    public SystemColorList()
    {
        InitializeComponent();
        // Each instance creates its own view model, so instances share no state.
        DataContext = new SystemColorListViewModel();
    }
}
