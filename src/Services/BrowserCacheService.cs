/*
 * Redirects the disk caches of Chrome, Edge and Firefox to folders on a RAM disk by replacing each
 * profile's cache folder with a junction, and undoes that on restore. Chrome and Edge share the
 * Chromium helpers, which differ only in names, paths and the settings entry picked by a selector,
 * while Firefox has its own pair of methods. An apply records Enabled and the user data or
 * profiles base path in the saved settings only when at least one profile was redirected. Restore
 * reads that record back, removes the junctions, recreates empty cache folders and clears Enabled.
 * Profiles are found on disk at each call, not stored.
 */
namespace RAMDash.Services;

using System.IO;
using RAMDash.Models;

public class BrowserCacheService
{
    private readonly JunctionService _junction;
    private readonly SettingsService _settings;
    private readonly LogService _log;

    public BrowserCacheService(JunctionService junction, SettingsService settings, LogService log)
    {
        _junction = junction;
        _settings = settings;
        _log = log;
    }

    // ───── Chrome ─────

    public string GetChromeUserDataPath() =>
        Path.Combine(LocalAppData, "Google", "Chrome", "User Data");

    public bool IsChromeInstalled() => Directory.Exists(GetChromeUserDataPath());

    /// <summary>
    /// The RAM target is built from the upper-cased letter, so 'r' gives R:\Cache\Chrome, and each
    /// profile then gets a subfolder such as R:\Cache\Chrome\Profile 1.
    /// </summary>
    public bool TryApplyChrome(char driveLetter) =>
        TryApplyChromium("Chrome", "chrome", GetChromeUserDataPath(),
            $@"{char.ToUpper(driveLetter)}:\Cache\Chrome", driveLetter,
            s => s.BrowserCache.Chrome);

    /// <summary>
    /// RestoreChromium only flips the Enabled flag on the item it is handed, so this method loads
    /// the settings, passes in its Chrome entry and saves the same object afterwards; without the
    /// save the flag would stay set.
    /// </summary>
    public void RestoreChrome()
    {
        var settings = _settings.Load();
        RestoreChromium("Chrome", GetChromeUserDataPath(), settings.BrowserCache.Chrome);
        _settings.Save(settings);
    }

    // ───── Edge ─────

    public string GetEdgeUserDataPath() =>
        Path.Combine(LocalAppData, "Microsoft", "Edge", "User Data");

    public bool IsEdgeInstalled() => Directory.Exists(GetEdgeUserDataPath());

    public bool TryApplyEdge(char driveLetter) =>
        TryApplyChromium("Edge", "msedge", GetEdgeUserDataPath(),
            $@"{char.ToUpper(driveLetter)}:\Cache\Edge", driveLetter,
            s => s.BrowserCache.Edge);

    /// <summary>
    /// Same load, restore and save sequence as RestoreChrome, against the Edge entry.
    /// </summary>
    public void RestoreEdge()
    {
        var settings = _settings.Load();
        RestoreChromium("Edge", GetEdgeUserDataPath(), settings.BrowserCache.Edge);
        _settings.Save(settings);
    }

    // ───── Firefox ─────

    public string GetFirefoxProfilesPath() =>
        Path.Combine(AppData, "Mozilla", "Firefox", "Profiles");

    public bool IsFirefoxInstalled() => Directory.Exists(GetFirefoxProfilesPath());

