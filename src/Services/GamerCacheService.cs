/*
 * Redirects five GPU shader and game client caches onto a RAM disk and undoes that, recording each
 * cache's state in the saved settings. Each public method loads a settings copy, lets TrySingle or
 * RestoreSingle change one GamerCache item in place through JunctionService, and then saves the
 * copy. TrySingle either flags an existing junction (and repairs it if broken), skips the cache,
 * or replaces the real folder with a junction into the drive's GameCache folder. RestoreSingle
 * removes the junction and leaves an empty folder in its place.
 */
using System;
using System.IO;
using System.Diagnostics;
using RAMDash.Models;

namespace RAMDash.Services;

/// <summary>
/// Moves the GPU shader caches (NVIDIA, AMD, DirectX) and Steam's html cache onto the RAM disk by
/// replacing each folder with a junction, and records the state in settings.
/// </summary>
public class GamerCacheService
{
    /// <summary>
    /// Does every junction test and file-system change made here.
    /// </summary>
    private readonly JunctionService _junction;
    private readonly SettingsService _settings;
    private readonly LogService _log;

    public GamerCacheService(JunctionService junction, SettingsService settings, LogService log)
    {
        _junction = junction;
        _settings = settings;
        _log = log;
    }

    // NVIDIA
    public string NvidiaDxPath => Path.Combine(LocalAppData, "NVIDIA", "DXCache");
    /// <summary>
    /// NVIDIA keeps separate DirectX and OpenGL caches, so each is its own setting and junction.
    /// </summary>
    public string NvidiaGlPath => Path.Combine(LocalAppData, "NVIDIA", "GLCache");

    // AMD
    public string AmdDxPath => Path.Combine(LocalAppData, "AMD", "DxCache");

    // Steam
    public string SteamHtmlPath => Path.Combine(LocalAppData, "Steam", "htmlcache");

    // DirectX シェーダキャッシュ
    public string D3dShaderPath => Path.Combine(LocalAppData, "D3DSCache");

    /// <summary>
    /// These checks return true for a broken junction too, because IsJunction only looks at the
    /// link target and not at whether the target exists.
    /// </summary>
    public bool IsNvidiaDxPresent() => Directory.Exists(NvidiaDxPath) || _junction.IsJunction(NvidiaDxPath);
    public bool IsNvidiaGlPresent() => Directory.Exists(NvidiaGlPath) || _junction.IsJunction(NvidiaGlPath);
    public bool IsAmdDxPresent() => Directory.Exists(AmdDxPath) || _junction.IsJunction(AmdDxPath);
    public bool IsSteamHtmlPresent() => Directory.Exists(SteamHtmlPath) || _junction.IsJunction(SteamHtmlPath);
    public bool IsD3dShaderPresent() => Directory.Exists(D3dShaderPath) || _junction.IsJunction(D3dShaderPath);

    // A GPU cache has no single owning process, so those items pass null as the process name.
    public bool TryApplyNvidiaDx(char driveLetter)
    {
        var s = _settings.Load();
        // With driveLetter 'r', this cache goes to "R:\GameCache\NvidiaDX".
        var ok = TrySingle("NVIDIA DXCache", null, NvidiaDxPath, $@"{U(driveLetter)}:\GameCache\NvidiaDX", driveLetter, s.GamerCache.NvidiaDxCache);
        _settings.Save(s);
        return ok;
    }

    public bool TryApplyNvidiaGl(char driveLetter)
    {
        var s = _settings.Load();
        var ok = TrySingle("NVIDIA GLCache", null, NvidiaGlPath, $@"{U(driveLetter)}:\GameCache\NvidiaGL", driveLetter, s.GamerCache.NvidiaGlCache);
        _settings.Save(s);
        return ok;
    }

    public bool TryApplyAmdDx(char driveLetter)
    {
        var s = _settings.Load();
        // The AMD cache uses its own GameCache subfolder, so its contents never mix with the
        // NVIDIA caches.
        var ok = TrySingle("AMD DxCache", null, AmdDxPath, $@"{U(driveLetter)}:\GameCache\AmdDX", driveLetter, s.GamerCache.AmdDxCache);
        _settings.Save(s);
        return ok;
    }

