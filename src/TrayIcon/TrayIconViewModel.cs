/*
 * Holds the tray tooltip text, rebuilt from the RAM disk summary whenever RamDiskInfo is set.
 */
namespace RAMDash.TrayIcon;

using CommunityToolkit.Mvvm.ComponentModel;
using RAMDash.Models;

public partial class TrayIconViewModel : ObservableObject
{
    [ObservableProperty]
    private string _toolTipText = "RAMDash - 起動中...";

    private RamDiskInfo? _ramDiskInfo;

    // Every value, the first null included, refreshes the tooltip.
    public RamDiskInfo? RamDiskInfo
    {
        get => _ramDiskInfo;
        set
        {
            SetProperty(ref _ramDiskInfo, value);
            OnRamDiskInfoChanged(value);
        }
    }

    private void OnRamDiskInfoChanged(RamDiskInfo? value)
    {
        // Null means no disk exists, giving the not-created text.
        ToolTipText = value != null
            ? $"RAMDash - {value.Summary}"
            : "RAMDash - RAMディスク未作成";
    }
}