    public bool TryApplyFirefox(char driveLetter)
    {
        var drive = char.ToUpper(driveLetter);
        var profilesBase = GetFirefoxProfilesPath();
        if (!Directory.Exists(profilesBase))
        {
            _log.Info("Firefox: プロファイルフォルダが存在しません。スキップします。");
            return false;
        }

        if (!Directory.Exists($@"{drive}:\"))
        {
            _log.Info("Firefox: RAMディスクが存在しません。スキップします。");
            return false;
        }

        // Unlike Chromium, a running Firefox skips the whole apply, including repair of broken
        // junctions, and nothing is recorded.
        if (IsBrowserRunning("firefox"))
        {
            _log.Info("Firefox: 起動中のためスキップします。次回起動時に適用されます。");
            return false;
        }

        // Only folders whose names contain .default match, for example xyz.default-release; other
        // profiles are left alone.
        var profiles = Directory.GetDirectories(profilesBase, "*.default*");
        if (profiles.Length == 0)
        {
            _log.Info("Firefox: デフォルトプロファイルが見つかりません。スキップします。");
            return false;
        }

        var anyApplied = false;
        foreach (var profile in profiles)
        {
            var cachePath = Path.Combine(profile, "cache2");
            // Each profile gets its own folder named after the profile folder, for example
            // R:\Cache\Firefox\xyz.default-release.
            var ramTarget = Path.Combine($@"{drive}:\Cache\Firefox", Path.GetFileName(profile));

            // As for Chromium, a failure in one profile is logged and the rest still run, so the
            // junctions already made are saved below and restore finds them.
            try
            {
                if (TryApplyFirefoxProfile(cachePath, ramTarget))
                    anyApplied = true;
            }
            catch (Exception ex)
            {
                _log.Error($"Firefox ({Path.GetFileName(profile)}): キャッシュのリダイレクトに失敗しました", ex);
            }
        }

        if (anyApplied)
        {
            var settings = _settings.Load();
            settings.BrowserCache.Firefox.Enabled = true;
            // The profiles base, not a single profile, is stored, because restore enumerates the
            // matching profiles under it again.
            settings.BrowserCache.Firefox.OriginalPath = profilesBase;
            _settings.Save(settings);
        }

        return anyApplied;
    }

    public void RestoreFirefox()
    {
        var settings = _settings.Load();
        // With nothing recorded there is nothing to undo, so the settings are not saved either.
        if (!settings.BrowserCache.Firefox.Enabled) return;

        var profilesBase = settings.BrowserCache.Firefox.OriginalPath;
        // If the stored path is empty or gone, junction removal is skipped but the flag is still
        // cleared and saved, so a stale record does not keep the feature on.
        if (!string.IsNullOrEmpty(profilesBase) && Directory.Exists(profilesBase))
        {
            foreach (var profile in Directory.GetDirectories(profilesBase, "*.default*"))
            {
                var cachePath = Path.Combine(profile, "cache2");
                if (_junction.IsJunction(cachePath))
                    _junction.DeleteJunction(cachePath);
                // Deleting the junction leaves no cache2 at all, so an empty real folder is
                // created in its place.
                if (!Directory.Exists(cachePath))
                    Directory.CreateDirectory(cachePath);
            }
        }

        settings.BrowserCache.Firefox.Enabled = false;
        _settings.Save(settings);
        _log.Info("Firefox: キャッシュのリダイレクトを解除しました。");
    }

    // ───── Helpers ─────

    private static string[] EnumerateChromiumProfiles(string userDataPath)
    {
        // A missing user data folder yields an empty array rather than an exception, which callers
        // treat as no profiles.
        if (!Directory.Exists(userDataPath))
            return Array.Empty<string>();

        return Directory.GetDirectories(userDataPath)
            .Where(d =>
            {
                var name = Path.GetFileName(d);
                // Only Default and folders starting with "Profile " count, ignoring case, so
                // Profile 1 matches while System Profile and Guest Profile do not.
                return name.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                       name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase);
            })
            .ToArray();
    }

    public string[] GetChromiumProfileNames(string userDataPath)
    {
        // GetFileName returns a nullable string; empty names are dropped and Cast only changes the
        // static type to string.
        return EnumerateChromiumProfiles(userDataPath)
            .Select(Path.GetFileName)
            .Where(n => !string.IsNullOrEmpty(n))
            .Cast<string>()
            .ToArray();
    }

    private bool TryApplyChromium(string name, string processName, string userDataPath,
        string ramBase, char driveLetter, Func<AppSettings, CacheItemSettings> itemSelector)
    {
        var drive = char.ToUpper(driveLetter);
        if (!Directory.Exists(userDataPath))
        {
            _log.Info($"{name}: User Data フォルダが存在しません。スキップします。");
            return false;
        }

        if (!Directory.Exists($@"{drive}:\"))
        {
            _log.Info($"{name}: RAMディスクが存在しません。スキップします。");
            return false;
        }

        var profiles = EnumerateChromiumProfiles(userDataPath);
        if (profiles.Length == 0)
        {
            _log.Info($"{name}: プロファイルが見つかりません。スキップします。");
            return false;
        }

        // Checked once for all profiles; a running browser blocks only new junctions, not repairs,
        // as TryApplyChromiumProfile shows.
        var running = IsBrowserRunning(processName);
        var anyApplied = false;

        foreach (var profilePath in profiles)
        {
            var profileName = Path.GetFileName(profilePath);
            var cachePath = Path.Combine(profilePath, "Cache");
            var ramTarget = Path.Combine(ramBase, profileName);

            try
            {
                if (TryApplyChromiumProfile(name, profileName, cachePath, ramTarget, running))
                    anyApplied = true;
            }
            catch (Exception ex)
            {
                _log.Error($"{name} ({profileName}): キャッシュのリダイレクトに失敗しました", ex);
            }
        }

        if (anyApplied)
        {
            var settings = _settings.Load();
            // The selector lets Chrome and Edge share this code while each writes to its own
            // settings entry.
            var item = itemSelector(settings);
            item.Enabled = true;
            item.OriginalPath = userDataPath;
            _settings.Save(settings);
        }

        return anyApplied;
    }

    private bool TryApplyChromiumProfile(string name, string profileName, string cachePath,
        string ramTarget, bool browserRunning)
    {
        // An existing junction is handled before the running check, so a working one is reported
        // as applied and a broken one is repaired even while the browser runs.
        if (_junction.IsJunction(cachePath))
        {
            if (_junction.IsTargetAccessible(cachePath))
            {
                _log.Info($"{name} ({profileName}): ジャンクション適用済みです。");
                return true;
            }

            _log.Info($"{name} ({profileName}): ジャンクションが破損しています。修復します。");
            _junction.RepairJunction(cachePath, ramTarget);
            return true;
        }

        if (browserRunning)
        {
            _log.Info($"{name} ({profileName}): 起動中のためスキップします。次回起動時に適用されます。");
            return false;
        }

        // The target folder is created first so the junction points at an existing directory.
        Directory.CreateDirectory(ramTarget);
        _junction.ReplaceDirectoryWithJunction(cachePath, ramTarget);
        _log.Info($"{name} ({profileName}): {cachePath} → {ramTarget}");
        return true;
    }

    /// <summary>
    /// Does not save; the caller owns loading and saving the settings object that holds item.
    /// </summary>
    private void RestoreChromium(string name, string userDataPath, CacheItemSettings item)
    {
        if (!item.Enabled)
        {
            _log.Info($"{name}: リダイレクトは無効です。スキップします。");
            return;
        }

        // A missing user data folder skips junction removal but the flag is still cleared.
        if (Directory.Exists(userDataPath))
        {
            foreach (var profilePath in EnumerateChromiumProfiles(userDataPath))
            {
                var cachePath = Path.Combine(profilePath, "Cache");
                if (_junction.IsJunction(cachePath))
                    _junction.DeleteJunction(cachePath);
                if (!Directory.Exists(cachePath))
                    Directory.CreateDirectory(cachePath);
            }
        }

        item.Enabled = false;
        _log.Info($"{name}: キャッシュのリダイレクトを解除しました。");
    }

    /// <summary>
    /// Same decisions as TryApplyChromiumProfile without the running check, which TryApplyFirefox
    /// already made for all profiles, and without logging the already applied case.
    /// </summary>
    private bool TryApplyFirefoxProfile(string cache2Path, string ramTarget)
    {
        if (_junction.IsJunction(cache2Path))
        {
            if (_junction.IsTargetAccessible(cache2Path))
            {
                return true;
            }
            _junction.RepairJunction(cache2Path, ramTarget);
            return true;
        }

        Directory.CreateDirectory(ramTarget);
        _junction.ReplaceDirectoryWithJunction(cache2Path, ramTarget);
        _log.Info($"Firefox: {cache2Path} → {ramTarget}");
        return true;
    }

    private static bool IsBrowserRunning(string processName)
    {
        // Process names are matched without the .exe extension, so chrome finds chrome.exe; any
        // one process counts as running.
        return System.Diagnostics.Process.GetProcessesByName(processName).Length > 0;
    }

    /// <summary>
    /// Read from the environment on each access, not cached.
    /// </summary>
    private static string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    private static string AppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
}
