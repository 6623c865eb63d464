/*
 * Code-behind for the browser cache page; OnLoaded refreshes the BrowserCacheViewModel only when
 * it is the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using RAMDash.ViewModels;

namespace RAMDash.Views;

public partial class BrowserCacheView : UserControl
{
    public BrowserCacheView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is BrowserCacheViewModel vm)
            vm.Refresh();
    }
}
