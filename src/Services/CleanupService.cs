/*
 * Undoes every cache redirection the app has set up, then clears all feature flags, deletes the
 * RAM disk and removes the startup registration. The restore calls run on a worker thread in five
 * groups, each wrapped so that an exception in one group is logged and the next group still runs.
 * Which restore methods are called is decided from settings loaded once at the start, while the
 * final flag reset uses settings loaded again afterwards.
 */
namespace RAMDash.Services;

using RAMDash.Models;

public class CleanupService
{
    private readonly TempFolderService _tempFolder;
    private readonly BrowserCacheService _browserCache;
    private readonly GamerCacheService _gamerCache;
    private readonly DeveloperCacheService _devCache;
    private readonly SystemAppCacheService _systemAppCache;
    private readonly IRamDiskDriver _driver;
    private readonly StartupService _startup;
    private readonly SettingsService _settings;
    private readonly LogService _log;

    public CleanupService(TempFolderService tempFolder, BrowserCacheService browserCache,
        GamerCacheService gamerCache, DeveloperCacheService devCache, SystemAppCacheService systemAppCache,
        IRamDiskDriver driver, StartupService startup,
        SettingsService settings, LogService log)
    {
        _tempFolder = tempFolder;
        _browserCache = browserCache;
        _gamerCache = gamerCache;
        _devCache = devCache;
        _systemAppCache = systemAppCache;
        _driver = driver;
        _startup = startup;
        _settings = settings;
        _log = log;
    }

    public async Task RestoreAllAsync()
    {
        var settings = _settings.Load();

        // Each restore is called only for an item enabled in the snapshot, so a disabled item is
        // never touched.
        await Task.Run(() =>
        {
            RestoreGroup("ブラウザキャッシュ", () =>
            {
                if (settings.BrowserCache.Chrome.Enabled) _browserCache.RestoreChrome();
                if (settings.BrowserCache.Edge.Enabled) _browserCache.RestoreEdge();
                if (settings.BrowserCache.Firefox.Enabled) _browserCache.RestoreFirefox();
            });

            RestoreGroup("ゲーマーキャッシュ", () =>
            {
                if (settings.GamerCache.NvidiaDxCache.Enabled) _gamerCache.RestoreNvidiaDx();
                if (settings.GamerCache.NvidiaGlCache.Enabled) _gamerCache.RestoreNvidiaGl();
                if (settings.GamerCache.AmdDxCache.Enabled) _gamerCache.RestoreAmdDx();
                if (settings.GamerCache.SteamHtmlCache.Enabled) _gamerCache.RestoreSteamHtml();
                if (settings.GamerCache.D3dShaderCache.Enabled) _gamerCache.RestoreD3dShader();
            });

            RestoreGroup("開発者キャッシュ", () =>
            {
                if (settings.DeveloperCache.NpmCache.Enabled) _devCache.RestoreNpm();
                if (settings.DeveloperCache.PipCache.Enabled) _devCache.RestorePip();
                if (settings.DeveloperCache.VsCodeCache.Enabled) _devCache.RestoreVsCode();
                if (settings.DeveloperCache.NuGetCache.Enabled) _devCache.RestoreNuGet();
            });

            RestoreGroup("アプリ・システムキャッシュ", () =>
            {
                if (settings.SystemAppCache.DiscordCache.Enabled) _systemAppCache.RestoreDiscord();
                if (settings.SystemAppCache.SpotifyCache.Enabled) _systemAppCache.RestoreSpotify();
                if (settings.SystemAppCache.TeamsCache.Enabled) _systemAppCache.RestoreTeams();
                if (settings.SystemAppCache.ThumbnailCache.Enabled) _systemAppCache.RestoreThumbnail();
            });

            RestoreGroup("一時フォルダ", () =>
            {
                if (settings.TempFolder.Enabled) _tempFolder.Restore();
            });
        }).ConfigureAwait(false);

        // 最新の設定で全機能を無効化
        var latest = _settings.Load();
        // Reloading matters because restore methods can load and save the settings themselves, as
        // the browser ones do; writing back the earlier snapshot would overwrite those saves.
        DisableAllFeatures(latest);
        _settings.Save(latest);

        // RAMディスクを削除
        try
        {
            // This runs after the restores, so their junctions are removed before the drive goes;
            // a false result and an exception are both logged and cleanup carries on to the
            // startup step.
            if (await _driver.DeleteAsync(latest.DriveLetter).ConfigureAwait(false))
            {
                _log.Info($"RAMディスク {char.ToUpper(latest.DriveLetter)}: を削除しました。");
            }
            else
            {
                _log.Warn($"RAMディスク {char.ToUpper(latest.DriveLetter)}: の削除に失敗しました。");
            }
        }
        catch (Exception ex)
        {
            _log.Error("RAMディスクの削除中にエラーが発生しました", ex);
        }

        // スタートアップ登録を解除
        await _startup.UnregisterAsync().ConfigureAwait(false);

        _log.Info("クリーンアップ完了: すべての設定を元に戻しました。");
    }

    /// <summary>
    /// Clears every Enabled flag the restore groups check, plus AutoStart, and leaves DriveLetter
    /// as is, which the delete step reads next.
    /// </summary>
    private static void DisableAllFeatures(AppSettings s)
    {
        s.TempFolder.Enabled = false;
        s.BrowserCache.Chrome.Enabled = false;
        s.BrowserCache.Edge.Enabled = false;
        s.BrowserCache.Firefox.Enabled = false;
        s.GamerCache.NvidiaDxCache.Enabled = false;
        s.GamerCache.NvidiaGlCache.Enabled = false;
        s.GamerCache.AmdDxCache.Enabled = false;
        s.GamerCache.SteamHtmlCache.Enabled = false;
        s.GamerCache.D3dShaderCache.Enabled = false;
        s.DeveloperCache.NpmCache.Enabled = false;
        s.DeveloperCache.PipCache.Enabled = false;
        s.DeveloperCache.VsCodeCache.Enabled = false;
        s.DeveloperCache.NuGetCache.Enabled = false;
        s.SystemAppCache.DiscordCache.Enabled = false;
        s.SystemAppCache.SpotifyCache.Enabled = false;
        s.SystemAppCache.TeamsCache.Enabled = false;
        s.SystemAppCache.ThumbnailCache.Enabled = false;
        s.AutoStart = false;
    }

    /// <summary>
    /// Catches any exception from a group so that later groups, the flag reset and the drive
    /// deletion still run.
    /// </summary>
    private void RestoreGroup(string name, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _log.Error($"{name} の復元中にエラーが発生しました", ex);
        }
    }
}
