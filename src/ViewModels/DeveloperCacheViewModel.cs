/*
 * Drives four on/off switches (npm, pip, VSCode, NuGet) that move developer caches onto a RAM disk
 * or move them back. Refresh reads the saved settings, checks that the configured drive's root
 * exists, asks the cache service whether each cache is present and for its path, and loads the
 * saved switch states. Flipping a switch runs its generated change hook, which passes apply and
 * restore delegates to HandleToggleAsync; that method runs the work on a thread-pool thread and
 * sets the switch back when the work is skipped or fails. Two flags are shared across all four
 * switches: _suppressToggle silences the hooks while code sets values, and IsBusy refuses new
 * flips while one is running.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using RAMDash.Models;
using RAMDash.Services;

namespace RAMDash.ViewModels;

public partial class DeveloperCacheViewModel : ViewModelBase
{
    private readonly DeveloperCacheService _devService;
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private readonly IRamDiskDriver _driver;
    /// <summary>
    /// While true, all four change hooks return at once, so values set by code (Refresh, SetToggle)
    /// never start an apply or restore.
    /// </summary>
    private bool _suppressToggle;
    /// <summary>
    /// Taken from settings in Refresh only, so a toggle always uses the letter read at the last
    /// Refresh.
    /// </summary>
    private char _driveLetter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRamDiskUnavailable))]
    private bool _isRamDiskAvailable;

    /// <summary>
    /// Raised together with IsRamDiskAvailable through the NotifyPropertyChangedFor attribute
    /// above.
    /// </summary>
    public bool IsRamDiskUnavailable => !IsRamDiskAvailable;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;

    // npm
    [ObservableProperty] private bool _isNpmEnabled;
    [ObservableProperty] private bool _isNpmPresent;
    [ObservableProperty] private string _npmPath = string.Empty;

    // pip
    [ObservableProperty] private bool _isPipEnabled;
    [ObservableProperty] private bool _isPipPresent;
    [ObservableProperty] private string _pipPath = string.Empty;

    // VSCode
    [ObservableProperty] private bool _isVsCodeEnabled;
    [ObservableProperty] private bool _isVsCodePresent;
    [ObservableProperty] private string _vsCodePath = string.Empty;

    // NuGet
    [ObservableProperty] private bool _isNuGetEnabled;
    [ObservableProperty] private bool _isNuGetPresent;
    [ObservableProperty] private string _nuGetPath = string.Empty;

    public DeveloperCacheViewModel(DeveloperCacheService devService, SettingsService settings, LogService log, IRamDiskDriver driver)
    {
        _driver = driver;
        _devService = devService;
        _settings = settings;
        _log = log;
        // The saved switch states loaded here do not trigger applies, because Refresh sets them
        // with the suppress flag held.
        Refresh();
    }

    public void Refresh()
    {
        var cfg = _settings.Load();
        _driveLetter = cfg.DriveLetter;

        // Checks only that the root exists, e.g. 'r' gives "R:\"; whether that drive really is a
        // RAM disk is checked later by the driver when a switch is turned on.
        IsRamDiskAvailable = Directory.Exists($"{char.ToUpper(_driveLetter)}:\\");

        IsNpmPresent    = _devService.IsNpmCachePresent();
        IsPipPresent    = _devService.IsPipCachePresent();
        IsVsCodePresent = _devService.IsVsCodeCachePresent();
        IsNuGetPresent  = _devService.IsNuGetCachePresent();

        NpmPath    = _devService.NpmCachePath;
        PipPath    = _devService.PipCachePath;
        VsCodePath = _devService.VsCodeCachePath;
        NuGetPath  = _devService.NuGetCachePath;

        // Loading the saved states must not re-run apply or restore for caches that are already
        // set up.
        _suppressToggle = true;
        IsNpmEnabled    = cfg.DeveloperCache.NpmCache.Enabled;
        IsPipEnabled    = cfg.DeveloperCache.PipCache.Enabled;
        IsVsCodeEnabled = cfg.DeveloperCache.VsCodeCache.Enabled;
        IsNuGetEnabled  = cfg.DeveloperCache.NuGetCache.Enabled;
        _suppressToggle = false;
    }

    private async Task HandleToggleAsync(string name, bool enable, Action<bool> revert,
        Func<char, bool> applyFn, Action restoreFn)
    {
        IsBusy = true;
        try
        {
            // Checked only when enabling; turning a switch off still runs restore even if the RAM
            // disk is gone.
            if (enable && await _driver.GetInfoAsync(_driveLetter) is null)
            {
                IsRamDiskAvailable = false;
                revert(false);
                StatusMessage = "RAMディスクが見つかりません（対象ドライブはRAMディスクではありません）。先にRAMディスクタブでRAMディスクを作成してください。";
                return;
            }

            if (enable)
            {
                var applied = await Task.Run(() => applyFn(_driveLetter));
                StatusMessage = applied
                    ? $"{name}: RAMディスクにリダイレクトしました。"
                    : $"{name}: フォルダが存在しないか、プロセス起動中のためスキップしました。";
                // A skipped apply is not an error: the switch just goes back to off.
                if (!applied) { revert(false); return; }
            }
            else
            {
                await Task.Run(restoreFn);
                StatusMessage = $"{name}: リダイレクトを解除しました。";
            }
        }
        catch (Exception ex)
        {
            _log.Error($"{name} キャッシュ設定エラー", ex);
            // Puts the switch back to its state before the attempt: off after a failed enable, on
            // after a failed disable.
            revert(!enable);
            StatusMessage = $"エラーが発生しました: {ex.Message}";
        }
        finally
        {
            // Runs on every path, including the early returns, so the switches never stay locked.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Writes the backing field directly, which skips the generated setter and its change hook, and
    /// raises the notification so the UI shows the value; the flag covers any re-entry during that
    /// notification.
    /// </summary>
    private void SetToggle(ref bool field, string propertyName, bool value)
    {
        _suppressToggle = true;
        field = value;
        OnPropertyChanged(propertyName);
        _suppressToggle = false;
    }

    partial void OnIsNpmEnabledChanged(bool value)
    {
        // A flip made while another switch is in progress is put back, so only one apply or
        // restore runs at a time and the switch keeps showing the real state.
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isNpmEnabled, nameof(IsNpmEnabled), !value); return; }
        // The task is dropped on purpose; HandleToggleAsync catches and logs its own exceptions,
        // including those from the driver check.
        _ = HandleToggleAsync("npm cache", value,
            v => SetToggle(ref _isNpmEnabled, nameof(IsNpmEnabled), v),
            d => _devService.TryApplyNpm(d),
            () => _devService.RestoreNpm());
    }

    /// <summary>
    /// Same guard, revert and dispatch pattern as the npm handler, with pip delegates.
    /// </summary>
    partial void OnIsPipEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isPipEnabled, nameof(IsPipEnabled), !value); return; }
        _ = HandleToggleAsync("pip cache", value,
            v => SetToggle(ref _isPipEnabled, nameof(IsPipEnabled), v),
            d => _devService.TryApplyPip(d),
            () => _devService.RestorePip());
    }

    partial void OnIsVsCodeEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isVsCodeEnabled, nameof(IsVsCodeEnabled), !value); return; }
        _ = HandleToggleAsync("VSCode cache", value,
            v => SetToggle(ref _isVsCodeEnabled, nameof(IsVsCodeEnabled), v),
            d => _devService.TryApplyVsCode(d),
            () => _devService.RestoreVsCode());
    }

    partial void OnIsNuGetEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isNuGetEnabled, nameof(IsNuGetEnabled), !value); return; }
        _ = HandleToggleAsync("NuGet cache", value,
            v => SetToggle(ref _isNuGetEnabled, nameof(IsNuGetEnabled), v),
            d => _devService.TryApplyNuGet(d),
            () => _devService.RestoreNuGet());
    }
}
