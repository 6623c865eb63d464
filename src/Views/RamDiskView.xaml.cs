/*
 * Code-behind for the RAM disk page; OnLoaded awaits the asynchronous initialization of the
 * RamDiskViewModel when that is the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using RAMDash.ViewModels;

namespace RAMDash.Views;

public partial class RamDiskView : UserControl
{
    public RamDiskView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is RamDiskViewModel vm)
        {
            await vm.InitializeAsync();
        }
    }
}
