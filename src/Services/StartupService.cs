/*
 * Registers and removes a logon-triggered Task Scheduler task that restarts this executable with
 * elevated rights. Each call runs schtasks.exe hidden and checks its exit code. Register throws on
 * failure, while Unregister only logs.
 */
using System.Diagnostics;

namespace RAMDash.Services;

/// <summary>
/// ログオン時の自動起動をタスクスケジューラ（schtasks）のタスクとして登録・解除する。
/// The settings' AutoStart flag is the caller's to save.
/// </summary>
public class StartupService
{
    private const string TaskName = "RAMDash";

    private readonly LogService _log;

    public StartupService(LogService log)
    {
        _log = log;
    }

    public async Task RegisterAsync()
    {
        // The executable path is quoted so that a path with spaces stays one command. "/F"
        // replaces an existing task of the same name, so registering twice works.
        var exitCode = await RunSchtasksAsync("/Create", "/TN", TaskName, "/TR", $"\"{Environment.ProcessPath}\"",
            "/SC", "ONLOGON", "/RL", "HIGHEST", "/F");
        if (exitCode != 0)
            throw new InvalidOperationException($"自動起動タスクの登録に失敗しました (exit={exitCode})。");
        _log.Info("自動起動タスクを登録しました。");
    }

    /// <summary>
    /// タスクが無い場合や失敗はログのみ（クリーンアップの最後に呼ばれるため例外を投げない）。
    /// </summary>
    public async Task UnregisterAsync()
    {
        try
        {
            // "/F" suppresses the confirmation prompt, which a hidden process could not answer.
            var exitCode = await RunSchtasksAsync("/Delete", "/TN", TaskName, "/F");
            if (exitCode == 0)
                _log.Info("自動起動タスクを削除しました。");
            else
                _log.Warn($"自動起動タスクを削除できませんでした (exit={exitCode})。");
        }
        catch (Exception ex)
        {
            _log.Error("自動起動タスクの削除に失敗しました", ex);
        }
    }

    private static async Task<int> RunSchtasksAsync(params string[] args)
    {
        var psi = new ProcessStartInfo("schtasks.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        // A null result from Process.Start becomes an exception, which UnregisterAsync catches and
        // logs.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("schtasks.exe を起動できません。");
        await p.WaitForExitAsync();
        return p.ExitCode;
    }
}
