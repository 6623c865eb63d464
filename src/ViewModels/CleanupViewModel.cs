/*
 * Runs one restore-all command that undoes the app's changes through CleanupService, reporting
 * progress in StatusMessage and raising NotificationRequested on success. IsBusy feeds the
 * command's CanExecute, so the command is disabled while it runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RAMDash.Services;

namespace RAMDash.ViewModels;

public partial class CleanupViewModel : ViewModelBase
{
    private readonly CleanupService _cleanup;
    private readonly LogService _log;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreAllCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Subscribers get a title and a message; it is raised only after a successful restore.
    /// </summary>
    public event Action<string, string>? NotificationRequested;

    public CleanupViewModel(CleanupService cleanup, LogService log)
    {
        _cleanup = cleanup;
        _log = log;
    }

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAllAsync()
    {
        IsBusy = true;
        StatusMessage = "すべての設定を元に戻しています...";
        try
        {
            await _cleanup.RestoreAllAsync();
            StatusMessage = "完了しました。すべてのジャンクション・一時フォルダ設定・自動起動タスクを削除しました。";
            NotificationRequested?.Invoke("RAMDash", "すべての設定を元に戻しました。");
        }
        catch (Exception ex)
        {
            // On failure the error is logged and shown, and no notification is raised.
            _log.Error("クリーンアップ中にエラーが発生しました", ex);
            StatusMessage = $"エラーが発生しました: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanRestore() => !IsBusy;
}
