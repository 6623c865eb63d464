/*
 * Code-behind for the system app cache page; OnLoaded calls Refresh on the
 * SystemAppCacheViewModel, skipping other DataContext types.
 */
using System.Windows;
using System.Windows.Controls;
using RAMDash.ViewModels;

namespace RAMDash.Views;

public partial class SystemAppCacheView : UserControl
{
    public SystemAppCacheView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SystemAppCacheViewModel vm)
            vm.Refresh();
    }
}
