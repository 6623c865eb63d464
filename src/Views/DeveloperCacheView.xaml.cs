/*
 * Code-behind for the developer cache page; OnLoaded calls Refresh on the DeveloperCacheViewModel,
 * doing nothing for any other DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using RAMDash.ViewModels;

namespace RAMDash.Views;

public partial class DeveloperCacheView : UserControl
{
    public DeveloperCacheView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DeveloperCacheViewModel vm)
            vm.Refresh();
    }
}
