/*
 * Backs the temp folder toggle: Refresh reads the saved drive letter and flag, and flipping
 * IsEnabled starts an apply or restore on a worker thread through TempFolderService. The
 * _suppressToggle flag marks changes to IsEnabled made by the code itself, so OnIsEnabledChanged
 * ignores them instead of starting another run. IsBusy stays true for the whole run and is cleared
 * in finally.
 */
namespace RAMDash.ViewModels;

using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RAMDash.Services;

public partial class TempFolderViewModel : ViewModelBase
{
    private readonly TempFolderService _tempService;
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private readonly IRamDiskDriver _driver;
    private bool _suppressToggle;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRamDiskUnavailable))]
    private bool _isRamDiskAvailable;

    public bool IsRamDiskUnavailable => !IsRamDiskAvailable;

    [ObservableProperty]
    private string _currentUserTempPath = string.Empty;

    [ObservableProperty]
    private string _currentSystemTempPath = string.Empty;

    [ObservableProperty]
    private string _ramDiskTempPath = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Cached by Refresh; toggles use this letter until Refresh runs again.
    /// </summary>
    private char _driveLetter;

    public TempFolderViewModel(TempFolderService tempService, SettingsService settings, LogService log,
        IRamDiskDriver driver)
    {
        _driver = driver;
        _tempService = tempService;
        _settings = settings;
        _log = log;
        Refresh();
    }

    public void Refresh()
    {
        var settings = _settings.Load();
        _driveLetter = settings.DriveLetter;
        var drive = char.ToUpper(_driveLetter);

        RamDiskTempPath = $"{drive}:\\Temp";
        // Only checks that the drive root exists; enabling also asks the driver whether the letter
        // is a RAM disk.
        IsRamDiskAvailable = Directory.Exists($"{drive}:\\");
        CurrentUserTempPath = _tempService.GetCurrentUserTemp();
        CurrentSystemTempPath = _tempService.GetCurrentSystemTemp();

        _suppressToggle = true;
        IsEnabled = settings.TempFolder.Enabled;
        _suppressToggle = false;

        StatusMessage = settings.TempFolder.Enabled
            ? "RAMディスクにリダイレクト中。新規プロセスから適用されます。"
            : string.Empty;
    }

    private async Task HandleToggleAsync(bool enable)
    {
        IsBusy = true;
        try
        {
            // Only enabling is checked, so turning the feature off is never blocked here; a null
            // result from the driver counts as unavailable.
            var unavailable = enable && await _driver.GetInfoAsync(_driveLetter) is null;
            if (unavailable)
            {
                _suppressToggle = true;
                IsEnabled = false;
                IsRamDiskAvailable = false;
                _suppressToggle = false;
                StatusMessage = "RAMディスクが見つかりません（対象ドライブはRAMディスクではありません）。先にRAMディスクタブでRAMディスクを作成してください。";
                return;
            }

            if (enable)
            {
                await Task.Run(() => _tempService.Apply(_driveLetter));
                CurrentUserTempPath = _tempService.GetCurrentUserTemp();
                CurrentSystemTempPath = _tempService.GetCurrentSystemTemp();
                StatusMessage = "一時フォルダをRAMディスクに移動しました。新規プロセスから適用されます。";
            }
            else
            {
                await Task.Run(() => _tempService.Restore());
                CurrentUserTempPath = _tempService.GetCurrentUserTemp();
                CurrentSystemTempPath = _tempService.GetCurrentSystemTemp();
                StatusMessage = "一時フォルダを元のパスに戻しました。新規プロセスから適用されます。";
            }
        }
        catch (Exception ex)
        {
            _log.Error("一時フォルダ変更エラー", ex);
            _suppressToggle = true;
            // The toggle goes back to its value before the user's change, since the operation did
            // not complete.
            IsEnabled = !enable;
            _suppressToggle = false;
            StatusMessage = $"エラーが発生しました: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnIsEnabledChanged(bool value)
    {
        // While busy, a second flip is put back, so only one apply or restore runs at a time and the
        // toggle keeps showing the real state.
        if (_suppressToggle) return;
        if (IsBusy) { _suppressToggle = true; IsEnabled = !value; _suppressToggle = false; return; }
        // Not awaited; HandleToggleAsync catches its own exceptions and clears IsBusy in finally.
        _ = HandleToggleAsync(value);
    }
}
