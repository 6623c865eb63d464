/*
 * Settings model that the services load, change and save through SettingsService. It holds the RAM
 * disk drive letter and size, the theme, the TEMP redirection state, and one entry per redirected
 * cache folder. Every nested group starts as a fresh instance, so a new AppSettings can be used
 * without null checks on its groups.
 */
namespace RAMDash.Models;

public class AppSettings
{
    /// <summary>
    /// Drive used to build RAM disk paths such as R:\Temp. Readers upper-case it first, so a stored
    /// 'r' gives the same paths.
    /// </summary>
    public char DriveLetter { get; set; } = 'R';
    public int DiskSizeMB { get; set; } = 2048;
    public ThemeMode Theme { get; set; } = ThemeMode.Light;
    public bool AutoStart { get; set; }
    public TempFolderSettings TempFolder { get; set; } = new();
    public BrowserCacheSettings BrowserCache { get; set; } = new();
    public GamerCacheSettings GamerCache { get; set; } = new();
    public DeveloperCacheSettings DeveloperCache { get; set; } = new();
    public SystemAppCacheSettings SystemAppCache { get; set; } = new();
}

/// <summary>
/// Redirection state for TEMP/TMP. Enabled guards Apply and Restore against running twice. An empty
/// OriginalUserTemp means nothing was recorded, and Restore then refuses to run.
/// </summary>
public class TempFolderSettings
{
    public bool Enabled { get; set; }
    /// <summary>元のユーザー環境変数TEMP値（REG_EXPAND_SZの展開前の生文字列）</summary>
    public string OriginalUserTemp { get; set; } = string.Empty;
    /// <summary>
    /// 退避した元のシステム環境変数TEMP。
    /// システムTEMPがRAMディスク側を指している場合はこれを使って復元する。
    /// </summary>
    public string OriginalSystemTemp { get; set; } = string.Empty;
    /// <summary>元の値がREG_EXPAND_SZ（展開可能型）かどうか</summary>
    public bool OriginalUserTempExpandable { get; set; } = true;
    /// <summary>
    /// Both flags default to true, matching what ReadRawTemp reports when no TEMP value exists.
    /// </summary>
    public bool OriginalSystemTempExpandable { get; set; } = true;
}

/// <summary>
/// State of one junction-redirected folder. Enabled is set when a junction is created, found
/// working or repaired. OriginalPath is written only when a new junction replaces a real folder.
/// </summary>
public class CacheItemSettings
{
    public bool Enabled { get; set; }
    public string OriginalPath { get; set; } = string.Empty;
}

public class BrowserCacheSettings
{
    public CacheItemSettings Chrome { get; set; } = new();
    public CacheItemSettings Edge { get; set; } = new();
    public CacheItemSettings Firefox { get; set; } = new();
}

public class GamerCacheSettings
{
    public CacheItemSettings NvidiaDxCache { get; set; } = new();
    public CacheItemSettings NvidiaGlCache { get; set; } = new();
    public CacheItemSettings AmdDxCache { get; set; } = new();
    public CacheItemSettings SteamHtmlCache { get; set; } = new();
    public CacheItemSettings D3dShaderCache { get; set; } = new();
}

public class DeveloperCacheSettings
{
    public CacheItemSettings NpmCache { get; set; } = new();
    public CacheItemSettings PipCache { get; set; } = new();
    public CacheItemSettings VsCodeCache { get; set; } = new();
    public CacheItemSettings NuGetCache { get; set; } = new();
}

public class SystemAppCacheSettings
{
    public CacheItemSettings DiscordCache { get; set; } = new();
    public CacheItemSettings SpotifyCache { get; set; } = new();
    public CacheItemSettings TeamsCache { get; set; } = new();
    public CacheItemSettings ThumbnailCache { get; set; } = new();
}
