/*
 * Snapshot of RAM disk usage with byte counts and derived megabyte and percentage values for
 * display.
 */
namespace RAMDash.Models;

public class RamDiskInfo
{
    public char DriveLetter { get; init; }
    public long TotalBytes { get; init; }
    public long UsedBytes { get; init; }
    public long FreeBytes => TotalBytes - UsedBytes;

    public double TotalMB => TotalBytes / 1024.0 / 1024.0;
    public double UsedMB => UsedBytes / 1024.0 / 1024.0;
    public double FreeMB => FreeBytes / 1024.0 / 1024.0;
    /// <summary>
    /// A zero total returns 0 instead of dividing by zero. For example, 512 MB used of 2048 MB
    /// gives 25.
    /// </summary>
    public double UsedPercent => TotalBytes != 0 ? UsedBytes * 100.0 / TotalBytes : 0;

    public string Summary => $"{DriveLetter}: {TotalMB:F0}MB | 使用中: {UsedMB:F0}MB | 空き: {FreeMB:F0}MB";
}
