// Stand-in for the WPF-UI library (namespace Wpf.Ui): the registry here does not serve it.
// Only what RAMDash's ThemeService calls: the two theme brushes, the system theme and its watcher.
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Controls
{
    public enum WindowBackdropType
    {
        None
    }
}

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Light,
        Dark
    }

    public enum SystemTheme
    {
        Light,
        Dark,
        CapturedMotion,
        Glow,
        Sunrise,
        HC2
    }

    public static class ApplicationThemeManager
    {
        /// <summary>
        /// The windows and pages use these two keys as DynamicResource.
        /// </summary>
        public const string BackgroundBrushKey = "ApplicationBackgroundBrush";
        public const string ForegroundBrushKey = "TextFillColorPrimaryBrush";

        /// <summary>
        /// Sets only these two brushes and ignores backgroundEffect and updateAccent, whereas
        /// WPF-UI swaps its theme resource dictionaries and uses those arguments for the window
        /// backdrop and accent colours.
        /// </summary>
        public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect, bool updateAccent)
        {
            var dark = applicationTheme == ApplicationTheme.Dark;
            var resources = Application.Current.Resources;
            resources[BackgroundBrushKey] = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3));
            resources[ForegroundBrushKey] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x1A, 0x1A, 0x1A));
        }

        public static SystemTheme GetSystemTheme()
        {
            var value = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1);
            return value is 0 ? SystemTheme.Dark : SystemTheme.Light;
        }
    }

    public static class SystemThemeWatcher
    {
        private const int WM_SETTINGCHANGE = 0x001A;
        private static readonly Dictionary<Window, HwndSourceHook> Hooks = new();

        public static void Watch(Window window, WindowBackdropType backdropType, bool updateAccents)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(window).EnsureHandle());
            if (source is null || Hooks.ContainsKey(window)) return;

            HwndSourceHook hook = (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg == WM_SETTINGCHANGE)
                {
                    ApplicationThemeManager.Apply(
                        ApplicationThemeManager.GetSystemTheme() == SystemTheme.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light,
                        backdropType, updateAccents);
                }
                return IntPtr.Zero;
            };
            source.AddHook(hook);
            Hooks[window] = hook;
        }

        public static void UnWatch(Window window)
        {
            if (!Hooks.Remove(window, out var hook)) return;
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.RemoveHook(hook);
        }
    }
}
