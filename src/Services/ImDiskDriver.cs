/*
 * Drives the ImDisk command-line tool to install the driver, create, delete and inspect a RAM
 * disk, and remove its shell menu entries. Every operation starts a hidden process through
 * RunAsync and judges the outcome only by its exit code.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using RAMDash.Models;

namespace RAMDash.Services;

/// <summary>
/// ImDisk の imdisk.exe（インストーラーが System32 に置く）でRAMディスクを作成・削除・確認する。
/// </summary>
public class ImDiskDriver : IRamDiskDriver
{
    private readonly LogService _log;

    public ImDiskDriver(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Only the System32 copy is checked, matching the bare "imdisk.exe" name that RunAsync
    /// launches.
    /// </summary>
    public bool IsInstalled() => File.Exists(Path.Combine(Environment.SystemDirectory, "imdisk.exe"));

    /// <summary>
    /// 同梱の ImDisk\imdiskinst.exe をサイレントインストールする。管理者権限が必要。
    /// </summary>
    public async Task InstallAsync()
    {
        var installer = Path.Combine(AppContext.BaseDirectory, "ImDisk", "imdiskinst.exe");
        if (!File.Exists(installer))
            throw new FileNotFoundException("ImDisk のインストーラーが見つかりません。", installer);

        // "-y" is passed so the installer runs without prompts. A non-zero exit code becomes an
        // exception.
        var exitCode = await RunAsync(installer, "-y");
        if (exitCode != 0)
            throw new InvalidOperationException($"ImDisk のインストールに失敗しました (exit={exitCode})。");
    }

    public async Task<bool> CreateAsync(char driveLetter, int sizeMB)
    {
        var d = char.ToUpper(driveLetter);
        // For driveLetter 'r' and 2048, this runs imdisk.exe -a -s 2048M -m R: -p "/fs:ntfs /q
        // /y". ArgumentList keeps the format options as one argument.
        var exitCode = await RunAsync("imdisk.exe", "-a", "-s", $"{sizeMB}M", "-m", $"{d}:", "-p", "/fs:ntfs /q /y");
        _log.Info($"RAMディスク作成 {d}: {sizeMB}MB (exit={exitCode})");
        return exitCode == 0;
    }

    public async Task<bool> DeleteAsync(char driveLetter)
    {
        try
        {
            // Unlike CreateAsync, a process that cannot be started gives false here instead of an
            // exception.
            return await RunAsync("imdisk.exe", "-D", "-m", $"{char.ToUpper(driveLetter)}:") == 0;
        }
        catch (Exception ex)
        {
            _log.Error("imdisk.exe の実行に失敗しました", ex);
            return false;
        }
    }

    /// <summary>
    /// ImDisk が管理していないドライブ（通常のディスク）は null を返す。
    /// </summary>
    public async Task<RamDiskInfo?> GetInfoAsync(char driveLetter)
    {
        var d = char.ToUpper(driveLetter);
        try
        {
            // A non-zero exit code for the mount point means ImDisk does not report a disk there,
            // so null is returned.
            if (await RunAsync("imdisk.exe", "-l", "-m", $"{d}:") != 0) return null;
        }
        catch (Exception ex)
        {
            _log.Warn("imdisk.exe を実行できません: " + ex.Message);
            return null;
        }

        var drive = new DriveInfo($@"{d}:\");
        return new RamDiskInfo
        {
            DriveLetter = d,
            TotalBytes = drive.TotalSize,
            UsedBytes = drive.TotalSize - drive.TotalFreeSpace,
        };
    }

    public void RemoveShellIntegration()
    {
        foreach (var key in new[] { @"*\shell\ImDiskMountFile", @"Drive\shell\ImDiskUnmount", @"Drive\shell\ImDiskSaveImage" })
        {
            // Missing keys are ignored, so running this twice does not throw.
            Registry.ClassesRoot.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
        }
        _log.Info("ImDisk のシェル統合を削除しました。");
    }

    private static async Task<int> RunAsync(string fileName, params string[] args)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        // Process.Start can return null; that is turned into an exception so callers see a
        // failure.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(fileName + " を起動できません。");
        await p.WaitForExitAsync();
        return p.ExitCode;
    }
}
