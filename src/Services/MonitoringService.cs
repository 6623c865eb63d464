using RAMDash.Models;

namespace RAMDash.Services;

/// <summary>
/// RAMディスクの状態を5秒ごとに確認し、RamDiskInfoUpdated で通知する（null = RAMディスクなし）。
/// The loop resumes on the thread that called Start, so under WPF the event arrives on the UI thread.
/// </summary>
public class MonitoringService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly IRamDiskDriver _driver;
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private CancellationTokenSource? _cts;

    public event Action<RamDiskInfo?>? RamDiskInfoUpdated;

    public MonitoringService(IRamDiskDriver driver, SettingsService settings, LogService log)
    {
        _driver = driver;
        _settings = settings;
        _log = log;
    }

    public async Task ForceCheckAsync()
    {
        var info = await _driver.GetInfoAsync(_settings.Load().DriveLetter);
        RamDiskInfoUpdated?.Invoke(info);
    }

    public void Start()
    {
        // A second Start does nothing while the loop is running.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _ = PollAsync(_cts.Token);
    }

    private async Task PollAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                try
                {
                    await ForceCheckAsync();
                }
                catch (Exception ex)
                {
                    _log.Error("RAMディスクの状態確認に失敗しました", ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Dispose で停止
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
