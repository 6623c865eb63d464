/*
 * Code-behind for the temp folder page; OnLoaded refreshes the TempFolderViewModel only when it is
 * the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using RAMDash.ViewModels;

namespace RAMDash.Views;

public partial class TempFolderView : UserControl
{
    public TempFolderView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TempFolderViewModel vm)
            vm.Refresh();
    }
}
