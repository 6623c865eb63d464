using CommunityToolkit.Mvvm.ComponentModel;
using RAMDash.Services;
using RAMDash.ViewModels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RAMDash.Tests;

/// <summary>
/// Each test gets a fresh folder: HOME, AppData (XDG_CONFIG_HOME) and LocalAppData (XDG_DATA_HOME)
/// under it, the current directory on it (so a drive root R:\ is a folder there), and stubs/bin
/// first on PATH. The services are joined as App.ConfigureServices joins them.
/// </summary>
public abstract class TestEnvironment : IDisposable
{
    private static readonly string OriginalDirectory = Environment.CurrentDirectory;
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

    protected readonly string Root = Directory.CreateTempSubdirectory("ramdash-").FullName;
    protected readonly LogService Log = new();
    protected readonly JunctionService Junction = new();
    protected readonly SettingsService Settings;
    protected readonly ImDiskDriver Driver;
    protected readonly MonitoringService Monitoring;
    protected readonly StartupService Startup;
    protected readonly TempFolderService TempFolder;
    protected readonly BrowserCacheService Browser;
    protected readonly GamerCacheService Gamer;
    protected readonly DeveloperCacheService Developer;
    protected readonly SystemAppCacheService SystemApp;
    protected readonly CleanupService Cleanup;

    protected TestEnvironment()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "AppData")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "LocalAppData")).FullName);
        Environment.SetEnvironmentVariable("PATH", StubBin + Path.PathSeparator + OriginalPath);
        Environment.CurrentDirectory = Root;

        Settings = new SettingsService(Log);
        Driver = new ImDiskDriver(Log);
        Monitoring = new MonitoringService(Driver, Settings, Log);
        Startup = new StartupService(Log);
        TempFolder = new TempFolderService(Settings, Log);
        Browser = new BrowserCacheService(Junction, Settings, Log);
        Gamer = new GamerCacheService(Junction, Settings, Log);
        Developer = new DeveloperCacheService(Junction, Settings, Log);
        SystemApp = new SystemAppCacheService(Junction, Settings, Log);
        Cleanup = new CleanupService(TempFolder, Browser, Gamer, Developer, SystemApp, Driver, Startup, Settings, Log);
    }

    protected MainViewModel NewMainViewModel() => new(
        new RamDiskViewModel(Driver, Settings, Monitoring, Log),
        new TempFolderViewModel(TempFolder, Settings, Log, Driver),
        new BrowserCacheViewModel(Browser, Settings, Log, Driver),
        new GamerCacheViewModel(Gamer, Settings, Log, Driver),
        new DeveloperCacheViewModel(Developer, Settings, Log, Driver),
        new SystemAppCacheViewModel(SystemApp, Settings, Log, Driver),
        new CleanupViewModel(Cleanup, Log),
        new SettingsViewModel(new ThemeService(Settings, Log), Startup, Settings, Log));

    protected static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    protected static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    protected static string TaskFile => Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".schtasks", "RAMDash");

    protected static string CreateFolder(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts)).FullName;

    /// <summary>
    /// A cache folder with one cached file in it.
    /// </summary>
    protected static string CreateCache(params string[] parts)
    {
        var path = CreateFolder(parts);
        File.WriteAllText(Path.Combine(path, "data_0"), "cache");
        return path;
    }

    protected static void AssertRedirected(string path, string ramTarget)
    {
        Assert.Equal(Path.GetFullPath(ramTarget), new DirectoryInfo(path).LinkTarget);
        Assert.True(Directory.Exists(ramTarget));
    }

    /// <summary>
    /// Restore leaves a plain, empty folder.
    /// </summary>
    protected static void AssertRestored(string path)
    {
        Assert.Null(new DirectoryInfo(path).LinkTarget);
        Assert.Empty(Directory.EnumerateFileSystemEntries(path));
    }

    /// <summary>
    /// The toggles start their work without awaiting it; this waits until it has finished.
    /// </summary>
    protected static async Task WaitIdle(Func<bool> isBusy)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (isBusy())
        {
            Assert.True(DateTime.UtcNow < deadline, "トグル処理が時間内に終わりませんでした。");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Makes one click the moment the view model turns busy, so the click meets the running
    /// operation however fast it ends; the list gets what the clicked toggle shows right after.
    /// </summary>
    protected static List<bool> ClickOnceBusy(ObservableObject vm, Func<bool> isBusy, Action click, Func<bool> toggle)
    {
        var shown = new List<bool>();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != "IsBusy" || !isBusy() || shown.Count > 0) return;
            click();
            shown.Add(toggle());
        };
        return shown;
    }

    private static string StubBin
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "bin")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/bin");
            return Path.Combine(dir.FullName, "stubs", "bin");
        }
    }

    public void Dispose()
    {
        Monitoring.Dispose();
        Environment.CurrentDirectory = OriginalDirectory;
        Directory.Delete(Root, recursive: true);
    }
}
