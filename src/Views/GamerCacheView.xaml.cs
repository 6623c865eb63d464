/*
 * Code-behind for the gamer cache page; OnLoaded refreshes the GamerCacheViewModel only when it is
 * the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using RAMDash.ViewModels;

namespace RAMDash.Views;

public partial class GamerCacheView : UserControl
{
    public GamerCacheView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is GamerCacheViewModel vm)
            vm.Refresh();
    }
}
