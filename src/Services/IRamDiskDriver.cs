/*
 * Contract for a RAM disk driver: checks and installs it, creates or deletes a disk by letter and
 * size, and reads its usage.
 */
using System.Threading.Tasks;
using RAMDash.Models;

namespace RAMDash.Services;

public interface IRamDiskDriver
{
    bool IsInstalled();
    Task InstallAsync();
    Task<bool> CreateAsync(char driveLetter, int sizeMB);
    Task<bool> DeleteAsync(char driveLetter);
    Task<RamDiskInfo?> GetInfoAsync(char driveLetter);

    /// <summary>
    /// RAMディスクのシェル統合を削除する。
    /// </summary>
    void RemoveShellIntegration();
}
