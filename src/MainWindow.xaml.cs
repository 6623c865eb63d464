/*
 * Main window that hides instead of closing when dismissed, and passes page navigation requests to
 * its MainViewModel.
 */
using System.Windows;
using RAMDash.Services;
using RAMDash.ViewModels;

namespace RAMDash;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling the close keeps this window instance alive so it can be shown again later.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// 指定ページへナビゲートする
    /// </summary>
    public void NavigateTo(string pageName)
    {
        // Navigation is silently skipped when DataContext is not a MainViewModel.
        if (DataContext is MainViewModel vm)
        {
            vm.NavigateTo(pageName);
        }
    }
}
