/*
 * Window that shows a trial-expiry message given by the caller, with a purchase link and an OK
 * button that closes it.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace RAMDash.Views;

public partial class TrialExpiredWindow : Window
{
    public TrialExpiredWindow(string message)
    {
        InitializeComponent();
        MessageTextBlock.Text = message;
        PurchaseHyperlink.NavigateUri = new Uri(App.PurchaseUrl);
    }

    private void PurchaseHyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the URL to the shell so the default browser opens it.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
