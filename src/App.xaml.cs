/*
 * Boots the tray application in one of two modes: with --cleanup it runs an unattended restore and
 * exits, and otherwise it checks the trial status before any service exists. Only an Active result
 * continues startup; Expired and Unreachable show a message and shut down. Startup then builds the
 * singleton container, creates the unshown main window, applies the theme, creates the tray icon
 * and wires monitoring events. Finally it starts an unawaited sequence that migrates temp data,
 * ensures the RAM disk driver is installed, forces a first check and begins periodic monitoring.
 */
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Microsoft.Extensions.DependencyInjection;
using RAMDash.Services;
using RAMDash.TrayIcon;
using RAMDash.ViewModels;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RAMDash;

public partial class App : Application
{
    /// <summary>
    /// Created in InitializeTrayIcon and disposed in OnExit; it stays null in cleanup mode and
    /// whenever startup stops before the tray step.
    /// </summary>
    private TaskbarIcon? _trayIcon;
    private MainWindow? _mainWindow;
    /// <summary>
    /// Null until ConfigureServices runs; the static Services getter throws while it is null, so
    /// nothing may resolve services earlier.
    /// </summary>
    private IServiceProvider? _services;
    public const string PurchaseUrl = "https://shop.example/items/8527152";
    public static IServiceProvider Services => ((App)Current)._services
        ?? throw new InvalidOperationException("サービスが初期化されていません。");
    private const string CleanupArg = "--cleanup";
    /// <summary>
    /// -1 means no value was recorded; only the Active trial branch assigns it, so it stays -1 in
    /// cleanup mode.
    /// </summary>
    public static int TrialRemainingDays { get; private set; } = -1;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The cleanup path returns before the trial check and before the UI exception handler is
        // registered, so it installs its own handler.
        if (IsCleanupRequested(e.Args))
        {
            await RunHeadlessCleanupAsync();
            return;
        }

