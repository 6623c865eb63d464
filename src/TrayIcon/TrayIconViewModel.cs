namespace RAMDash.TrayIcon;

using CommunityToolkit.Mvvm.ComponentModel;
using RAMDash.Models;

public partial class TrayIconViewModel : ObservableObject
{
    [ObservableProperty]
    private string _toolTipText = "RAMDash - 起動中...";

    [ObservableProperty]
    private RamDiskInfo? _ramDiskInfo;

    /// <summary>
    /// Keeps the tray tooltip in step with the disk info; null means no RAM disk exists yet.
    /// </summary>
    partial void OnRamDiskInfoChanged(RamDiskInfo? value)
    {
        ToolTipText = value != null
            ? $"RAMDash - {value.Summary}"
            : "RAMDash - RAMディスク未作成";
    }
}