    public bool TryApplySteamHtml(char driveLetter)
    {
        var s = _settings.Load();
        // Steam is the only item here with an owning process: while "steam" runs, the folder is
        // left alone and the method returns false.
        var ok = TrySingle("Steam htmlcache", "steam", SteamHtmlPath, $@"{U(driveLetter)}:\GameCache\SteamHtml", driveLetter, s.GamerCache.SteamHtmlCache);
        _settings.Save(s);
        return ok;
    }

    public bool TryApplyD3dShader(char driveLetter)
    {
        var s = _settings.Load();
        // The DirectX cache sits directly under LocalAppData instead of under a vendor folder.
        var ok = TrySingle("DirectX shader cache", null, D3dShaderPath, $@"{U(driveLetter)}:\GameCache\D3DSCache", driveLetter, s.GamerCache.D3dShaderCache);
        _settings.Save(s);
        return ok;
    }

    public void RestoreNvidiaDx()
    {
        var s = _settings.Load();
        // Settings are saved even when the item was not Enabled and nothing was changed.
        RestoreSingle("NVIDIA DXCache", NvidiaDxPath, s.GamerCache.NvidiaDxCache);
        _settings.Save(s);
    }

    public void RestoreNvidiaGl()
    {
        var s = _settings.Load();
        RestoreSingle("NVIDIA GLCache", NvidiaGlPath, s.GamerCache.NvidiaGlCache);
        _settings.Save(s);
    }

    public void RestoreAmdDx()
    {
        var s = _settings.Load();
        RestoreSingle("AMD DxCache", AmdDxPath, s.GamerCache.AmdDxCache);
        _settings.Save(s);
    }

    public void RestoreSteamHtml()
    {
        var s = _settings.Load();
        RestoreSingle("Steam htmlcache", SteamHtmlPath, s.GamerCache.SteamHtmlCache);
        _settings.Save(s);
    }

    public void RestoreD3dShader()
    {
        var s = _settings.Load();
        RestoreSingle("DirectX shader cache", D3dShaderPath, s.GamerCache.D3dShaderCache);
        _settings.Save(s);
    }

    /// <summary>
    /// Returns true when the cache is (or already was) redirected and false when it was skipped;
    /// item is changed in place and the caller saves it. A null processName means no owning process.
    /// </summary>
    private bool TrySingle(string name, string? processName, string cachePath, string ramTarget, char driveLetter, CacheItemSettings item)
    {
        // The drive root must exist. A letter with no RAM disk makes every item skip here, before
        // any folder is touched.
        if (!Directory.Exists($@"{U(driveLetter)}:\"))
        {
            _log.Info(name + ": RAMディスクが存在しません。スキップします。");
            return false;
        }

        // 既存ジャンクション（有効ならフラグのみ、破損なら修復）
        if (_junction.IsJunction(cachePath))
        {
            // A reachable junction is left as it is, and the method only sets the flag. A broken
            // one is deleted and made again, after its target folder has been recreated.
            if (!_junction.IsTargetAccessible(cachePath))
            {
                _log.Info(name + ": ジャンクションが破損しています。修復します。");
                _junction.RepairJunction(cachePath, ramTarget);
            }
            item.Enabled = true;
            return true;
        }

        // When the GPU driver or Steam has not made its cache yet, nothing is created and false is
        // returned.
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

        // Creates the RAM-side folder, including GameCache, before the junction points at it. The
        // existing cache contents are deleted, not moved.
        Directory.CreateDirectory(ramTarget);
        _junction.ReplaceDirectoryWithJunction(cachePath, ramTarget);
        item.Enabled = true;
        // Set only when a real folder was replaced, not when an existing junction was just
        // flagged.
        item.OriginalPath = cachePath;
        _log.Info(name + ": → " + ramTarget);
        return true;
    }

    private void RestoreSingle(string name, string cachePath, CacheItemSettings item)
    {
        // A disabled item means no redirect was recorded, so nothing is undone.
        if (!item.Enabled) return;

        // The junction is removed before the existence check. Otherwise the check would see the
        // junction and no empty folder would be made.
        if (_junction.IsJunction(cachePath))
            _junction.DeleteJunction(cachePath);
        // The app expects its cache folder to exist, so an empty one is recreated.
        if (!Directory.Exists(cachePath))
            Directory.CreateDirectory(cachePath);

        // Cleared even if cachePath was not a junction, so the flag follows the restore request.
        item.Enabled = false;
        _log.Info(name + ": リダイレクト解除");
    }

    private static char U(char d) => char.ToUpper(d);

    /// <summary>
    /// Every cache path in this class is built from this folder.
    /// </summary>
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
