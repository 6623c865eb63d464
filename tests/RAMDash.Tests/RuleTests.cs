/*
 * Checks the rules and error paths the jobs rest on: settings defaults and round trip, refusal to
 * redirect onto a plain folder or a missing cache folder, repair of a junction whose target
 * vanished with the disk, restore of a disabled item leaving things alone, which browser profiles
 * are redirected, and the failing paths of cleanup, autostart and install. Each test starts in a
 * fresh root, so the settings file is absent until saved and R:\ is just a folder under the
 * current directory.
 */
using RAMDash.Models;
using RAMDash.ViewModels;

namespace RAMDash.Tests;

/// <summary>
/// The rules and error paths the jobs rest on.
/// </summary>
public class RuleTests : TestEnvironment
{
    /// <summary>
    /// Where Save writes the settings, under AppData.
    /// </summary>
    private static string SettingsFile => Path.Combine(AppData, "RAMDash", "settings.json");

    [Fact]
    public void Settings_DefaultsForMissingOrUnreadableFile_AndRoundTrip()
    {
        // With no file, Load returns defaults: R, 2048 MB, Light.
        var missing = Settings.Load();
        Assert.Equal(('R', 2048, ThemeMode.Light), (missing.DriveLetter, missing.DiskSizeMB, missing.Theme));

        var s = Settings.Load();
        s.DriveLetter = 'S';
        s.Theme = ThemeMode.Dark;
        s.DeveloperCache.NpmCache.OriginalPath = @"C:\npm-cache";
        Settings.Save(s);
        var loaded = Settings.Load();
        // Each Load returns a new object, so changing one loaded copy does not alter another.
        Assert.NotSame(loaded, Settings.Load());
        Assert.Equal(('S', ThemeMode.Dark, @"C:\npm-cache"),
            (loaded.DriveLetter, loaded.Theme, loaded.DeveloperCache.NpmCache.OriginalPath));
        // ThemeMode is stored as a number (the order of its members matters)
        Assert.Contains("\"Theme\": 2", File.ReadAllText(SettingsFile));

        // Malformed JSON gives defaults again instead of throwing.
        File.WriteAllText(SettingsFile, "{ not json");
        Assert.Equal('R', Settings.Load().DriveLetter);
    }

