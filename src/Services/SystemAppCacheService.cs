/*
 * Moves the Discord, Spotify and Teams caches and the Explorer thumbnail cache onto the RAM disk.
 * Each one is redirected by replacing the folder with a junction into a folder on the RAM disk,
 * and restored by removing that junction. Each public method loads settings, changes that cache's
 * CacheItemSettings, and saves. The three app caches share TrySingle and RestoreSingle. The
 * thumbnail cache has its own path because its junction changes run between killing and restarting
 * explorer.exe, via RestartExplorerAround.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using RAMDash.Models;

namespace RAMDash.Services;

public class SystemAppCacheService
{
    private readonly JunctionService _junction;
    private readonly SettingsService _settings;
    private readonly LogService _log;

    public SystemAppCacheService(JunctionService junction, SettingsService settings, LogService log)
    {
        _junction = junction;
        _settings = settings;
        _log = log;
    }

    // Discord
    public string DiscordPath => Path.Combine(AppData, "discord", "Cache");

    // Spotify
    public string SpotifyPath => Path.Combine(LocalAppData, "Spotify", "Storage");

    // Teams
    public string TeamsPath => Path.Combine(AppData, "Microsoft", "Teams", "Cache");

    // Thumbnail (特殊: Explorer停止が必要)
    public string ThumbnailPath => Path.Combine(LocalAppData, "Microsoft", "Windows", "Explorer");

    /// <summary>
    /// A path counts as present if it is a real directory or a junction. The junction check still
    /// reports a redirected folder when Directory.Exists does not see it.
    /// </summary>
    public bool IsDiscordPresent() => Directory.Exists(DiscordPath) || _junction.IsJunction(DiscordPath);
    public bool IsSpotifyPresent() => Directory.Exists(SpotifyPath) || _junction.IsJunction(SpotifyPath);
    public bool IsTeamsPresent() => Directory.Exists(TeamsPath) || _junction.IsJunction(TeamsPath);
    public bool IsThumbnailPresent() => Directory.Exists(ThumbnailPath) || _junction.IsJunction(ThumbnailPath);

    public bool TryApplyDiscord(char driveLetter)
    {
        var s = _settings.Load();
        // The target is built from the upper-cased letter, so 'r' gives R:\AppCache\Discord.
        // Settings are saved whatever TrySingle returns. If TrySingle throws, nothing is saved.
        var ok = TrySingle("Discord cache", "Discord", DiscordPath, $@"{char.ToUpper(driveLetter)}:\AppCache\Discord", driveLetter, s.SystemAppCache.DiscordCache);
        _settings.Save(s);
        return ok;
    }

    public bool TryApplySpotify(char driveLetter)
    {
        var s = _settings.Load();
        var ok = TrySingle("Spotify cache", "Spotify", SpotifyPath, $@"{char.ToUpper(driveLetter)}:\AppCache\Spotify", driveLetter, s.SystemAppCache.SpotifyCache);
        _settings.Save(s);
        return ok;
    }

    public bool TryApplyTeams(char driveLetter)
    {
        var s = _settings.Load();
        var ok = TrySingle("Teams cache", "Teams", TeamsPath, $@"{char.ToUpper(driveLetter)}:\AppCache\Teams", driveLetter, s.SystemAppCache.TeamsCache);
        _settings.Save(s);
        return ok;
    }

    /// <summary>
    /// Same flow as TrySingle, but every junction change is wrapped in an Explorer stop and
    /// restart, and there is no process check. The target lives under SystemCache rather than
    /// AppCache.
    /// </summary>
    public bool TryApplyThumbnail(char driveLetter)
    {
        var s = _settings.Load();
        var ramTarget = $@"{char.ToUpper(driveLetter)}:\SystemCache\Explorer";

        if (!Directory.Exists($@"{char.ToUpper(driveLetter)}:\"))
        {
            _log.Info("サムネイルキャッシュ: RAMディスクが存在しません。スキップします。");
            return false;
        }

        // An existing working junction is only marked enabled. A broken one is repaired first. If
        // the repair fails, the method returns false without saving.
        if (_junction.IsJunction(ThumbnailPath))
        {
            if (!_junction.IsTargetAccessible(ThumbnailPath))
            {
                _log.Info("サムネイルキャッシュ: ジャンクションが破損しています。修復します。");
                if (!RestartExplorerAround(() => _junction.RepairJunction(ThumbnailPath, ramTarget)))
                    return false;
            }
            s.SystemAppCache.ThumbnailCache.Enabled = true;
            _settings.Save(s);
            return true;
        }

        if (!Directory.Exists(ThumbnailPath))
        {
            _log.Info("サムネイルキャッシュ: フォルダが存在しません。スキップします。");
            return false;
        }

        // The RAM folder is created before the swap so the junction has a target. Any exception
        // from either call is caught inside RestartExplorerAround and becomes false.
        var success = RestartExplorerAround(() =>
        {
            Directory.CreateDirectory(ramTarget);
            _junction.ReplaceDirectoryWithJunction(ThumbnailPath, ramTarget);
        });

        if (!success)
        {
            _log.Warn("サムネイルキャッシュ: リダイレクトに失敗しました。");
            return false;
        }

        s.SystemAppCache.ThumbnailCache.Enabled = true;
        // OriginalPath is recorded only for a new redirection, not for a repaired one.
        s.SystemAppCache.ThumbnailCache.OriginalPath = ThumbnailPath;
        _settings.Save(s);
        _log.Info("サムネイルキャッシュ: → " + ramTarget);
        return true;
    }

    public void RestoreDiscord()
    {
        var s = _settings.Load();
        RestoreSingle("Discord cache", DiscordPath, s.SystemAppCache.DiscordCache);
        _settings.Save(s);
    }

    public void RestoreSpotify()
    {
        var s = _settings.Load();
        RestoreSingle("Spotify cache", SpotifyPath, s.SystemAppCache.SpotifyCache);
        _settings.Save(s);
    }

    public void RestoreTeams()
    {
        var s = _settings.Load();
        RestoreSingle("Teams cache", TeamsPath, s.SystemAppCache.TeamsCache);
        _settings.Save(s);
    }

    /// <summary>
    /// Runs only when the flag is on. It deletes the junction and leaves an empty real folder, and
    /// the cached files on the RAM disk are not copied back.
    /// </summary>
    public void RestoreThumbnail()
    {
        var s = _settings.Load();
        var item = s.SystemAppCache.ThumbnailCache;
        if (!item.Enabled) return;

        var restored = RestartExplorerAround(() =>
        {
            if (_junction.IsJunction(ThumbnailPath))
                _junction.DeleteJunction(ThumbnailPath);
            if (!Directory.Exists(ThumbnailPath))
                Directory.CreateDirectory(ThumbnailPath);
        });
        // A failure keeps the flag on, so a later restore tries again, and is thrown so the caller
        // reports it instead of a success.
        if (!restored) throw new IOException("サムネイルキャッシュのリダイレクト解除に失敗しました。");

        item.Enabled = false;
        _settings.Save(s);
        _log.Info("サムネイルキャッシュ: リダイレクト解除");
    }

    /// <summary>
    /// Checks run in this order: the RAM disk root exists, then an existing junction is accepted or
    /// repaired, then the owning process must not be running, then the real folder must exist. Only
    /// after all of these is the folder swapped for a junction. A false return leaves the item
    /// unchanged. Exceptions from JunctionService or directory creation propagate to the caller.
    /// </summary>
    private bool TrySingle(string name, string processName, string cachePath, string ramTarget, char driveLetter, CacheItemSettings item)
    {
        var driveRoot = $@"{char.ToUpper(driveLetter)}:\";

        if (!Directory.Exists(driveRoot))
        {
            _log.Info(name + ": RAMディスクが存在しません。スキップします。");
            return false;
        }

        // 既存ジャンクション
        if (_junction.IsJunction(cachePath))
        {
            if (_junction.IsTargetAccessible(cachePath))
            {
                item.Enabled = true;
                return true; // 既に有効
            }
            _log.Info(name + ": ジャンクションが破損しています。修復します。");
            // RepairJunction points the link at ramTarget again. An exception here propagates and
            // leaves Enabled as it was.
            _junction.RepairJunction(cachePath, ramTarget);
            item.Enabled = true;
            return true;
        }

        // 対象プロセスが起動中ならスキップ
        if (cachePath.Length > 0 && Directory.Exists(cachePath) && processName != null)
        {
            if (Process.GetProcessesByName(processName).Length > 0)
            {
                _log.Info(name + ": プロセス起動中のためスキップします。");
                return false;
            }
        }

        if (!Directory.Exists(cachePath))
        {
            _log.Info(name + ": フォルダが存在しません。スキップします。");
            return false;
        }

        // The target must exist before the folder is replaced, or the junction would point
        // nowhere.
        Directory.CreateDirectory(ramTarget);
        _junction.ReplaceDirectoryWithJunction(cachePath, ramTarget);
        item.Enabled = true;
        item.OriginalPath = cachePath;
        _log.Info(name + ": → " + ramTarget);
        return true;
    }

    /// <summary>
    /// Does nothing unless the item is enabled. If DeleteJunction throws, Enabled stays true, so a
    /// later call retries.
    /// </summary>
    private void RestoreSingle(string name, string cachePath, CacheItemSettings item)
    {
        if (!item.Enabled) return;

        if (_junction.IsJunction(cachePath))
            _junction.DeleteJunction(cachePath);

        // The folder is recreated empty so the application finds its cache path again.
        if (!Directory.Exists(cachePath))
            Directory.CreateDirectory(cachePath);

        item.Enabled = false;
        _log.Info(name + ": リダイレクト解除");
    }

    /// <summary>
    /// エクスプローラーを停止→アクション→再起動 の順に行う。
    /// サムネイルキャッシュ操作で使用する。
    /// </summary>
    private bool RestartExplorerAround(Action action)
    {
        // The action runs even when Explorer could not be stopped. Explorer is restarted only if
        // this call stopped it, so a running shell is never started twice.
        var stopped = StopExplorer();
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("サムネイルキャッシュ操作中にエラーが発生しました", ex);
            return false;
        }
        finally
        {
            if (stopped)
                StartExplorer();
        }
    }

    /// <summary>
    /// Returns true only when taskkill exits with code 0 within 5 seconds. A nonzero exit code,
    /// such as when no explorer.exe is running, makes RestartExplorerAround skip the restart.
    /// </summary>
    private bool StopExplorer()
    {
        try
        {
            var psi = new ProcessStartInfo("taskkill.exe", "/f /im explorer.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p == null || !p.WaitForExit(5000))
            {
                _log.Warn("explorer.exe の終了がタイムアウトしました。");
                return false;
            }
            if (p.ExitCode != 0)
            {
                _log.Warn($"explorer.exe の終了に失敗しました (taskkill exit={p.ExitCode})。");
                return false;
            }
            // 終了完了を待機（最大2秒）
            for (int i = 0; i < 20 && Process.GetProcessesByName("explorer").Length > 0; i++)
                Thread.Sleep(100);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn("explorer.exe の終了に失敗しました: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Prefers the full path under the Windows folder and falls back to resolving "explorer.exe" by
    /// name. Failures are only logged, so callers still get their own result.
    /// </summary>
    private void StartExplorer()
    {
        try
        {
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var exe = Path.Combine(windir, "explorer.exe");
            var psi = new ProcessStartInfo(File.Exists(exe) ? exe : "explorer.exe")
            {
                UseShellExecute = true,
            };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            _log.Error("explorer.exe の再起動に失敗しました。手動で再起動してください", ex);
        }
    }

    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
