/*
 * Theme choices; System makes ThemeService follow the OS light/dark setting.
 */
namespace RAMDash.Models;

public enum ThemeMode
{
    /// <summary>システムに追従</summary>
    System,
    /// <summary>ライト</summary>
    Light,
    /// <summary>ダーク</summary>
    Dark
}
