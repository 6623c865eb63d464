/*
 * View model for the RAM disk page: it shows the disk's usage and creates or deletes the disk.
 * Info is set only from MonitoringService's update event, so after every create or delete the
 * model asks the monitor for a check instead of reading the driver itself. The drive letter and
 * size shown on the page are saved to settings before a create, and a delete always targets the
 * saved letter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RAMDash.Models;
using RAMDash.Services;

namespace RAMDash.ViewModels;

/// <summary>
/// RAMディスクの作成・削除と使用状況の表示。
/// </summary>
public partial class RamDiskViewModel : ViewModelBase
{
    private readonly IRamDiskDriver _driver;
    private readonly SettingsService _settings;
    private readonly MonitoringService _monitoring;
    private readonly LogService _log;

    /// <summary>
    /// Null while no RAM disk exists; IsRamDiskMissing then shows the manual-create panel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRamDiskMissing))]
    private RamDiskInfo? _info;

    /// <summary>
    /// Derived from Info; the NotifyPropertyChangedFor on Info raises its change event.
    /// </summary>
    public bool IsRamDiskMissing => Info == null;

    [ObservableProperty]
    private char _driveLetter = 'R';

    [ObservableProperty]
    private int _diskSizeMB = 2048;

    /// <summary>
    /// Changing IsBusy re-evaluates both commands, so neither runs while the other does.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public RamDiskViewModel(IRamDiskDriver driver, SettingsService settings, MonitoringService monitoring, LogService log)
    {
        _driver = driver;
        _settings = settings;
        _monitoring = monitoring;
        _log = log;
        // Every monitor update, whether from the timer or a forced check, replaces Info, and a
        // null result shows the create panel.
        _monitoring.RamDiskInfoUpdated += info => Info = info;
    }

    /// <summary>
    /// ページ表示時に設定を読み込み、状態を即時確認する。
    /// </summary>
    public async Task InitializeAsync()
    {
        var s = _settings.Load();
        // Saved values replace the defaults 'R' and 2048.
        DriveLetter = s.DriveLetter;
        DiskSizeMB = s.DiskSizeMB;
        await _monitoring.ForceCheckAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task CreateAsync()
    {
        // The size is checked before IsBusy is set, so a rejected size never disables the
        // commands.
        if (DiskSizeMB < 1)
        {
            StatusMessage = "サイズは 1MB 以上を指定してください。";
            return;
        }

        IsBusy = true;
        try
        {
            // Every page reads the drive letter from the settings, so it is saved before creating.
            var letter = char.ToUpper(DriveLetter);
            var s = _settings.Load();
            s.DriveLetter = letter;
            s.DiskSizeMB = DiskSizeMB;
            _settings.Save(s);
            // The field is written back upper-cased, so 'r' shows as 'R'.
            DriveLetter = letter;

            StatusMessage = await _driver.CreateAsync(letter, DiskSizeMB)
                ? $"RAMディスク {letter}: ({DiskSizeMB}MB) を作成しました。"
                : $"RAMディスク {letter}: の作成に失敗しました。";
            // The monitor is checked whether or not the create succeeded, so the page shows the
            // real state.
            await _monitoring.ForceCheckAsync();
        }
        catch (Exception ex)
        {
            _log.Error("RAMディスクの作成中にエラーが発生しました", ex);
            StatusMessage = $"エラーが発生しました: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task DeleteAsync()
    {
        IsBusy = true;
        try
        {
            // The drive is taken from settings, not from DriveLetter, so an unsaved letter edit
            // does not change which disk is deleted.
            var letter = char.ToUpper(_settings.Load().DriveLetter);
            StatusMessage = await _driver.DeleteAsync(letter)
                ? $"RAMディスク {letter}: を削除しました。"
                : $"RAMディスク {letter}: の削除に失敗しました。";
            await _monitoring.ForceCheckAsync();
        }
        catch (Exception ex)
        {
            _log.Error("RAMディスクの削除中にエラーが発生しました", ex);
            StatusMessage = $"エラーが発生しました: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Both commands share this check, which is true only while no create or delete is in progress.
    /// </summary>
    private bool CanRun() => !IsBusy;
}