        // 想定外エラーでアプリごと落とさない
        DispatcherUnhandledException += (_, args) =>
        {
            _services?.GetService<LogService>()?.Error(
                "UIスレッドで未処理の例外", args.Exception);
            MessageBox.Show(
                $"予期しないエラーが発生しました:\n{args.Exception.Message}",
                "RAMDash エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher, and the tray app, running after
            // the message box closes.
            args.Handled = true;
        };

        // 認証は DI/サービス初期化の前に最優先で実行し、未認証時は一切起動しない。
        TrialGuard.TrialConfig trialConfig = new()
        {
            AppName = "RamDash",
            SupabaseUrl = "https://trial-backend.example",
            SupabaseAnonKey = "YOUR_SUPABASE_ANON_KEY",
            TrialDays = 5,
        };

        TrialGuard.TrialResult trialResult;
        try
        {
            // Only ArgumentException is caught here; any other exception from the check escapes
            // this async void method.
            trialResult = await TrialGuard.TrialManager.CheckAsync(trialConfig);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show($"認証サービスの設定エラー: {ex.Message}", "設定エラー",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        switch (trialResult.Status)
        {
            case TrialGuard.TrialStatus.Active:
                // With RemainingDays 3 the notice is shown; with 6 it is skipped and startup
                // continues silently.
                if (trialResult.RemainingDays <= 5)
                {
                    MessageBox.Show($"お試し期間残り {trialResult.RemainingDays} 日です。",
                        "お知らせ", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                TrialRemainingDays = trialResult.RemainingDays;
                break;
            case TrialGuard.TrialStatus.Expired:
                new Views.TrialExpiredWindow(trialResult.Message)
                    .ShowDialog();
                Shutdown();
                return;   // 未認証なら DI もメインウィンドウも一切起動しない
            case TrialGuard.TrialStatus.Unreachable:
                MessageBox.Show(
                    "認証サーバに接続できませんでした。ネットワークを確認してください。",
                    "ネットワークエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
        }

        // The order matters: CreateMainWindow dereferences _services, and ThemeService.Initialize
        // needs the _mainWindow that CreateMainWindow sets.
        _services = ConfigureServices();

        CreateMainWindow();

        Services.GetRequiredService<ThemeService>().Initialize(_mainWindow!);

        InitializeTrayIcon();

        WireMonitoringEvents();

        // Deliberately not awaited so OnStartup returns; each step inside catches and logs its own
        // failure.
        _ = RunStartupSequenceAsync();
    }

    /// <summary>
    /// <c>--cleanup</c> 付きで起動されたか（UIを起こさない無人クリーンアップの要求か）を判定する。
    /// </summary>
    private static bool IsCleanupRequested(string[] args)
    {
        // Any argument position matches, compared case-insensitively, so "--CLEANUP" also triggers
        // cleanup.
        foreach (var arg in args)
        {
            if (string.Equals(arg, CleanupArg, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private async Task RunHeadlessCleanupAsync()
    {
        // Stays null if ConfigureServices or the resolve throws, which is why the catch block uses
        // a null-conditional call.
        LogService? log = null;

        // 想定外の例外でもアンインストールへ進めるよう、必ず Shutdown する
        DispatcherUnhandledException += (_, args) =>
        {
            // Reads _services when an exception occurs, not at registration, so logging works once
            // the container exists.
            _services?.GetService<LogService>()?.Error("クリーンアップ中に未処理の例外", args.Exception);
            args.Handled = true;
        };

        try
        {
            _services = ConfigureServices();
            log = Services.GetRequiredService<LogService>();
            log.Info("=== 無人クリーンアップ開始 (--cleanup) ===");

            TerminateOtherInstances();
            var restoreTask = Services.GetRequiredService<CleanupService>().RestoreAllAsync();
            // Races the restore against a 3-minute delay; on timeout the restore task is not
            // cancelled, and shutdown is still requested below.
            var completed = await Task.WhenAny(restoreTask, Task.Delay(TimeSpan.FromMinutes(3)));

            if (completed == restoreTask)
            {
                // Awaiting the already-finished task rethrows its exception so the catch block
                // logs it.
                await restoreTask; // 例外があればここで再送出
                log.Info("=== 無人クリーンアップ完了 ===");
            }
            else
            {
                log.Warn("クリーンアップが3分以内に完了しませんでした。打ち切ります。");
            }
        }
        catch (Exception ex)
        {
            // Swallows a failing logger so nothing escapes the catch block before finally queues
            // shutdown.
            try { log?.Error("無人クリーンアップに失敗しました", ex); } catch { }
        }
        finally
        {
            // Queues Shutdown(0) on the dispatcher; the exit code is 0 even after a failure or
            // timeout.
            Dispatcher.BeginInvoke(new Action(() => Shutdown(0)));
        }
    }

    /// <summary>
    /// 自分以外の RAMDash プロセスを終了させる。
    /// ファイルを開いたままのインスタンスが残っているとリストアが妨げられるため。
    /// </summary>
    private static void TerminateOtherInstances()
    {
        var currentPid = Environment.ProcessId;
        // Matches processes named exactly RAMDash; the current process is skipped and each Process
        // object is disposed.
        foreach (var proc in Process.GetProcessesByName("RAMDash"))
        {
            using (proc)
            {
                if (proc.Id == currentPid) continue;

                try
                {
                    proc.Kill(entireProcessTree: true);
                    // Waits up to 10 seconds per process; whether it actually exited is not
                    // checked.
                    proc.WaitForExit(10000);
                }
                catch
                {
                    // 終了要求/待機に失敗してもクリーンアップは続行する
                }
            }
        }
    }

    private void CreateMainWindow()
    {
        _mainWindow = new MainWindow
        {
            DataContext = _services!.GetRequiredService<MainViewModel>()
        };
        // Registers the window as Application.MainWindow without showing it; it is shown through
        // OpenOrActivateMainWindow.
        MainWindow = _mainWindow;
    }

    /// <summary>
    /// 起動シーケンス: ImDisk確認→未導入ならサイレントインストール→
    /// RAMディスク確認→定期監視開始。インストールは管理者権限が必要。
    /// </summary>
    private async Task RunStartupSequenceAsync()
    {
        var log = Services.GetRequiredService<LogService>();
        var driver = Services.GetRequiredService<IRamDiskDriver>();
        var monitoring = Services.GetRequiredService<MonitoringService>();

        log.Info("=== RAMDash 起動シーケンス開始 ===");

        // システムTEMPに残るデータを移行する（ベストエフォート）
        try
        {
            // The synchronous migration runs on the thread pool; a failure is logged and the
            // driver check still proceeds.
            await Task.Run(Services.GetRequiredService<TempFolderService>().MigrateSystemTempIfNeeded);
        }
        catch (Exception ex)
        {
            log.Error("システムTEMPの移行処理に失敗しました", ex);
        }

        try
        {
            var installed = await Task.Run(() => driver.IsInstalled());
            if (!installed)
            {
                log.Info("ImDiskが未インストールです。サイレントインストールを開始します。");
                // An install failure is logged by the catch below, and the forced check and
                // monitoring still run.
                await driver.InstallAsync();
                log.Info("ImDiskのインストールが完了しました。");
            }
            else
            {
                // 過去バージョンが残した右クリック統合を除去（ベストエフォート）
                await Task.Run(() => driver.RemoveShellIntegration());
            }
        }
        catch (Exception ex)
        {
            log.Error("ImDiskのインストールに失敗しました", ex);
        }

        // 手動フォールバック UI を初期表示から正しく出す（ポーリング完了を待たない）
        try
        {
            // Checking once before Start lets the first state reach the UI without waiting for the
            // first poll.
            await monitoring.ForceCheckAsync();
        }
        catch (Exception ex)
        {
            log.Error("起動時のRAMディスク確認に失敗しました", ex);
        }

        try
        {
            monitoring.Start();
        }
        catch (Exception ex)
        {
            log.Error("MonitoringService の開始に失敗しました", ex);
        }

        log.Info("=== RAMDash 起動シーケンス完了 ===");
    }

    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // Every registration is a singleton, so the tray wiring, the window and the view models
        // resolve the same instances, and disposing the provider in OnExit disposes the disposable
        // ones it created.
        services.AddSingleton<LogService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<IRamDiskDriver, ImDiskDriver>();
        services.AddSingleton<JunctionService>();
        services.AddSingleton<TempFolderService>();
        services.AddSingleton<BrowserCacheService>();
        services.AddSingleton<GamerCacheService>();
        services.AddSingleton<DeveloperCacheService>();
        services.AddSingleton<SystemAppCacheService>();
        services.AddSingleton<StartupService>();
        services.AddSingleton<MonitoringService>();
        services.AddSingleton<CleanupService>();
        services.AddSingleton<TrayIconViewModel>();

        services.AddSingleton<RamDiskViewModel>();
        services.AddSingleton<TempFolderViewModel>();
        services.AddSingleton<BrowserCacheViewModel>();
        services.AddSingleton<GamerCacheViewModel>();
        services.AddSingleton<DeveloperCacheViewModel>();
        services.AddSingleton<SystemAppCacheViewModel>();
        services.AddSingleton<CleanupViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainViewModel>();

        return services.BuildServiceProvider();
    }

    private void InitializeTrayIcon()
    {
        var vm = Services.GetRequiredService<TrayIconViewModel>();
        // The tooltip is copied once here and then kept current by the PropertyChanged handler
        // below.
        _trayIcon = new TaskbarIcon
        {
            DataContext = vm,
            ToolTipText = vm.ToolTipText,
            ContextMenu = BuildContextMenu()
        };

        _trayIcon.Icon = CreateDefaultIcon();

        vm.PropertyChanged += (_, args) =>
        {
            // Only ToolTipText changes are forwarded; other view model properties are not copied
            // onto the icon.
            if (args.PropertyName == nameof(TrayIconViewModel.ToolTipText))
            {
                _trayIcon.ToolTipText = vm.ToolTipText;
            }
        };

        // トレイ領域がまだ用意されていない状態で呼ばれると作成に失敗するため、リトライ付きで作成する。
        TryForceCreateTrayIcon();
    }

    /// <summary>
    /// シェル(トレイ領域)が未準備で作成に失敗した場合に、3 秒おきに最大 10 回まで再試行する。
    /// </summary>
    private void TryForceCreateTrayIcon(int attempt = 0)
    {
        // Attempts 0 through 9 schedule a retry; on attempt 10 the filter is false and the
        // exception propagates, so ForceCreate is called at most 11 times.
        try
        {
            _trayIcon!.ForceCreate(enablesEfficiencyMode: false);
        }
        catch (InvalidOperationException) when (attempt < 10)
        {
            _services?.GetService<LogService>()?.Info(
                $"シェルが未準備のためトレイアイコン作成を 3 秒後にリトライします（{attempt + 1}/10）");

            // Each retry uses its own timer, which stops itself on its first tick so it fires
            // exactly once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (s, _) =>
            {
                ((DispatcherTimer)s!).Stop();
                TryForceCreateTrayIcon(attempt + 1);
            };
            timer.Start();
        }
    }

    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();

        var settingsItem = new MenuItem { Header = "設定を開く" };
        // Opens the window with no navigation target, leaving its current page unchanged.
        settingsItem.Click += (_, _) => DeferOpenMainWindow();

        var exitItem = new MenuItem { Header = "終了" };
        // Shutdown leads to OnExit, which disposes the tray icon and the container.
        exitItem.Click += (_, _) => Shutdown();

        menu.Items.Add(settingsItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(exitItem);

        return menu;
    }

    /// <summary>
    /// コンテキストメニューが確実に閉じた後にメインウィンドウを開くため、
    /// DispatcherPriority.Background で1段遅延させる。
    /// </summary>
    private void DeferOpenMainWindow(string? navigateTo = null)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => OpenOrActivateMainWindow(navigateTo)));
    }

    private void WireMonitoringEvents()
    {
        var trayVm = Services.GetRequiredService<TrayIconViewModel>();
        var mainVm = Services.GetRequiredService<MainViewModel>();
        var monitoring = Services.GetRequiredService<MonitoringService>();

        // Each monitoring update goes to both the tray view model and the main view model.
        monitoring.RamDiskInfoUpdated += info =>
        {
            trayVm.RamDiskInfo = info;
            mainVm.UpdateStatus(info);
        };

        var cleanupVm = Services.GetRequiredService<CleanupViewModel>();
        // The null-conditional call drops notifications while the tray icon is null.
        cleanupVm.NotificationRequested += (title, message) => _trayIcon?.ShowNotification(title, message, NotificationIcon.Info);
    }

    private void OpenOrActivateMainWindow(string? navigateTo = null)
    {
        var log = _services?.GetService<LogService>();
        try
        {
            // The window is created at startup; the ??= recreates it only if the field is null.
            _mainWindow ??= new MainWindow { DataContext = Services.GetRequiredService<MainViewModel>() };

            MainWindow = _mainWindow;

            // Restores a minimized window first so Show and Activate bring up a visible window.
            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                _mainWindow.WindowState = WindowState.Normal;
            }

            _mainWindow.Show();
            _mainWindow.Activate();

            // Activate() だけではタスクバーの点滅にとどまることがあるため、
            // Topmost を一瞬トグルして前面へ強制的に持ち上げる。
            _mainWindow.Topmost = true;
            _mainWindow.Topmost = false;

            if (navigateTo is not null)
            {
                _mainWindow.NavigateTo(navigateTo);
            }
        }
        catch (Exception ex)
        {
            log?.Error("設定ウィンドウを開けませんでした", ex);
            // Interpolating the exception shows its full text including the stack trace, not just
            // the message.
            MessageBox.Show(
                $"ウィンドウの表示に失敗しました:\n{ex}",
                "RAMDash エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray icon is disposed before the container, so the icon goes before the services it
        // displays.
        _trayIcon?.Dispose();
        (_services as IDisposable)?.Dispose();
        base.OnExit(e);
    }

    private Icon CreateDefaultIcon()
    {
        try
        {
            // GetResourceStream returns null for a missing resource, which falls through to the
            // generated icon below.
            var resource = GetResourceStream(new Uri("pack://application:,,,/アイコン.ico", UriKind.Absolute));
            if (resource is not null)
            {
                using var stream = resource.Stream;
                // Requests the 16x16 image from the icon file, the size used in the tray.
                return new Icon(stream, 16, 16);
            }
        }
        catch (Exception ex)
        {
            _services?.GetService<LogService>()
                ?.Warn("アイコン.ico の読み込みに失敗しました。既定アイコンを使用します: " + ex.Message);
        }

        // The fallback is a solid blue 16x16 square, converted to an icon through a bitmap handle.
        using var fallbackBitmap = new Bitmap(16, 16);
        using var graphics = Graphics.FromImage(fallbackBitmap);
        graphics.Clear(Color.DodgerBlue);
        return Icon.FromHandle(fallbackBitmap.GetHicon());
    }
}
