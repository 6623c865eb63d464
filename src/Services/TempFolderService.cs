/*
 * Points the user TEMP and TMP variables at the Temp folder on the RAM disk and puts them back
 * later. Apply reads the raw user value and its registry value kind before overwriting anything.
 * It writes the RAM path and then records the originals in settings. Restore writes the recorded
 * user value back, and also the saved system value if there is one. MigrateSystemTempIfNeeded
 * handles a saved system value when the machine TEMP still points at the RAM disk. Every registry
 * change is followed by a WM_SETTINGCHANGE broadcast so running programs can reload their
 * environment.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RAMDash.Models;

namespace RAMDash.Services;

/// <summary>
/// ユーザー環境変数 TEMP/TMP をRAMディスクの Temp へ向ける。
/// 設定は HKCU\...\Environment（復元時は HKLM\...\Session Manager\Environment も）に書き込み、
/// WM_SETTINGCHANGE で実行中プロセスへ通知する。
/// </summary>
public class TempFolderService
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER.
    /// </summary>
    private const string UserEnvSubKey = "Environment";
    /// <summary>
    /// Relative to HKEY_LOCAL_MACHINE. Writing here needs administrator rights.
    /// </summary>
    private const string MachineEnvSubKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

    private readonly SettingsService _settings;
    private readonly LogService _log;

    private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
    private const uint WM_SETTINGCHANGE = 0x001A;
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    /// <summary>
    /// Unicode variant, so lParam is passed as the wide string "Environment" that listeners check.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeoutW(
        IntPtr hWnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeoutMs, out IntPtr result);

    public TempFolderService(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// 一時フォルダをRAMディスクへリダイレクトする。
    /// </summary>
    public void Apply(char driveLetter)
    {
        var d = char.ToUpper(driveLetter);
        var tempPath = $@"{d}:\Temp";

        // The drive root must exist. Otherwise the TEMP variables would point at a missing drive.
        if (!Directory.Exists($@"{d}:\"))
            throw new InvalidOperationException($@"RAMディスク ({d}:) が存在しません。先にRAMディスクを作成してください。");

        var s = _settings.Load();
        // An early return keeps a second Apply from recording the RAM path as the "original".
        if (s.TempFolder.Enabled)
        {
            _log.Info("一時フォルダのリダイレクトは既に有効です。");
            return;
        }

        // 設定前の元値を保存（展開前の生文字列と値の型）
        var (originalUser, originalUserExpandable) = ReadRawTemp(EnvironmentVariableTarget.User);

        Directory.CreateDirectory(tempPath);
        // The RAM path is always stored as REG_EXPAND_SZ. The original kind is kept separately for
        // Restore.
        WriteTempVars(EnvironmentVariableTarget.User, tempPath, expandable: true);

        BroadcastEnvironmentChange();

        // A missing user TEMP value is stored as an empty string, which Restore treats as nothing
        // recorded and skips.
        s.TempFolder.OriginalUserTemp = originalUser ?? string.Empty;
        s.TempFolder.OriginalUserTempExpandable = originalUserExpandable;
        s.TempFolder.Enabled = true;
        _settings.Save(s);

        _log.Info($"一時フォルダをRAMディスクに移動: {tempPath}");
    }

    /// <summary>
    /// 一時フォルダを元のパスへ復元する。
    /// </summary>
    public void Restore()
    {
        var s = _settings.Load();
        if (!s.TempFolder.Enabled)
        {
            _log.Info("一時フォルダのリダイレクトは無効です。復元をスキップします。");
            return;
        }
        if (string.IsNullOrEmpty(s.TempFolder.OriginalUserTemp))
        {
            _log.Warn("元のユーザーTEMPパスが記録されていません。復元できません。");
            return;
        }

        // TEMP and TMP both receive the recorded TEMP value and its original value kind.
        WriteTempVars(EnvironmentVariableTarget.User, s.TempFolder.OriginalUserTemp,
            s.TempFolder.OriginalUserTempExpandable);

        // 退避済みのシステムTEMPがあれば戻す
        if (!string.IsNullOrEmpty(s.TempFolder.OriginalSystemTemp))
        {
            // This needs HKLM write access. If it throws, Enabled and the saved system value stay
            // set.
            WriteTempVars(EnvironmentVariableTarget.Machine, s.TempFolder.OriginalSystemTemp,
                s.TempFolder.OriginalSystemTempExpandable);
            s.TempFolder.OriginalSystemTemp = string.Empty;
        }

        // One broadcast covers both the user and the machine writes.
        BroadcastEnvironmentChange();

        s.TempFolder.Enabled = false;
        _settings.Save(s);

        _log.Info("一時フォルダを元のパスに復元しました。");
    }

    /// <summary>
    /// 退避済みのシステムTEMPが残っており、現在のシステムTEMPがRAMディスクを指している場合に元のパスへ戻す。
    /// </summary>
    public void MigrateSystemTempIfNeeded()
    {
        var s = _settings.Load();
        if (string.IsNullOrEmpty(s.TempFolder.OriginalSystemTemp)) return;

        // Compares the raw, unexpanded machine value without regard to case. For example,
        // "r:\temp" matches R:\Temp when DriveLetter is 'r'.
        var ramSys = $@"{char.ToUpper(s.DriveLetter)}:\Temp";
        var current = ReadRawTemp(EnvironmentVariableTarget.Machine).value;
        if (!string.Equals(current, ramSys, StringComparison.OrdinalIgnoreCase))
        {
            // 既に他のどこかに変更済み → ユーザー領域を尊重して退避情報のみ破棄
            s.TempFolder.OriginalSystemTemp = string.Empty;
            _settings.Save(s);
            return;
        }

        // On failure the saved system value is kept, so the next call tries again.
        try
        {
            WriteTempVars(EnvironmentVariableTarget.Machine, s.TempFolder.OriginalSystemTemp,
                s.TempFolder.OriginalSystemTempExpandable);
            BroadcastEnvironmentChange();
            _log.Info("システムTEMPを元のパスに戻しました: " + s.TempFolder.OriginalSystemTemp);
            s.TempFolder.OriginalSystemTemp = string.Empty;
            _settings.Save(s);
        }
        catch (Exception ex)
        {
            _log.Error("システムTEMPの復元に失敗しました。管理者権限で再実行してください。", ex);
        }
    }

    /// <summary>
    /// Falls back to the process's own TEMP, then to an empty string.
    /// </summary>
    public string GetCurrentUserTemp()
    {
        return Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User)
               ?? Environment.GetEnvironmentVariable("TEMP")
               ?? string.Empty;
    }

    public string GetCurrentSystemTemp()
    {
        return Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) ?? string.Empty;
    }

    // === レジストリ読み書きヘルパー（展開型を保持） ===

    private static (RegistryKey hive, string subKey) HiveOf(EnvironmentVariableTarget target)
        => target == EnvironmentVariableTarget.Machine
            ? (Registry.LocalMachine, MachineEnvSubKey)
            : (Registry.CurrentUser, UserEnvSubKey);

    /// <summary>
    /// DoNotExpandEnvironmentNames keeps a value such as %USERPROFILE%\AppData\Local\Temp literal,
    /// so it can be written back unchanged. A missing key or value gives (null, true).
    /// </summary>
    private static (string? value, bool expandable) ReadRawTemp(EnvironmentVariableTarget target)
    {
        var (hive, subKey) = HiveOf(target);
        using var key = hive.OpenSubKey(subKey);
        if (key == null) return (null, true);
        var raw = key.GetValue("TEMP", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        if (raw == null) return (null, true);
        var expandable = key.GetValueKind("TEMP") == RegistryValueKind.ExpandString;
        return (raw, expandable);
    }

    /// <summary>
    /// Throws InvalidOperationException if the key cannot be opened for writing. TEMP and TMP
    /// always get the same path and value kind.
    /// </summary>
    private static void WriteTempVars(EnvironmentVariableTarget target, string path, bool expandable)
    {
        var (hive, subKey) = HiveOf(target);
        using var key = hive.OpenSubKey(subKey, writable: true)
                        ?? throw new InvalidOperationException("レジストリキーを開けません: " + subKey);
        var kind = expandable ? RegistryValueKind.ExpandString : RegistryValueKind.String;
        key.SetValue("TEMP", path, kind);
        key.SetValue("TMP", path, kind);
    }

    /// <summary>
    /// WM_SETTINGCHANGE を全トップレベルウィンドウへタイムアウト付きでブロードキャストする。
    /// </summary>
    private void BroadcastEnvironmentChange()
    {
        try
        {
            SendMessageTimeoutW(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Environment",
                SMTO_ABORTIFHUNG, 5000, out _);
        }
        catch (Exception ex)
        {
            _log.Warn("環境変数の変更通知(WM_SETTINGCHANGE)に失敗しました: " + ex.Message);
        }
    }
}
