/*
 * Settings page code-behind that, while a trial is running, fills a banner with the remaining days
 * and a purchase link that opens in the default browser.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace RAMDash.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void SettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Zero remaining days still shows the banner; only a negative value leaves it in its XAML
        // state.
        if (App.TrialRemainingDays >= 0)
        {
            // Clearing first keeps the text from doubling if the page loads more than once.
            TrialInfoTextBlock.Inlines.Clear();
            TrialInfoTextBlock.Inlines.Add(new Run($"【Trial】使用期限まで残り {App.TrialRemainingDays} 日　"));
            var link = new Hyperlink(new Run("購入はこちら")) { NavigateUri = new Uri(App.PurchaseUrl) };
            link.RequestNavigate += PurchaseLink_RequestNavigate;
            TrialInfoTextBlock.Inlines.Add(link);
            TrialBanner.Visibility = Visibility.Visible;
        }
    }

    private void PurchaseLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the URL in the registered browser instead of trying
        // to run it as a program.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops it from routing further.
        e.Handled = true;
    }
}
