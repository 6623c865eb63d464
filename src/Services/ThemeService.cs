/*
 * Applies the light, dark or system-following theme through Wpf.Ui's ApplicationThemeManager and
 * remembers the choice in settings. In System mode, SystemThemeWatcher follows OS changes on the
 * window passed to Initialize. Initialize must run first, because without a window StartWatching
 * returns without watching. _watching tracks whether a watcher is active so it is added or removed
 * only once.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using RAMDash.Models;
using Wpf.Ui.Appearance;
using ThemeMode = RAMDash.Models.ThemeMode;
using WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType;

namespace RAMDash.Services;

public class ThemeService
{
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private Window? _window;
    /// <summary>
    /// True only while SystemThemeWatcher is attached to _window.
    /// </summary>
    private bool _watching;

    public ThemeMode CurrentMode { get; private set; } = ThemeMode.Light;

    public ThemeService(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// ウィンドウ初期化時に呼ぶ。保存済みのテーマを適用する。
    /// </summary>
    public void Initialize(Window window)
    {
        _window = window;

        // Ensure the window has a handle for the theme watcher.
        try { new WindowInteropHelper(window).EnsureHandle(); }
        catch (Exception ex) { _log.Warn("ウィンドウハンドルの生成に失敗しました: " + ex.Message); }

        // 保存済みのテーマを即時適用し、
        // 続いて DispatcherPriority.ApplicationIdle で Apply を再度実行する。
        var savedMode = _settings.Load().Theme;
        // The saved theme is applied once now and again at ApplicationIdle. Both calls use
        // persist: false so settings are not rewritten at startup.
        Apply(savedMode, persist: false);

        window.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(() => Apply(savedMode, persist: false)));
    }

    /// <summary>
    /// テーマを適用する。
    /// </summary>
    public void Apply(ThemeMode mode, bool persist = true)
    {
        try
        {
            // Light and Dark detach the system watcher first, so OS changes no longer override the
            // fixed choice.
            switch (mode)
            {
                case ThemeMode.Light:
                    StopWatching();
                    ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType.None, updateAccent: true);
                    break;

                case ThemeMode.Dark:
                    StopWatching();
                    ApplicationThemeManager.Apply(ApplicationTheme.Dark, WindowBackdropType.None, updateAccent: true);
                    break;

                case ThemeMode.System:
                // Any value outside the enum is treated as System.
                default:
                    ApplicationThemeManager.Apply(IsSystemDark() ? ApplicationTheme.Dark : ApplicationTheme.Light,
                        WindowBackdropType.None, updateAccent: true);
                    StartWatching();
                    break;
            }

            // CurrentMode changes only when the apply succeeds.
            CurrentMode = mode;
            _log.Info($"テーマを適用しました: {mode}");
        }
        catch (Exception ex)
        {
            _log.Error($"テーマの適用に失敗しました ({mode})", ex);
        }

        // The mode is saved even if applying it threw, so the choice is retried on the next start.
        if (persist)
        {
            var s = _settings.Load();
            s.Theme = mode;
            _settings.Save(s);
        }
    }

    private void StopWatching()
    {
        if (!_watching || _window == null) return;
        try { SystemThemeWatcher.UnWatch(_window); }
        catch (Exception ex) { _log.Warn("テーマ追従の解除に失敗しました: " + ex.Message); }
        _watching = false;
    }

    private void StartWatching()
    {
        if (_window == null || _watching) return;
        try
        {
            SystemThemeWatcher.Watch(_window, backdropType: WindowBackdropType.None, updateAccents: true);
            _watching = true;
        }
        catch (Exception ex) { _log.Warn("テーマ追従の開始に失敗しました: " + ex.Message); }
    }

    private static bool IsSystemDark()
    {
        var systemTheme = ApplicationThemeManager.GetSystemTheme();
        // Dark and the listed high-contrast themes count as dark. Every other system theme maps to
        // Light.
        return systemTheme is SystemTheme.Dark or SystemTheme.CapturedMotion or SystemTheme.Glow or SystemTheme.HC2;
    }
}
