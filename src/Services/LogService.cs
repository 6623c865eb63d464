using System.IO;

namespace RAMDash.Services;

/// <summary>
/// %LocalAppData%\RAMDash\ のログファイルへ追記する。
/// Called from worker threads, so writes are serialised; a failed write is dropped and never throws.
/// </summary>
public class LogService
{
    private readonly object _lock = new();

    private static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RAMDash", "RAMDash.log");

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception ex) => Write("ERROR", $"{message}{Environment.NewLine}{ex}");

    private void Write(string level, string message)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
            catch
            {
                // ログ書き込みの失敗で処理を止めない
            }
        }
    }
}
