using CommunityToolkit.Mvvm.ComponentModel;
using RAMDash.Models;
using RAMDash.Services;

namespace RAMDash.ViewModels;

/// <summary>
/// テーマと自動起動の設定。トライアル表示と購入リンクは SettingsView 側が持つ。
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ThemeService _theme;
    private readonly StartupService _startup;
    private readonly SettingsService _settings;
    private readonly LogService _log;
    /// <summary>
    /// Set while the code itself writes the properties, so loading saved values never applies or
    /// registers anything.
    /// </summary>
    private bool _suppressToggle;

    public ThemeMode[] ThemeModes { get; } = Enum.GetValues<ThemeMode>();

    [ObservableProperty]
    private ThemeMode _selectedTheme;

    [ObservableProperty]
    private bool _isAutoStartEnabled;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public SettingsViewModel(ThemeService theme, StartupService startup, SettingsService settings, LogService log)
    {
        _theme = theme;
        _startup = startup;
        _settings = settings;
        _log = log;

        var s = _settings.Load();
        _suppressToggle = true;
        SelectedTheme = s.Theme;
        IsAutoStartEnabled = s.AutoStart;
        _suppressToggle = false;
    }

    partial void OnSelectedThemeChanged(ThemeMode value)
    {
        if (_suppressToggle) return;
        // ThemeService.Apply が設定への保存も行う
        _theme.Apply(value);
        StatusMessage = $"テーマを変更しました: {value}";
    }

    partial void OnIsAutoStartEnabledChanged(bool value)
    {
        if (_suppressToggle) return;
        // A flip made while registration runs is put back, so the toggle keeps the real state.
        if (IsBusy) { _suppressToggle = true; IsAutoStartEnabled = !value; _suppressToggle = false; return; }
        _ = HandleAutoStartAsync(value);
    }

    private async Task HandleAutoStartAsync(bool enable)
    {
        IsBusy = true;
        try
        {
            if (enable)
                await _startup.RegisterAsync();
            else
                await _startup.UnregisterAsync();

            var s = _settings.Load();
            s.AutoStart = enable;
            _settings.Save(s);
            StatusMessage = enable ? "ログオン時の自動起動を登録しました。" : "ログオン時の自動起動を解除しました。";
        }
        catch (Exception ex)
        {
            _log.Error("自動起動設定エラー", ex);
            // The toggle goes back to its state before the click.
            _suppressToggle = true;
            IsAutoStartEnabled = !enable;
            _suppressToggle = false;
            StatusMessage = $"エラーが発生しました: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
