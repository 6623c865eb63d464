/*
 * Holds one instance of each of eight page view models and switches the displayed page by setting
 * CurrentPage (the page object) and SelectedPage (its string key) together. Each change to
 * SelectedPage raises change notifications for the eight Is*Page flags. Pages can be reached
 * through the generated commands or through NavigateTo with a key, and StatusText mirrors the
 * latest RAM disk info passed to UpdateStatus.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RAMDash.Models;

namespace RAMDash.ViewModels
{
    /// <summary>
    /// メインウィンドウのViewModel。
    /// ナビゲーションと子ViewModelの管理を行う。
    /// </summary>
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Each page view model is set once in the constructor and reused, so leaving a page and
        /// coming back shows the same instance with its state intact.
        /// </summary>
        private readonly RamDiskViewModel _ramDisk;
        private readonly TempFolderViewModel _tempFolder;
        private readonly BrowserCacheViewModel _browserCache;
        private readonly GamerCacheViewModel _gamerCache;
        private readonly DeveloperCacheViewModel _developerCache;
        private readonly SystemAppCacheViewModel _systemAppCache;
        private readonly CleanupViewModel _cleanup;
        private readonly SettingsViewModel _settings;

        /// <summary>
        /// Typed as object so that any of the eight page view models can be assigned. Only the
        /// navigation methods change it after construction.
        /// </summary>
        [ObservableProperty]
        private object _currentPage;

        /// <summary>
        /// The initial text matches what UpdateStatus shows for a null info, so the status bar
        /// looks the same before and after a "not created" update.
        /// </summary>
        [ObservableProperty]
        private string _statusText = "RAMディスク: 未作成";

        /// <summary>
        /// The Is*Page flags are computed from this key and have no notifications of their own.
        /// Without these attributes, views bound to them would not refresh. The initial "RamDisk"
        /// matches the page that the constructor assigns.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsRamDiskPage))]
        [NotifyPropertyChangedFor(nameof(IsTempFolderPage))]
        [NotifyPropertyChangedFor(nameof(IsBrowserCachePage))]
        [NotifyPropertyChangedFor(nameof(IsGamerCachePage))]
        [NotifyPropertyChangedFor(nameof(IsDeveloperCachePage))]
        [NotifyPropertyChangedFor(nameof(IsSystemAppCachePage))]
        [NotifyPropertyChangedFor(nameof(IsCleanupPage))]
        [NotifyPropertyChangedFor(nameof(IsSettingsPage))]
        private string _selectedPage = "RamDisk";

        /// <summary>RAMディスクページが選択されているか</summary>
        public bool IsRamDiskPage => SelectedPage == "RamDisk";

        /// <summary>テンポラリフォルダページが選択されているか</summary>
        public bool IsTempFolderPage => SelectedPage == "TempFolder";

        /// <summary>ブラウザキャッシュページが選択されているか</summary>
        public bool IsBrowserCachePage => SelectedPage == "BrowserCache";

        /// <summary>ゲーマーキャッシュページが選択されているか</summary>
        public bool IsGamerCachePage => SelectedPage == "GamerCache";

        /// <summary>開発者キャッシュページが選択されているか</summary>
        public bool IsDeveloperCachePage => SelectedPage == "DeveloperCache";

        /// <summary>システムアプリキャッシュページが選択されているか</summary>
        public bool IsSystemAppCachePage => SelectedPage == "SystemAppCache";

        /// <summary>クリーンアップページが選択されているか</summary>
        public bool IsCleanupPage => SelectedPage == "Cleanup";

        /// <summary>設定ページが選択されているか</summary>
        public bool IsSettingsPage => SelectedPage == "Settings";

        public MainViewModel(
            RamDiskViewModel ramDisk,
            TempFolderViewModel tempFolder,
            BrowserCacheViewModel browserCache,
            GamerCacheViewModel gamerCache,
            DeveloperCacheViewModel developerCache,
            SystemAppCacheViewModel systemAppCache,
            CleanupViewModel cleanup,
            SettingsViewModel settings)
        {
            _ramDisk = ramDisk;
            _tempFolder = tempFolder;
            _browserCache = browserCache;
            _gamerCache = gamerCache;
            _developerCache = developerCache;
            _systemAppCache = systemAppCache;
            _cleanup = cleanup;
            _settings = settings;

            // This assigns the backing field directly, so no PropertyChanged is raised during
            // construction. It also keeps CurrentPage consistent with the initial SelectedPage of
            // "RamDisk".
            _currentPage = ramDisk;
        }

        /// <summary>
        /// RAMディスク状態の更新を反映する。
        /// </summary>
        /// <param name="info">最新のRAMディスク情報</param>
        public void UpdateStatus(RamDiskInfo? info)
        {
            // For example, passing null after a disk has been removed resets the text to the
            // default. Any non-null info shows its Summary.
            StatusText = info == null ? "RAMディスク: 未作成" : info.Summary;
        }

        /// <summary>
        /// ページ名に対応するページへ遷移する。
        /// </summary>
        /// <param name="pageName">ページ名</param>
        public void NavigateTo(string pageName)
        {
            // The match is case-sensitive. A name that matches no case, such as "ramdisk" or null,
            // falls through and leaves both CurrentPage and SelectedPage unchanged.
            switch (pageName)
            {
                case "RamDisk":
                    NavigateToRamDisk();
                    break;
                case "TempFolder":
                    NavigateToTempFolder();
                    break;
                case "BrowserCache":
                    NavigateToBrowserCache();
                    break;
                case "GamerCache":
                    NavigateToGamerCache();
                    break;
                case "DeveloperCache":
                    NavigateToDeveloperCache();
                    break;
                case "SystemAppCache":
                    NavigateToSystemAppCache();
                    break;
                case "Cleanup":
                    NavigateToCleanup();
                    break;
                case "Settings":
                    NavigateToSettings();
                    break;
            }
        }

        /// <summary>
        /// [RelayCommand] generates a public NavigateToRamDiskCommand for binding. Each navigation
        /// method sets CurrentPage before SelectedPage, so the page object is already in place when
        /// the Is*Page notifications fire.
        /// </summary>
        [RelayCommand]
        private void NavigateToRamDisk()
        {
            CurrentPage = _ramDisk;
            SelectedPage = "RamDisk";
        }

        [RelayCommand]
        private void NavigateToTempFolder()
        {
            CurrentPage = _tempFolder;
            SelectedPage = "TempFolder";
        }

        [RelayCommand]
        private void NavigateToBrowserCache()
        {
            CurrentPage = _browserCache;
            SelectedPage = "BrowserCache";
        }

        [RelayCommand]
        private void NavigateToGamerCache()
        {
            CurrentPage = _gamerCache;
            SelectedPage = "GamerCache";
        }

        [RelayCommand]
        private void NavigateToDeveloperCache()
        {
            CurrentPage = _developerCache;
            SelectedPage = "DeveloperCache";
        }

        [RelayCommand]
        private void NavigateToSystemAppCache()
        {
            CurrentPage = _systemAppCache;
            SelectedPage = "SystemAppCache";
        }

        [RelayCommand]
        private void NavigateToCleanup()
        {
            CurrentPage = _cleanup;
            SelectedPage = "Cleanup";
        }

        [RelayCommand]
        private void NavigateToSettings()
        {
            // Each key written here must equal the string tested by the matching Is*Page property
            // and the case in NavigateTo. A mismatch leaves that page's flag false while it is
            // shown.
            CurrentPage = _settings;
            SelectedPage = "Settings";
        }
    }
}
