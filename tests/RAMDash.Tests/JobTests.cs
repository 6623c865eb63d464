/*
 * Each test drives one user-facing job end to end through real view models over the services wired
 * in TestEnvironment, then checks the visible properties, the files on disk and the settings
 * reread with Settings.Load. Toggle tests start work by setting a property and call WaitIdle until
 * IsBusy falls. ClickOnceBusy clicks a second toggle the moment work begins and records what that
 * toggle showed right after. Cache tests create the cache folders and a 64 MB disk on R before
 * building the view model, whose presence flag is asserted at once.
 */
using RAMDash.Models;
using RAMDash.TrayIcon;
using RAMDash.ViewModels;

namespace RAMDash.Tests;

/// <summary>
/// One test a job, through the view models and services as the program joins them.
/// </summary>
public class JobTests : TestEnvironment
{
    [Fact]
    public void Navigation_ShowsEachPageAndIgnoresUnknownNames()
    {
        var main = NewMainViewModel();
        // Each row pairs a page name with the view model type it must show and the flag that must
        // turn true for it.
        var pages = new (string Name, Type Page, Func<bool> Selected)[]
        {
            ("TempFolder", typeof(TempFolderViewModel), () => main.IsTempFolderPage),
            ("BrowserCache", typeof(BrowserCacheViewModel), () => main.IsBrowserCachePage),
            ("GamerCache", typeof(GamerCacheViewModel), () => main.IsGamerCachePage),
            ("DeveloperCache", typeof(DeveloperCacheViewModel), () => main.IsDeveloperCachePage),
            ("SystemAppCache", typeof(SystemAppCacheViewModel), () => main.IsSystemAppCachePage),
            ("Cleanup", typeof(CleanupViewModel), () => main.IsCleanupPage),
            ("Settings", typeof(SettingsViewModel), () => main.IsSettingsPage),
            ("RamDisk", typeof(RamDiskViewModel), () => main.IsRamDiskPage),
        };

        // Every name must set all three together: CurrentPage type, its Is...Page flag and
        // SelectedPage.
        foreach (var (name, page, selected) in pages)
        {
            main.NavigateTo(name);
            Assert.IsType(page, main.CurrentPage);
            Assert.True(selected(), name);
            Assert.Equal(name, main.SelectedPage);
        }

        // The loop ended on RamDisk, so an ignored name leaves RamDiskViewModel as the current
        // page.
        main.NavigateTo("Unknown");
        Assert.IsType<RamDiskViewModel>(main.CurrentPage);
        Assert.True(main.IsRamDiskPage);
    }

    [Fact]
    public async Task Monitoring_HandsDiskInfoToTrayAndStatusBar()
    {
        var tray = new TrayIconViewModel();
        var main = NewMainViewModel();
        // Holds the last info handed out, so a null after the delete shows the event fired with no
        // disk.
        RamDiskInfo? received = null;
        // App.WireMonitoringEvents の受け渡し
        Monitoring.RamDiskInfoUpdated += info =>
        {
            received = info;
            tray.RamDiskInfo = info;
            main.UpdateStatus(info);
        };

        // With no disk yet, a forced check puts the not-created text into the tray tooltip.
        await Monitoring.ForceCheckAsync();
        Assert.Equal("RAMDash - RAMディスク未作成", tray.ToolTipText);

        Assert.True(await Driver.CreateAsync('R', 64));
        await Monitoring.ForceCheckAsync();
        Assert.Equal('R', received!.DriveLetter);
        Assert.True(received.TotalBytes > 0);
        // The tooltip is the "RAMDash - " prefix plus the disk summary, while the status bar shows
        // the bare summary.
        Assert.Equal("RAMDash - " + received.Summary, tray.ToolTipText);
        Assert.Equal(received.Summary, main.StatusText);

        // Deleting the disk makes the next check report null, and both tray and status bar fall
        // back to their not-created texts.
        Assert.True(await Driver.DeleteAsync('R'));
        await Monitoring.ForceCheckAsync();
        Assert.Null(received);
        Assert.Equal("RAMDash - RAMディスク未作成", tray.ToolTipText);
        Assert.Equal("RAMディスク: 未作成", main.StatusText);
    }

