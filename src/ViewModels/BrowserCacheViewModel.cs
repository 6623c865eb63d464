/*
 * Backs a settings page that switches Chrome, Edge and Firefox cache redirection to a RAM disk on
 * and off. Refresh fills the install flags, paths, profile summaries and toggle states from the
 * saved settings and the browser service. Flipping a toggle runs its change handler, which passes
 * the browser name, the wanted state and apply/restore delegates to HandleBrowserToggleAsync. That
 * method checks the drive through the driver, runs the service call on a worker thread, sets the
 * status text and reverts the toggle when the change does not take effect. The three handlers
 * share _suppressToggle and IsBusy.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RAMDash.Services;

namespace RAMDash.ViewModels;

public partial class BrowserCacheViewModel : ViewModelBase
{
    private readonly BrowserCacheService _browserService;
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private readonly IRamDiskDriver _driver;
    /// <summary>
    /// Set while the code itself writes a toggle, so the change handlers ignore those writes
    /// instead of starting another apply or restore.
    /// </summary>
    private bool _suppressToggle;
    /// <summary>
    /// Drive letter from the last Refresh; every apply and the driver check use it, so it stays
    /// stale until Refresh runs again.
    /// </summary>
    private char _driveLetter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRamDiskUnavailable))]
    private bool _isRamDiskAvailable;

    public bool IsRamDiskUnavailable => !IsRamDiskAvailable;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isChromeEnabled;

    [ObservableProperty]
    private bool _isChromeInstalled;

    [ObservableProperty]
    private string _chromeCachePath = string.Empty;

    [ObservableProperty]
    private string _chromeProfilesSummary = string.Empty;

    [ObservableProperty]
    private bool _isEdgeEnabled;

    [ObservableProperty]
    private bool _isEdgeInstalled;

    [ObservableProperty]
    private string _edgeCachePath = string.Empty;

    [ObservableProperty]
    private string _edgeProfilesSummary = string.Empty;

    [ObservableProperty]
    private bool _isFirefoxEnabled;

    [ObservableProperty]
    private bool _isFirefoxInstalled;

    [ObservableProperty]
    private string _firefoxProfilesPath = string.Empty;

    public BrowserCacheViewModel(
        BrowserCacheService browserService,
        SettingsService settings,
        LogService log,
        IRamDiskDriver driver)
    {
        _driver = driver;
        _browserService = browserService;
        _settings = settings;
        _log = log;
        Refresh();
    }

    public void Refresh()
    {
        var settings = _settings.Load();
        _driveLetter = settings.DriveLetter;
        // Only tests that the drive root exists, e.g. 'r' becomes "R:\"; HandleBrowserToggleAsync
        // makes the stronger driver check before enabling.
        IsRamDiskAvailable = Directory.Exists($"{char.ToUpper(_driveLetter)}:\\");

        IsChromeInstalled = _browserService.IsChromeInstalled();
        IsEdgeInstalled = _browserService.IsEdgeInstalled();
        IsFirefoxInstalled = _browserService.IsFirefoxInstalled();

        ChromeCachePath = _browserService.GetChromeUserDataPath();
        EdgeCachePath = _browserService.GetEdgeUserDataPath();
        FirefoxProfilesPath = _browserService.GetFirefoxProfilesPath();

        // Profile names come from each Chromium user data path; Firefox gets no summary.
        ChromeProfilesSummary = BuildProfilesSummary(_browserService.GetChromiumProfileNames(ChromeCachePath));
        EdgeProfilesSummary = BuildProfilesSummary(_browserService.GetChromiumProfileNames(EdgeCachePath));

        // Loading the saved enabled flags must not trigger apply or restore, so the handlers are
        // muted for these three assignments.
        _suppressToggle = true;
        IsChromeEnabled = settings.BrowserCache.Chrome.Enabled;
        IsEdgeEnabled = settings.BrowserCache.Edge.Enabled;
        IsFirefoxEnabled = settings.BrowserCache.Firefox.Enabled;
        _suppressToggle = false;
    }

    partial void OnIsChromeEnabledChanged(bool value)
    {
        // A change that arrives while a previous toggle is still running is put back, so only one
        // apply or restore runs at a time across all three browsers and each toggle shows the real
        // state.
        if (_suppressToggle) return;
        // The property already holds the new value here, so writing !value back restores the prior
        // state without re-entering this handler.
        if (IsBusy) { SetToggle(ref _isChromeEnabled, nameof(IsChromeEnabled), !value); return; }
        // The task is discarded; failures inside it are logged and the toggle is reverted by
        // HandleBrowserToggleAsync itself.
        _ = HandleBrowserToggleAsync(
            "Chrome",
            value,
            v => SetToggle(ref _isChromeEnabled, nameof(IsChromeEnabled), v),
            d => _browserService.TryApplyChrome(d),
            () => _browserService.RestoreChrome());
    }

    partial void OnIsEdgeEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isEdgeEnabled, nameof(IsEdgeEnabled), !value); return; }
        _ = HandleBrowserToggleAsync(
            "Edge",
            value,
            v => SetToggle(ref _isEdgeEnabled, nameof(IsEdgeEnabled), v),
            d => _browserService.TryApplyEdge(d),
            () => _browserService.RestoreEdge());
    }

    partial void OnIsFirefoxEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isFirefoxEnabled, nameof(IsFirefoxEnabled), !value); return; }
        _ = HandleBrowserToggleAsync(
            "Firefox",
            value,
            v => SetToggle(ref _isFirefoxEnabled, nameof(IsFirefoxEnabled), v),
            d => _browserService.TryApplyFirefox(d),
            () => _browserService.RestoreFirefox());
    }

    private async Task HandleBrowserToggleAsync(
        string name,
        bool enable,
        Action<bool> revert,
        Func<char, bool> applyFn,
        Action restoreFn)
    {
        // Set before the first await so toggles flipped during the operation hit the busy guard in
        // the change handlers.
        IsBusy = true;
        try
        {
            if (enable && await _driver.GetInfoAsync(_driveLetter) == null)
            {
                // ドライブレターは使われているがRAMディスクではない（作成時にドライブレター未指定等）場合も含む。
                // TryApply系は呼ばれないので、ビジーガードで止められていたトグルをここで戻す。
                IsRamDiskAvailable = false;
                revert(false);
                StatusMessage = "RAMディスクが見つかりません（対象ドライブはRAMディスクではありません）。先にRAMディスクタブでRAMディスクを作成してください。";
                return;
            }

            if (enable)
            {
                // A false result sets the toggle back to off, and the status text says the apply
                // was skipped because the browser is running.
                var applied = await Task.Run(() => applyFn(_driveLetter));
                StatusMessage = applied
                    ? $"{name}: キャッシュをRAMディスクにリダイレクトしました。"
                    : $"{name}: ブラウザが起動中のためスキップしました。次回起動時に自動で適用されます。";
                if (!applied)
                    revert(false);
            }
            else
            {
                // Restore returns nothing; only an exception counts as failure.
                await Task.Run(restoreFn);
                StatusMessage = $"{name}: キャッシュのリダイレクトを解除しました。";
            }
        }
        catch (Exception ex)
        {
            _log.Error($"{name} キャッシュ設定エラー", ex);
            // Returns the toggle to its state before the change: on for a failed restore, off for
            // a failed apply.
            revert(!enable);
            StatusMessage = $"エラーが発生しました: {ex.Message}";
        }
        finally
        {
            // Cleared on every path, including the early return when no RAM disk is found.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Writing the backing field bypasses the generated setter, so no change handler runs from the
    /// write; PropertyChanged is raised by hand so bound controls show the value, with
    /// _suppressToggle set around it.
    /// </summary>
    private void SetToggle(ref bool field, string propertyName, bool value)
    {
        _suppressToggle = true;
        field = value;
        OnPropertyChanged(propertyName);
        _suppressToggle = false;
    }

    private static string BuildProfilesSummary(string[] profileNames)
    {
        // No profiles gives an empty summary; e.g. ["Default", "Profile 1"] is joined with ", "
        // and shown with a count of 2.
        if (profileNames.Length == 0)
            return string.Empty;

        return $"対象プロファイル: {string.Join(", ", profileNames)}（{profileNames.Length}件）";
    }
}
