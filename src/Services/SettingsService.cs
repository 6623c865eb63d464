/*
 * Reads and writes the whole AppSettings object as one indented JSON file under roaming AppData.
 * One lock makes each load or save a single step within this instance, but a load-change-save
 * sequence by the caller is not atomic.
 */
using System.IO;
using System.Text.Json;
using RAMDash.Models;

namespace RAMDash.Services;

/// <summary>
/// %AppData%\RAMDash\settings.json に設定を保存・読み込みする。
/// Load returns a new copy each call; the caller changes it and saves it back.
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly LogService _log;
    private readonly object _lock = new();

    public SettingsService(LogService log)
    {
        _log = log;
    }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RAMDash", "settings.json");

    public AppSettings Load()
    {
        lock (_lock)
        {
            // A missing file gives defaults without writing anything. The file first appears on
            // the first Save.
            if (!File.Exists(SettingsPath)) return new AppSettings();
            try
            {
                // The JSON text "null" deserialises to null and also falls back to defaults.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
            }
            catch (Exception ex)
            {
                // 読めない設定ファイルは既定値で置き換える
                _log.Warn("設定ファイルを読み込めません。既定値を使用します: " + ex.Message);
                return new AppSettings();
            }
        }
    }

    public void Save(AppSettings settings)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Unlike Load, write errors are not caught and reach the caller.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }
}