    [Fact]
    public async Task RamDisk_CreatesAndDeletesAndRefusesSizeZero()
    {
        var vm = new RamDiskViewModel(Driver, Settings, Monitoring, Log);
        // Fresh settings give no disk and the default size of 2048 MB.
        await vm.InitializeAsync();
        Assert.True(vm.IsRamDiskMissing);
        Assert.Equal(2048, vm.DiskSizeMB);

        // A lower-case letter is accepted; the create below stores it as 'Q'.
        vm.DriveLetter = 'q';
        vm.DiskSizeMB = 0;
        // Size 0 is refused before anything is made or saved: no Q:\ folder, and the saved letter
        // stays the default R.
        await vm.CreateCommand.ExecuteAsync(null);
        Assert.Contains("1MB 以上", vm.StatusMessage);
        Assert.False(Directory.Exists(@"Q:\"));
        Assert.Equal('R', Settings.Load().DriveLetter);

        // A valid size creates the disk and saves both letter and size, 'Q' and 64.
        vm.DiskSizeMB = 64;
        await vm.CreateCommand.ExecuteAsync(null);
        Assert.False(vm.IsRamDiskMissing);
        Assert.Equal('Q', vm.Info!.DriveLetter);
        Assert.Equal(('Q', 64), (Settings.Load().DriveLetter, Settings.Load().DiskSizeMB));

        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.True(vm.IsRamDiskMissing);
        Assert.False(Directory.Exists(@"Q:\"));
        Assert.Contains("削除しました", vm.StatusMessage);
    }

    [Fact]
    public async Task TempFolder_WithoutRamDisk_PutsToggleBack()
    {
        // No disk was created, so the apply started by the toggle finds no RAM disk.
        var vm = new TempFolderViewModel(TempFolder, Settings, Log, Driver);

        // A flip back while the check runs is undone, so the toggle shows the running apply.
        var shown = ClickOnceBusy(vm, () => vm.IsBusy, () => vm.IsEnabled = false, () => vm.IsEnabled);
        // The flip to false made during the check is undone, so the list records true.
        vm.IsEnabled = true;
        await WaitIdle(() => vm.IsBusy);
        Assert.Equal([true], shown);

        // After the failed check the toggle itself falls back to false and nothing is saved as
        // enabled.
        Assert.False(vm.IsEnabled);
        Assert.True(vm.IsRamDiskUnavailable);
        Assert.Contains("RAMディスクが見つかりません", vm.StatusMessage);
        Assert.False(Settings.Load().TempFolder.Enabled);
    }

    [Fact]
    public async Task BrowserCache_Chrome_RedirectsEachProfileAndRestores()
    {
        // Two Chrome profiles, each with its own Cache folder, so one apply must redirect both.
        var userData = CreateFolder(LocalAppData, "Google", "Chrome", "User Data");
        CreateCache(userData, "Default", "Cache");
        CreateCache(userData, "Profile 1", "Cache");
        await Driver.CreateAsync('R', 64);
        var vm = new BrowserCacheViewModel(Browser, Settings, Log, Driver);
        Assert.True(vm.IsChromeInstalled);

        // Edge clicked while Chrome is applying reads back false at once.
        var shown = ClickOnceBusy(vm, () => vm.IsBusy, () => vm.IsEdgeEnabled = true, () => vm.IsEdgeEnabled);
        vm.IsChromeEnabled = true;
        await WaitIdle(() => vm.IsBusy);
        Assert.Equal([false], shown);
        Assert.True(vm.IsChromeEnabled);
        Assert.True(Settings.Load().BrowserCache.Chrome.Enabled);
        // Each profile gets its own folder named after it under R:\Cache\Chrome.
        AssertRedirected(Path.Combine(userData, "Default", "Cache"), Path.Combine(@"R:\Cache\Chrome", "Default"));
        AssertRedirected(Path.Combine(userData, "Profile 1", "Cache"), Path.Combine(@"R:\Cache\Chrome", "Profile 1"));

        // Turning off restores both profiles to plain folders; the cached file is not brought
        // back.
        vm.IsChromeEnabled = false;
        await WaitIdle(() => vm.IsBusy);
        Assert.False(Settings.Load().BrowserCache.Chrome.Enabled);
        AssertRestored(Path.Combine(userData, "Default", "Cache"));
        AssertRestored(Path.Combine(userData, "Profile 1", "Cache"));
    }

    [Fact]
    public async Task GamerCache_NvidiaDx_RedirectsAndRestores()
    {
        var cache = CreateCache(LocalAppData, "NVIDIA", "DXCache");
        await Driver.CreateAsync('R', 64);
        var vm = new GamerCacheViewModel(Gamer, Settings, Log, Driver);
        Assert.True(vm.IsNvidiaDxPresent);

        // The GL toggle clicked during the DX apply reads back false.
        var shown = ClickOnceBusy(vm, () => vm.IsBusy, () => vm.IsNvidiaGlEnabled = true, () => vm.IsNvidiaGlEnabled);
        vm.IsNvidiaDxEnabled = true;
        await WaitIdle(() => vm.IsBusy);
        Assert.Equal([false], shown);
        Assert.True(vm.IsNvidiaDxEnabled);
        Assert.True(Settings.Load().GamerCache.NvidiaDxCache.Enabled);
        // The redirected folder's path is saved as OriginalPath, so a later restore knows where
        // the junction sits.
        Assert.Equal(cache, Settings.Load().GamerCache.NvidiaDxCache.OriginalPath);
        AssertRedirected(cache, @"R:\GameCache\NvidiaDX");

        vm.IsNvidiaDxEnabled = false;
        await WaitIdle(() => vm.IsBusy);
        Assert.False(Settings.Load().GamerCache.NvidiaDxCache.Enabled);
        AssertRestored(cache);
    }

    [Fact]
    public async Task DeveloperCache_Pip_RedirectsAndRestores()
    {
        var cache = CreateCache(LocalAppData, "pip", "Cache");
        await Driver.CreateAsync('R', 64);
        var vm = new DeveloperCacheViewModel(Developer, Settings, Log, Driver);
        Assert.True(vm.IsPipPresent);

        // The npm toggle clicked during the pip apply reads back false.
        var shown = ClickOnceBusy(vm, () => vm.IsBusy, () => vm.IsNpmEnabled = true, () => vm.IsNpmEnabled);
        vm.IsPipEnabled = true;
        await WaitIdle(() => vm.IsBusy);
        Assert.Equal([false], shown);
        Assert.True(vm.IsPipEnabled);
        Assert.True(Settings.Load().DeveloperCache.PipCache.Enabled);
        // The pip cache is redirected to R:\DevCache\pip.
        AssertRedirected(cache, @"R:\DevCache\pip");

        vm.IsPipEnabled = false;
        await WaitIdle(() => vm.IsBusy);
        Assert.False(Settings.Load().DeveloperCache.PipCache.Enabled);
        AssertRestored(cache);
    }

    [Fact]
    public async Task SystemAppCache_Discord_RedirectsAndRestores()
    {
        var cache = CreateCache(AppData, "discord", "Cache");
        await Driver.CreateAsync('R', 64);
        var vm = new SystemAppCacheViewModel(SystemApp, Settings, Log, Driver);
        Assert.True(vm.IsDiscordPresent);

        // Another toggle clicked while this one runs is put back at once.
        var shown = ClickOnceBusy(vm, () => vm.IsBusy, () => vm.IsSpotifyEnabled = true, () => vm.IsSpotifyEnabled);
        vm.IsDiscordEnabled = true;
        await WaitIdle(() => vm.IsBusy);
        Assert.Equal([false], shown);
        Assert.True(vm.IsDiscordEnabled);
        Assert.True(Settings.Load().SystemAppCache.DiscordCache.Enabled);
        AssertRedirected(cache, @"R:\AppCache\Discord");

        vm.IsDiscordEnabled = false;
        await WaitIdle(() => vm.IsBusy);
        Assert.False(Settings.Load().SystemAppCache.DiscordCache.Enabled);
        AssertRestored(cache);
    }

    [Fact]
    public async Task Cleanup_UndoesEverythingAndNotifies()
    {
        // One item per cache service is applied directly, without view models, so cleanup has work
        // in every service.
        var chrome = CreateCache(LocalAppData, "Google", "Chrome", "User Data", "Default", "Cache");
        var nvidia = CreateCache(LocalAppData, "NVIDIA", "GLCache");
        var nuget = CreateCache(LocalAppData, "NuGet", "v3-cache");
        var teams = CreateCache(AppData, "Microsoft", "Teams", "Cache");
        await Driver.CreateAsync('R', 64);
        Assert.True(Browser.TryApplyChrome('R'));
        Assert.True(Gamer.TryApplyNvidiaGl('R'));
        Assert.True(Developer.TryApplyNuGet('R'));
        Assert.True(SystemApp.TryApplyTeams('R'));
        // The task is registered and AutoStart saved, so cleanup must undo both.
        await Startup.RegisterAsync();
        var autoStart = Settings.Load();
        autoStart.AutoStart = true;
        Settings.Save(autoStart);
        var vm = new CleanupViewModel(Cleanup, Log);
        string? notified = null;
        vm.NotificationRequested += (_, message) => notified = message;

        // One command undoes all of it and raises NotificationRequested with its message.
        await vm.RestoreAllCommand.ExecuteAsync(null);

        // Each redirected folder is left plain and empty, every enabled flag and AutoStart are
        // cleared, the disk on R is gone and the task file is removed.
        foreach (var cache in new[] { chrome, nvidia, nuget, teams })
            AssertRestored(cache);
        var s = Settings.Load();
        Assert.False(s.BrowserCache.Chrome.Enabled || s.GamerCache.NvidiaGlCache.Enabled ||
                     s.DeveloperCache.NuGetCache.Enabled || s.SystemAppCache.TeamsCache.Enabled || s.AutoStart);
        Assert.Null(await Driver.GetInfoAsync('R'));
        Assert.False(Directory.Exists(@"R:\"));
        Assert.False(File.Exists(TaskFile));
        Assert.Equal("すべての設定を元に戻しました。", notified);
        Assert.StartsWith("完了しました", vm.StatusMessage);
    }

    [Fact]
    public async Task Settings_AutoStart_RegistersAndRemovesTask()
    {
        // With fresh settings autostart starts off.
        var vm = new SettingsViewModel(new RAMDash.Services.ThemeService(Settings, Log), Startup, Settings, Log);
        Assert.False(vm.IsAutoStartEnabled);

        // The flip to false made during registration is undone, so the list records true.
        var shown = ClickOnceBusy(vm, () => vm.IsBusy, () => vm.IsAutoStartEnabled = false, () => vm.IsAutoStartEnabled);
        vm.IsAutoStartEnabled = true;
        await WaitIdle(() => vm.IsBusy);
        Assert.Equal([true], shown);
        // Registration shows up as the task file under HOME.
        Assert.True(File.Exists(TaskFile));
        Assert.True(Settings.Load().AutoStart);

        // Turning off removes the task file and clears AutoStart.
        vm.IsAutoStartEnabled = false;
        await WaitIdle(() => vm.IsBusy);
        Assert.False(File.Exists(TaskFile));
        Assert.False(Settings.Load().AutoStart);
    }
}
