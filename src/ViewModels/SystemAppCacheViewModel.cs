/*
 * Backs a page with four toggles that move the Discord, Spotify, Teams and thumbnail caches onto a
 * RAM disk and back. Refresh reads the saved drive letter and toggle states, checks that the drive
 * root exists, and copies folder presence and paths from the service. It sets the toggles while
 * _suppressToggle is on, so loading them starts no work. A user click reaches an On...Changed
 * handler, which passes HandleToggleAsync a name, the new state, and delegates to revert the
 * toggle, apply or restore. That method runs the service call off the UI thread, reports the
 * outcome in StatusMessage, and puts the toggle back when the change did not happen.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using RAMDash.Models;
using RAMDash.Services;

namespace RAMDash.ViewModels
{
    public partial class SystemAppCacheViewModel : ViewModelBase
    {
        private readonly SystemAppCacheService _service;
        private readonly SettingsService _settings;
        private readonly LogService _log;
        private readonly IRamDiskDriver _driver;
        /// <summary>
        /// While true, all four On...Changed handlers return at once; Refresh and SetToggle turn it
        /// on around their own writes to the toggles.
        /// </summary>
        private bool _suppressToggle;

        /// <summary>
        /// 現在使用中のRAMディスクドライブ文字（設定から読み込む）。
        /// </summary>
        private char _driveLetter;

        /// <summary>
        /// Set by Refresh from a plain directory check, and set to false by HandleToggleAsync when
        /// the driver reports no disk; the attribute also raises a change for IsRamDiskUnavailable
        /// so the banner binding updates with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsRamDiskUnavailable))]
        private bool _isRamDiskAvailable;

        /// <summary>
        /// 警告バナー表示用（true=警告・無効化、false=リダイレクト操作可能）。
        /// </summary>
        public bool IsRamDiskUnavailable => !IsRamDiskAvailable;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private bool _isDiscordEnabled;

        [ObservableProperty]
        private bool _isDiscordPresent;

        [ObservableProperty]
        private string _discordPath = string.Empty;

        [ObservableProperty]
        private bool _isSpotifyEnabled;

        [ObservableProperty]
        private bool _isSpotifyPresent;

        [ObservableProperty]
        private string _spotifyPath = string.Empty;

        [ObservableProperty]
        private bool _isTeamsEnabled;

        [ObservableProperty]
        private bool _isTeamsPresent;

        [ObservableProperty]
        private string _teamsPath = string.Empty;

        [ObservableProperty]
        private bool _isThumbnailEnabled;

        [ObservableProperty]
        private bool _isThumbnailPresent;

        [ObservableProperty]
        private string _thumbnailPath = string.Empty;

        public SystemAppCacheViewModel(SystemAppCacheService service, SettingsService settings, LogService log, IRamDiskDriver driver)
        {
            _driver = driver;
            _service = service;
            _settings = settings;
            _log = log;

            // Runs last because Refresh reads _settings and _service, so those fields must already
            // be assigned; the page's properties are therefore filled as soon as the view model
            // exists.
            Refresh();
        }

        public void Refresh()
        {
            var settings = _settings.Load();
            _driveLetter = settings.DriveLetter;

            // 使用中ドライブ文字をもとにRAMディスク存在確認
            var driveRoot = $"{char.ToUpper(_driveLetter)}:\\";
            // For a drive letter of 'r' this checks "R:\". Any existing drive passes here; only
            // HandleToggleAsync asks the driver whether it is a RAM disk.
            IsRamDiskAvailable = Directory.Exists(driveRoot);

            // フォルダ存在確認
            IsDiscordPresent = _service.IsDiscordPresent();
            IsSpotifyPresent = _service.IsSpotifyPresent();
            IsTeamsPresent = _service.IsTeamsPresent();
            IsThumbnailPresent = _service.IsThumbnailPresent();

            // パス表示
            DiscordPath = _service.DiscordPath;
            SpotifyPath = _service.SpotifyPath;
            TeamsPath = _service.TeamsPath;
            ThumbnailPath = _service.ThumbnailPath;

            // トグル状態
            _suppressToggle = true;
            // With the flag raised just above, these assignments load the saved state without
            // calling the service, so opening or refreshing the page never applies or restores a
            // redirection.
            IsDiscordEnabled = settings.SystemAppCache.DiscordCache.Enabled;
            IsSpotifyEnabled = settings.SystemAppCache.SpotifyCache.Enabled;
            IsTeamsEnabled = settings.SystemAppCache.TeamsCache.Enabled;
            IsThumbnailEnabled = settings.SystemAppCache.ThumbnailCache.Enabled;
            // Must be cleared again, or every later user click would be ignored by the handlers.
            _suppressToggle = false;
        }

        // ──────────────────────────────────────────────
        // Discord cache toggle
        // ──────────────────────────────────────────────
        partial void OnIsDiscordEnabledChanged(bool value)
        {
            // The same guard as the other handlers: skip changes made by Refresh or SetToggle, and
            // put back a click made while another operation is running, so the toggle keeps
            // showing the real state.
            if (_suppressToggle) return;
            if (IsBusy) { SetToggle(ref _isDiscordEnabled, nameof(IsDiscordEnabled), !value); return; }
            _ = HandleToggleAsync("Discord cache", value,
                v => SetToggle(ref _isDiscordEnabled, nameof(IsDiscordEnabled), v),
                d => _service.TryApplyDiscord(d),
                () => _service.RestoreDiscord());
        }

        // ──────────────────────────────────────────────
        // Spotify cache toggle
        // ──────────────────────────────────────────────
        partial void OnIsSpotifyEnabledChanged(bool value)
        {
            if (_suppressToggle) return;
            if (IsBusy) { SetToggle(ref _isSpotifyEnabled, nameof(IsSpotifyEnabled), !value); return; }
            _ = HandleToggleAsync("Spotify cache", value,
                v => SetToggle(ref _isSpotifyEnabled, nameof(IsSpotifyEnabled), v),
                d => _service.TryApplySpotify(d),
                () => _service.RestoreSpotify());
        }

        // ──────────────────────────────────────────────
        // Teams cache toggle
        // ──────────────────────────────────────────────
        partial void OnIsTeamsEnabledChanged(bool value)
        {
            if (_suppressToggle) return;
            if (IsBusy) { SetToggle(ref _isTeamsEnabled, nameof(IsTeamsEnabled), !value); return; }
            _ = HandleToggleAsync("Teams cache", value,
                v => SetToggle(ref _isTeamsEnabled, nameof(IsTeamsEnabled), v),
                d => _service.TryApplyTeams(d),
                () => _service.RestoreTeams());
        }

        // ──────────────────────────────────────────────
        // Thumbnail cache toggle（explorer.exe 再起動を伴う）
        // ──────────────────────────────────────────────
        partial void OnIsThumbnailEnabledChanged(bool value)
        {
            if (_suppressToggle) return;
            if (IsBusy) { SetToggle(ref _isThumbnailEnabled, nameof(IsThumbnailEnabled), !value); return; }

            // Only the thumbnail toggle asks for confirmation, and it does so before any work
            // starts.
            var confirm = MessageBox.Show(
                "この操作にはエクスプローラー(explorer.exe)の再起動が必要です。\n" +
                "デスクトップとタスクバーが一瞬消えて再表示されます。続行しますか？",
                "サムネイルキャッシュのリダイレクト",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            // Any answer other than OK puts the toggle back to its previous state through
            // SetToggle, so no change handler runs again.
            if (confirm != MessageBoxResult.OK)
            {
                SetToggle(ref _isThumbnailEnabled, nameof(IsThumbnailEnabled), !value);
                return;
            }

            _ = HandleToggleAsync("サムネイルキャッシュ", value,
                v => SetToggle(ref _isThumbnailEnabled, nameof(IsThumbnailEnabled), v),
                d => _service.TryApplyThumbnail(d),
                () => _service.RestoreThumbnail());
        }

        // ──────────────────────────────────────────────
        // 共通トグル処理
        // ──────────────────────────────────────────────
        private async Task HandleToggleAsync(string name, bool enable, Action<bool> revert, Func<char, bool> applyFn, Action restoreFn)
        {
            // Setting IsBusy first makes every On...Changed handler put its toggle back, so a
            // second toggle clicked while this one runs does nothing. Since the handlers only
            // start work and discard the task, this flag is what stops two operations overlapping.
            IsBusy = true;
            try
            {
                // クリック時点の状態を再確認
                // driver.GetInfoAsync が null 以外を返す = マウント済みと確認
                if (enable && await _driver.GetInfoAsync(_driveLetter) == null)
                {
                    // The driver check happens only when enabling; disabling goes ahead even if
                    // the disk is gone, so a redirection can still be removed.
                    IsRamDiskAvailable = false;
                    revert(false);
                    StatusMessage = "RAMディスクが見つかりません（対象ドライブはRAMディスクではありません）。先にRAMディスクタブでRAMディスクを作成してください。";
                    return;
                }

                if (enable)
                {
                    // The service call runs on a pool thread so the UI stays responsive. The await
                    // resumes on the calling context, so the property writes that follow happen
                    // where the handler started.
                    var result = await Task.Run(() => applyFn(_driveLetter));
                    StatusMessage = result
                        ? $"{name}: RAMディスクにリダイレクトしました。"
                        : $"{name}: フォルダが存在しないか、プロセス起動中のためスキップしました。";
                    // A false result means the service skipped the folder, so the toggle goes back
                    // to off to match the real state.
                    if (!result)
                        revert(false);
                }
                else
                {
                    // Restore returns nothing, so a failure shows up only as an exception caught
                    // below.
                    await Task.Run(restoreFn);
                    StatusMessage = $"{name}: リダイレクトを解除しました。";
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{name} キャッシュ設定エラー", ex);
                // Reverts to the state before the click: a failed enable shows off again, and a
                // failed disable shows on again.
                revert(!enable);
                StatusMessage = "エラーが発生しました: " + ex.Message;
            }
            finally
            {
                // Runs on the early return for a missing disk and after exceptions too, so the
                // toggles never stay locked.
                IsBusy = false;
            }
        }

        /// <summary>
        /// partial void OnXxxChanged から再帰呼び出しを防ぎつつプロパティを更新する。
        /// </summary>
        private void SetToggle(ref bool field, string propertyName, bool value)
        {
            // Writing the backing field instead of the generated property skips that property's
            // On...Changed call. Raising PropertyChanged afterwards moves the bound control to the
            // new value.
            _suppressToggle = true;
            field = value;
            OnPropertyChanged(propertyName);
            _suppressToggle = false;
        }
    }
}