    [Fact]
    public async Task EnablingCache_OnPlainFolderNotRamDisk_PutsToggleBack()
    {
        // R:\ exists as an ordinary folder, so the view model counts the disk as available.
        CreateFolder(@"R:\");
        var cache = CreateCache(LocalAppData, "npm-cache");
        var vm = new DeveloperCacheViewModel(Developer, Settings, Log, Driver);
        Assert.True(vm.IsRamDiskAvailable);

        // Apply still refuses a plain folder: the toggle falls back, no junction is made and
        // nothing is saved as enabled.
        vm.IsNpmEnabled = true;
        await WaitIdle(() => vm.IsBusy);

        Assert.False(vm.IsNpmEnabled);
        Assert.True(vm.IsRamDiskUnavailable);
        Assert.Null(new DirectoryInfo(cache).LinkTarget);
        Assert.False(Settings.Load().DeveloperCache.NpmCache.Enabled);
    }

    [Fact]
    public async Task BrokenJunction_AfterDiskRecreated_IsRepairedOnApply()
    {
        var cache = CreateCache(LocalAppData, "Steam", "htmlcache");
        await Driver.CreateAsync('R', 64);
        Assert.True(Gamer.TryApplySteamHtml('R'));
        // Recreating the disk leaves the junction pointing at a folder the new disk no longer has.
        await Driver.DeleteAsync('R');
        await Driver.CreateAsync('R', 64);
        Assert.False(Junction.IsTargetAccessible(cache));
        // The broken junction still counts as present, so apply can run.
        Assert.True(Gamer.IsSteamHtmlPresent());

        // A second apply rebuilds the target and junction and keeps the item enabled.
        Assert.True(Gamer.TryApplySteamHtml('R'));

        AssertRedirected(cache, @"R:\GameCache\SteamHtml");
        Assert.True(Settings.Load().GamerCache.SteamHtmlCache.Enabled);
    }

    [Fact]
    public async Task MissingCacheFolder_IsSkipped()
    {
        await Driver.CreateAsync('R', 64);
        var vm = new DeveloperCacheViewModel(Developer, Settings, Log, Driver);
        // The VS Code cache folder was never created.
        Assert.False(vm.IsVsCodePresent);

        vm.IsVsCodeEnabled = true;
        await WaitIdle(() => vm.IsBusy);

        // Enabling falls back with a missing-folder message and creates no folder at that path.
        Assert.False(vm.IsVsCodeEnabled);
        Assert.Contains("フォルダが存在しない", vm.StatusMessage);
        Assert.False(Path.Exists(Developer.VsCodeCachePath));
        Assert.False(Settings.Load().DeveloperCache.VsCodeCache.Enabled);
    }

    [Fact]
    public async Task RestoringDisabledItem_TouchesNothing()
    {
        // A junction made outside the app, with the item off in settings
        await Driver.CreateAsync('R', 64);
        var target = CreateFolder(@"R:\Elsewhere");
        // The AMD DX path gets a junction to a folder on R while the item stays off in settings.
        var path = Gamer.AmdDxPath;
        CreateFolder(Path.GetDirectoryName(path)!);
        Junction.ReplaceDirectoryWithJunction(path, target);

        // Restoring a disabled item leaves that junction as it is, and restoring pip creates no
        // pip folder.
        Gamer.RestoreAmdDx();
        Developer.RestorePip();

        AssertRedirected(path, target);
        Assert.False(Path.Exists(Developer.PipCachePath));
    }

    [Fact]
    public async Task Browsers_RedirectOnlyTheirOwnProfiles()
    {
        var profiles = CreateFolder(AppData, "Mozilla", "Firefox", "Profiles");
        // Of the two Firefox profiles, only ab12.default-release is redirected in this test.
        CreateCache(profiles, "ab12.default-release", "cache2");
        CreateCache(profiles, "cd34.work", "cache2");
        var userData = CreateFolder(LocalAppData, "Microsoft", "Edge", "User Data");
        // Default and Profile 2 are redirected; System Profile and Guest Profile are left plain.
        foreach (var profile in new[] { "Default", "Profile 2", "System Profile", "Guest Profile" })
            CreateCache(userData, profile, "Cache");
        await Driver.CreateAsync('R', 64);

        Assert.True(Browser.TryApplyFirefox('R'));
        Assert.True(Browser.TryApplyEdge('R'));

        AssertRedirected(Path.Combine(profiles, "ab12.default-release", "cache2"), Path.Combine(@"R:\Cache\Firefox", "ab12.default-release"));
        Assert.Null(new DirectoryInfo(Path.Combine(profiles, "cd34.work", "cache2")).LinkTarget);
        AssertRedirected(Path.Combine(userData, "Default", "Cache"), Path.Combine(@"R:\Cache\Edge", "Default"));
        AssertRedirected(Path.Combine(userData, "Profile 2", "Cache"), Path.Combine(@"R:\Cache\Edge", "Profile 2"));
        Assert.Null(new DirectoryInfo(Path.Combine(userData, "System Profile", "Cache")).LinkTarget);
        Assert.Null(new DirectoryInfo(Path.Combine(userData, "Guest Profile", "Cache")).LinkTarget);
    }

    [Fact]
    public async Task Cleanup_WithNothingToUndo_StillCompletes()
    {
        // No redirect, no RAM disk, no autostart task: the delete and unregister fail quietly
        var vm = new CleanupViewModel(Cleanup, Log);
        var notified = false;
        vm.NotificationRequested += (_, _) => notified = true;

        // Cleanup still finishes, notifies and reports done.
        await vm.RestoreAllCommand.ExecuteAsync(null);

        Assert.True(notified);
        Assert.StartsWith("完了しました", vm.StatusMessage);
    }

    [Fact]
    public async Task AutoStart_FailedRegistration_PutsToggleBack()
    {
        // schtasks cannot record the task when its folder is taken by a file
        File.WriteAllText(Path.Combine(Root, ".schtasks"), string.Empty);
        var vm = new SettingsViewModel(new RAMDash.Services.ThemeService(Settings, Log), Startup, Settings, Log);

        // The failed registration puts the toggle back, reports an error and leaves AutoStart
        // unsaved.
        vm.IsAutoStartEnabled = true;
        await WaitIdle(() => vm.IsBusy);

        Assert.False(vm.IsAutoStartEnabled);
        Assert.Contains("エラーが発生しました", vm.StatusMessage);
        Assert.False(Settings.Load().AutoStart);
    }

    [Fact]
    public async Task InstallWithoutBundledInstaller_Throws()
    {
        // With no installer beside the test binaries, InstallAsync throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(Driver.InstallAsync);
    }
}
