/*
 * Redirects four developer tool caches onto a RAM disk and back, and keeps each cache's state in
 * the saved settings. Each public TryApply or Restore method loads a fresh settings copy and
 * passes the matching CacheItemSettings to TrySingle or RestoreSingle. Those change the item in
 * place and do the folder work through JunctionService, and the caller then saves the whole copy.
 * Every call therefore makes its own load-and-save round trip. The Is...Present checks also count
 * a junction whose target is gone, so a broken redirect still shows as present.
 */
using System;
using System.IO;
using System.Diagnostics;
using RAMDash.Models;

namespace RAMDash.Services;

/// <summary>
/// Moves the npm, pip, VS Code and NuGet HTTP cache folders onto the RAM disk by replacing each
/// folder with a junction, and records the state in settings.
/// </summary>
public class DeveloperCacheService
{
    /// <summary>
    /// Shared with the other cache service; it owns every junction check, creation, repair and
    /// deletion done here.
    /// </summary>
    private readonly JunctionService _junction;
    private readonly SettingsService _settings;
    private readonly LogService _log;

    public DeveloperCacheService(JunctionService junction, SettingsService settings, LogService log)
    {
        _junction = junction;
        _settings = settings;
        _log = log;
    }

    // npm
    public string NpmCachePath => Path.Combine(LocalAppData, "npm-cache");

    // pip
    public string PipCachePath => Path.Combine(LocalAppData, "pip", "Cache");

    // VSCode
    public string VsCodeCachePath => Path.Combine(AppData, "Code", "Cache");

    // NuGet (HTTP キャッシュ)
    public string NuGetCachePath => Path.Combine(LocalAppData, "NuGet", "v3-cache");

    /// <summary>
    /// Directory.Exists alone is not enough here, because it can miss a junction whose target is
    /// unreachable; IsJunction catches that case.
    /// </summary>
    public bool IsNpmCachePresent() => Directory.Exists(NpmCachePath) || _junction.IsJunction(NpmCachePath);
    public bool IsPipCachePresent() => Directory.Exists(PipCachePath) || _junction.IsJunction(PipCachePath);
    public bool IsVsCodeCachePresent() => Directory.Exists(VsCodeCachePath) || _junction.IsJunction(VsCodeCachePath);
    public bool IsNuGetCachePresent() => Directory.Exists(NuGetCachePath) || _junction.IsJunction(NuGetCachePath);

    public bool TryApplyNpm(char driveLetter)
    {
        var s = _settings.Load();
        // The RAM target is built from the upper-cased letter, so 'r' gives "R:\DevCache\npm". A
        // running "node" process makes TrySingle skip the move.
        var ok = TrySingle("npm cache", "node", NpmCachePath, $@"{U(driveLetter)}:\DevCache\npm", driveLetter, s.DeveloperCache.NpmCache);
        // Save runs whether or not TrySingle succeeded, so a skip also rewrites the settings file
        // with the unchanged item.
        _settings.Save(s);
        return ok;
    }

    public bool TryApplyPip(char driveLetter)
    {
        var s = _settings.Load();
        // pip passes null as the process name, so its cache is moved even while pip is running.
        var ok = TrySingle("pip cache", null, PipCachePath, $@"{U(driveLetter)}:\DevCache\pip", driveLetter, s.DeveloperCache.PipCache);
        _settings.Save(s);
        return ok;
    }

    public bool TryApplyVsCode(char driveLetter)
    {
        var s = _settings.Load();
        // Unlike the other three caches, the VS Code cache lives under roaming AppData. It is
        // skipped while any process named "Code" is running.
        var ok = TrySingle("VSCode cache", "Code", VsCodeCachePath, $@"{U(driveLetter)}:\DevCache\VSCode", driveLetter, s.DeveloperCache.VsCodeCache);
        _settings.Save(s);
        return ok;
    }

    public bool TryApplyNuGet(char driveLetter)
    {
        var s = _settings.Load();
        // NuGet passes null as the process name, so no running-process check is made.
        var ok = TrySingle("NuGet cache", null, NuGetCachePath, $@"{U(driveLetter)}:\DevCache\NuGet", driveLetter, s.DeveloperCache.NuGetCache);
        _settings.Save(s);
        return ok;
    }

