/*
 * Code-behind for the cleanup page; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace RAMDash.Views;

public partial class CleanupView : UserControl
{
    public CleanupView()
    {
        InitializeComponent();
    }
}
