/*
 * Manages a settings view whose switches move several graphics and Steam cache folders onto a RAM
 * disk and back. Refresh reads the saved drive letter and enabled flags from settings, and reads
 * each cache's presence and path from the cache service. When the user flips a switch, the
 * generated change hook passes that cache's apply and restore calls to a shared async handler. The
 * handler checks the driver for a RAM disk, runs the work on a worker thread, and sets a status
 * message. It puts the switch back when the work fails, and IsBusy lets only one switch be
 * processed at a time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RAMDash.Services;

namespace RAMDash.ViewModels;

public partial class GamerCacheViewModel : ViewModelBase
{
    private readonly GamerCacheService   _gamerService;
    private readonly SettingsService     _settings;
    private readonly LogService          _log;
    private readonly IRamDiskDriver      _driver;
    /// <summary>
    /// While true, every On...Changed hook returns at once, so values written by code, such as
    /// settings loaded in Refresh, start no apply or restore.
    /// </summary>
    private bool                         _suppressToggle;
    /// <summary>
    /// Taken from settings in Refresh and used both for the RAM disk checks and as the apply
    /// target.
    /// </summary>
    private char                         _driveLetter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRamDiskUnavailable))]
    private bool _isRamDiskAvailable;

    /// <summary>
    /// Inverse flag for binding; the attribute above raises its change notice whenever
    /// IsRamDiskAvailable changes.
    /// </summary>
    public bool IsRamDiskUnavailable => !IsRamDiskAvailable;
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private string _statusMessage = string.Empty;

    // ── NVIDIA キャッシュ ────────────────────────────────────

    [ObservableProperty] private bool   _isNvidiaDxEnabled;
    [ObservableProperty] private bool   _isNvidiaDxPresent;
    [ObservableProperty] private string _nvidiaDxPath = string.Empty;

    [ObservableProperty] private bool   _isNvidiaGlEnabled;
    [ObservableProperty] private bool   _isNvidiaGlPresent;
    [ObservableProperty] private string _nvidiaGlPath = string.Empty;

    // ── AMD キャッシュ ───────────────────────────────────────

    [ObservableProperty] private bool   _isAmdDxEnabled;
    [ObservableProperty] private bool   _isAmdDxPresent;
    [ObservableProperty] private string _amdDxPath = string.Empty;

    // ── Steam キャッシュ ─────────────────────────────────────

    [ObservableProperty] private bool   _isSteamHtmlEnabled;
    [ObservableProperty] private bool   _isSteamHtmlPresent;
    [ObservableProperty] private string _steamHtmlPath = string.Empty;

    // ── DirectX シェーダキャッシュ ────────────────────────────

    [ObservableProperty] private bool   _isD3dShaderEnabled;
    [ObservableProperty] private bool   _isD3dShaderPresent;
    [ObservableProperty] private string _d3dShaderPath = string.Empty;

    public GamerCacheViewModel(
        GamerCacheService gamerService,
        SettingsService   settings,
        LogService        log,
        IRamDiskDriver    driver)
    {
        _driver       = driver;
        _gamerService = gamerService;
        _settings     = settings;
        _log          = log;
        // Runs once here so the bound properties hold values when the view first appears.
        Refresh();
    }

    public void Refresh()
    {
        var cfg = _settings.Load();
        _driveLetter = cfg.DriveLetter;

        // Only checks that the drive root exists, e.g. 'r' becomes "R:\"; whether it is really a
        // RAM disk is checked through the driver when a switch is turned on.
        IsRamDiskAvailable   = System.IO.Directory.Exists($"{char.ToUpper(_driveLetter)}:\\");
        IsNvidiaDxPresent    = _gamerService.IsNvidiaDxPresent();
        IsNvidiaGlPresent    = _gamerService.IsNvidiaGlPresent();
        IsAmdDxPresent       = _gamerService.IsAmdDxPresent();
        IsSteamHtmlPresent    = _gamerService.IsSteamHtmlPresent();
        IsD3dShaderPresent    = _gamerService.IsD3dShaderPresent();

        NvidiaDxPath         = _gamerService.NvidiaDxPath;
        NvidiaGlPath         = _gamerService.NvidiaGlPath;
        AmdDxPath            = _gamerService.AmdDxPath;
        SteamHtmlPath        = _gamerService.SteamHtmlPath;
        D3dShaderPath        = _gamerService.D3dShaderPath;

        // The saved flags are loaded with the hooks muted, so restoring the view's state does not
        // redirect or restore each cache again.
        _suppressToggle = true;
        IsNvidiaDxEnabled    = cfg.GamerCache.NvidiaDxCache.Enabled;
        IsNvidiaGlEnabled    = cfg.GamerCache.NvidiaGlCache.Enabled;
        IsAmdDxEnabled       = cfg.GamerCache.AmdDxCache.Enabled;
        IsSteamHtmlEnabled   = cfg.GamerCache.SteamHtmlCache.Enabled;
        IsD3dShaderEnabled   = cfg.GamerCache.D3dShaderCache.Enabled;
        _suppressToggle      = false;
    }

    // ── トグルハンドラ ────────────────────────────────────────

    private async Task HandleToggleAsync(string name, bool enable, Action<bool> revert,
        Func<char, bool> applyFn, Action restoreFn)
    {
        IsBusy = true;
        try
        {
            // A null result from the driver means no RAM disk at that letter; this check runs only
            // when enabling, so restore still works without a disk.
            if (enable && await _driver.GetInfoAsync(_driveLetter) == null)
            {
                IsRamDiskAvailable = false;
                revert(false);
                StatusMessage = "RAMディスクが見つかりません（対象ドライブはRAMディスクではありません）。先にRAMディスクタブでRAMディスクを作成してください。";
                return;
            }

            if (enable)
            {
                // A false result means the redirect was skipped, and the switch is turned back off
                // so it matches the real state.
                var ok = await Task.Run(() => applyFn(_driveLetter));
                StatusMessage = ok
                    ? $"{name}: RAMディスクにリダイレクトしました。"
                    : $"{name}: フォルダが存在しないか、プロセス起動中のためスキップしました。";
                if (!ok) revert(false);
            }
            else
            {
                // The restore result is not checked; only an exception counts as a failure here.
                await Task.Run(restoreFn);
                StatusMessage = $"{name}: リダイレクトを解除しました。";
            }
        }
        catch (Exception ex)
        {
            _log.Error($"{name} キャッシュ設定エラー", ex);
            // Puts the switch back to where it was before the user's change: a failed enable goes
            // back to off, a failed disable back to on.
            revert(!enable);
            StatusMessage = $"エラーが発生しました: {ex.Message}";
        }
        finally
        {
            // Runs on every path, including the early return for a missing RAM disk, so later
            // switches are not blocked.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Writes the backing field directly, which skips the generated setter and its change hook,
    /// then raises PropertyChanged itself so the bound view shows the value.
    /// </summary>
    private void SetToggle(ref bool field, string propertyName, bool value)
    {
        _suppressToggle = true;
        field = value;
        OnPropertyChanged(propertyName);
        _suppressToggle = false;
    }

    partial void OnIsNvidiaDxEnabledChanged(bool value)
    {
        // One switch at a time. Changes made by SetToggle are ignored; one made while busy is put
        // back.
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isNvidiaDxEnabled, nameof(IsNvidiaDxEnabled), !value); return; }
        // The task is discarded because HandleToggleAsync catches its own exceptions and reports
        // them in StatusMessage.
        _ = HandleToggleAsync("NVIDIA DXCache", value,
            v => SetToggle(ref _isNvidiaDxEnabled, nameof(IsNvidiaDxEnabled), v),
            d => _gamerService.TryApplyNvidiaDx(d),
            _gamerService.RestoreNvidiaDx);
    }

    /// <summary>
    /// Follows the same steps as the NVIDIA DX hook, with the GL cache's field and service calls.
    /// </summary>
    partial void OnIsNvidiaGlEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isNvidiaGlEnabled, nameof(IsNvidiaGlEnabled), !value); return; }
        _ = HandleToggleAsync("NVIDIA GLCache", value,
            v => SetToggle(ref _isNvidiaGlEnabled, nameof(IsNvidiaGlEnabled), v),
            d => _gamerService.TryApplyNvidiaGl(d),
            _gamerService.RestoreNvidiaGl);
    }

    partial void OnIsAmdDxEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isAmdDxEnabled, nameof(IsAmdDxEnabled), !value); return; }
        _ = HandleToggleAsync("AMD DxcCache", value,
            v => SetToggle(ref _isAmdDxEnabled, nameof(IsAmdDxEnabled), v),
            d => _gamerService.TryApplyAmdDx(d),
            _gamerService.RestoreAmdDx);
    }

    partial void OnIsSteamHtmlEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isSteamHtmlEnabled, nameof(IsSteamHtmlEnabled), !value); return; }
        _ = HandleToggleAsync("Steam htmlcache", value,
            v => SetToggle(ref _isSteamHtmlEnabled, nameof(IsSteamHtmlEnabled), v),
            d => _gamerService.TryApplySteamHtml(d),
            _gamerService.RestoreSteamHtml);
    }

    partial void OnIsD3dShaderEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        if (IsBusy) { SetToggle(ref _isD3dShaderEnabled, nameof(IsD3dShaderEnabled), !value); return; }
        _ = HandleToggleAsync("DirectX シェーダキャッシュ", value,
            v => SetToggle(ref _isD3dShaderEnabled, nameof(IsD3dShaderEnabled), v),
            d => _gamerService.TryApplyD3dShader(d),
            _gamerService.RestoreD3dShader);
    }
}