    public void RestoreNpm()
    {
        var s = _settings.Load();
        // RestoreSingle returns at once for an item that is not Enabled, so restoring a cache that
        // was never redirected changes no folders, though the settings are still saved.
        RestoreSingle("npm cache", NpmCachePath, s.DeveloperCache.NpmCache);
        _settings.Save(s);
    }

    public void RestorePip()
    {
        var s = _settings.Load();
        RestoreSingle("pip cache", PipCachePath, s.DeveloperCache.PipCache);
        _settings.Save(s);
    }

    public void RestoreVsCode()
    {
        var s = _settings.Load();
        RestoreSingle("VSCode cache", VsCodeCachePath, s.DeveloperCache.VsCodeCache);
        _settings.Save(s);
    }

    public void RestoreNuGet()
    {
        var s = _settings.Load();
        RestoreSingle("NuGet cache", NuGetCachePath, s.DeveloperCache.NuGetCache);
        _settings.Save(s);
    }

    /// <summary>
    /// Returns true when the cache is (or already was) redirected and false when it was skipped;
    /// item is changed in place and the caller saves it. A null processName means no owning process.
    /// </summary>
    private bool TrySingle(string name, string? processName, string cachePath, string ramTarget, char driveLetter, CacheItemSettings item)
    {
        // The RAM disk counts as present when its root, such as "R:\", exists. This check comes
        // first so that no junction is ever pointed at a missing drive.
        if (!Directory.Exists($@"{U(driveLetter)}:\"))
        {
            _log.Info(name + ": RAMディスクが存在しません。スキップします。");
            return false;
        }

        // 既存ジャンクション（有効ならフラグのみ、破損なら修復）
        if (_junction.IsJunction(cachePath))
        {
            // An existing junction is kept. It is rebuilt at ramTarget only when its target cannot
            // be reached, and OriginalPath is not touched in this branch.
            if (!_junction.IsTargetAccessible(cachePath))
            {
                _log.Info(name + ": ジャンクションが破損しています。修復します。");
                _junction.RepairJunction(cachePath, ramTarget);
            }
            item.Enabled = true;
            return true;
        }

        // A cache folder that does not exist is skipped rather than created, so only caches the
        // tool has already made get redirected.
        if (!Directory.Exists(cachePath))
        {
            _log.Info(name + ": フォルダが存在しません。スキップします。");
            return false;
        }

        // 対象プロセスが起動中ならスキップ
        if (processName != null && Process.GetProcessesByName(processName).Length > 0)
        {
            _log.Info(name + ": プロセス起動中のためスキップします。");
            return false;
        }

        // The target must exist before the junction is made. The old folder and its contents are
        // deleted, not copied to the RAM disk.
        Directory.CreateDirectory(ramTarget);
        _junction.ReplaceDirectoryWithJunction(cachePath, ramTarget);
        item.Enabled = true;
        // OriginalPath records the replaced folder, which is the same path the Restore methods
        // compute again.
        item.OriginalPath = cachePath;
        _log.Info(name + ": → " + ramTarget);
        return true;
    }

    private void RestoreSingle(string name, string cachePath, CacheItemSettings item)
    {
        if (!item.Enabled) return;

        // Only a junction is removed. If cachePath is already a real folder, it is left as it is
        // and only the flag is cleared.
        if (_junction.IsJunction(cachePath))
            _junction.DeleteJunction(cachePath);
        // The app expects its cache folder to exist, so an empty one is recreated.
        if (!Directory.Exists(cachePath))
            Directory.CreateDirectory(cachePath);

        item.Enabled = false;
        _log.Info(name + ": リダイレクト解除");
    }

    /// <summary>
    /// Upper-cases the drive letter so the root check and the target paths use one form.
    /// </summary>
    private static char U(char d) => char.ToUpper(d);

    /// <summary>
    /// Resolved on each use rather than cached, as with LocalAppData below.
    /// </summary>
    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
